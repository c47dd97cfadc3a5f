/*
 * Checks that blind-box gifts bought at a contract shop open into rewards of their kind, whether
 * opened by a primary cast in hand or by cooking in hand or on the ground, and that the clown
 * keeper's shop prices and restocks its two box kinds. OpenShop swaps the shop's private random
 * for FirstRoll before the shop opens, which fixes the keeper's variant, and earns 120 coins; Buy
 * then takes a display with two pings. Each test steps the host a few frames after the opening act
 * and ends by requiring that no exceptions were logged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so these tests, which share the static Game
/// and Host state, run one at a time.
/// </summary>
[Collection("host")]
public class BlindBoxTests
{
    // Rolls of NpcAppearance.Create (0-99) that give each keeper variant.
    private const int ClownRoll = 85, MushroomRoll = 95;

    [Fact]
    public void OpeningAHeldBlindBoxPutsARewardOfItsKindInTheHoldersSlot()
    {
        var world = OpenShop(MushroomRoll);
        Item box = Buy(world, Boxes().Single().Item);
        // The slot is read before opening so the reward can be checked in that same slot.
        byte slot = world.Player.refs.items.currentSelectedSlot.Value;

        box.FinishCastPrimary();
        Host.Step(3);

        // Unity's overloaded == reports a destroyed object as null, so this passes once the box is
        // gone.
        Assert.True(box == null);
        Item reward = world.Player.data.currentItem;
        Assert.Same(world.Player.player.GetItemSlot(slot).prefab, ItemDatabase.Instance.itemLookup[reward.itemID]);
        Assert.True(ContractCatalog.IsMushroomShopItem(reward));
        Assert.Contains(Game.SceneRoots(), root => root.name == "Confetti(Clone)" && root.activeSelf);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ClownShopSellsBothBoxKindsAtTheirPricesAndReplacesTheSoldOne()
    {
        var world = OpenShop(ClownRoll);
        var boxes = Boxes();
        // Sorting by price, highest first, fixes the order: the 15-coin box is discounted and the
        // 10-coin one is not.
        Assert.Equal(new[] { (15, true), (10, false) },
            boxes.Select(b => ((int)b.State["price"], (bool)b.State["discounted"])).OrderByDescending(p => p.Item1));
        Assert.Equal(new[] { BlindBoxKind.ClownDiscounted, BlindBoxKind.Clown }, boxes.Select(b => GiftItemRegistry.GetKind(b.Item)).Order());
        Assert.All(boxes, b => Assert.NotEqual(0, b.Item.GetData<IntItemData>(GiftItemRegistry.AppearanceSeedKey).Value));

        var clown = boxes.Single(b => GiftItemRegistry.GetKind(b.Item) == BlindBoxKind.Clown).Item;
        int seed = clown.GetData<IntItemData>(GiftItemRegistry.AppearanceSeedKey).Value;
        Vector3 place = clown.transform.position;
        Item bought = Buy(world, clown);

        // 120 coins less the 10-coin clown box leaves 110.
        Assert.Equal(110, (int)Game.State()["balance"]);
        Assert.Equal(BlindBoxKind.Clown, GiftItemRegistry.GetKind(bought));
        Assert.Equal(seed, bought.GetComponent<GiftItem>().AppearanceSeed);
        Assert.True(clown == null);
        var fresh = Boxes().Single(b => GiftItemRegistry.GetKind(b.Item) == BlindBoxKind.Clown);
        Assert.Equal(10, (int)fresh.State["price"]);
        // The restocked box stands where the sold one stood, to within 0.01.
        Assert.True(Vector3.Distance(place, fresh.Item.transform.position) < 0.01f);

        bought.FinishCastPrimary();
        Host.Step(3);
        Assert.Contains(world.Player.data.currentItem.itemID, LootData.GetAllItemsInPool(SpawnPool.Clown).Select(i => i.itemID));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void CookingABoxOpensItIntoACookedRewardInHandOrOnTheGroundButNotOnDisplay()
    {
        var world = OpenShop(MushroomRoll);
        Item display = Boxes().Single().Item;
        // Cooking a box that is still on display must leave it unopened.
        display.cooking.FinishCooking();
        Host.Step(3);
        Assert.False(display == null);

        Item held = Buy(world, display);
        held.cooking.FinishCooking();
        Host.Step(3);
        Assert.True(held == null);
        Assert.Equal(1, Cooked(world.Player.data.currentItem));

        Item box = Buy(world, Boxes().Single().Item);
        // Drops the held box at (5, 0.5, -6) through the item RPC, passing the box's own data.
        world.Player.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All,
            world.Player.refs.items.currentSelectedSlot.Value, new Vector3(5f, 0.5f, -6f), box.data);
        Host.Step();
        // The only gift item outside the shop's stock is the dropped box.
        Item dropped = Object.FindObjectsByType<GiftItem>(FindObjectsSortMode.None).Select(g => g.item).Single(i => !Game.Shop.IsShopItem(i));
        Vector3 place = dropped.Center();
        dropped.cooking.FinishCooking();
        Host.Step(3);

        Assert.True(dropped == null);
        // The reward is matched by position: it appears where the dropped box's centre was.
        Item reward = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => Vector3.Distance(i.transform.position, place) < 0.01f);
        Assert.Equal(1, Cooked(reward));
        Assert.True(ContractCatalog.IsMushroomShopItem(reward));
        Assert.Empty(Host.Exceptions);
    }

    private static int Cooked(Item item) => item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value;

    // A shop at the first campfire whose keeper has the variant that the first roll of 0-99 gives;
    // the team has earned 120 coins by selling it four Scout Effigies.
    private static World OpenShop(int roll)
    {
        var world = new World();
        // The field is replaced before Acts.Open, so the roll made while the shop opens comes from
        // FirstRoll.
        typeof(ContractShopManager).GetField("random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game.Shop, new FirstRoll(roll));
        Acts.Open(world, world.First);
        Acts.Sell(world.Player, "ScoutEffigy", "ScoutEffigy", "ScoutEffigy", "ScoutEffigy");
        Assert.Equal(120, Game.Shop.CoinBalance);
        return world;
    }

    private static List<(Item Item, JToken State)> Boxes() => Game.State()["displays"]
        .Select(d => (Item: Acts.ItemOf(d), State: d))
        .Where(b => GiftItemRegistry.IsGift(b.Item)).ToList();

    // Two pings buy the display; the bought box ends up in hand.
    private static Item Buy(World world, Item display)
    {
        Acts.PingTwice(world.Player, display);
        Item held = world.Player.data.currentItem;
        Assert.True(GiftItemRegistry.IsGift(held));
        return held;
    }

    /// <summary>
    /// Only the first Next(100) call returns the fixed roll; later calls and other bounds fall back
    /// to System.Random, and the other Next overloads are not overridden.
    /// </summary>
    private sealed class FirstRoll(int roll) : System.Random
    {
        private bool used;
        public override int Next(int maxValue)
        {
            if (maxValue != 100 || used) return base.Next(maxValue);
            used = true;
            return roll;
        }
    }
}
