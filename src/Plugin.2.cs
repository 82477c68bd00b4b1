using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace EvlaLio
{
    [BepInPlugin(Id, "EvlaLio", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "potato.farmer";
        public const string Version = "1.3.0";

        // The feeding trough.
        public const string TroughPiece = "piece_potato_trough";
        public const string TroughName = "$piece_potato_trough";
        private const string TroughDescription = "$piece_potato_trough_description";
        private const string TroughSection = "1 - Trough";

        // The roost.
        public const string RoostPiece = "piece_potato_roost";
        public const string RoostName = "$piece_potato_roost";
        private const string RoostDescription = "$piece_potato_roost_description";
        private const string RoostSection = "2 - Roost";

        // The mead cask.
        public const string CaskPiece = "piece_potato_cask";
        public const string CaskName = "$piece_potato_cask";
        private const string CaskDescription = "$piece_potato_cask_description";
        private const string CaskSection = "3 - Cask";

        // The salt lick.
        public const string LickPiece = "piece_potato_lick";
        public const string LickName = "$piece_potato_lick";
        private const string LickDescription = "$piece_potato_lick_description";
        private const string LickSection = "4 - Lick";

        // The hitching post.
        public const string PostPiece = "piece_potato_post";
        public const string PostName = "$piece_potato_post";
        private const string PostDescription = "$piece_potato_post_description";
        private const string PostSection = "5 - Post";

        internal static ManualLogSource Log;

        internal static ConfigEntry<int> TroughCapacity, RoostCapacity, RoostFlock, CaskBatches, PostAnimals;
        internal static ConfigEntry<bool> TroughEnabled, TroughShowFood, RoostEnabled, CaskEnabled, CaskMix, LickEnabled, PostEnabled;
        internal static ConfigEntry<float> TroughReach, RoostReach, LickReach, LickFedTime, PostRope;

        private static Piece troughPiece, roostPiece, caskPiece, lickPiece, postPiece;

        private void Awake()
        {
            Log = Logger;
            Assets.Dir = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "assets");

            var server = new ConfigurationManagerAttributes { IsAdminOnly = true };

            TroughEnabled = Config.Bind(TroughSection, "Enabled", true,
                new ConfigDescription("Show the feeding trough on the hammer. Troughs already built stay and keep working. Set by the server.", null, server));
            TroughCapacity = Config.Bind(TroughSection, "Capacity", 100,
                new ConfigDescription("How many food items one trough holds. Set by the server.", new AcceptableValueRange<int>(1, 500), server));
            TroughReach = Config.Bind(TroughSection, "Reach", 25f,
                new ConfigDescription("How far away (metres) hungry animals notice the trough and walk over to eat. 25 covers a big farm pen; animals on their own only look about 10 m for food. Set by the server.", new AcceptableValueRange<float>(5f, 60f), server));
            TroughShowFood = Config.Bind(TroughSection, "Show food in the bowl", true,
                "Show what is in the trough as food models in the bowl (only on your screen).");
            TroughEnabled.SettingChanged += (_, __) => { if (troughPiece) troughPiece.m_enabled = TroughEnabled.Value; };

            RoostEnabled = Config.Bind(RoostSection, "Enabled", true,
                new ConfigDescription("Show the roost on the hammer. Roosts already built stay and keep working. Set by the server.", null, server));
            RoostCapacity = Config.Bind(RoostSection, "Capacity", 60,
                new ConfigDescription("How many eggs one roost holds. Set by the server.", new AcceptableValueRange<int>(1, 500), server));
            RoostReach = Config.Bind(RoostSection, "Reach", 10f,
                new ConfigDescription("How far away (metres) the roost gathers eggs. Hens only breed with others within 10 m, so 10 covers a coop. Set by the server.", new AcceptableValueRange<float>(2f, 30f), server));
            RoostFlock = Config.Bind(RoostSection, "Flock size", 6,
                new ConfigDescription("With a fire near the roost, it hatches its eggs one at a time while there are fewer hens (and chicks) than this within its reach. 0 = never hatch. Set by the server.", new AcceptableValueRange<int>(0, 30), server));
            RoostEnabled.SettingChanged += (_, __) => { if (roostPiece) roostPiece.m_enabled = RoostEnabled.Value; };

            CaskEnabled = Config.Bind(CaskSection, "Enabled", true,
                new ConfigDescription("Show the cask on the hammer. Casks already built stay and keep working. Set by the server.", null, server));
            CaskBatches = Config.Bind(CaskSection, "Batches", 4,
                new ConfigDescription("How many mead bases one cask brews at once, each like a fermenter of its own. Set by the server.", new AcceptableValueRange<int>(1, 20), server));
            CaskMix = Config.Bind(CaskSection, "Mix mead bases", false,
                new ConfigDescription("Let one cask brew different mead bases at once. Off: a cask brews one kind at a time, until it's emptied. Set by the server.", null, server));
            CaskEnabled.SettingChanged += (_, __) => { if (caskPiece) caskPiece.m_enabled = CaskEnabled.Value; };

            LickEnabled = Config.Bind(LickSection, "Enabled", true,
                new ConfigDescription("Show the salt lick on the hammer. Licks already built stay and keep working. Set by the server.", null, server));
            LickFedTime = Config.Bind(LickSection, "Fed time", 2f,
                new ConfigDescription("Tamed animals near a lick stay fed this many times as long between meals (on top of any other mod that changes it). 1 = no change. Set by the server.", new AcceptableValueRange<float>(1f, 5f), server));
            LickReach = Config.Bind(LickSection, "Reach", 10f,
                new ConfigDescription("How far away (metres) the lick works. 10 covers a pen. Set by the server.", new AcceptableValueRange<float>(2f, 30f), server));
            LickEnabled.SettingChanged += (_, __) => { if (lickPiece) lickPiece.m_enabled = LickEnabled.Value; };

            PostEnabled = Config.Bind(PostSection, "Enabled", true,
                new ConfigDescription("Show the hitching post on the hammer. Posts already built stay and keep working. Set by the server.", null, server));
            PostAnimals = Config.Bind(PostSection, "Animals per post", 4,
                new ConfigDescription("How many tamed animals one post holds. Set by the server.", new AcceptableValueRange<int>(1, 10), server));
            PostRope = Config.Bind(PostSection, "Rope length", 4f,
                new ConfigDescription("How far (metres) a tied animal can wander from beside the post. Set by the server.", new AcceptableValueRange<float>(2f, 10f), server));
            PostEnabled.SettingChanged += (_, __) => { if (postPiece) postPiece.m_enabled = PostEnabled.Value; };

            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        }

        private static void AddPieces()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            var loc = LocalizationManager.Instance.GetLocalization();
            var lang = "English";
            var words = new Dictionary<string, string>
            {
                { TroughName.Substring(1), "Gullinbursti's Trough" },
                { TroughDescription.Substring(1), "A feeding trough blessed by Freyr's golden boar. Fill it with food and hungry animals nearby come to eat: taming, breeding and feeding all count." },
                { RoostName.Substring(1), "Gullinkambi's Roost" },
                { RoostDescription.Substring(1), "A nesting box watched over by Gullinkambi, the golden-combed rooster of Valhalla. Gathers the eggs your hens lay nearby, so they keep laying." },
                { CaskName.Substring(1), "Heiðrún's Cask" },
                { CaskDescription.Substring(1), "A great mead cask blessed by Heiðrún, the goat whose udder runs with mead in Valhalla. Brews several mead bases at once, each like a fermenter of its own. Needs a roof." },
                { LickName.Substring(1), "Auðhumla's Lick" },
                { PostName.Substring(1), "Sleipnir's Post" },
                { PostDescription.Substring(1), "A hitching post carved for Sleipnir, Odin's eight-legged horse. Bring a tamed animal that follows you and tie it here, and it stays put instead of wandering off." },
                { LickDescription.Substring(1), "A block of salt on carved stone, for Auðhumla, the first cow, who licked the first god out of the salt ice. Tamed animals nearby stay fed longer between meals." },
            };
            loc.AddTranslation(ref lang, words);

            try { AddTrough(); }
            catch (Exception ex) { Log.LogError("Couldn't add the feeding trough: " + ex); }

            try { AddRoost(); }
            catch (Exception ex) { Log.LogError("Couldn't add the roost: " + ex); }

            try { AddCask(); }
            catch (Exception ex) { Log.LogError("Couldn't add the cask: " + ex); }

            try { AddLick(); }
            catch (Exception ex) { Log.LogError("Couldn't add the salt lick: " + ex); }

            try { AddPost(); }
            catch (Exception ex) { Log.LogError("Couldn't add the hitching post: " + ex); }
        }

        private static void AddTrough()
        {
            var config = new PieceConfig
            {
                Name = TroughName,
                Description = TroughDescription,
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "forge",
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 0, true),
                    new RequirementConfig("Bronze", 2, 0, true),
                }
            };
            var piece = new CustomPiece(TroughPiece, "piece_table", config);
            if (!piece.PiecePrefab)
            {
                Log.LogWarning("The wooden table to build the trough from wasn't found; no trough this session.");
                return;
            }

            var mesh = Assets.LoadMesh("trough", toSize: 1.21f);
            if (!mesh) return;
            var look = new PieceLook("trough", 1f, 0.6f, "ironchest", null, -1f);
            var trough = piece.PiecePrefab;
            Rebuild(trough, mesh, look.Material);
            foreach (var c in MeshBoxes) AddBox(trough, c.Name, c.Center, c.Size, 1.21f);

            trough.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            trough.AddComponent<Trough>();
            troughPiece = piece.Piece;
            troughPiece.m_enabled = TroughEnabled.Value;
            if (!GUIManager.IsHeadless())
                troughPiece.m_icon = RenderManager.Instance.Render(trough, IconView(yaw: 25f, pitch: 30f));
            PieceManager.Instance.AddPiece(piece);
            Log.LogInfo("Feeding trough added to the hammer.");
        }

        private static readonly (string Name, Vector3 Center, Vector3 Size)[] MeshBoxes =
        {
            ("Floor", new Vector3(0f, 0.11f, 0f), new Vector3(1.52f, 0.215f, 0.52f)),
            ("Side", new Vector3(0f, 0.28f, 0.25f), new Vector3(1.52f, 0.14f, 0.06f)),
            ("Side", new Vector3(0f, 0.28f, -0.25f), new Vector3(1.52f, 0.14f, 0.06f)),
            ("End", new Vector3(0.88f, 0.25f, 0f), new Vector3(0.24f, 0.5f, 0.42f)),
            ("End", new Vector3(-0.88f, 0.25f, 0f), new Vector3(0.24f, 0.5f, 0.42f)),
        };

        private static void AddRoost()
        {
            var config = new PieceConfig
            {
                Name = RoostName,
                Description = RoostDescription,
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "forge",
                Requirements = new[]
                {
                    new RequirementConfig("FineWood", 10, 0, true),
                    new RequirementConfig("BlackMetal", 2, 0, true),
                }
            };
            var piece = new CustomPiece(RoostPiece, "piece_table", config);
            if (!piece.PiecePrefab)
            {
                Log.LogWarning("The wooden table to build the roost from wasn't found; no roost this session.");
                return;
            }

            var mesh = Assets.LoadMesh("roost", toSize: 1.3f);
            if (!mesh) return;
            var look = new PieceLook("roost", 1f, -1f, "BlackMetalChest_mat", null, 0f);
            var roost = piece.PiecePrefab;
            Rebuild(roost, mesh, look.Material);
            foreach (var c in RoostBoxes) AddBox(roost, c.Name, c.Center, c.Size, 1.3f);

            roost.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            roost.AddComponent<Roost>();
            roostPiece = piece.Piece;
            roostPiece.m_enabled = RoostEnabled.Value;
            if (!GUIManager.IsHeadless())
                roostPiece.m_icon = RenderManager.Instance.Render(roost, IconView(yaw: 25f, pitch: 25f));
            PieceManager.Instance.AddPiece(piece);
            Log.LogInfo("Roost added to the hammer.");
        }

        private static readonly (string Name, Vector3 Center, Vector3 Size)[] RoostBoxes =
        {
            ("Base", new Vector3(0f, 0.12f, 0f), new Vector3(1.5f, 0.245f, 0.5f)),
            ("Lid", new Vector3(0f, 0.52f, 0f), new Vector3(1.6f, 0.19f, 0.64f)),
            ("Back", new Vector3(0f, 0.335f, -0.19f), new Vector3(1.5f, 0.19f, 0.09f)),
            ("Side", new Vector3(0.715f, 0.335f, 0f), new Vector3(0.07f, 0.19f, 0.45f)),
            ("Side", new Vector3(-0.715f, 0.335f, 0f), new Vector3(0.07f, 0.19f, 0.45f)),
            ("End", new Vector3(0.85f, 0.42f, 0f), new Vector3(0.2f, 0.84f, 0.22f)),
            ("End", new Vector3(-0.85f, 0.42f, 0f), new Vector3(0.2f, 0.84f, 0.22f)),
        };

        private static void AddCask()
        {
            var config = new PieceConfig
            {
                Name = CaskName,
                Description = CaskDescription,
                PieceTable = "Hammer",
                Category = "Crafting",
                CraftingStation = "forge",
                Requirements = new[]
                {
                    new RequirementConfig("FineWood", 30, 0, true),
                    new RequirementConfig("BlackMetal", 6, 0, true),
                    new RequirementConfig("Tar", 4, 0, true),
                    new RequirementConfig("IronNails", 20, 0, true),
                }
            };
            var piece = new CustomPiece(CaskPiece, "piece_table", config);
            if (!piece.PiecePrefab)
            {
                Log.LogWarning("The wooden table to build the cask from wasn't found; no cask this session.");
                return;
            }

            var mesh = Assets.LoadMesh("cask", toSize: 1.5f);
            if (!mesh) return;
            var look = new PieceLook("cask", 1f, -1f, "BlackMetalChest_mat", null, 0f);
            var cask = piece.PiecePrefab;
            var model = Rebuild(cask, mesh, look.Material);

            // The hoops, as a child of the barrel model.
            var hoops = Assets.LoadMesh("caskhoops", toSize: 1.5f);
            if (hoops)
            {
                var part = new GameObject("Hoops") { layer = cask.layer };
                part.transform.SetParent(model.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = hoops;
                part.AddComponent<MeshRenderer>().sharedMaterial = new PieceLook("caskhoops", 1f, -1f, "BlackMetalChest_mat", null, 0f).Material;
            }
            foreach (var c in CaskBoxes) AddBox(cask, c.Name, c.Center, c.Size, 1.5f);

            cask.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            cask.AddComponent<Cask>();

            caskPiece = piece.Piece;
            caskPiece.m_enabled = CaskEnabled.Value;
            if (!GUIManager.IsHeadless())
                caskPiece.m_icon = RenderManager.Instance.Render(cask, IconView(yaw: 55f, pitch: 15f));
            PieceManager.Instance.AddPiece(piece);
            Log.LogInfo("Cask added to the hammer.");
        }

        private static readonly (string Name, Vector3 Center, Vector3 Size)[] CaskBoxes =
        {
            ("Barrel", new Vector3(0.055f, 1.19f, 0f), new Vector3(1.71f, 1.78f, 1.81f)),
            ("Cradle", new Vector3(0.064f, 0.2f, 0f), new Vector3(1.87f, 0.4f, 1.64f)),
        };

        // An icon view of a piece: pitch down, then turn.
        private static Quaternion IconView(float yaw, float pitch)
        {
            return Quaternion.Euler(pitch, 0, 0) * Quaternion.Euler(0, yaw, 0);
        }

        private static void AddLick()
        {
            var config = new PieceConfig
            {
                Name = LickName,
                Description = LickDescription,
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "forge",
                Requirements = new[]
                {
                    new RequirementConfig("Stone", 10, 0, true),
                    new RequirementConfig("Flint", 4, 0, true),
                    new RequirementConfig("Tin", 2, 0, true),
                }
            };
            var piece = new CustomPiece(LickPiece, "piece_table", config);
            if (!piece.PiecePrefab)
            {
                Log.LogWarning("The wooden table to build the salt lick from wasn't found; no salt lick this session.");
                return;
            }

            var mesh = Assets.LoadMesh("lick", toSize: 1.0f);
            if (!mesh) return;
            var look = new PieceLook("lick", 1f, 0f, "ironchest", null, -1f);
            var lick = piece.PiecePrefab;
            Rebuild(lick, mesh, look.Material);
            foreach (var c in LickBoxes) AddBox(lick, c.Name, c.Center, c.Size, 1.0f);

            lick.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
            lick.AddComponent<Lick>();

            lickPiece = piece.Piece;
            lickPiece.m_enabled = LickEnabled.Value;
            if (!GUIManager.IsHeadless())
                lickPiece.m_icon = RenderManager.Instance.Render(lick, IconView(yaw: 25f, pitch: 15f));
            PieceManager.Instance.AddPiece(piece);
            Log.LogInfo("Salt lick added to the hammer.");
        }

        private static readonly (string Name, Vector3 Center, Vector3 Size)[] LickBoxes =
        {
            ("Base", new Vector3(0f, 0.225f, 0f), new Vector3(1f, 0.45f, 0.78f)),
            ("Back", new Vector3(0.01f, 0.79f, -0.31f), new Vector3(0.72f, 0.7f, 0.17f)),
        };

        private static void AddPost()
        {
            var config = new PieceConfig
            {
                Name = PostName,
                Description = PostDescription,
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "forge",
                Requirements = new[]
                {
                    new RequirementConfig("RoundLog", 4, 0, true),
                    new RequirementConfig("Bronze", 1, 0, true),
                }
            };
            var piece = new CustomPiece(PostPiece, "piece_table", config);
            if (!piece.PiecePrefab)
            {
                Log.LogWarning("The wooden table to build the hitching post from wasn't found; no hitching post this session.");
                return;
            }

            var mesh = Assets.LoadMesh("post", toSize: 1.0f);
            if (!mesh) return;
            var look = new PieceLook("post", 1f, 0.6f, "ironchest", null, -1f);
            var post = piece.PiecePrefab;
            Rebuild(post, mesh, look.Material);
            foreach (var c in PostBoxes) AddBox(post, c.Name, c.Center, c.Size, 1.0f);

            post.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            post.AddComponent<Post>();

            postPiece = piece.Piece;
            postPiece.m_enabled = PostEnabled.Value;
            if (!GUIManager.IsHeadless())
                postPiece.m_icon = RenderManager.Instance.Render(post, IconView(yaw: 20f, pitch: 10f));
            PieceManager.Instance.AddPiece(piece);
            Log.LogInfo("Hitching post added to the hammer.");
        }

        private static readonly (string Name, Vector3 Center, Vector3 Size)[] PostBoxes =
        {
            ("Pole", new Vector3(0f, 1f, 0f), new Vector3(0.32f, 2f, 0.32f)),
            ("Rings", new Vector3(0f, 1.5f, 0f), new Vector3(0.72f, 0.4f, 0.1f)),
        };

        // Strips the base piece down to its ZNetView, Piece and WearNTear and gives it our model.
        private static GameObject Rebuild(GameObject prefab, Mesh mesh, Material material)
        {
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var comp in prefab.GetComponents<Component>())
            {
                if (comp is Transform || comp is ZNetView || comp is Piece || comp is WearNTear) continue;
                Log.LogDebug("Removing the base piece's " + comp.GetType().Name);
                UnityEngine.Object.DestroyImmediate(comp);
            }

            var model = new GameObject("Model");
            model.layer = prefab.layer;
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;

            var piece = prefab.GetComponent<Piece>();
            piece.m_comfort = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;
            piece.m_primaryTarget = false;

            var wear = prefab.GetComponent<WearNTear>();
            wear.m_new = wear.m_worn = wear.m_broken = model;
            wear.m_fragmentRoots = null;
            wear.m_autoCreateFragments = false;
            return model;
        }

        private static void AddBox(GameObject prefab, string name, Vector3 center, Vector3 size, float scale)
        {
            center *= scale;
            size *= scale;
            var child = new GameObject(name) { layer = prefab.layer };
            child.transform.SetParent(prefab.transform, false);
            var box = child.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }
    }
}
