// Stand-in for Jotunn's ItemConfig: the name, description and recipe of a custom item.
namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        public int Amount { get; set; } = 1;

        public RequirementConfig[] Requirements { get; set; }
    }
}
