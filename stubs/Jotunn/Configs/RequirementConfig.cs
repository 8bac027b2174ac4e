// Stand-in for Jotunn's RequirementConfig: one ingredient of a custom recipe.
namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>
        /// Internal and get-only here, unlike Jotunn, where these four are public settable
        /// properties.
        /// </summary>
        internal string Item { get; }

        internal int Amount { get; }

        internal int AmountPerLevel { get; }

        internal bool Recover { get; }
    }
}
