// Stand-in for Jotunn's managers: the prefab cache, and registering pieces, items, recipes and translations into the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static partial class Main
    {
        internal static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");

        /// <summary>Calls each handler on its own, so one that throws is logged and the rest still run.</summary>
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError("Exception in " + name + " handler " + handler.Method.Name + ": " + e); }
            }
        }
    }

    /// <summary>Finds the game's prefabs by name: custom items, then the live world, then the prefab cache.</summary>
    internal static class Lookup
    {
        internal static GameObject Prefab(string name)
        {
            var custom = Managers.ItemManager.Instance.Items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == name);
            if (custom != null) return custom.ItemPrefab;
            GameObject found = null;
            if (ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            if (!found && ZNetScene.instance) found = ZNetScene.instance.GetPrefab(name);
            if (!found) found = Managers.PrefabManager.Cache.GetPrefab<GameObject>(name);
            return found ? found : null;
        }

        internal static ItemDrop Item(string name)
        {
            var prefab = Prefab(name);
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The station on the prefab of that name, else a cached station whose m_name is it.</summary>
        internal static CraftingStation Station(string name, string owner)
        {
            var prefab = Prefab(name);
            var station = prefab ? prefab.GetComponent<CraftingStation>() : null;
            if (!station) station = Managers.PrefabManager.Cache.All<CraftingStation>().FirstOrDefault(s => s.m_name == name);
            if (!station) Main.Log.LogWarning(owner + ": no crafting station named " + name);
            return station ? station : null;
        }

        /// <summary>The tool item's build table ("Hammer"), else a piece table of that name.</summary>
        internal static PieceTable Table(string name)
        {
            var prefab = Prefab(name);
            if (!prefab) return null;
            var drop = prefab.GetComponent<ItemDrop>();
            var table = drop ? drop.m_itemData.m_shared.m_buildPieces : prefab.GetComponent<PieceTable>();
            return table ? table : null;
        }

        /// <summary>The requirements whose items exist; each missing item is logged and left out.</summary>
        internal static List<Piece.Requirement> Requirements(RequirementConfig[] configs, string owner)
        {
            var list = new List<Piece.Requirement>();
            foreach (var config in configs)
            {
                var item = Item(config.Item);
                if (!item) Main.Log.LogWarning(owner + ": no item named " + config.Item + " for its requirements");
                else list.Add(new Piece.Requirement { m_resItem = item, m_amount = config.Amount, m_recover = config.Recover });
            }
            return list;
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        /// <summary>Raised by the host (RaiseVanillaPrefabsAvailable) once the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host hook: the game's prefabs are built and cached.</summary>
        public static void RaiseVanillaPrefabsAvailable() => Main.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        private static GameObject holder;

        /// <summary>A copy of the prefab under the new name, kept asleep under an inactive holder.</summary>
        internal static GameObject Clone(GameObject prefab, string name)
        {
            if (!holder)
            {
                holder = new GameObject("Jotunn_Prefabs");
                holder.SetActive(false);
            }
            var copy = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            copy.name = name;
            return copy;
        }

        /// <summary>The game's prefabs and materials by name, as the game stand-in registers them.</summary>
        public static class Cache
        {
            private static readonly Dictionary<string, List<UnityEngine.Object>> byName = new Dictionary<string, List<UnityEngine.Object>>();

            /// <summary>Host hook: the game stand-in registers each prefab and material it builds.</summary>
            public static void Register(UnityEngine.Object asset)
            {
                if (!byName.TryGetValue(asset.name, out var list)) byName[asset.name] = list = new List<UnityEngine.Object>();
                if (!list.Contains(asset)) list.Add(asset);
            }

            /// <summary>The live asset of that name and type, or null.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (name == null || !byName.TryGetValue(name, out var list)) return null;
                foreach (var asset in list)
                    if (asset && asset is T found) return found;
                return null;
            }

            internal static IEnumerable<T> All<T>() where T : Component =>
                byName.Values.SelectMany(l => l).OfType<GameObject>().Where(g => g)
                    .SelectMany(g => g.GetComponents<Component>().OfType<T>());
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        static PieceManager()
        {
            ZNetScene.Woke += scene => { foreach (var piece in Instance.pieces) Register(piece); };
        }

        /// <summary>Puts the piece on its piece table and, once a world exists, into ZNetScene.</summary>
        public void AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.PiecePrefab)
            {
                Main.Log.LogWarning("AddPiece: the custom piece has no prefab");
                return;
            }
            if (!pieces.Contains(customPiece)) pieces.Add(customPiece);
            Register(customPiece);
        }

        private static void Register(CustomPiece piece)
        {
            var table = Lookup.Table(piece.PieceTable);
            if (!table) Main.Log.LogWarning(piece.PiecePrefab.name + ": no piece table " + piece.PieceTable);
            else if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(piece.PiecePrefab))
                ZNetScene.instance.m_prefabs.Add(piece.PiecePrefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised each time the custom items and recipes have been put into a new ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();

        static ItemManager()
        {
            ZNetScene.Woke += scene => { foreach (var item in Instance.Items) AddTo(scene, item); };
            ObjectDB.Woke += db =>
            {
                foreach (var item in Instance.Items) AddTo(db, item);
                foreach (var recipe in Instance.recipes) AddTo(db, recipe);
                Main.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
            };
        }

        /// <summary>Keeps the item; it goes into ZNetScene and ObjectDB now if a world exists, else when one loads.</summary>
        public void AddItem(CustomItem customItem)
        {
            if (!customItem.ItemPrefab)
            {
                Main.Log.LogWarning("AddItem: the custom item has no prefab");
                return;
            }
            if (!Items.Contains(customItem)) Items.Add(customItem);
            if (ZNetScene.instance) AddTo(ZNetScene.instance, customItem);
            if (ObjectDB.instance) AddTo(ObjectDB.instance, customItem);
        }

        /// <summary>Keeps the recipe; it goes into ObjectDB now if a world exists, else when one loads.</summary>
        public void AddRecipe(CustomRecipe customRecipe)
        {
            if (!recipes.Contains(customRecipe)) recipes.Add(customRecipe);
            if (ObjectDB.instance) AddTo(ObjectDB.instance, customRecipe);
        }

        private static void AddTo(ZNetScene scene, CustomItem item)
        {
            if (!scene.m_prefabs.Contains(item.ItemPrefab)) scene.m_prefabs.Add(item.ItemPrefab);
        }

        private static void AddTo(ObjectDB db, CustomItem item)
        {
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
        }

        private static void AddTo(ObjectDB db, CustomRecipe recipe)
        {
            if (recipe.Resolve() && !db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }
    }

    public class LocalizationManager
    {
        /// <summary>The language the game stand-in plays in.</summary>
        internal const string GameLanguage = "English";

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization localization = new CustomLocalization();

        static LocalizationManager()
        {
            // A world may come with a new Localization: give it the translations again.
            ZNetScene.Woke += scene =>
            {
                if (Instance.localization.Translations.TryGetValue(GameLanguage, out var words))
                    foreach (var pair in words) Localization.instance.AddWord(pair.Key, pair.Value);
            };
        }

        public CustomLocalization GetLocalization() => localization;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>Nothing is drawn here: the icon is a blank sprite named after the target.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = target.name + "_icon" };
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = target.name;
            return sprite;
        }
    }

    public static class GUIManager
    {
        /// <summary>Host hook: true for a dedicated server (no graphics), false for a client.</summary>
        public static bool Headless;

        public static bool IsHeadless() => Headless;
    }
}
