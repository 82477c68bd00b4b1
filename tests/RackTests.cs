// The rack: jerky, hang, dry and take, show; then Hanging.Place's choices and Rack.Anchor.
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

/// <summary>
/// Tests for the rack piece. Each test that touches the game starts a world through Host.World. The
/// last two call Hanging.Place and Rack.Anchor directly with hand-made bounds and fits.
/// </summary>
public class RackTests
{
    /// <summary>
    /// Builds the rack piece at (0, 0, 2) through Host.Place and returns its Rack component.
    /// </summary>
    private static Rack Rack() => Host.Place<Rack>("piece_potato_rack", new Vector3(0f, 0f, 2f));

    /// <summary>
    /// Adds up the stacks of every inventory item with that drop prefab, so split stacks count
    /// together. Gives 0 when there are none.
    /// </summary>
    private static int Count(Player player, string prefab) =>
        player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// Gives one honey per meat before using the meat stack, because the rack hangs a meat only
    /// with a honey beside it.
    /// </summary>
    private static void Hang(Rack rack, Player player, int meats)
    {
        Host.Give(player, "Honey", meats);
        rack.UseItem(player, Host.Give(player, "RawMeat", meats));
    }

    /// <summary>
    /// Skips the "Rack drying time" setting times 60 of game time. That turns the setting into
    /// seconds, just enough for meat hung before the call to finish.
    /// </summary>
    private static void Dry() => ZNet.instance.SkipTime(Host.Setting<float>("Rack drying time").Value * 60f);

    /// <summary>
    /// Compares vectors within 1e-4 and puts both vectors in the failure message.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " != " + actual);

    [Fact]
    public void JerkyKindsBecomeItemsWithRecipesAndNames()
    {
        // Without other mods loaded: 11 kinds (the plugin loads once per run, so Monstrum's 13 can't be reached here).
        Host.World();
        var own = ObjectDB.instance.m_recipes.Where(r => r.m_item.name.StartsWith("PotatoJerky_")).ToList();
        // Eleven recipes carry the PotatoJerky_ prefix, and the next line checks that each of them
        // has a registered item prefab.
        Assert.Equal(11, own.Count);
        Assert.All(own, r => Assert.NotNull(ObjectDB.instance.GetItemPrefab(r.m_item.name)));
        var moose = own.Single(r => r.m_item.name == "PotatoJerky_Moose");
        // The moose jerky recipe makes 2 at a cauldron and needs station level 7.
        Assert.Equal((2, "piece_cauldron", 7), (moose.m_amount, moose.m_craftingStation.name, moose.m_minStationLevel));
        // The resources come in order: the raw meat first, then the honey.
        Assert.Equal(new[] { "MooseMeat", "Honey" }, moose.m_resources.Select(r => r.m_resItem.name));
        Assert.Equal("Deer jerky", Localization.instance.Localize("$item_potatojerky_deer"));
        // The last load line about the rack names 13 meats, which is more than the 11 recipes. It
        // also shows that one raw boar meat dries into two boar jerky.
        var line = Logger.Lines.Last(l => l.Contains("Læraðr's Rack dries"));
        Assert.Contains("dries 13 meats: ", line);
        Assert.Contains("RawMeat -> BoarJerky x2", line);
    }

    [Fact]
    public void UseHangsMeatsEachWithAHoney()
    {
        var player = Host.World();
        var rack = Rack();
        var meat = Host.Give(player, "RawMeat", 3);
        Host.Give(player, "Honey", 2);
        Assert.True(rack.UseItem(player, meat));
        // Three meats with two honeys hang only two. The hover counts taken hooks out of nine,
        // groups by meat kind and shows the time left. One meat and no honey stay in the
        // inventory.
        Assert.StartsWith("Læraðr's Rack (2/9)\nBoar meat x2: 20 min left", rack.GetHoverText());
        Assert.Equal((1, 0), (Count(player, "RawMeat"), Count(player, "Honey")));
    }

    [Fact]
    public void UseHangsOneAndRefusalsSayWhy()
    {
        var player = Host.World();
        var rack = Rack();
        // Interact with nothing to hang still returns true; the reason comes as a message.
        Assert.True(rack.Interact(player, false, false));
        Assert.Equal("No raw meat that dries into jerky", Host.LastMessage(player));
        var meat = Host.Give(player, "RawMeat", 10);
        rack.UseItem(player, meat);
        Assert.Equal("Each meat needs a honey with it", Host.LastMessage(player));
        // A carrot is refused as not drying into jerky, apart from the honey check.
        rack.UseItem(player, Host.Give(player, "Carrot", 1));
        Assert.Equal("That doesn't dry into jerky", Host.LastMessage(player));
        var honey = Host.Give(player, "Honey", 10);
        // Using the honey itself is refused with a hint to hang the meat.
        rack.UseItem(player, honey);
        Assert.Equal("Hang a raw meat; the honey goes with it", Host.LastMessage(player));
        // A plain Interact hangs a single meat. Trace: 10 meat and 10 honey become 9 and 9, with 1
        // of 9 hooks taken.
        Assert.True(rack.Interact(player, false, false));
        Assert.Contains("(1/9)", rack.GetHoverText());
        // This use fills the remaining 8 hooks and leaves 1 meat and 1 honey. The next use finds
        // every hook taken.
        rack.UseItem(player, meat);
        rack.UseItem(player, meat);
        Assert.Equal("Every hook is taken", Host.LastMessage(player));
        Assert.Equal((1, 1), (Count(player, "RawMeat"), Count(player, "Honey")));
    }

    [Fact]
    public void DriedJerkyIsTakenIntoTheInventory()
    {
        var player = Host.World();
        var rack = Rack();
        // Two boar meats dry into four boar jerky. Taking them returns all nine hooks.
        Hang(rack, player, 2);
        Dry();
        Assert.Contains("Boar jerky x4: <color=yellow>ready</color>", rack.GetHoverText());
        Assert.True(rack.Interact(player, false, false));
        Assert.Equal(4, Count(player, "BoarJerky"));
        Assert.Contains("(0/9)", rack.GetHoverText());
    }

    [Fact]
    public void JerkyThatDoesNotFitIsDroppedAtTheFeet()
    {
        var player = Host.World();
        var rack = Rack();
        Hang(rack, player, 1);
        Dry();
        // Adds stacks of 50 wood until AddItem fails, so no slot is left for the jerky.
        while (player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50)) { }
        rack.Interact(player, false, false);
        var dropped = Host.Dropped("BoarJerky");
        // The two jerky from one meat land as two separate drops. Both are within 0.1 m of the
        // player on the ground plane.
        Assert.Equal(2, dropped.Count);
        Assert.All(dropped, d => Assert.True(Utils.DistanceXZ(d.transform.position, player.transform.position) < 0.1f));
    }

    [Fact]
    public void HooksShowMeatAndHoneyAsTheGameMadeThemThenJerkyAndBreakingDropsThem()
    {
        var player = Host.World();
        var rack = Rack();
        // The rack still shows the honey as the game made it.
        var made = Host.Repainted("Honey", () =>
        {
            Hang(rack, player, 1);
            // Models are checked after 1.2 s of frames, not right after hanging.
            Host.Run(1.2f);
        });
        var hook = rack.transform.Find("Hook0");
        // Hook0 holds the honey model before the meat model.
        Assert.Equal(new[] { "Honey", "RawMeat" }, hook.Cast<Transform>().Select(t => t.name));
        var honey = hook.Find("Honey");
        Assert.Same(made, honey.GetComponent<MeshRenderer>().sharedMaterial);
        // The honey hangs by its higher anchor from the small curl of hook 0.
        var ends = new[] { new Vector3(0.065f, -0.005f, 0.294f), new Vector3(0.077f, 0.020f, -0.300f) }
            .Select(p => honey.localPosition + honey.localRotation * Vector3.Scale(honey.localScale, p));
        Near(new Vector3(-0.63f, 1.734f, -0.866f), ends.OrderBy(e => e.y).Last());
        Dry();
        // After drying, a new meat goes to the next free hook. The hover lists the ready jerky
        // before the drying meat.
        Hang(rack, player, 1);
        Assert.Matches("Boar jerky x2: .*ready.*\nBoar meat x1: 20 min left", rack.GetHoverText());
        Host.Run(1.2f);
        // Once the hook shows jerky, hook 0 holds two BoarJerky models and no honey or meat.
        Assert.Equal(new[] { "BoarJerky", "BoarJerky" }, rack.transform.Find("Hook0").Cast<Transform>().Select(t => t.name));
        Assert.NotNull(rack.transform.Find("Hook1/RawMeat"));
        rack.GetComponent<WearNTear>().Break();
        // Breaking drops exactly what hangs: 2 jerky from hook 0, plus 1 meat and 1 honey from
        // hook 1.
        Assert.Equal((2, 1, 1), (Host.Dropped("BoarJerky").Count, Host.Dropped("RawMeat").Count, Host.Dropped("Honey").Count));
    }

    [Fact]
    public void PlaceKeepsTheGameWayWhenNearlyAsFullAndShrinksOnlyWhatDoesNotFit()
    {
        var bounds = new Bounds(Vector3.zero, new Vector3(0.6f, 0.1f, 0.4f));
        var hook = new Vector3(1f, 2f, 3f);
        // Laid the game's way it fills 0.57/0.6 of the room along; longest axis down fills it all.
        var game = Hanging.Place(bounds, hook, 0.57f, 0.1f, 1f, true, -1);
        Assert.True(game.Game);
        Assert.Equal(0.95f, game.Scale, 3);
        // At 0.5 the game's way would fill only about 0.83. So the fit turns the 0.6 axis downward
        // at full scale, giving extents (0.4, 0.6, 0.1).
        var own = Hanging.Place(bounds, hook, 0.5f, 0.1f, 1f, true, -1);
        Assert.False(own.Game);
        Assert.Equal(1f, own.Scale, 4);
        Near(new Vector3(0.4f, 0.6f, 0.1f), own.High - own.Low);
        // Plenty of room on every side and false for the flag keeps the scale at 1.
        Assert.Equal(1f, Hanging.Place(bounds, hook, 9f, 9f, 9f, false, -1).Scale, 4);
        // Too long to hang down: shrunk to the room below, top at the hook, centred on it.
        var low = Hanging.Place(bounds, hook, 1f, 1f, 0.2f, false, -1);
        Assert.Equal(1f / 3f, low.Scale, 4);
        Near(new Vector3(0.4f, 0.6f, 0.1f) / 3f, low.High - low.Low);
        // The shrunk box has its top at the hook's height and its x and z centre on the hook.
        Near(hook, new Vector3((low.Low.x + low.High.x) / 2f, low.High.y, (low.Low.z + low.High.z) / 2f));
    }

    [Fact]
    public void AnchorPutsTheHigherAnchorOnTheHookElseTheTopOfTheMesh()
    {
        var hook = new Vector3(1f, 2f, 3f);
        // Scale 0.5 halves the anchor offsets. Low and High must shift by the same amount as
        // Position.
        var fit = new Hanging.Fit { Rotation = Quaternion.identity, Scale = 0.5f, Position = new Vector3(5f, 5f, 5f), Low = Vector3.zero, High = Vector3.one };
        // Honey's anchors are (0.065, -0.005, 0.294) and (0.077, 0.020, -0.300): upright the second is higher,
        // upside down the first.
        var upright = EvlaLio.Rack.Anchor("Honey", null!, fit, hook);
        // Upright, the second anchor is higher (0.020 against -0.005). Position is the hook minus
        // half that anchor.
        Near(hook, upright.Position + new Vector3(0.077f, 0.020f, -0.300f) * 0.5f);
        Near(upright.Position - fit.Position, upright.High - Vector3.one);
        Near(upright.Position - fit.Position, upright.Low);
        fit.Rotation = Quaternion.Euler(180f, 0f, 0f);
        // Turned 180 degrees about x, the y values flip sign, so the first anchor becomes the
        // higher one.
        var flipped = EvlaLio.Rack.Anchor("Honey", null!, fit, hook);
        Near(hook, flipped.Position + fit.Rotation * new Vector3(0.065f, -0.005f, 0.294f) * 0.5f);

        // No anchors: the middle of the mesh points within 3 cm of the top, after turning and scaling.
        var model = new GameObject("RackTestBand");
        // After a 90-degree turn about z, the vertices (1,0,0) and (0.99,0.05,0.1) become (0,1,0)
        // and (-0.05,0.99,0.1). These are the only ones within 3 cm of the top.
        var mesh = new Mesh { vertices = new[] { new Vector3(1f, 0f, 0f), new Vector3(0.99f, 0.05f, 0.1f), new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f) } };
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        fit.Rotation = Quaternion.Euler(0f, 0f, 90f);
        fit.Scale = 2f;
        // The middle of those two is (-0.025, 0.995, 0.05). Doubled by the scale, it gives (-0.05,
        // 1.99, 0.1), and Position is the hook minus that.
        Near(hook - new Vector3(-0.05f, 1.99f, 0.1f), EvlaLio.Rack.Anchor("RackTestBand", model, fit, hook).Position);

        // No readable mesh: the fit comes back as it was.
        var bare = new GameObject("RackTestBare");
        // A MeshFilter with no mesh has no vertices to read.
        bare.AddComponent<MeshFilter>();
        var same = EvlaLio.Rack.Anchor("RackTestBare", bare, fit, hook);
        Assert.Equal((fit.Position, fit.Low, fit.High), (same.Position, same.Low, same.High));
    }
}
