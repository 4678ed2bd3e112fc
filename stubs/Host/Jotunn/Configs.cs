// Stand-in for Jotunn's piece configuration: PieceConfig, RequirementConfig and the names of the
// piece tables, categories and crafting stations.
using System;

namespace Jotunn.Configs
{
    /// <summary>How a custom piece is built: its texts, table, category, station and cost.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
        public bool Enabled { get; set; } = true;
    }

    /// <summary>One resource of a piece's cost, by item prefab name.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    /// <summary>Piece tables, named by the item (tool) that holds them.</summary>
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    /// <summary>Crafting stations, by prefab name.</summary>
    public static class CraftingStations
    {
        public const string None = "";
        public const string Workbench = "piece_workbench";
    }
}
