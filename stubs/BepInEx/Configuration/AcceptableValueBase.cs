// Stand-in for BepInEx's AcceptableValueBase (only the members the plugins use): the values a setting may take.
using System;

namespace BepInEx.Configuration
{
    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>
        /// The nearest acceptable value to value.
        /// </summary>
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }
}
