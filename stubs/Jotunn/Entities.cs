// Stand-in for Jotunn's entities: custom pieces and items cloned from the game's prefabs, recipes, translations.
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A clone of a game piece under a new name, with the config applied to its Piece.</summary>
    public class CustomPiece
    {
        /// <summary>Null when the base prefab wasn't found.</summary>
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PieceTable = config.PieceTable;
            var basePrefab = Lookup.Prefab(baseName);
            if (!basePrefab || !basePrefab.GetComponent<Piece>())
            {
                Main.Log.LogWarning("CustomPiece " + name + ": no piece prefab named " + baseName);
                return;
            }
            PiecePrefab = PrefabManager.Clone(basePrefab, name);
            Piece = PiecePrefab.GetComponent<Piece>();

            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (!string.IsNullOrEmpty(config.Category))
            {
                if (System.Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
                else Main.Log.LogWarning("CustomPiece " + name + ": no piece category " + config.Category);
            }
            if (!string.IsNullOrEmpty(config.CraftingStation))
                Piece.m_craftingStation = Lookup.Station(config.CraftingStation, name);
            if (config.Requirements != null)
                Piece.m_resources = Lookup.Requirements(config.Requirements, name).ToArray();
        }
    }

    /// <summary>A clone of a game item under a new name, with its own shared item data.</summary>
    public class CustomItem
    {
        private static readonly MethodInfo Copy =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Null when the base item wasn't found.</summary>
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            var basePrefab = Lookup.Prefab(basePrefabName);
            var baseDrop = basePrefab ? basePrefab.GetComponent<ItemDrop>() : null;
            if (!baseDrop)
            {
                Main.Log.LogWarning("CustomItem " + name + ": no item prefab named " + basePrefabName);
                return;
            }
            ItemPrefab = PrefabManager.Clone(basePrefab, name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            // The clone's item settings must be its own, or changing them would change the base item too.
            if (ItemDrop.m_itemData.m_shared == baseDrop.m_itemData.m_shared)
                ItemDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)Copy.Invoke(baseDrop.m_itemData.m_shared, null);
        }
    }

    /// <summary>A recipe made from its config; items and station are resolved when it is registered.</summary>
    public class CustomRecipe
    {
        internal RecipeConfig Config { get; }
        internal Recipe Recipe { get; }

        public CustomRecipe(RecipeConfig config)
        {
            Config = config;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = config.Name;
            Recipe.m_amount = config.Amount;
            Recipe.m_minStationLevel = config.MinStationLevel;
            Recipe.m_enabled = true;
        }

        /// <summary>Points the recipe at the game's items and station; false when an item is missing.</summary>
        internal bool Resolve()
        {
            var item = Lookup.Item(Config.Item);
            if (!item)
            {
                Main.Log.LogWarning("Recipe " + Config.Name + ": no item named " + Config.Item);
                return false;
            }
            var resources = Lookup.Requirements(Config.Requirements ?? new RequirementConfig[0], Config.Name);
            if (resources.Count != (Config.Requirements?.Length ?? 0)) return false;
            Recipe.m_item = item;
            Recipe.m_craftingStation = string.IsNullOrEmpty(Config.CraftingStation)
                ? null : Lookup.Station(Config.CraftingStation, Config.Name);
            Recipe.m_resources = resources.ToArray();
            return true;
        }
    }

    /// <summary>Translations by language; the English ones are fed to the game's Localization.</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds translations for a language: keys are tokens without their leading $.</summary>
        public void AddTranslation(in string language, Dictionary<string, string> translations)
        {
            if (!Translations.TryGetValue(language, out var words))
                Translations[language] = words = new Dictionary<string, string>();
            foreach (var pair in translations)
            {
                words[pair.Key] = pair.Value;
                if (language == LocalizationManager.GameLanguage) Localization.instance.AddWord(pair.Key, pair.Value);
            }
        }
    }
}
