// What only happens while the plugin loads, on a game of its own: the plugin installed in a folder the test lays
// out, loaded anew in its own load context (the engine, the game, BepInEx and Jotunn with it), beside another mod.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

public class FreshGameTests
{
    /// <summary>Another mod whose meats the rack dries: it adds them as its own items.</summary>
    [BepInPlugin("Therzie.Monstrum", "Monstrum", "1.0.0")]
    public class Monstrum : BaseUnityPlugin
    {
        private void Awake()
        {
            ItemManager.Instance.AddItem(new CustomItem("BearSteak_TW", "RawMeat"));
            ItemManager.Instance.AddItem(new CustomItem("SharkMeat_TW", "RawMeat"));
        }
    }

    /// <summary>A game process of its own: this assembly, the stand-ins and the plugin (from its folder) loaded anew.</summary>
    private sealed class Game(string pluginFolder) : AssemblyLoadContext("game")
    {
        protected override Assembly Load(AssemblyName name) => name.Name switch
        {
            "EvlaLio" => LoadFromAssemblyPath(Path.Combine(pluginFolder, "EvlaLio.dll")),
            "Stubs" or "Tests" => LoadFromAssemblyPath(Path.Combine(System.AppContext.BaseDirectory, name.Name + ".dll")),
            _ => null,
        };
    }

    [Fact]
    public void HeadlessLoadBesideAnotherModWithAModelMissing()
    {
        // The plugin's folder holds its DLL and its assets, all but the lick's model.
        var folder = Path.Combine(Path.GetTempPath(), "evlalio-fresh-" + System.Environment.ProcessId);
        var built = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        Directory.CreateDirectory(Path.Combine(folder, "assets"));
        File.Copy(Path.Combine(built, "EvlaLio.dll"), Path.Combine(folder, "EvlaLio.dll"), true);
        foreach (var file in Directory.GetFiles(Path.Combine(built, "assets")).Where(f => !f.EndsWith("lick.mesh")))
            File.Copy(file, Path.Combine(folder, "assets", Path.GetFileName(file)), true);

        var game = new Game(folder);
        game.LoadFromAssemblyName(new AssemblyName("Tests")).GetType(typeof(FreshGameTests).FullName!)!
            .GetMethod(nameof(Run), BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [folder]);
    }

    // Runs inside the game's own load context.
    private static void Run(string folder)
    {
        Assert.Equal(Path.Combine(folder, "EvlaLio.dll"), typeof(Plugin).Assembly.Location);
        Vanilla.Build();
        GUIManager.Headless = true;
        var config = Path.Combine(folder, "config");
        Chainloader.LoadPlugin(typeof(Monstrum), "", config);
        var plugin = Chainloader.LoadPlugin(typeof(Plugin), typeof(Plugin).Assembly.Location, config);

        // Changing a piece's setting before the game's prefabs exist does nothing and throws nothing.
        Assert.True(plugin.Config.TryGetEntry("1 - Pieces", "Trough", out ConfigEntry<bool> trough));
        trough.Value = false;
        trough.Value = true;

        PrefabManager.RaiseVanillaPrefabsAvailable();
        Vanilla.EnterWorld();

        // The missing model skips only the lick, and the log says why.
        Assert.Contains(Logger.Lines, line => line.StartsWith("[Error:EvlaLio] Missing ") && line.EndsWith("lick.mesh"));
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        var offered = hammer.GetOffered().Where(p => p.name.StartsWith("piece_potato_")).ToList();
        Assert.Equal(new[] { "trough", "roost", "cask", "post", "rack" }, offered.Select(p => p.name.Substring(13)));

        // Headless: no icons rendered (each keeps the wooden table's), no textures loaded.
        var table = ZNetScene.instance.GetPrefab("piece_table").GetComponent<Piece>().m_icon;
        Assert.All(offered, piece => Assert.Same(table, piece.m_icon));
        Assert.All(offered, piece => Assert.Null(piece.transform.Find("Model").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex")));

        // With the other mod loaded, its two meats get jerky too: 13 kinds.
        Assert.Equal(13, ObjectDB.instance.m_items.Count(item => item.name.StartsWith("PotatoJerky_")));
        Assert.Contains(Logger.Lines, line => line.Contains("Læraðr's Rack dries 15 meats") && line.Contains("BearSteak_TW -> PotatoJerky_Grizzly x2"));

        // Everything else still works: a built trough takes food.
        var player = Player.m_localPlayer;
        var built = Object.Instantiate(offered[0].gameObject, player.transform.position + Vector3.forward * 3f, Quaternion.identity).GetComponent<Trough>();
        Assert.True(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 5));
        built.UseItem(player, player.GetInventory().GetAllItems().Single(item => item.m_dropPrefab.name == "Raspberry"));
        for (int i = 0; i < 10; i++) Engine.Frame(0.1f);
        Assert.Empty(Engine.Errors);
        Assert.Contains("(5/100)", built.GetHoverText());
        Assert.Null(built.transform.Find("Food"));
    }
}
