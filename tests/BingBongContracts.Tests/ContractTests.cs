using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace BingBongContracts.Tests;

/// <summary>The player's acts at a shop, made with the calls the game itself makes, and what the
/// host publishes about its contracts.</summary>
internal static class Counter
{
    internal static JToken Contract(int id) => Game.State()["contracts"].FirstOrDefault(c => (int)c["id"] == id);

    internal static int State(int id) => (int)Contract(id)["state"];

    internal static JToken Offer(Func<JToken, bool> wanted) =>
        Game.State()["contracts"].FirstOrDefault(c => (int)c["state"] == 0 && wanted(c));

    internal static bool Is(JToken contract, ContractKind kind) => (int)contract["kind"] == (int)kind;

    internal static Item Display(int contractId) =>
        Game.State()["displays"].Where(d => (int)d["contract"] == contractId)
            .Select(d => PhotonView.Find((int)d["view"])?.GetComponent<Item>()).FirstOrDefault(i => i != null);

    internal static Character Keeper => Object.FindFirstObjectByType<ShopBackpackInventory>().GetComponent<Character>();

    /// <summary>Builds worlds and lights the first campfire until its shop offers a contract that is wanted.</summary>
    internal static (World, JToken) ShopOffering(Func<JToken, bool> wanted)
    {
        for (int attempt = 0; attempt < 40; attempt++)
        {
            int opened = Host.Log.Count(line => line.Contains("Shop stock unlocked"));
            var world = new World();
            world.Light(world.First);
            Host.StepUntil(() => Host.Log.Count(line => line.Contains("Shop stock unlocked")) > opened);
            Host.StepSeconds(0.3f);
            if (Offer(wanted) is { } offer) return (world, offer);
        }
        throw new Xunit.Sdk.XunitException("no shop offered the wanted contract");
    }

    /// <summary>Walks the player up to a point and pings it, as PointPinger's RPC delivers the ping.</summary>
    internal static void Ping(Character player, Vector3 point)
    {
        StandBy(player, point);
        player.photonView.RPC("ReceivePoint_Rpc", RpcTarget.All, point, Vector3.up);
        Host.Step();
    }

    internal static void PingTwice(Character player, Item display)
    {
        Vector3 point = display.transform.position;
        Ping(player, point);
        Ping(player, point);
        Host.StepSeconds(0.3f);
    }

    internal static void Accept(World world, JToken offer) => PingTwice(world.Player, Display((int)offer["id"]));

    internal static void StandBy(Character player, Vector3 point) =>
        player.transform.position += point + Vector3.back * 2f - player.Center;

    /// <summary>Holds the item of a slot and stashes it into the keeper's backpack.</summary>
    internal static void Stash(Character player, byte slot)
    {
        Character keeper = Keeper;
        player.refs.items.EquipSlot(Optionable<byte>.Some(slot));
        StandBy(player, keeper.Center);
        BackpackData data = keeper.GetComponent<ShopBackpackInventory>().Data;
        keeper.refs.backpackHandler.StashInBackpack(player, (byte)Array.FindIndex(data.itemSlots, s => s.IsEmpty()));
        Host.StepSeconds(0.3f);
    }

    /// <summary>Spawns an item beside the player, who picks it up; gives the slot it went to.</summary>
    internal static byte Pick(Character player, string prefabName)
    {
        Item item = PhotonNetwork.InstantiateItemRoom(prefabName, player.Center + Vector3.forward, Quaternion.identity, true).GetComponent<Item>();
        Guid guid = item.data.guid;
        item.RequestPickup(player.photonView);
        Host.Step();
        return (byte)Array.FindIndex(player.player.itemSlots, s => s.data?.guid == guid);
    }

    internal static byte Pick(Character player, ushort itemId)
    {
        Assert.True(ItemDatabase.TryGetItem(itemId, out Item prefab));
        return Pick(player, prefab.gameObject.name);
    }

    internal static byte SlotOf(Character player, int itemId) =>
        (byte)Array.FindIndex(player.player.itemSlots, s => s.prefab != null && s.prefab.itemID == itemId);

    internal static Network.Rpc Burn(Item page) =>
        Network.Sent.LastOrDefault(rpc => rpc.Method == "RPC_PlayBurn" && rpc.ViewId == page.photonView.ViewID);

    internal static int Penalty(JToken contract) => (int)Math.Ceiling((int)contract["penaltyBase"] * 1.5) - (int)contract["deliveredValue"];
}

[Collection("host")]
public class ContractTests
{
    private static bool Transport(JToken c) => Counter.Is(c, ContractKind.Transport);

    [Fact]
    public void AcceptingATransportOfferAndDeliveringItsCargoCreditsTheReward()
    {
        (World world, JToken offer) = Counter.ShopOffering(Transport);
        int id = (int)offer["id"];
        Counter.Accept(world, offer);
        world.Light(world.Second);
        Counter.Stash(world.Player, Counter.SlotOf(world.Player, (int)offer["target"]));

        Assert.Equal((int)ContractState.Completed, Counter.State(id));
        Assert.Equal((int)offer["reward"], Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AnAcceptedTransportGivesItsCargoStandsItsPageAtTheNextShopAndBurnsGoldOnDelivery()
    {
        (World world, JToken offer) = Counter.ShopOffering(Transport);
        int id = (int)offer["id"];
        Item scroll = Counter.Display(id);

        Counter.Ping(world.Player, scroll.transform.position);
        Host.StepSeconds(0.3f);
        Assert.Equal((int)ContractState.Offered, Counter.State(id));
        Counter.PingTwice(world.Player, scroll);

        JToken accepted = Counter.Contract(id);
        Assert.Equal((int)ContractState.Active, (int)accepted["state"]);
        Assert.True(scroll == null);
        Assert.Null(Counter.Display(id));
        ItemSlot cargo = world.Player.player.itemSlots[Counter.SlotOf(world.Player, (int)offer["target"])];
        Assert.Equal((string)accepted["cargo"], cargo.data.guid.ToString());

        world.Light(world.Second);
        Host.StepSeconds(1f);
        Item page = Counter.Display(id);
        Assert.IsType<Guidebook>(page);
        Assert.NotNull(page.GetComponent<BingBongContractPageVisual>());
        // The accepted contract bound to this shop keeps its stock shut, and no offers are laid out.
        Assert.Equal(0, (int)Game.State()["stock"]);
        Assert.DoesNotContain(Game.State()["contracts"], c => (int)c["state"] == 0);

        Counter.Stash(world.Player, Counter.SlotOf(world.Player, (int)offer["target"]));
        Assert.Equal((int)ContractState.Completed, Counter.State(id));
        Assert.Equal(9f, (float)Counter.Burn(page).Args[0]);
        Assert.Equal(2, (int)Game.State()["stock"]);
        Host.StepSeconds(PaperBurnDissolveEffect.Duration + 2f);
        Assert.True(page == null);
        Assert.Contains(Game.State()["contracts"], c => (int)c["state"] == 0);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void CargoCookedOnTheWayPaysTheReducedReward()
    {
        // Every stand-in item but the skull can be cooked.
        (World world, JToken offer) = Counter.ShopOffering(c => Transport(c) && (int)c["target"] != 62);
        Counter.Accept(world, offer);
        world.Light(world.Second);
        byte slot = Counter.SlotOf(world.Player, (int)offer["target"]);
        world.Player.refs.items.EquipSlot(Optionable<byte>.Some(slot));
        world.Player.data.currentItem.cooking.FinishCooking();
        Counter.Stash(world.Player, slot);

        Assert.Equal((int)ContractState.Completed, Counter.State((int)offer["id"]));
        Assert.Equal(Math.Max(1, (int)offer["reward"] / 10), Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AFamilyCollectionCountsOneOfEachVariantAndCompletesAtItsCount()
    {
        (World world, JToken offer) = Counter.ShopOffering(c => Counter.Is(c, ContractKind.Collection) && c["targets"].Count() > 1);
        int id = (int)offer["id"];
        int[] variants = offer["targets"].Select(t => (int)t).ToArray();
        Assert.Equal(variants.Length, (int)offer["required"]);
        Counter.Accept(world, offer);

        // A collection is handed in at the shop that issued it.
        Counter.Stash(world.Player, Counter.Pick(world.Player, (ushort)variants[0]));
        Assert.Equal(1, (int)Counter.Contract(id)["progress"]);
        Assert.Equal(0, Game.Shop.CoinBalance);

        // A second copy of a delivered variant is no delivery: it goes to the keeper's sale instead.
        Counter.Stash(world.Player, Counter.Pick(world.Player, (ushort)variants[0]));
        Assert.Equal(1, (int)Counter.Contract(id)["progress"]);
        int sold = Game.Shop.CoinBalance;
        Assert.True(sold > 0);

        for (int i = 1; i < variants.Length; i++) Counter.Stash(world.Player, Counter.Pick(world.Player, (ushort)variants[i]));
        JToken done = Counter.Contract(id);
        Assert.Equal(variants.Length, (int)done["progress"]);
        Assert.Equal((int)ContractState.Completed, (int)done["state"]);
        Assert.Equal(sold + (int)offer["reward"], Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ContractsStillOpenAtTheirDeadlineCampfireDefaultWithTheSummedPenalty()
    {
        (World world, JToken transport) = Counter.ShopOffering(Transport);
        JToken other = Counter.Offer(c => (int)c["id"] != (int)transport["id"] && !Counter.Is(c, ContractKind.Special));
        Counter.Accept(world, transport);
        Counter.Accept(world, other);

        world.Light(world.Second);
        Host.StepSeconds(0.3f);
        Assert.Equal((int)ContractState.Active, Counter.State((int)transport["id"]));
        Assert.Equal((int)ContractState.Active, Counter.State((int)other["id"]));

        var third = new GameObject("Campfire C").AddComponent<Campfire>();
        third.transform.position = new Vector3(60f, 0f, 60f);
        third.advanceToSegment = Segment.Caldera;
        world.Light(third);

        int penalty = Counter.Penalty(transport) + Counter.Penalty(other);
        Assert.Equal(-penalty, Game.Shop.CoinBalance);
        Assert.Equal(-penalty, Game.Shop.LastCoinChangeAmount);
        Assert.True(Game.Shop.LastCoinChangeWasPenalty);
        Assert.Contains(Host.Log, line => line.Contains($"2 contract(s) defaulted: -{penalty}"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TwoPingsOnAnActiveContractsPageForfeitItAtOnceWithARedBurn()
    {
        (World world, JToken offer) = Counter.ShopOffering(Transport);
        int id = (int)offer["id"];
        Counter.Accept(world, offer);
        world.Light(world.Second);
        Host.StepSeconds(1f);
        Item page = Counter.Display(id);

        Counter.Ping(world.Player, page.transform.position);
        Host.StepSeconds(0.3f);
        Assert.Equal((int)ContractState.Active, Counter.State(id));
        Counter.PingTwice(world.Player, page);

        Assert.Equal((int)ContractState.Defaulted, Counter.State(id));
        Assert.Equal(-Counter.Penalty(offer), Game.Shop.CoinBalance);
        Assert.True(Game.Shop.LastCoinChangeWasPenalty);
        Network.Rpc burn = Counter.Burn(page);
        Assert.Equal(0.62f, (float)burn.Args[0]);
        Assert.True((bool)burn.Args[3]);
        // Nothing is owed to this shop any more, so its stock opens.
        Assert.Equal(2, (int)Game.State()["stock"]);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ItemsMatchingNoContractGoToSaleAndABlockedShopSellsNothing()
    {
        (World world, JToken transport) = Counter.ShopOffering(Transport);
        Counter.Accept(world, transport);
        world.Light(world.Second);
        Host.StepSeconds(1f);
        string before = Game.State()["contracts"].ToString();

        // The stock of a shop that waits for a delivery is not even offered for sale.
        JToken product = Game.State()["displays"].First(d => (bool)d["product"]);
        Counter.PingTwice(world.Player, PhotonView.Find((int)product["view"]).GetComponent<Item>());
        Assert.DoesNotContain(Host.Log, line => line.Contains("Purchase price check"));

        // An item that is neither the cargo nor a requested kind is sold.
        int[] requested = Object.FindObjectsByType<RecycleOrbitHoverTarget>(FindObjectsSortMode.None).Select(t => (int)t.GetComponent<Item>().itemID).ToArray();
        string name = new[] { "Granola Bar", "TrailMix", "Compass", "Binoculars" }
            .First(n => ItemDatabase.Instance.Objects.First(i => i.gameObject.name == n) is var item && item.itemID != (int)transport["target"] && !requested.Contains(item.itemID));
        Counter.Stash(world.Player, Counter.Pick(world.Player, name));

        Assert.Equal(before, Game.State()["contracts"].ToString());
        Assert.True(Game.Shop.CoinBalance > 0);
        Assert.Contains(Host.Log, line => line.Contains("Sold items"));
        Assert.Empty(Host.Exceptions);
    }
}
