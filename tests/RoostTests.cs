// The roost gathers, hands out, hatches and shows eggs.
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

/// <summary>
/// Tests for the roost piece. Each test starts a world and reads the roost's state straight from
/// its ZDO strings.
/// </summary>
public class RoostTests
{
    /// <summary>
    /// All roosts stand at (0, 0, 5). Eggs and fires are placed at offsets from here.
    /// </summary>
    private static readonly Vector3 At = new(0f, 0f, 5f);

    private static Roost Roost(Vector3 at) => Host.Place<Roost>(Plugin.RoostPiece, at);

    /// <summary>
    /// Spawns an egg drop, then sets its quality and stack size.
    /// </summary>
    private static ItemDrop Egg(Vector3 at, int stack = 1, int quality = 1)
    {
        var egg = Vanilla.Spawn("ChickenEgg", at).GetComponent<ItemDrop>();
        egg.m_itemData.m_quality = quality;
        egg.SetStack(stack);
        return egg;
    }

    /// <summary>
    /// The gathered eggs as saved on the ZDO. Tests read them as prefab@quality:count entries
    /// joined by ';', and as empty when there are none.
    /// </summary>
    private static string Eggs(Roost roost) => roost.GetComponent<ZNetView>().GetZDO().GetString("PotatoRoost.Eggs", "");

    /// <summary>
    /// The warming start times as saved: floats joined by ';', or empty when no egg is warming.
    /// </summary>
    private static string Warming(Roost roost) => roost.GetComponent<ZNetView>().GetZDO().GetString("PotatoRoost.Warming", "");

    /// <summary>
    /// The `c &amp;&amp;` test drops characters Unity has already destroyed before their prefab
    /// name is read.
    /// </summary>
    private static Character[] Living(string prefab) =>
        Character.GetAllCharacters().Where(c => c && Utils.GetPrefabName(c.gameObject) == prefab).ToArray();

    [Fact]
    public void GatherTakesLooseEggsInReachAndUseTogglesIt()
    {
        var player = Host.World();
        var roost = Roost(At);
        // An egg stack 4 m away is gathered whole; one 15 m away is not.
        var stack = Egg(At + new Vector3(4f, 0f, 0f), 5);
        var far = Egg(At + new Vector3(15f, 0f, 0f));
        Vanilla.Spawn("fire_pit", At + new Vector3(-7f, 0f, 0f));
        var warm = Egg(At + new Vector3(-7f, 0f, 1f));
        // An egg beside a fire with a grow start set is left where it lies.
        warm.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds());
        Host.Run(3.5f);
        Assert.Equal("ChickenEgg@1:5", Eggs(roost));
        // Assert.False on the drop passes once Unity has destroyed it, meaning the stack was
        // taken.
        Assert.False(stack);
        Assert.True(far && warm);

        // Interact without the alternate flag toggles gathering and returns true.
        Assert.True(roost.Interact(player, false, false));
        Assert.Equal("The roost stops gathering eggs", Host.LastMessage(player));
        var later = Egg(At + new Vector3(2f, 0f, 0f));
        Host.Run(3.5f);
        // While gathering is off, a new egg 2 m away stays on the ground. Once it is back on, that
        // egg joins the five to make 6.
        Assert.True(later);
        roost.Interact(player, false, false);
        Assert.Equal("The roost gathers eggs again", Host.LastMessage(player));
        Host.Run(3.5f);
        Assert.False(later);
        Assert.Equal("ChickenEgg@1:6", Eggs(roost));
    }

    [Fact]
    public void TakeHandsTheEggsToThePlayer()
    {
        var player = Host.World();
        var roost = Roost(At);
        Egg(At + Vector3.right, 4, 2);
        Host.Run(3.5f);
        // Interact with the alternate flag hands over the eggs. The stack of 4 keeps quality 2,
        // and the roost string becomes empty.
        Assert.True(roost.Interact(player, false, true));
        var eggs = Assert.Single(player.GetInventory().GetAllItems(), item => item.m_dropPrefab.name == "ChickenEgg");
        Assert.Equal((4, 2), (eggs.m_stack, eggs.m_quality));
        Assert.Equal("You take the eggs", Host.LastMessage(player));
        Assert.Equal("", Eggs(roost));
    }

    [Fact]
    public void HatchWarmsAnEggBesideAFireUntilTheFlockIsFull()
    {
        Host.World();
        // A flock size of 2 with one hen present leaves room for a single chick.
        Host.Setting<int>("Roost flock size").Value = 2;
        var roost = Roost(At);
        Vanilla.Spawn("fire_pit", At + new Vector3(2f, 0f, 0f));
        Vanilla.Spawn("Hen", At + new Vector3(-3f, 0f, 0f));
        Egg(At + new Vector3(-4f, 0f, 2f), 3, 2);
        Host.Run(3.5f);
        // The egg quality, 2, is kept in the key, and the hover shows one egg warming.
        Assert.Equal("ChickenEgg@2:3", Eggs(roost));
        Assert.Contains("Warming an egg: next chick in 30 min", roost.GetHoverText());
        Assert.Empty(Living("Chicken"));

        ZNet.instance.SkipTime(1800);
        // After skipping 30 minutes, runs 0.1 s frames until a chicken appears or 35 frames pass.
        for (int frame = 0; frame < 35 && Living("Chicken").Length == 0; frame++) Engine.Frame(0.1f);
        var chick = Assert.Single(Living("Chicken"));
        Assert.True(chick.IsTamed());
        // The chick is tamed and its level equals the egg's quality of 2.
        Assert.Equal(2, chick.GetLevel());
        // The chick appears on the roost's local z axis, within 0.1 m.
        Assert.True(Vector3.Distance(roost.transform.TransformPoint(new Vector3(0f, 0f, 0.9f * 1.3f)), chick.transform.position) < 0.1f);
        Host.Run(3.5f);
        // Hatching uses up one of the three eggs.
        Assert.Equal("ChickenEgg@2:2", Eggs(roost));
        Assert.Equal("", Warming(roost)); // hen and chick fill the flock
        Assert.DoesNotContain("Warming", roost.GetHoverText());
    }

    [Fact]
    public void ShowListsTheEggsLaysModelsAndBreakingDropsThem()
    {
        Host.World();
        var roost = Roost(At);
        Egg(At + Vector3.right, 14);
        Egg(At + -Vector3.right, 1, 3);
        // The cubbies still show the eggs as the game made them.
        var made = Host.Repainted("ChickenEgg", () => Host.Run(3.5f));
        var hover = roost.GetHoverText();
        // The header counts 15 of 60 eggs. The eggs are grouped by quality, and quality 3 shows
        // two stars.
        Assert.StartsWith("Gullinkambi's Roost (15/60)\n14 Egg, 1 Egg ★★\n", hover);
        Assert.Contains("[<color=yellow><b>E</b></color>] Gather eggs: On", hover);
        Assert.Contains("Take the eggs", hover);
        var models = roost.transform.Find("Eggs");
        Assert.True(models.gameObject.activeSelf);
        // The Eggs child holds 12 models while the roost has 15 eggs.
        Assert.Equal(12, models.Cast<Transform>().Count());
        // Every egg model renderer must share the material object returned by Host.Repainted.
        Assert.All(models.GetComponentsInChildren<MeshRenderer>(true), part => Assert.Same(made, part.sharedMaterial));

        roost.GetComponent<WearNTear>().Break();
        // Breaking destroys the roost, and Assert.False passes on the destroyed object.
        Assert.False(roost);
        var dropped = Host.Dropped("ChickenEgg");
        // Dropped eggs keep their qualities apart: 14 of quality 1 and 1 of quality 3.
        Assert.Equal(14, dropped.Where(d => d.m_itemData.m_quality == 1).Sum(d => d.m_itemData.m_stack));
        Assert.Equal(1, dropped.Where(d => d.m_itemData.m_quality == 3).Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void EggKeyKeepsQualitiesApartThroughGatherAndTake()
    {
        var player = Host.World();
        Host.Setting<int>("Roost capacity").Value = 5;
        var roost = Roost(At);
        Egg(At + Vector3.right, 2);
        Egg(At + Vector3.forward, 1, 0); // no quality counts as 1
        Egg(At - Vector3.right, 1, 3);
        var left = Egg(At - Vector3.forward, 3);
        Host.Run(3.5f);
        // With capacity 5, the 2 eggs, the quality-0 egg counted as quality 1 and the quality-3
        // egg make 4. The last place goes to one egg from the stack of 3.
        Assert.Equal("ChickenEgg@1:4;ChickenEgg@3:1", Eggs(roost));
        Assert.Equal(2, left.m_itemData.m_stack); // capacity 5: the stack keeps the rest
        // A second pass takes nothing more, because the roost is full.
        Host.Run(3.5f);
        Assert.Equal(2, left.m_itemData.m_stack);

        Host.Give(player, "Wood", 31 * 50); // one slot left
        // The 4 quality-1 eggs fill the one free slot. The single quality-3 egg is dropped as its
        // own drop.
        roost.Interact(player, false, true);
        var kept = Assert.Single(player.GetInventory().GetAllItems(), item => item.m_dropPrefab.name == "ChickenEgg");
        Assert.Equal((4, 1), (kept.m_stack, kept.m_quality));
        // The leftover stack is left out of the drops, so only the spilt egg is counted.
        var spilt = Host.Dropped("ChickenEgg").Where(d => d != left).ToList();
        Assert.Equal((1, 3), (Assert.Single(spilt).m_itemData.m_stack, spilt[0].m_itemData.m_quality));
    }

    [Fact]
    public void WarmingListFollowsTheEggsTheFlockAndTheFire()
    {
        Host.World();
        var flock = Host.Setting<int>("Roost flock size");
        var roost = Roost(At);
        var fire = Vanilla.Spawn("fire_pit", At + new Vector3(2f, 0f, 0f));
        Egg(At + new Vector3(-4f, 0f, 2f), 3);
        Host.Run(3.5f);
        var starts = Warming(roost).Split(';').Select(float.Parse).ToArray();
        Assert.Equal(3, starts.Length); // flock 6, but only three eggs
        // Three eggs start warming 300 s apart, so chicks come five minutes after each other.
        Assert.Equal(300, starts[1] - starts[0], 0.01);
        Assert.Equal(300, starts[2] - starts[1], 0.01);
        Assert.Contains("Warming 3 eggs: next chick in 30 min", roost.GetHoverText());

        // Four hens leave room for 2 in a flock of 6, so the warming list is cut back to its first
        // two starts.
        for (int i = 0; i < 4; i++) Vanilla.Spawn("Hen", At + new Vector3(-3f, 0f, i));
        Host.Run(3.5f);
        Assert.Equal(starts.Take(2), Warming(roost).Split(';').Select(float.Parse)); // room for two: the last goes

        // After 30 minutes the first egg hatches and eggs fall from 3 to 2. With 4 hens and 1
        // chick, only starts[1] stays.
        ZNet.instance.SkipTime(1800);
        Host.Run(6.5f);
        Assert.Single(Living("Chicken"));
        Assert.Equal("ChickenEgg@1:2", Eggs(roost));
        Assert.Equal(new[] { starts[1] }, Warming(roost).Split(';').Select(float.Parse)); // room for one more
        // starts[1] began 300 s after starts[0], so 5 minutes are left.
        Assert.Contains("Warming an egg: next chick in 5 min", roost.GetHoverText());

        // A flock size of 0 clears the list, and putting it back to 6 fills the list again.
        flock.Value = 0;
        Host.Run(3.5f);
        Assert.Equal("", Warming(roost));
        flock.Value = 6;
        Host.Run(3.5f);
        Assert.NotEqual("", Warming(roost));
        // With the fire broken, the list empties and no egg hatches in the 30 minutes skipped.
        fire.GetComponent<WearNTear>().Break();
        ZNet.instance.SkipTime(1800);
        Host.Run(3.5f);
        Assert.Equal("", Warming(roost));
        Assert.Equal("ChickenEgg@1:2", Eggs(roost));
    }
}
