// The cask adds mead bases, brews and taps them, shows and drops them.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

public class CaskTests
{
    /// <summary>
    /// Tasty and Minor are mead-base prefab names; the hover shows them as "Mead base: Tasty" and
    /// "Mead base: Minor healing".
    /// </summary>
    private const string Tasty = "MeadBaseTasty", Minor = "MeadBaseHealthMinor";

    /// <summary>Potato Tweaks as the host has it: its fermenter settings bound from its config file.</summary>
    [BepInPlugin("potato.tweaks", "Potato Tweaks", "1.0.0")]
    public class PotatoTweaks : BaseUnityPlugin
    {
        /// <summary>
        /// Bound in Awake, so LoadPlugin reads the values from the config file written before it.
        /// The section and key names must match that file's text, or Bind keeps the defaults of 1.
        /// </summary>
        private void Awake()
        {
            Config.Bind("13 - Fermenters", "Speed", 1f, "Fermenter speed");
            Config.Bind("13 - Fermenters", "Output", 1f, "Fermenter output");
        }
    }

    // A table laid just above where the cask checks for cover (3.2 m over its base) roofs it over.
    private static WearNTear Roof(Cask cask, float height = 3.8f) =>
        Host.Place<WearNTear>("piece_table", cask.transform.position + Vector3.up * height);

    /// <summary>
    /// The cask stands at (4, 0, 2), turned 90°. By default a table roof is laid over it so adds
    /// are accepted, and the roof is returned so a test can break it.
    /// </summary>
    private static (Player, Cask, WearNTear) Build(bool roof = true)
    {
        var player = Host.World();
        var cask = Host.Place<Cask>("piece_potato_cask", new Vector3(4f, 0f, 2f), 90f);
        return (player, cask, roof ? Roof(cask) : null);
    }

    /// <summary>
    /// Asserts that UseItem returns true even when the cask refuses the item (no roof, full, wrong
    /// kind). Whether anything was taken shows only in the message and the inventory count.
    /// </summary>
    private static void Use(Player player, Cask cask, string prefab, int amount) =>
        Assert.True(cask.UseItem(player, Host.Give(player, prefab, amount)));

    /// <summary>
    /// Sums the stacks of every slot holding the prefab, so split stacks count together.
    /// </summary>
    private static int Count(Player player, string prefab) =>
        player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    [Fact]
    public void AddTakesMeadBasesUnderARoofUpToTheBatches()
    {
        var (player, cask, _) = Build(roof: false);
        var bases = Host.Give(player, Tasty, 3);
        // Without a roof the use is handled but nothing is taken, so all 3 bases stay in the
        // inventory.
        Assert.True(cask.UseItem(player, bases));
        Assert.Equal("Needs a roof", Host.LastMessage(player));
        Assert.Equal(3, Count(player, Tasty));

        Roof(cask);
        Assert.True(cask.UseItem(player, bases));
        Assert.Equal("Added Mead base: Tasty x3", Host.LastMessage(player));
        Assert.Equal(0, Count(player, Tasty));
        // Interact with no mead bases in the inventory has nothing to add.
        cask.Interact(player, false, false);
        Assert.Equal("You have nothing to process", Host.LastMessage(player));

        Host.Give(player, Tasty, 2);
        // Interact adds from the inventory. With 3 batches in and 4 allowed by default, only 1 of
        // the 2 bases fits.
        cask.Interact(player, false, false);
        Assert.Equal("Added Mead base: Tasty x1", Host.LastMessage(player));
        // The fourth batch filled the cask, so this base is refused. The inventory holds 1 left
        // over plus 1 given: 2.
        Use(player, cask, Tasty, 1);
        Assert.Equal("The cask is full", Host.LastMessage(player));
        Assert.Equal(2, Count(player, Tasty));
        Use(player, cask, "Honey", 1);
        Assert.Equal("That doesn't brew", Host.LastMessage(player));
    }

    [Fact]
    public void BatchesAreReadyAfterTheFermentersTimeAndPourOnTap()
    {
        var (player, cask, _) = Build();
        Use(player, cask, Tasty, 2);
        // A batch brews in 2400 s (40 min). 10 s short, nothing is ready; at 2400 s both batches
        // are.
        ZNet.instance.SkipTime(2390);
        Assert.DoesNotContain("Ready", cask.GetHoverText());
        ZNet.instance.SkipTime(10);
        // Splitting on "Ready" gives one piece more than the number of times it appears, so 3
        // pieces means 2 ready batches.
        Assert.Equal(2, cask.GetHoverText().Split("Ready").Length - 1);

        // Tapping pours after a delay between 1.3 and 1.6 s. Two batches give 12 drinks, 6 each,
        // landing 1.5 to 1.65 m from the cask across the ground, and the cask is left empty.
        cask.Interact(player, false, false);
        Host.Run(1.3f);
        Assert.Empty(Host.Dropped("MeadTasty"));
        Host.Run(0.3f);
        var drinks = Host.Dropped("MeadTasty");
        Assert.Equal(12, drinks.Count);
        Assert.All(drinks, d => Assert.InRange(Utils.DistanceXZ(d.transform.position, cask.transform.position), 1.5f, 1.65f));
        Assert.Contains("(0/4)", cask.GetHoverText());
    }

    [Fact]
    public void HoverShowsTheBatchesAndBreakingDropsThem()
    {
        var (player, cask, roof) = Build();
        var hover = cask.GetHoverText();
        Assert.StartsWith("Heiðrún's Cask (0/4)\nEmpty\n[<color=yellow><b>E</b></color>] Add", hover);
        Assert.EndsWith("[<color=yellow><b>1-8</b></color>] Add mead bases from your hotbar", hover);

        Use(player, cask, Tasty, 1);
        // The first batch brews its full 2400 s and is ready. The second has run 600 of its 2400
        // s, leaving 1800 s, shown as 30 min left.
        ZNet.instance.SkipTime(2400);
        Use(player, cask, Tasty, 1);
        ZNet.instance.SkipTime(600);
        Assert.Equal("Heiðrún's Cask (2/4)\nMead base: Tasty: <color=yellow>Ready</color>\nMead base: Tasty: 30 min left\n" +
            "[<color=yellow><b>E</b></color>] Tap\n[<color=yellow><b>1-8</b></color>] Add mead bases from your hotbar", cask.GetHoverText());

        // With the roof gone, the unready batch reads Needs a roof after 12 s of frames. A table 8
        // m up does not count as a roof, and the batch reads Exposed instead.
        roof.Break();
        Host.Run(12f);
        Assert.Contains("\nMead base: Tasty: Needs a roof\n", cask.GetHoverText());
        Roof(cask, 8f);
        Host.Run(12f);
        Assert.Contains("\nMead base: Tasty: Exposed\n", cask.GetHoverText());

        // Breaking the cask pours the ready batch as 6 drinks and gives back the unready batch as
        // its 1 mead base.
        cask.GetComponent<WearNTear>().Break();
        Assert.Equal(6, Host.Dropped("MeadTasty").Count);
        Assert.Single(Host.Dropped(Tasty));
    }

    [Fact]
    public void ExposureRestartsOnlyTheUnreadyBatches()
    {
        var (player, cask, roof) = Build();
        Use(player, cask, Tasty, 1);
        ZNet.instance.SkipTime(2400);
        Use(player, cask, Tasty, 1);
        // The second batch has run 2000 of its 2400 s when the roof breaks. After exposure and a
        // new roof it shows the full 40 min again, while the first batch stays ready.
        ZNet.instance.SkipTime(2000);
        roof.Break();
        Host.Run(12f);
        Roof(cask);
        Host.Run(12f);
        var hover = cask.GetHoverText();
        Assert.Contains("Mead base: Tasty: <color=yellow>Ready</color>", hover);
        Assert.Contains("Mead base: Tasty: 40 min left", hover);
    }

    [Fact]
    public void PotatoTweaksSpeedAndOutputApplyWhileItIsLoaded()
    {
        var (player, cask, _) = Build();
        var dir = Path.Combine(Host.ConfigDir, "tweaks");
        Directory.CreateDirectory(dir);
        // The file is laid in its own folder before LoadPlugin, so the binds in PotatoTweaks.Awake
        // read Speed 2 and Output 2.
        File.WriteAllText(Path.Combine(dir, "potato.tweaks.cfg"), "[13 - Fermenters]\nSpeed = 2\nOutput = 2\n");
        var tweaks = Chainloader.LoadPlugin(typeof(PotatoTweaks), typeof(CaskTests).Assembly.Location, dir);
        try
        {
            // Speed 2 halves the 2400 s brew to 1200 s (20 min). Output 2 doubles the 6 drinks of
            // one batch to 12.
            Use(player, cask, Tasty, 1);
            Assert.Contains("Mead base: Tasty: 20 min left", cask.GetHoverText());
            ZNet.instance.SkipTime(1200);
            cask.Interact(player, false, false);
            Host.Run(1.6f);
            Assert.Equal(12, Host.Dropped("MeadTasty").Count);
        }
        finally
        {
            // Removing the plugin info and destroying the plugin unloads it, so the next batch
            // brews at the plain 40 min.
            Chainloader.PluginInfos.Remove("potato.tweaks");
            UnityEngine.Object.Destroy(tweaks);
        }
        Use(player, cask, Tasty, 1);
        Assert.Contains("Mead base: Tasty: 40 min left", cask.GetHoverText());
    }

    [Fact]
    public void BatchListInTheZdoSkipsBadEntriesAndRoundTrips()
    {
        var (player, cask, _) = Build();
        var zdo = cask.GetComponent<ZNetView>().GetZDO();
        ZNet.instance.SkipTime(3000);
        long now = ZNet.instance.GetTime().Ticks, old = now - 2400 * TimeSpan.TicksPerSecond;
        // The list holds prefab@ticks entries joined by ';'. old is 2400 s before now, so that
        // batch is ready. The junk entry, the non-number time, the empty prefab and the empty
        // entry are all skipped.
        zdo.Set("PotatoCask.Batches", $"{Tasty}@{old};junk;{Tasty}@soon;@{now};;{Minor}@{now}");
        var hover = cask.GetHoverText();
        Assert.Contains("(2/4)\nMead base: Tasty: <color=yellow>Ready</color>\nMead base: Minor healing: 40 min left\n", hover);

        // Mixing is on because the cask already holds two kinds. Adding rewrites the list with
        // only the good entries, in their order, and the new one last.
        Host.Setting<bool>("Cask mixes mead bases").Value = true;
        Use(player, cask, Tasty, 1);
        Assert.Equal($"{Tasty}@{old};{Minor}@{now};{Tasty}@{now}", zdo.GetString("PotatoCask.Batches"));
        Assert.Contains("(3/4)", cask.GetHoverText());
    }

    [Fact]
    public void BrewingKeepsToOneKindUnlessMixing()
    {
        var (player, cask, _) = Build();
        var view = cask.GetComponent<ZNetView>();
        Use(player, cask, Minor, 1);
        // Once Minor healing is brewing, Tasty is refused with a message naming the kind in the
        // cask.
        Use(player, cask, Tasty, 2);
        Assert.Equal("The cask is brewing Mead base: Minor healing", Host.LastMessage(player));
        Host.Give(player, Minor, 1);
        // Interact adds the base of the kind already brewing.
        cask.Interact(player, false, false);
        Assert.Equal("Added Mead base: Minor healing x1", Host.LastMessage(player));
        // The refused RPC hands its 2 Tasty to the player: the 2 left from the refused use plus 2
        // makes 4. The cask stays at 2 batches.
        view.InvokeRPC("PotatoCask_Add", Tasty, 2);
        Assert.Equal(4, Count(player, Tasty));
        Assert.Contains("(2/4)", cask.GetHoverText());

        Host.Setting<bool>("Cask mixes mead bases").Value = true;
        cask.Interact(player, false, false);
        Assert.Equal("Added Mead base: Tasty x1", Host.LastMessage(player));
        // With 3 batches in and room for 1, the RPC's 5 bases put 1 in and hand back 4, so the
        // player's 3 become 7.
        view.InvokeRPC("PotatoCask_Add", Tasty, 5);
        Assert.Equal(3 + 4, Count(player, Tasty));
        Assert.Contains("(4/4)", cask.GetHoverText());
    }
}
