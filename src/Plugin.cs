/*
 * Registers six farm pieces on the hammer, along with their settings. Awake reads carried-over
 * values through ConfigMove, binds every setting, passes the carried values to ConfigMove.Apply,
 * applies the Harmony patches and then waits for the vanilla prefabs. AddPieces adds English names
 * and calls one Add method per piece, each inside its own try block. Every Add method clones the
 * vanilla wooden table, strips it with Rebuild, adds a loaded mesh and box colliders from AddBox,
 * attaches the piece's behaviour component and renders an icon. Each resulting Piece is kept in a
 * static field, so the SettingChanged handler for its Enabled setting can show or hide it on the
 * hammer at any time.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvlaLio;

/// <summary>
///     Farm pieces for the hammer: a feeding trough, a roost, a mead cask, a salt lick,
///     a hitching post and a jerky drying rack.
/// </summary>
[BepInPlugin(Id, "EvlaLio", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Id is both the plugin GUID and the Harmony instance id in Awake, so this plugin's patches
    /// are grouped under it.
    /// </summary>
    public const string Id = "potato.farmer";
    /// <summary>
    /// With VersionStrictness.Minor, the network check compares this version up to its minor part:
    /// 1.4.x builds accept each other, but a 1.5 build does not.
    /// </summary>
    public const string Version = "1.4.1";

    // the pieces' prefab names and translation tokens
    public const string TroughPiece = "piece_potato_trough";
    /// <summary>
    /// Each Name and Description starts with $, so the game looks it up as a translation token; the
    /// English text for each token is registered in AddPieces.
    /// </summary>
    public const string TroughName = "$piece_potato_trough";
    private const string TroughDescription = "$piece_potato_trough_description";

    public const string RoostPiece = "piece_potato_roost";
    public const string RoostName = "$piece_potato_roost";
    private const string RoostDescription = "$piece_potato_roost_description";

    public const string CaskPiece = "piece_potato_cask";
    public const string CaskName = "$piece_potato_cask";
    private const string CaskDescription = "$piece_potato_cask_description";

    public const string LickPiece = "piece_potato_lick";
    public const string LickName = "$piece_potato_lick";
    private const string LickDescription = "$piece_potato_lick_description";

    public const string PostPiece = "piece_potato_post";
    public const string PostName = "$piece_potato_post";
    private const string PostDescription = "$piece_potato_post_description";

    public const string RackPiece = "piece_potato_rack";
    public const string RackName = "$piece_potato_rack";
    private const string RackDescription = "$piece_potato_rack_description";

    /// <summary>
    /// Every setting lives in this one section; other section names appear only as keys passed to
    /// ConfigMove.Apply.
    /// </summary>
    private const string Section = "1 - Pieces";

    /// <summary>
    /// Assigned first thing in Awake, before anything below can log.
    /// </summary>
    internal static ManualLogSource Log = null!;

    // the settings
    internal static ConfigEntry<int> TroughCapacity = null!;
    internal static ConfigEntry<int> RoostCapacity = null!;
    internal static ConfigEntry<int> RoostFlock = null!;
    internal static ConfigEntry<int> CaskBatches = null!;
    internal static ConfigEntry<int> PostAnimals = null!;
    /// <summary>
    /// Bound in Awake. Every entry except TroughShowFood carries the admin-only attributes, so its
    /// value comes from the server.
    /// </summary>
    internal static ConfigEntry<bool> TroughEnabled = null!, TroughShowFood = null!;
    internal static ConfigEntry<bool> RoostEnabled = null!;
    internal static ConfigEntry<bool> CaskEnabled = null!, CaskMix = null!;
    internal static ConfigEntry<bool> LickEnabled = null!;
    internal static ConfigEntry<bool> PostEnabled = null!;
    internal static ConfigEntry<bool> RackEnabled = null!;
    internal static ConfigEntry<float> TroughReach = null!;
    internal static ConfigEntry<float> RoostReach = null!;
    internal static ConfigEntry<float> LickReach = null!, LickFedTime = null!;
    internal static ConfigEntry<float> PostRope = null!, RackTime = null!;

    // the pieces' prefabs, for switching them on and off as the settings change
    private static Piece? troughPiece, roostPiece, caskPiece, lickPiece, postPiece, rackPiece;

    private void Awake()
    {
        Log = Logger;
        // Assets are looked up in an assets folder next to the plugin's file. If the location has
        // no directory part, the fallback is a bare relative assets path.
        Assets.Dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location) ?? "", "assets");
        // Read is called before any Config.Bind, and its result is used only after every entry
        // below has been bound.
        var carried = ConfigMove.Read(Config.ConfigFilePath);

        // Jotunn syncs entries carrying IsAdminOnly from the server to clients and locks them for
        // non-admins. This one attributes object is shared by every server-set entry.
        var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

        TroughEnabled = Config.Bind(Section, "Trough", true,
            new ConfigDescription("Show the feeding trough on the hammer. Troughs " +
                "already built stay and keep working. Set by the server.", null, adminOnly));
        // AcceptableValueRange makes BepInEx clamp an out-of-range value into 1 to 500; for
        // example, 900 in the file becomes 500.
        TroughCapacity = Config.Bind(Section, "Trough capacity", 100,
            new ConfigDescription("How many food items one trough holds. Set by the server.",
                new AcceptableValueRange<int>(1, 500), adminOnly));
        TroughReach = Config.Bind(Section, "Trough reach", 25f,
            new ConfigDescription("How far away (metres) hungry animals notice the trough and " +
                "walk over to eat. 25 covers a big farm pen; animals on their own only look " +
                "about 10 m for food. Set by the server.",
                new AcceptableValueRange<float>(5f, 60f), adminOnly));
        // Bound without the admin-only attributes, so each player keeps their own value.
        TroughShowFood = Config.Bind(Section, "Trough food in the bowl", true,
            "Show what is in the trough as food models in the bowl (only on your screen).");
        // Changing the setting flips m_enabled on the stored prefab Piece, which decides whether
        // the hammer offers the trough; built troughs are not touched. The Unity null check skips
        // the change before AddPieces has run, or if AddTrough returned early and troughPiece was
        // never set.
        TroughEnabled.SettingChanged += (_, _) =>
        {
            if (troughPiece) troughPiece!.m_enabled = TroughEnabled.Value;
        };

        RoostEnabled = Config.Bind(Section, "Roost", true,
            new ConfigDescription("Show the roost on the hammer. Roosts already built stay and " +
                "keep working. Set by the server.", null, adminOnly));
        RoostCapacity = Config.Bind(Section, "Roost capacity", 60,
            new ConfigDescription("How many eggs one roost holds. Set by the server.",
                new AcceptableValueRange<int>(1, 500), adminOnly));
        RoostReach = Config.Bind(Section, "Roost reach", 10f,
            new ConfigDescription("How far away (metres) the roost gathers eggs. Hens only breed " +
                "with others within 10 m, so 10 covers a coop. Set by the server.",
                new AcceptableValueRange<float>(2f, 30f), adminOnly));
        // Unlike the other counts, the range here starts at 0.
        RoostFlock = Config.Bind(Section, "Roost flock size", 6,
            new ConfigDescription("With a fire near the roost, it hatches its eggs one at a time " +
                "while there are fewer hens (and chicks) than this within its reach. " +
                "0 = never hatch. Set by the server.",
                new AcceptableValueRange<int>(0, 30), adminOnly));
        // Same pattern as the trough handler: only the stored prefab's m_enabled changes.
        RoostEnabled.SettingChanged += (_, _) =>
        {
            if (roostPiece) roostPiece!.m_enabled = RoostEnabled.Value;
        };

        CaskEnabled = Config.Bind(Section, "Cask", true,
            new ConfigDescription("Show the cask on the hammer. Casks already built stay and " +
                "keep working. Set by the server.", null, adminOnly));
        CaskBatches = Config.Bind(Section, "Cask batches", 4,
            new ConfigDescription("How many mead bases one cask brews at once, each like a " +
                "fermenter of its own. Set by the server.", new AcceptableValueRange<int>(1, 20),
                adminOnly));
        CaskMix = Config.Bind(Section, "Cask mixes mead bases", false,
            new ConfigDescription("Let one cask brew different mead bases at once. Off: a cask " +
                "brews one kind at a time, until it's emptied. Set by the server.", null,
                adminOnly));
        CaskEnabled.SettingChanged += (_, _) =>
        {
            if (caskPiece) caskPiece!.m_enabled = CaskEnabled.Value;
        };

        LickEnabled = Config.Bind(Section, "Lick", true,
            new ConfigDescription("Show the salt lick on the hammer. Licks already built stay and keep " +
                "working. Set by the server.", null, adminOnly));
        LickFedTime = Config.Bind(Section, "Lick fed time", 2f,
            new ConfigDescription("Tamed animals near a lick stay fed this many times as long between " +
                "meals (on top of any other mod that changes it). 1 = no change. Set by the server.",
                new AcceptableValueRange<float>(1f, 5f), adminOnly));
        LickReach = Config.Bind(Section, "Lick reach", 10f,
            new ConfigDescription("How far away (metres) the lick works. 10 covers a pen. Set by the server.",
                new AcceptableValueRange<float>(2f, 30f), adminOnly));
        LickEnabled.SettingChanged += (_, _) =>
        {
            if (lickPiece) lickPiece!.m_enabled = LickEnabled.Value;
        };

        PostEnabled = Config.Bind(Section, "Post", true,
            new ConfigDescription("Show the hitching post on the hammer. Posts already built stay and " +
                "keep working. Set by the server.", null, adminOnly));
        PostAnimals = Config.Bind(Section, "Post animals", 4,
            new ConfigDescription("How many tamed animals one post holds. Set by the server.",
                new AcceptableValueRange<int>(1, 10), adminOnly));
        PostRope = Config.Bind(Section, "Post rope length", 4f,
            new ConfigDescription("How far (metres) a tied animal can wander from beside the post. " +
                "Set by the server.", new AcceptableValueRange<float>(2f, 10f), adminOnly));
        PostEnabled.SettingChanged += (_, _) =>
        {
            if (postPiece) postPiece!.m_enabled = PostEnabled.Value;
        };

        RackEnabled = Config.Bind(Section, "Rack", true,
            new ConfigDescription("Show the jerky drying rack on the hammer. Racks already built stay " +
                "and keep working. Set by the server.", null, adminOnly));
        RackTime = Config.Bind(Section, "Rack drying time", 20f,
            new ConfigDescription("How many minutes one hook takes to dry its meat and honey into two " +
                "jerky. All nine hooks dry at the same time. Set by the server.",
                new AcceptableValueRange<float>(1f, 120f), adminOnly));
        // As with the other pieces, a missing rackPiece makes this a no-op.
        RackEnabled.SettingChanged += (_, _) =>
        {
            if (rackPiece) rackPiece!.m_enabled = RackEnabled.Value;
        };

        // settings people kept from the old file
        ConfigMove.Apply(Config, carried, new()
        {
            ["1 - Trough|Enabled"] = TroughEnabled,
            ["1 - Trough|Capacity"] = TroughCapacity,
            ["1 - Trough|Reach"] = TroughReach,
            ["1 - Trough|Show food in the bowl"] = TroughShowFood,
            ["2 - Roost|Enabled"] = RoostEnabled,
            ["2 - Roost|Capacity"] = RoostCapacity,
            ["2 - Roost|Reach"] = RoostReach,
            ["2 - Roost|Flock size"] = RoostFlock,
            ["3 - Cask|Enabled"] = CaskEnabled,
            ["3 - Cask|Batches"] = CaskBatches,
            ["3 - Cask|Mix mead bases"] = CaskMix,
            ["4 - Lick|Enabled"] = LickEnabled,
            ["4 - Lick|Fed time"] = LickFedTime,
            ["4 - Lick|Reach"] = LickReach,
            ["5 - Post|Enabled"] = PostEnabled,
            ["5 - Post|Animals per post"] = PostAnimals,
            ["5 - Post|Rope length"] = PostRope,
        });

        // PatchAll applies every Harmony patch class in this assembly under Id. It runs after all
        // the entries are bound, so any patch reading these static fields finds them assigned.
        new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
        // The pieces can only be built once the vanilla prefabs exist, because each one clones
        // piece_table.
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        // Rack.LogPairs runs when Jotunn raises OnItemsRegistered.
        ItemManager.OnItemsRegistered += Rack.LogPairs;
    }

    /// <summary>
    /// Runs when the vanilla prefabs become available. It registers English text for all names and
    /// descriptions, then adds the pieces one after another.
    /// </summary>
    private static void AddPieces()
    {
        // Unsubscribing first means a later raise of the event does not add the pieces a second
        // time.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

        // the names on the hammer
        var lang = LocalizationManager.Instance.GetLocalization();
        // Only English strings are registered. Each key is its token minus the leading $; for
        // example, $piece_potato_roost is registered under piece_potato_roost.
        const string language = "English";
        lang.AddTranslation(language, new Dictionary<string, string>
        {
            [TroughName.Substring(1)] = "Gullinbursti's Trough",
            [TroughDescription.Substring(1)] = "A feeding trough blessed by Freyr's golden boar. Fill it " +
                "with food and hungry animals nearby come to eat: taming, breeding and feeding all " +
                "count.",
            [RoostName.Substring(1)] = "Gullinkambi's Roost",
            [RoostDescription.Substring(1)] = "A nesting box watched over by Gullinkambi, the " +
                "golden-combed rooster of Valhalla. Gathers the eggs your hens lay nearby, so they " +
                "keep laying.",
            [CaskName.Substring(1)] = "Heiðrún's Cask",
            [CaskDescription.Substring(1)] = "A great mead cask blessed by Heiðrún, the goat whose udder " +
                "runs with mead in Valhalla. Brews several mead bases at once, each like a " +
                "fermenter of its own. Needs a roof.",
            [LickName.Substring(1)] = "Auðhumla's Lick",
            [PostName.Substring(1)] = "Sleipnir's Post",
            [PostDescription.Substring(1)] = "A hitching post carved for Sleipnir, Odin's eight-legged horse. " +
                "Bring a tamed animal that follows you and tie it here, and it stays put instead of " +
                "wandering off.",
            [LickDescription.Substring(1)] = "A block of salt on carved stone, for Auðhumla, the first cow, " +
                "who licked the first god out of the salt ice. Tamed animals nearby stay fed longer " +
                "between meals.",
            [RackName.Substring(1)] = "Læraðr's Rack",
            [RackDescription.Substring(1)] = "A drying rack of Yggdrasil wood, named for Læraðr, the tree on " +
                "Valhalla's roof. Hang raw meat with honey on its nine hooks and it slowly dries into " +
                "jerky.",
        });

        // Each piece has its own try block, so an exception in one is logged and the remaining
        // pieces are still added.
        try { AddTrough(); }
        catch (Exception e) { Log.LogError("Couldn't add the feeding trough: " + e); }

        try { AddRoost(); }
        catch (Exception e) { Log.LogError("Couldn't add the roost: " + e); }

        try { AddCask(); }
        catch (Exception e) { Log.LogError("Couldn't add the cask: " + e); }

        try { AddLick(); }
        catch (Exception e) { Log.LogError("Couldn't add the salt lick: " + e); }

        try { AddPost(); }
        catch (Exception e) { Log.LogError("Couldn't add the hitching post: " + e); }

        // The jerky items are added just before the drying rack, in a block of their own, so a
        // failure there still lets AddRack run.
        try { Jerky.AddAll(); }
        catch (Exception e) { Log.LogError("Couldn't add the jerkies: " + e); }

        try { AddRack(); }
        catch (Exception e) { Log.LogError("Couldn't add the drying rack: " + e); }
    }

    /// <summary>
    ///     The feeding trough, built from the vanilla wooden table: its mesh, material and
    ///     colliders are replaced, and what it doesn't need is taken away.
    /// </summary>
    private static void AddTrough()
    {
        // CustomPiece clones the vanilla prefab named piece_table under the new name and applies
        // the PieceConfig; recover: true gives the materials back when the piece is deconstructed.
        var custom = new CustomPiece(TroughPiece, "piece_table", new PieceConfig
        {
            Name = TroughName,
            Description = TroughDescription,
            PieceTable = "Hammer",
            Category = "Furniture",
            CraftingStation = "forge",
            Requirements =
            [
                new RequirementConfig("Wood", 10, recover: true),
                new RequirementConfig("Bronze", 2, recover: true),
            ],
        });

        // PiecePrefab is null when the base prefab couldn't be cloned. Returning here leaves
        // troughPiece unset and adds nothing to the hammer.
        if (!custom.PiecePrefab)
        {
            Log.LogWarning("The wooden table to build the trough from wasn't found; no trough this session.");
            return;
        }

        // Trough.Size (1.21) is also the scale passed to every AddBox below, which keeps the
        // colliders in step with the mesh. A null mesh ends the method without adding the piece,
        // and troughPiece stays null.
        var mesh = Assets.LoadMesh("trough", Trough.Size);
        if (!mesh) return;

        var look = new PieceLook("trough", brightness: 1, shine: 0.6f, templateName: "ironchest");
        var prefab = custom.PiecePrefab!;
        // Rebuild must run before the AddBox calls, because it destroys every child of the prefab
        // and would take the collider objects with it.
        Rebuild(prefab, mesh, look.Material);

        // the collider is the trough itself
        AddBox(prefab, "Floor", new Vector3(0, 0.110f, 0), new Vector3(1.52f, 0.215f, 0.52f), Trough.Size);
        // Worked example for the floor above: centre (0, 0.110, 0) and size (1.52, 0.215, 0.52)
        // times 1.21 give centre (0, 0.1331, 0) and size (1.8392, 0.26015, 0.6292). This side and
        // the next mirror each other at z = ±0.25.
        AddBox(prefab, "Side", new Vector3(0, 0.280f, +0.25f), new Vector3(1.52f, 0.140f, 0.06f), Trough.Size);
        AddBox(prefab, "Side", new Vector3(0, 0.280f, -0.25f), new Vector3(1.52f, 0.140f, 0.06f), Trough.Size);
        AddBox(prefab, "End", new Vector3(+0.88f, 0.250f, 0), new Vector3(0.24f, 0.50f, 0.42f), Trough.Size);
        AddBox(prefab, "End", new Vector3(-0.88f, 0.250f, 0), new Vector3(0.24f, 0.50f, 0.42f), Trough.Size);

        // Rebuild keeps WearNTear, so this lookup finds it. The material type is set explicitly:
        // Wood here, and Stone for the lick.
        var wnt = prefab.GetComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Wood;

        // The Trough component is added after Rebuild, so Rebuild's component sweep can't remove
        // it.
        prefab.AddComponent<Trough>();

        // Stored before AddPiece so the TroughEnabled handler can reach this prefab's Piece. The
        // current value is applied here because the handler only fires on later changes.
        troughPiece = custom.Piece;
        troughPiece!.m_enabled = TroughEnabled.Value;
        // No icon is rendered on a headless server. IconView(25, 30) turns the model 25° about the
        // vertical axis, then tilts it 30°.
        if (!GUIManager.IsHeadless()) troughPiece.m_icon =
            RenderManager.Instance.Render(prefab, IconView(25, 30));

        // AddPiece hands the configured piece to Jotunn, which puts it on the Hammer under its
        // category.
        PieceManager.Instance.AddPiece(custom);
        Log.LogInfo("Feeding trough added to the hammer.");
    }

    /// <summary>
    ///     The roost, a nesting box built from the vanilla wooden table.
    /// </summary>
    private static void AddRoost()
    {
        var custom = new CustomPiece(RoostPiece, "piece_table", new PieceConfig
        {
            Name = RoostName,
            Description = RoostDescription,
            PieceTable = "Hammer",
            Category = "Furniture",
            CraftingStation = "forge",
            Requirements =
            [
                new RequirementConfig("FineWood", 10, recover: true),
                new RequirementConfig("BlackMetal", 2, recover: true),
            ],
        });

        if (!custom.PiecePrefab)
        {
            Log.LogWarning("The wooden table to build the roost from wasn't found; no roost this session.");
            return;
        }

        var mesh = Assets.LoadMesh("roost", Roost.Size);
        if (!mesh) return;

        var look = new PieceLook("roost", 1, -1, "BlackMetalChest_mat", null, 0);
        var prefab = custom.PiecePrefab!;
        Rebuild(prefab, mesh, look.Material);

        // the case and the lifted lid
        AddBox(prefab, "Base", new Vector3(0, 0.120f, 0), new Vector3(1.50f, 0.245f, 0.50f), Roost.Size);
        // The lid box is wider and deeper than the base (1.60 × 0.64 against 1.50 × 0.50) and sits
        // higher, so it overhangs the body on all sides.
        AddBox(prefab, "Lid", new Vector3(0, 0.520f, 0), new Vector3(1.60f, 0.190f, 0.64f), Roost.Size);
        AddBox(prefab, "Back", new Vector3(0, 0.335f, -0.19f), new Vector3(1.50f, 0.190f, 0.09f), Roost.Size);
        AddBox(prefab, "Side", new Vector3(+0.715f, 0.335f, 0), new Vector3(0.07f, 0.190f, 0.45f), Roost.Size);
        AddBox(prefab, "Side", new Vector3(-0.715f, 0.335f, 0), new Vector3(0.07f, 0.190f, 0.45f), Roost.Size);
        // The end posts are the tallest boxes. Centred at 0.42 with a height of 0.84, they run
        // from 0 to 0.84 before the 1.3 scale and up to 1.092 after it.
        AddBox(prefab, "End", new Vector3(+0.850f, 0.420f, 0), new Vector3(0.20f, 0.840f, 0.22f), Roost.Size);
        AddBox(prefab, "End", new Vector3(-0.850f, 0.420f, 0), new Vector3(0.20f, 0.840f, 0.22f), Roost.Size);

        var wnt = prefab.GetComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Wood;

        // As with the trough, the behaviour component is added after Rebuild has swept the table's
        // components.
        prefab.AddComponent<Roost>();

        roostPiece = custom.Piece;
        // The current Enabled value is applied at creation, and the handler in Awake covers later
        // changes.
        roostPiece!.m_enabled = RoostEnabled.Value;
        if (!GUIManager.IsHeadless()) roostPiece.m_icon =
            RenderManager.Instance.Render(prefab, IconView(25, 25));

        PieceManager.Instance.AddPiece(custom);
        Log.LogInfo("Roost added to the hammer.");
    }

    /// <summary>
    ///     The cask, a mead cask with its hoops as a second mesh. The brewing itself is
    ///     done by <see cref="Cask"/>.
    /// </summary>
    private static void AddCask()
    {
        var custom = new CustomPiece(CaskPiece, "piece_table", new PieceConfig
        {
            Name = CaskName,
            Description = CaskDescription,
            PieceTable = "Hammer",
            Category = "Crafting",
            CraftingStation = "forge",
            Requirements =
            [
                new RequirementConfig("FineWood", 30, recover: true),
                new RequirementConfig("BlackMetal", 6, recover: true),
                new RequirementConfig("Tar", 4, recover: true),
                new RequirementConfig("IronNails", 20, recover: true),
            ],
        });

        if (!custom.PiecePrefab)
        {
            Log.LogWarning("The wooden table to build the cask from wasn't found; no cask this session.");
            return;
        }

        var mesh = Assets.LoadMesh("cask", Cask.Size);
        if (!mesh) return;

        // the hoops are their own mesh and material
        var look = new PieceLook("cask", 1, -1, "BlackMetalChest_mat", null, 0);
        var prefab = custom.PiecePrefab!;
        // Rebuild returns the Model child, which is needed here so the hoops can be parented under
        // it.
        var model = Rebuild(prefab, mesh, look.Material);

        // A missing hoops mesh only drops the hoops; the cask itself is still built.
        var hoops = Assets.LoadMesh("caskhoops", Cask.Size);
        if (hoops)
        {
            // The hoops object shares the prefab's layer and is parented with worldPositionStays
            // false. It therefore sits at the model's origin, matching the body mesh loaded at the
            // same 1.5 scale.
            var ring = new GameObject("Hoops") { layer = prefab.layer };
            ring.transform.SetParent(model.transform, false);
            ring.AddComponent<MeshFilter>().sharedMesh = hoops;
            ring.AddComponent<MeshRenderer>().sharedMaterial =
                new PieceLook("caskhoops", 1, -1, "BlackMetalChest_mat", null, 0)
                    .Material;
        }

        // the barrel covers the body, and the cradle is the foot it stands on
        AddBox(prefab, "Barrel", new Vector3(0.055f, 1.190f, 0), new Vector3(1.710f, 1.780f, 1.810f), Cask.Size);
        // Before scaling, the barrel box spans y from 0.30 to 2.08 and overlaps the cradle, which
        // covers 0 to 0.40. Times 1.5, that becomes 0.45 to 3.12 and 0 to 0.60.
        AddBox(prefab, "Cradle", new Vector3(0.064f, 0.200f, 0), new Vector3(1.870f, 0.400f, 1.640f), Cask.Size);

        var wnt = prefab.GetComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Wood;

        // The Cask component on each built cask does the brewing; the batch count and mixing come
        // from CaskBatches and CaskMix.
        prefab.AddComponent<Cask>();

        caskPiece = custom.Piece;
        caskPiece!.m_enabled = CaskEnabled.Value;
        if (!GUIManager.IsHeadless()) caskPiece.m_icon =
            RenderManager.Instance.Render(prefab, IconView(55, 15));

        PieceManager.Instance.AddPiece(custom);
        Log.LogInfo("Cask added to the hammer.");
    }

    /// <summary>
    /// Quaternion products apply right to left, so the yaw about Y is applied first and the pitch
    /// about X second. Swapping the factors would tilt first and then spin about the vertical axis,
    /// giving a different view.
    /// </summary>
    private static Quaternion IconView(float yaw, float pitch) =>
        Quaternion.Euler(pitch, 0, 0) * Quaternion.Euler(0, yaw, 0);

    /// <summary>The salt lick, a block of salt on carved stone.</summary>
    private static void AddLick()
    {
        var custom = new CustomPiece(LickPiece, "piece_table", new PieceConfig
        {
            Name = LickName,
            Description = LickDescription,
            PieceTable = "Hammer",
            Category = "Furniture",
            CraftingStation = "forge",
            Requirements =
            [
                new RequirementConfig("Stone", 10, recover: true),
                new RequirementConfig("Flint", 4, recover: true),
                new RequirementConfig("Tin", 2, recover: true),
            ],
        });

        if (!custom.PiecePrefab)
        {
            Log.LogWarning("The wooden table to build the salt lick from wasn't found; no salt lick this session.");
            return;
        }

        // The lick uses scale 1, so the box numbers below are already in final units.
        var mesh = Assets.LoadMesh("lick", Lick.Size);
        if (!mesh) return;

        var look = new PieceLook("lick", brightness: 1, shine: 0, templateName: "ironchest");
        var prefab = custom.PiecePrefab!;
        Rebuild(prefab, mesh, look.Material);

        AddBox(prefab, "Base", new Vector3(0, 0.225f, 0), new Vector3(1.00f, 0.450f, 0.78f), Lick.Size);
        // The base fills 0 to 0.45 above the ground. This back block rises from 0.44 to 1.14 at z
        // = −0.31, just touching the top of the base.
        AddBox(prefab, "Back", new Vector3(0.010f, 0.790f, -0.310f), new Vector3(0.72f, 0.700f, 0.17f), Lick.Size);

        var wnt = prefab.GetComponent<WearNTear>();
        // Stone, unlike every other piece here, which is set to Wood.
        wnt.m_materialType = WearNTear.MaterialType.Stone;

        prefab.AddComponent<Lick>();

        lickPiece = custom.Piece;
        // As with the other pieces, the setting is applied now and the handler in Awake covers
        // later changes.
        lickPiece!.m_enabled = LickEnabled.Value;
        if (!GUIManager.IsHeadless()) lickPiece.m_icon =
            RenderManager.Instance.Render(prefab, IconView(25, 15));

        PieceManager.Instance.AddPiece(custom);
        Log.LogInfo("Salt lick added to the hammer.");
    }

    /// <summary>The hitching post, where tamed animals can be tied.</summary>
    private static void AddPost()
    {
        var custom = new CustomPiece(PostPiece, "piece_table", new PieceConfig
        {
            Name = PostName,
            Description = PostDescription,
            PieceTable = "Hammer",
            Category = "Furniture",
            CraftingStation = "forge",
            Requirements =
            [
                new RequirementConfig("RoundLog", 4, recover: true),
                new RequirementConfig("Bronze", 1, recover: true),
            ],
        });

        if (!custom.PiecePrefab)
        {
            Log.LogWarning("The wooden table to build the hitching post from wasn't found; no hitching post this session.");
            return;
        }

        var mesh = Assets.LoadMesh("post", Post.Size);
        if (!mesh) return;

        var look = new PieceLook("post", brightness: 1, shine: 0.6f, templateName: "ironchest");
        var prefab = custom.PiecePrefab!;
        Rebuild(prefab, mesh, look.Material);

        // The pole is 2 m tall from the ground (centre 1.0, height 2). The rings box crosses it
        // from 1.3 to 1.7.
        AddBox(prefab, "Pole", new Vector3(0, 1.000f, 0), new Vector3(0.32f, 2f, 0.32f), Post.Size);
        AddBox(prefab, "Rings", new Vector3(0, 1.500f, 0), new Vector3(0.72f, 0.400f, 0.10f), Post.Size);

        var wnt = prefab.GetComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Wood;

        // Added after Rebuild, like every behaviour component here.
        prefab.AddComponent<Post>();

        postPiece = custom.Piece;
        postPiece!.m_enabled = PostEnabled.Value;
        if (!GUIManager.IsHeadless()) postPiece.m_icon =
            RenderManager.Instance.Render(prefab, IconView(20, 10));

        PieceManager.Instance.AddPiece(custom);
        Log.LogInfo("Hitching post added to the hammer.");
    }

    /// <summary>The drying rack: a wooden frame with nine hooks.</summary>
    private static void AddRack()
    {
        var custom = new CustomPiece(RackPiece, "piece_table", new PieceConfig
        {
            Name = RackName,
            Description = RackDescription,
            PieceTable = "Hammer",
            Category = "Crafting",
            CraftingStation = "forge",
            Requirements =
            [
                new RequirementConfig("YggdrasilWood", 10, recover: true),
                new RequirementConfig("Copper", 4, recover: true),
                new RequirementConfig("Iron", 2, recover: true),
            ],
        });

        if (!custom.PiecePrefab)
        {
            Log.LogWarning("The wooden table to build the drying rack from wasn't found; no drying rack this session.");
            return;
        }

        // Scale 2 is used for both the mesh and every box below.
        var mesh = Assets.LoadMesh("rack", Rack.Size);
        if (!mesh) return;

        var look = new PieceLook("rack", brightness: 1, shine: 0.6f, templateName: "ironchest");
        var prefab = custom.PiecePrefab!;
        Rebuild(prefab, mesh, look.Material);

        // collider: the two legs at each end, the three bars between them and the two beams
        foreach (var x in new float[] { -0.825f, +0.825f })
        foreach (var z in new float[] { -0.447f, +0.447f })
            AddBox(prefab, "Leg", new Vector3(x, 0.550f, z), new Vector3(0.18f, 1.100f, 0.19f), Rack.Size);

        // Three bars run along x at z = −0.462, −0.007 and +0.464. The four legs above cover each
        // pairing of x = ±0.825 with z = ±0.447, so at scale 2 a leg centre lands at (±1.65, 1.1,
        // ±0.894).
        foreach (var z in new float[] { -0.462f, -0.007f, +0.464f })
            AddBox(prefab, "Bar", new Vector3(0, 0.975f, z), new Vector3(1.50f, 0.200f, 0.12f), Rack.Size);

        // The two beams run along z at x = ±0.80, just inside the legs' x = ±0.825.
        foreach (var x in new float[] { -0.80f, +0.80f })
            AddBox(prefab, "Beam", new Vector3(x, 1.030f, 0), new Vector3(0.19f, 0.150f, 1.08f), Rack.Size);

        var wnt = prefab.GetComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Wood;

        prefab.AddComponent<Rack>();

        rackPiece = custom.Piece;
        // Set at creation so the hammer reflects RackEnabled from the start.
        rackPiece!.m_enabled = RackEnabled.Value;
        if (!GUIManager.IsHeadless()) rackPiece.m_icon =
            RenderManager.Instance.Render(prefab, IconView(25, 20));

        PieceManager.Instance.AddPiece(custom);
        Log.LogInfo("Drying rack added to the hammer.");
    }

    /// <summary>
    ///     Turns the wooden table into the piece: takes away its children and the components
    ///     a built piece has no use for, adds the mesh, and clears its comfort and fragments.
    /// </summary>
    private static GameObject Rebuild(GameObject prefab, Mesh mesh, Material material)
    {
        // ToList takes a snapshot of the children first, because destroying them while iterating
        // the transform would change the collection during the loop. DestroyImmediate removes them
        // at once, so the later steps and the AddBox calls see a prefab without them.
        foreach (var child in prefab.transform.Cast<Transform>().ToList())
            UnityEngine.Object.DestroyImmediate(child.gameObject);

        // the transform, the network view, the piece and WearNTear stay; the rest goes
        foreach (var comp in prefab.GetComponents<Component>())
        {
            // Anything else on the root is destroyed, so a behaviour component added before
            // Rebuild would be removed as well.
            if (comp is Transform || comp is ZNetView || comp is Piece || comp is WearNTear) continue;
            Log.LogDebug("Removing the base piece's " + comp.GetType().Name);
            UnityEngine.Object.DestroyImmediate(comp);
        }

        // Model takes the prefab's layer, as the collider children and the hoops do.
        var model = new GameObject("Model");
        model.layer = prefab.layer;
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = material;

        var piece = prefab.GetComponent<Piece>();
        // The table's comfort is cleared so the piece gives none, and it is not marked as a
        // primary target.
        piece.m_comfort = 0;
        piece.m_comfortGroup = Piece.ComfortGroup.None;
        piece.m_primaryTarget = false;

        var wnt = prefab.GetComponent<WearNTear>();
        // All three damage states point at the one Model, since the table's own state objects were
        // destroyed along with its children.
        wnt.m_new = wnt.m_worn = wnt.m_broken = model;
        // Fragment roots and automatic fragments are switched off, so WearNTear holds no
        // references to the destroyed children.
        wnt.m_fragmentRoots = null;
        wnt.m_autoCreateFragments = false;

        return model;
    }

    /// <summary>
    /// Adds one BoxCollider on a new child named by name. The centre and size are given in the
    /// mesh's unscaled units and multiplied by scale, as in the trough floor example. The child
    /// shares the prefab's layer. This must be called after Rebuild, which would otherwise destroy
    /// the child.
    /// </summary>
    private static void AddBox(GameObject prefab, string name, Vector3 center, Vector3 size, float scale)
    {
        center *= scale;
        size *= scale;
        var part = new GameObject(name) { layer = prefab.layer };
        part.transform.SetParent(prefab.transform, false);
        var box = part.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }
}
