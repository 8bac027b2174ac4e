// Stand-in for Jotunn's CustomStatusEffect: a status effect to be put into the game's ObjectDB.
namespace Jotunn.Entities
{
    public partial class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        internal StatusEffect StatusEffect { get; }
    }
}
