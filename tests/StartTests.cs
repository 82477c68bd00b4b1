// Jobs 1–3: load, carry over, enabled.
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

public class StartTests
{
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
        Assert.Equal(6, Logger.Lines.Count(line => line.StartsWith("[Info:EvlaLio]") && line.EndsWith("added to the hammer.")));
        Assert.Equal(19, Host.Entries().Count());
        var saved = File.ReadAllText(Host.ConfigPath);
        Assert.Contains("[1 - Pieces]", saved);
        Assert.Contains("# Acceptable value range: From 1 to 500", saved);
    }
}
