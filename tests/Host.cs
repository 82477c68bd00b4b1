// The host's part for the tests, as the example does it: the game stand-in's prefabs, the plugin loaded
// once per run through the BepInEx stand-in (with a 1.3 config file in its folder), Jotunn's events, a
// fresh world per test, placing pieces, frames and the world clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaLio.Tests;

internal static class Host
{
    internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "evlalio-tests-" + Environment.ProcessId);
    internal static string ConfigPath => Path.Combine(ConfigDir, EvlaLio.Plugin.Id + ".cfg");

    /// <summary>The 1.3 file in the config folder before the first load.</summary>
    internal const string OldConfig = "[1 - Trough]\nCapacity = 150\n\n[2 - Roost]\nEnabled = false\n\n[4 - Lick]\nFed time = 9\n";

    /// <summary>What the settings held right after the first load, before the tests reset them.</summary>
    internal static readonly Dictionary<string, object> AtLoad = new();

    internal static BaseUnityPlugin Plugin { get; private set; } = null!;

    static Host()
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigPath, OldConfig);
        Vanilla.Build();
        Load(ConfigDir);
        foreach (var entry in Entries()) AtLoad[entry.Definition.Key] = entry.BoxedValue;
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>Loads the plugin as BepInEx does, from its DLL beside the tests.</summary>
    internal static void Load(string configDir) =>
        Plugin = Chainloader.LoadPlugin(typeof(EvlaLio.Plugin), typeof(EvlaLio.Plugin).Assembly.Location, configDir);

    /// <summary>
    /// The game ending and starting again: its patches go, and the plugin loads anew. Only this game's methods are
    /// unpatched: a game of its own in another load context (FreshGameTests) shares Harmony but keeps its patches.
    /// </summary>
    internal static void Restart(string configDir)
    {
        var harmony = new Harmony(EvlaLio.Plugin.Id);
        foreach (var method in Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType!.Assembly == typeof(Vanilla).Assembly).ToList())
            harmony.Unpatch(method, HarmonyPatchType.All, EvlaLio.Plugin.Id);
        Load(configDir);
    }

    internal static IEnumerable<ConfigEntryBase> Entries()
    {
        foreach (var key in new[] { "Trough", "Trough capacity", "Trough reach", "Trough food in the bowl", "Roost",
                     "Roost capacity", "Roost reach", "Roost flock size", "Cask", "Cask batches", "Cask mixes mead bases",
                     "Lick", "Lick fed time", "Lick reach", "Post", "Post animals", "Post rope length", "Rack",
                     "Rack drying time" })
            yield return Entry(key);
    }

    internal static ConfigEntryBase Entry(string key)
    {
        var found = Plugin.Config.TryGetEntry("1 - Pieces", key, out ConfigEntry<bool> b) ? (ConfigEntryBase)b
            : Plugin.Config.TryGetEntry("1 - Pieces", key, out ConfigEntry<int> i) ? i
            : Plugin.Config.TryGetEntry("1 - Pieces", key, out ConfigEntry<float> f) ? f : null;
        return found ?? throw new ArgumentException("No setting " + key);
    }

    internal static ConfigEntry<T> Setting<T>(string key) =>
        Plugin.Config.TryGetEntry("1 - Pieces", key, out ConfigEntry<T> entry) ? entry : throw new ArgumentException(key);

    /// <summary>
    /// A fresh world with every setting at its default and the local player at the origin; the engine's random
    /// numbers start over, so a test runs alike whatever ran before it.
    /// </summary>
    internal static Player World()
    {
        GUIManager.Headless = false;
        foreach (var entry in Entries()) entry.BoxedValue = entry.DefaultValue;
        Engine.Errors.Clear();
        UnityEngine.Random.InitState(12345);
        Vanilla.EnterWorld();
        return Player.m_localPlayer;
    }

    internal static PieceTable Hammer =>
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    /// <summary>Builds a piece the Hammer offers, as the player placing it.</summary>
    internal static T Place<T>(string piece, Vector3 at, float yaw = 0f) where T : Component
    {
        var prefab = Hammer.m_pieces.Single(p => p.name == piece);
        return UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<T>();
    }

    /// <summary>Runs frames of the player loop for this many seconds; the world clock moves with them.</summary>
    internal static void Run(float seconds, float dt = 0.1f)
    {
        for (float t = 0; t < seconds; t += dt) Engine.Frame(dt);
        Assert.Empty(Engine.Errors);
    }

    internal static ItemDrop.ItemData Give(Player player, string prefab, int amount)
    {
        var inventory = player.GetInventory();
        Assert.True(inventory.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));
        return inventory.GetAllItems().Last(item => item.m_dropPrefab.name == prefab);
    }

    /// <summary>Something changes an item's look after the game made it: runs this with the item's model repainted,
    /// then puts the game's material back and returns it.</summary>
    internal static Material Repainted(string prefab, Action during)
    {
        var look = ObjectDB.instance.GetItemPrefab(prefab).GetComponentInChildren<MeshRenderer>(true);
        var made = look.sharedMaterial;
        look.sharedMaterial = new Material(made) { name = "repainted" };
        try { during(); }
        finally { look.sharedMaterial = made; }
        return made;
    }

    internal static string LastMessage(Player player) => player.m_messages.LastOrDefault() ?? "";

    internal static List<ItemDrop> Dropped(string prefab) =>
        UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(item => Utils.GetPrefabName(item.gameObject) == prefab).ToList();
}
