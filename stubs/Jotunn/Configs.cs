// Stand-in for Jotunn's config classes: what a custom piece, recipe and requirement are made from, and the admin-only setting tag.
namespace Jotunn.Configs
{
    /// <summary>
    /// Tags a BepInEx setting. IsAdminOnly is only recorded: syncing such settings from the game's
    /// server is not rebuilt, so each setting keeps the value of the local file.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }

    public class RequirementConfig
    {
        /// <summary>The item's prefab name, e.g. "Wood".</summary>
        public string Item { get; set; }
        public int Amount { get; set; }
        /// <summary>Given back when the piece is deconstructed.</summary>
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, bool recover)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        /// <summary>The piece's name token, e.g. "$piece_potato_trough".</summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The piece table's name, or the name of the tool item holding it ("Hammer").</summary>
        public string PieceTable { get; set; }
        /// <summary>A Piece.PieceCategory name, e.g. "Furniture".</summary>
        public string Category { get; set; }
        /// <summary>The crafting station's prefab name, e.g. "forge".</summary>
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RecipeConfig
    {
        public string Name { get; set; }
        /// <summary>The crafted item's prefab name.</summary>
        public string Item { get; set; }
        public int Amount { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }
}
