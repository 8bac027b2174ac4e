// Stand-in for BepInEx's KeyboardShortcut (only the members the plugins use): a main key plus held modifier keys.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return modifiers ?? Enumerable.Empty<KeyCode>(); }
        }

        /// <summary>
        /// True on the frame the main key goes down while every modifier is held.
        /// </summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        }

        /// <summary>
        /// True while the main key and every modifier are held.
        /// </summary>
        public bool IsPressed()
        {
            return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        }

        /// <summary>
        /// True on the frame the main key goes up while every modifier is held.
        /// </summary>
        public bool IsUp()
        {
            return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        }

        private bool ModifiersHeld()
        {
            return Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "Not set";
            }
            return string.Join(" + ", Modifiers.Append(MainKey));
        }
    }
}
