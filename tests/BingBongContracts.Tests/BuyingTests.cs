/*
 * Checks buying shop products with two pings: the price leaves the coin balance, the product moves
 * into the buyer's slot with its item data, and the keeper answers with a thumbs-up or a refusal
 * emote. Coins come from Acts.Sell, where a Scout Effigy gives 30 and each amulet 27, and Products
 * lists the priced displays in luggage, cheapest first. Further tests cover a single ping, distant
 * or late pings, two purchases in a row, the Greedy sash discount and the Peak shop's restocking.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class BuyingTests
{
    /// <summary>The priced products in the shop's luggage, cheapest first.</summary>
    private static JToken[] Products() => Game.State()["displays"]
        .Where(d => (bool)d["product"] && (int)d["container"] >= 0).OrderBy(d => (int)d["price"]).ToArray();

    [Fact]
    public void TwoPingsBuyADisplayAndTakeItsPrice()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, "ScoutEffigy", "Amulet_Healing"); // 30 + 27
        JToken product = Products()[0];
        // The serial must go up by exactly one, so the purchase makes a single coin change.
        int price = (int)product["price"], serial = Game.Shop.CoinChangeSerial;
        Item display = Acts.ItemOf(product);
        string name = display.name.Replace("(Clone)", "");
        System.Guid guid = display.data.guid;
        Network.Sent.Clear();

        // PointPinger.Update aims the ping at the display the camera looks down at.
        Acts.StandAt(world.Player, display.transform.position);
        Acts.Look(display);
        // Sets the ping input on two successive frames, as two presses by the player.
        for (int i = 0; i < 2; i++)
        {
            world.Player.input.pingWasPressed = true;
            Host.Step();
        }
        Host.Step(3);

        // 57 coins from the sale, less the product's price.
        Assert.Equal(57 - price, Game.Shop.CoinBalance);
        Assert.Equal(serial + 1, Game.Shop.CoinChangeSerial);
        Assert.Equal(-price, Game.Shop.LastCoinChangeAmount);
        Assert.True(display == null);
        // The slot holds the display's prefab, whose name matches the display's once the "(Clone)"
        // suffix is removed.
        Assert.Equal(name, world.Player.player.GetItemSlot(0).prefab?.name);
        Assert.Equal(guid, world.Player.player.GetItemSlot(0).data.guid); // the display's data goes with it
        Assert.Contains("A_Scout_Emote_ThumbsUp", Acts.Emotes(Acts.Keeper));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void WithTooFewCoinsNothingIsBoughtAndTheKeeperSaysNo()
    {
        var world = Acts.OpenShop();
        Item display = Acts.ItemOf(Products()[0]);
        Network.Sent.Clear();

        Acts.PingTwice(world.Player, display);

        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.True(display != null);
        Assert.True(world.Player.player.itemSlots.All(slot => slot.IsEmpty()));
        Assert.Contains("A_Scout_Emote_Nono", Acts.Emotes(Acts.Keeper));
        Assert.DoesNotContain("A_Scout_Emote_ThumbsUp", Acts.Emotes(Acts.Keeper));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void OnePingTwoFromTooFarOrTwoTooFarApartBuyNothing()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, "ScoutEffigy");
        Item display = Acts.ItemOf(Products()[0]);

        Acts.Ping(world.Player, display.transform.position);
        // One ping and a second of waiting make no purchase, so 30 coins remain.
        Host.StepSeconds(1f);
        Assert.Equal(30, Game.Shop.CoinBalance);

        Acts.PingTwice(world.Player, display, 7.5f);
        Assert.Equal(30, Game.Shop.CoinBalance);

        // Two pings 4.2 seconds apart do not count as a pair.
        Acts.Ping(world.Player, display.transform.position);
        Host.StepSeconds(4.2f);
        Acts.Ping(world.Player, display.transform.position);
        Assert.Equal(30, Game.Shop.CoinBalance);
        Assert.True(display != null);

        // The late ping armed a fresh selection, so one more ping buys.
        Acts.Ping(world.Player, display.transform.position);
        Assert.True(Game.Shop.CoinBalance < 30);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TwoProductsBoughtOneAfterTheOtherEachCostTheirOwnPrice()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, "ScoutEffigy", "Amulet_Healing", "Amulet_Clone"); // 30 + 27 + 27
        JToken[] products = Products();
        // The second product has a different price, so the two deductions can be told apart.
        JToken first = products[0], second = products.First(d => (int)d["price"] != (int)first["price"]);

        Acts.PingTwice(world.Player, Acts.ItemOf(first));
        Assert.Equal(84 - (int)first["price"], Game.Shop.CoinBalance);
        Acts.PingTwice(world.Player, Acts.ItemOf(second));
        Assert.Equal(84 - (int)first["price"] - (int)second["price"], Game.Shop.CoinBalance);
        Assert.Equal(-(int)second["price"], Game.Shop.LastCoinChangeAmount);
        Assert.Equal(2, world.Player.player.itemSlots.Count(slot => !slot.IsEmpty()));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ATeamWithTheGreedySashPaysTheDiscountedPrice()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, "ScoutEffigy", "Amulet_Healing");
        // Products are sorted by price, so this is the dearest one that 57 coins can pay for.
        JToken product = Products().Last(d => (int)d["price"] <= 57);
        // The discount takes 90 percent with integer division and never goes below 1: a price of
        // 25 gives 2250 / 100 = 22, and a price of 1 gives 0, which is raised to 1.
        int price = (int)product["price"], discounted = System.Math.Max(1, price * 90 / 100);
        var players = GameHandler.GetService<PersistentPlayerDataService>();
        // The finally block restores empty player data, so the sash does not carry into other
        // tests.
        try
        {
            // A teammate chose the Greedy Scout sash in the passport.
            players.SetPlayerData(PhotonNetwork.LocalPlayer, new PersistentPlayerData { customizationData = { currentSash = GreedyAscentRegistry.GreedySashIndex } });
            Host.StepSeconds(0.5f);
            // The same display is found again by its view id once the shop has repriced it.
            JToken shown = Game.State()["displays"].First(d => (int)d["view"] == (int)product["view"]);
            Assert.Equal(discounted, (int)shown["price"]);
            Assert.True((bool)shown["discounted"]);

            Acts.PingTwice(world.Player, Acts.ItemOf(product));
            Assert.Equal(57 - discounted, Game.Shop.CoinBalance);
        }
        finally
        {
            players.SetPlayerData(PhotonNetwork.LocalPlayer, new PersistentPlayerData());
        }
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ThePeakShopPutsABoughtProductBackAtItsPrice()
    {
        var world = new World();
        Acts.ReachPeak();
        // 30 + 27 + 27 = 84 coins.
        Acts.Sell(world.Player, "ScoutEffigy", "Amulet_Healing", "Amulet_Clone");
        JToken product = Products()[0];
        Item display = Acts.ItemOf(product);
        Vector3 spot = display.transform.position;
        string name = display.name;

        Acts.PingTwice(world.Player, display);
        Host.StepSeconds(0.5f);

        Assert.Equal(84 - (int)product["price"], Game.Shop.CoinBalance);
        // The relisted product is the one standing at the bought display's spot, to within 0.01.
        JToken relisted = Game.State()["displays"].Single(d => (bool)d["product"] && Acts.ItemOf(d) is { } item
            && Vector3.Distance(item.transform.position, spot) < 0.01f);
        // It is a new display with a different view id, at the same price and with the same prefab
        // name.
        Assert.NotEqual((int)product["view"], (int)relisted["view"]);
        Assert.Equal((int)product["price"], (int)relisted["price"]);
        Assert.Equal(name, Acts.ItemOf(relisted).name);
        Assert.Empty(Host.Exceptions);
    }
}
