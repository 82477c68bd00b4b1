// Start and settings: load, carry over, enabled.
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

/// <summary>
/// Tests for loading: the hammer pieces, the saved settings, carrying old settings over, and
/// reading mesh files.
/// </summary>
public class StartTests
{
    /// <summary>
    /// The six piece prefab names the plugin adds to the hammer.
    /// </summary>
    private static readonly string[] Pieces =
        { "piece_potato_trough", "piece_potato_roost", "piece_potato_cask", "piece_potato_lick", "piece_potato_post", "piece_potato_rack" };

    [Fact]
    public void LoadAddsSixPiecesAndBindsTheSettings()
    {
        Host.World();
        var offered = Host.Hammer.GetOffered().Select(p => p.name).ToList();
        Assert.All(Pieces, name => Assert.Contains(name, offered));
        foreach (var name in Pieces)
        {
            // Each piece must have a localized name token, resources, the forge as its station, a
            // Model mesh, box colliders, WearNTear and an icon.
            var prefab = Host.Hammer.m_pieces.Single(p => p.name == name);
            var piece = prefab.GetComponent<Piece>();
            Assert.StartsWith("$piece_potato_", piece.m_name);
            Assert.NotEmpty(piece.m_resources);
            Assert.Equal("forge", piece.m_craftingStation.name);
            Assert.NotNull(prefab.transform.Find("Model").GetComponent<MeshFilter>().sharedMesh);
            Assert.NotEmpty(prefab.GetComponentsInChildren<BoxCollider>());
            Assert.True(prefab.GetComponent<WearNTear>());
            Assert.NotNull(piece.m_icon);
        }
        // Exactly six info lines from the plugin report a piece added to the hammer.
        Assert.Equal(6, Logger.Lines.Count(line => line.StartsWith("[Info:EvlaLio]") && line.EndsWith("added to the hammer.")));
        // The plugin binds 19 settings in all.
        Assert.Equal(19, Host.Entries().Count());
        var saved = File.ReadAllText(Host.ConfigPath);
        Assert.Contains("[1 - Pieces]", saved);
        // The saved file shows the 1 to 500 range that clamps 900 down to 500 in the test below.
        Assert.Contains("# Acceptable value range: From 1 to 500", saved);
    }

    [Fact]
    public void CarryOverMovesTheOldValuesOnce()
    {
        // Host.AtLoad holds the values seen at the first load of the run.
        Assert.Equal(150, Host.AtLoad["Trough capacity"]);
        Assert.False((bool)Host.AtLoad["Roost"]);
        Assert.Equal(5f, Host.AtLoad["Lick fed time"]);
        var dir = TempDir();
        try
        {
            // Writes a file in the old section layout: [1 - Trough] Capacity and [4 - Lick] Fed
            // time.
            File.WriteAllText(Path.Combine(dir, Plugin.Id + ".cfg"), "[1 - Trough]\nCapacity = 150\n\n[4 - Lick]\nFed time = 9\n");
            Host.Restart(dir);
            // After the restart, the old capacity of 150 is saved under [1 - Pieces] as Trough
            // capacity. Lick fed time still saves as 5, not the old 9.
            var saved = Section(File.ReadAllText(Host.Plugin.Config.ConfigFilePath), "1 - Pieces");
            Assert.Contains("Trough capacity = 150", saved);
            Assert.Contains("Lick fed time = 5", saved);
            Host.Setting<int>("Trough capacity").Value = 80;
            // Once set to 80, the value survives a restart even though the old Capacity = 150
            // lines were given.
            Host.Restart(dir);
            Assert.Equal(80, Host.Setting<int>("Trough capacity").Value);
        }
        finally { Restore(dir); }
    }

    [Fact]
    public void NoOldSectionsOrNoFileMovesNothing()
    {
        var dir = TempDir();
        try
        {
            // An empty folder leaves every entry at its default.
            Host.Restart(dir);
            Assert.All(Host.Entries(), entry => Assert.Equal(entry.DefaultValue, entry.BoxedValue));
            // A file that already has [1 - Pieces] moves nothing. Only the out-of-range 900
            // changes, clamped to the top of the range.
            File.WriteAllText(Path.Combine(dir, Plugin.Id + ".cfg"), "[1 - Pieces]\nTrough capacity = 900\n");
            Host.Restart(dir);
            Assert.Equal(500, Host.Setting<int>("Trough capacity").Value);
            Assert.All(Host.Entries().Where(entry => entry.Definition.Key != "Trough capacity"),
                entry => Assert.Equal(entry.DefaultValue, entry.BoxedValue));
        }
        finally { Restore(dir); }
    }

    [Fact]
    public void TroughSettingHidesItOnTheHammerWhileBuiltOnesWork()
    {
        var player = Host.World();
        var trough = Host.Place<Trough>("piece_potato_trough", new Vector3(2f, 0f, 0f));
        var enabled = Host.Setting<bool>("Trough");
        enabled.Value = false;
        Assert.DoesNotContain(Host.Hammer.GetOffered(), piece => piece.name == "piece_potato_trough");
        // Turning the setting off only hides the piece. A trough already built still takes food.
        Assert.True(trough.UseItem(player, Host.Give(player, "Raspberry", 5)));
        Assert.Contains("(5/100)", trough.GetHoverText());
        enabled.Value = true;
        Assert.Contains(Host.Hammer.GetOffered(), piece => piece.name == "piece_potato_trough");
    }

    [Fact]
    public void LoadMeshReadsAModelFileAndRefusesOthers()
    {
        var old = Assets.Dir;
        var dir = TempDir();
        Assets.Dir = dir;
        try
        {
            using (var file = new BinaryWriter(File.Create(Path.Combine(dir, "tri.mesh"))))
            {
                // The file starts with the four magic characters, then two counts (both 3 here).
                file.Write("PTM1".ToCharArray());
                file.Write(3);
                file.Write(3);
                // Next come the 9 position floats, 9 normal floats and 6 uv floats, in that order,
                // then the three indices.
                foreach (var f in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0.5f, 1f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f,
                             0f, 0f, 1f, 0f, 0f, 1f })
                    file.Write(f);
                foreach (var i in new[] { 0, 2, 1 }) file.Write(i);
            }
            // Scale 2 doubles the positions, so (0, 0.5, 1) loads as (0, 1, 2). Normals and uvs
            // keep the values written.
            var mesh = Assets.LoadMesh("tri", 2f);
            Assert.Equal(new[] { Vector3.zero, new Vector3(2f, 0f, 0f), new Vector3(0f, 1f, 2f) }, mesh.vertices);
            Assert.Equal(new[] { Vector3.up, Vector3.up, Vector3.up }, mesh.normals);
            Assert.Equal(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f) }, mesh.uv);
            Assert.Equal(new[] { 0, 2, 1 }, mesh.triangles);

            // Any other magic makes LoadMesh return null and log the file path as an error.
            File.WriteAllBytes(Path.Combine(dir, "obj.mesh"), new byte[] { (byte)'O', (byte)'B', (byte)'J', (byte)'1', 0, 0, 0, 0, 0, 0, 0, 0 });
            Assert.Null(Assets.LoadMesh("obj"));
            Assert.Equal("[Error:EvlaLio] " + Path.Combine(dir, "obj.mesh") + " isn't a model file from convert.py.", Logger.Lines.Last());
        }
        finally
        {
            Assets.Dir = old;
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Each call makes a fresh, uniquely named folder under the system temp path.
    /// </summary>
    private static string TempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evlalio-start-" + System.Guid.NewGuid())).FullName;

    /// <summary>The game starting again in the main config folder, so later tests use it.</summary>
    private static void Restore(string dir)
    {
        Host.Restart(Host.ConfigDir);
        Directory.Delete(dir, true);
    }

    private static string Section(string text, string name)
    {
        // Takes from the section header up to the next line that starts with '[', or to the end of
        // the text. The section must be in the text.
        int start = text.IndexOf("[" + name + "]"), end = text.IndexOf("\n[", start + 1);
        return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
    }
}
