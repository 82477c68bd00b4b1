// The trough filled, emptied, feeding the animals and shown; then its stock, route and bowl rules.
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

/// <summary>
/// Tests for the trough piece: filling, taking back, baiting hungry tamed animals, the hover and
/// bowl models, and the Stock rules.
/// </summary>
public class TroughTests
{
    /// <summary>
    /// Builds the trough at (0, 0, 3) and adds raspberries, then carrots when more than 0 are asked
    /// for. Each UseItem must succeed.
    /// </summary>
    private static Trough Filled(Player player, int raspberries, int carrots = 0)
    {
        var trough = Host.Place<Trough>(Plugin.TroughPiece, new Vector3(0f, 0f, 3f));
        Assert.True(trough.UseItem(player, Host.Give(player, "Raspberry", raspberries)));
        if (carrots > 0) Assert.True(trough.UseItem(player, Host.Give(player, "Carrot", carrots)));
        return trough;
    }

    /// <summary>
    /// Spawns a boar, tames it and returns its Tameable so tests can check hunger.
    /// </summary>
    private static Tameable Boar(Vector3 at)
    {
        var boar = Vanilla.Spawn("Boar", at);
        boar.GetComponent<Character>().SetTamed(true);
        return boar.GetComponent<Tameable>();
    }

    /// <summary>
    /// Counts by the item's shared name, "$item_" plus the given lower-case name.
    /// </summary>
    private static int Held(Player player, string item) => player.GetInventory().CountItems("$item_" + item);

    [Fact]
    public void FillStoresAnimalFoodUpToCapacity()
    {
        var player = Host.World();
        var trough = Filled(player, 30);
        Assert.Contains("(30/100)\n30 Raspberries", trough.GetHoverText());
        Assert.Equal(0, Held(player, "raspberry"));

        var wood = Host.Give(player, "Wood", 5);
        // Refused food still returns true from UseItem. The message explains why, and the wood
        // stays in the inventory.
        Assert.True(trough.UseItem(player, wood));
        Assert.Equal("No animal eats that", Host.LastMessage(player));
        Assert.Equal(5, Held(player, "wood"));

        Host.Setting<int>("Trough capacity").Value = 40;
        var carrots = Host.Give(player, "Carrot", 20);
        // With capacity 40 and 30 raspberries, only 10 of the 20 carrots go in and 10 stay held.
        trough.UseItem(player, carrots);
        Assert.Equal(10, Held(player, "carrot"));
        Assert.Contains("(40/40)\n30 Raspberries, 10 Carrot", trough.GetHoverText());
        trough.UseItem(player, carrots);
        Assert.Equal("The trough is full", Host.LastMessage(player));
        Assert.Equal(10, Held(player, "carrot"));
    }

    [Fact]
    public void TakeBackGivesTheFoodAndDropsWhatDoesNotFit()
    {
        var player = Host.World();
        var trough = Filled(player, 30, 20);
        // 31 stacks of 50 wood leave the inventory one slot.
        Host.Give(player, "Wood", 31 * 50); // one slot left
        Assert.True(trough.Interact(player, false, true));
        Assert.Equal("You take the food back", Host.LastMessage(player));
        Assert.Equal(30, Held(player, "raspberry"));
        // The raspberries fill that slot. The 20 carrots drop as one stack near the player, and
        // the trough is left empty.
        var carrots = Assert.Single(Host.Dropped("Carrot"));
        Assert.Equal(20, carrots.m_itemData.m_stack);
        Assert.True(Vector3.Distance(carrots.transform.position, player.transform.position) < 1.5f);
        Assert.Contains("(0/100)\nEmpty", trough.GetHoverText());
    }

    [Fact]
    public void HungryTamedAnimalWalksToABaitInTheBowlAndEatsIt()
    {
        var player = Host.World();
        var trough = Filled(player, 30);
        // Two boars wait 15 m away on opposite sides of the trough.
        var boar = Boar(trough.transform.position + new Vector3(0f, 0f, 15f));
        var second = Boar(trough.transform.position + new Vector3(0f, 0f, -15f));
        Assert.True(boar.IsHungry());

        ItemDrop bait = null;
        // Checks every 0.5 s, for up to 12 s, for the first raspberry put in the bowl.
        for (float t = 0f; t < 12f && !bait; t += 0.5f)
        {
            Host.Run(0.5f);
            bait = Host.Dropped("Raspberry").FirstOrDefault();
        }
        Assert.NotNull(bait);
        // The bait lies within 1 m of the trough, cannot be picked up, hides its sparkles and
        // counts as bait. It costs one raspberry from stock.
        Assert.True(Vector3.Distance(bait.transform.position, trough.transform.position) < 1f);
        Assert.False(bait.m_autoPickup);
        Assert.False(bait.transform.Find("fx_ItemSparkles").gameObject.activeSelf);
        Assert.True(Feeding.IsBait(bait));
        Assert.Equal(29, trough.Read().Total);

        // The other asks again 2 s later, and once more until the 3 s are up.
        Host.Run(14f);
        Assert.False(bait);
        Assert.False(boar.IsHungry() || second.IsHungry());
        Assert.Empty(Host.Dropped("Raspberry"));
        Assert.Equal(28, trough.Read().Total);
    }

    [Fact]
    public void HoverShowsContentsFoodLiesInTheBowlAndBreakingSpillsIt()
    {
        var player = Host.World();
        var empty = Host.Place<Trough>(Plugin.TroughPiece, new Vector3(5f, 0f, 0f));
        // The take-back line only shows when the trough holds food.
        Assert.DoesNotContain("Take the food back", empty.GetHoverText());
        // The bowl still shows the raspberries as the game made them.
        Trough trough = null!;
        Host.Repainted("Raspberry", () =>
        {
            trough = Filled(player, 30, 20);
            Host.Run(1f);
        });
        var hover = trough.GetHoverText();
        Assert.StartsWith("Gullinbursti's Trough (50/100)\n30 Raspberries, 20 Carrot\n", hover);
        Assert.Contains("[<color=yellow><b>1-8</b></color>] Add food from your hotbar", hover);
        Assert.Contains("[<color=yellow><b>Shift + E</b></color>] Take the food back", hover);

        var food = trough.transform.Find("Food");
        // The 50 items show as 17 models inside the bowl's x and z bounds. None of them has a
        // collider.
        Assert.Equal(17, food.Cast<Transform>().Count());
        foreach (Transform model in food)
        {
            Assert.InRange(Mathf.Abs(model.localPosition.x), 0f, 0.847f);
            Assert.InRange(Mathf.Abs(model.localPosition.z), 0f, 0.23f);
            Assert.Empty(model.GetComponentsInChildren<Collider>(true));
        }
        // No bowl food renderer may use the material named "repainted".
        Assert.All(food.GetComponentsInChildren<MeshRenderer>(true), part => Assert.NotEqual("repainted", part.sharedMaterial.name));
        // Turning the bowl setting off removes the Food child within a second.
        Host.Setting<bool>("Trough food in the bowl").Value = false;
        Host.Run(1f);
        Assert.Null(trough.transform.Find("Food"));

        var ward = new GameObject("guard_stone");
        ward.AddComponent<ZNetView>(); // so the next world clears it
        // A ward made by another player id covers the trough, so the hover shows only the name and
        // no access.
        ward.AddComponent<PrivateArea>().m_creator = player.GetPlayerID() + 1;
        ward.transform.position = trough.transform.position;
        Assert.Equal("Gullinbursti's Trough\nYou have no access", trough.GetHoverText());
        Object.Destroy(ward);

        // Breaking drops all 30 raspberries and 20 carrots within 1 m of the trough.
        trough.GetComponent<WearNTear>().Break();
        Assert.Equal(30, Host.Dropped("Raspberry").Sum(item => item.m_itemData.m_stack));
        Assert.Equal(20, Host.Dropped("Carrot").Sum(item => item.m_itemData.m_stack));
        Assert.All(Host.Dropped("Carrot"), item => Assert.InRange(Vector3.Distance(item.transform.position, trough.transform.position), 0f, 1f));
    }

    [Fact]
    public void StockParsesFormatsAddsAndRemoves()
    {
        // Parse skips entries with no colon, an empty name, a count that isn't a number, a second
        // colon or a negative count. It adds repeats together, so Raspberry is 3 + 1 = 4 in
        // first-seen order.
        var stock = Stock.Parse("Raspberry:3;bad;:4;Carrot:x;Carrot:2;Raspberry:1;Odd:Key:3;Egg:-2");
        Assert.Equal("Raspberry:4;Carrot:2", stock.Format());
        Assert.Equal(6, stock.Total);

        // Add ignores names holding ';' or ':' and amounts of 0, so only Carrot grows, to 7.
        stock.Add("Carrot", 5);
        stock.Add("Odd;Name", 1);
        stock.Add("Odd:Name", 1);
        stock.Add("Egg", 0);
        Assert.Equal("Raspberry:4;Carrot:7", stock.Format());

        // Removing more than is held, or an item not held, returns false and changes nothing.
        // Removing all of one item drops its entry.
        Assert.False(stock.Remove("Raspberry", 5));
        Assert.False(stock.Remove("Honey", 1));
        Assert.True(stock.Remove("Raspberry", 4));
        Assert.Equal(0, stock.Count("Raspberry"));
        Assert.Equal("Carrot:7", stock.Format());
        // Format then Parse gives the same text, and an empty string parses to an empty stock.
        Assert.Equal(stock.Format(), Stock.Parse(stock.Format()).Format());
        Assert.Equal(0, Stock.Parse("").Total);
    }

    [Fact]
    public void NoBaitBeyondReachOrAcrossAFenceAndGroundFoodComesFirst()
    {
        var player = Host.World();
        var trough = Filled(player, 30);
        var at = trough.transform.position;
        // This boar stands 40 m out, beyond the trough's reach.
        var far = Boar(at + new Vector3(40f, 0f, 0f));
        var fenced = Boar(at + new Vector3(0f, 0f, -15f));
        // Eleven tables 1.6 m apart make a fence at z -8, across the path to the boar at -15.
        var fence = Enumerable.Range(-5, 11)
            .Select(i => Host.Place<WearNTear>("piece_table", at + new Vector3(i * 1.6f, 0f, -8f))).ToList();
        var grazing = Boar(at + new Vector3(-15f, 0f, 0f));
        // The grazing boar eats the carrot on the ground, so it never asks for bait.
        var carrot = Vanilla.Spawn("Carrot", at + new Vector3(-18f, 0f, 0f));

        Host.Run(12f);
        Assert.False(carrot);
        Assert.False(grazing.IsHungry());
        Assert.True(far.IsHungry() && fenced.IsHungry());
        Assert.Empty(Host.Dropped("Raspberry"));
        Assert.Equal(30, trough.Read().Total);

        // With the fence broken, the boar behind it gets one bait. The far boar stays hungry.
        fence.ForEach(piece => piece.Break());
        Host.Run(11f);
        Assert.Equal(29, trough.Read().Total);
        Assert.True(far.IsHungry());
    }

    [Fact]
    public void BowlHoldsFourBaitsOnePerThreeSecondsAndAReloadedBaitStaysPut()
    {
        var player = Host.World();
        var trough = Filled(player, 30);
        // A plain raspberry in the bowl is not bait and does not take up a place.
        Vanilla.Spawn("Raspberry", trough.transform.TransformPoint(Trough.BowlFloor + Vector3.up * 0.12f)); // not a bait
        Assert.NotNull(trough.Dispense("Raspberry"));
        // A second Dispense right away gives null, because baits come at most one per 3 seconds.
        Assert.Null(trough.Dispense("Raspberry"));
        for (int i = 0; i < 3; i++)
        {
            Host.Run(3.1f);
            Assert.NotNull(trough.Dispense("Raspberry"));
        }
        // Four baits fill the bowl, so a fifth gives null even after the wait. The stock falls
        // from 30 to 26.
        Host.Run(3.1f);
        Assert.Null(trough.Dispense("Raspberry"));
        Assert.Equal(26, trough.Read().Total);

        var bait = Host.Dropped("Raspberry").First(Feeding.IsBait);
        // A bait reloaded through ZNetScene keeps its bait state and still takes up a place in the
        // bowl.
        var again = ZNetScene.instance.Reload(bait.gameObject).GetComponent<ItemDrop>();
        Assert.False(again.m_autoPickup);
        Assert.False(again.transform.Find("fx_ItemSparkles").gameObject.activeSelf);
        Assert.True(Feeding.IsBait(again));
        Assert.Null(trough.Dispense("Raspberry"));

        // Destroying one bait frees a place, and the next Dispense brings the stock to 25.
        again.GetComponent<ZNetView>().Destroy();
        Assert.NotNull(trough.Dispense("Raspberry"));
        Assert.Equal(25, trough.Read().Total);
    }
}
