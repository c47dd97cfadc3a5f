/*
 * Tests the shop's recycle requests. ShopAskingForBandages keeps building worlds until a shop asks
 * for the bandages the player carries. The tests then check several things: a requested kind pays
 * 1.5 times its buy price, scaled by the uses left. Requested kinds circle the keeper's head as
 * previews that cannot be picked up and show their price. Once a request is filled, that kind
 * sells at the ordinary 0.6. A kind owed to an active transport contract is not requested. Every
 * test reads Game.State(), Game.Shop and Acts.Orbit() after stepping the shared Host.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

/// <summary>
/// Every class in the "host" collection steps and reads the same static Host, Game and Network
/// state, and xUnit runs the tests of one collection one at a time.
/// </summary>
[Collection("host")]
public class RecycleTests
{
    /// <summary>A shop opened while the player carries bandages, which a request then names unless the
    /// shop sells them itself; worlds are built until one does.</summary>
    private static World ShopAskingForBandages()
    {
        // The shop may sell bandages itself, and then no request names them, so up to 20 fresh
        // worlds are tried.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            var world = new World();
            // The bandages are picked before the campfire is lit, so the player already carries
            // them when the shop opens.
            Acts.Pick(world.Player, "Bandages");
            world.Light(world.First);
            // Two seconds of simulated time let the shop appear beside the lit campfire.
            Host.StepSeconds(2f);
            // A request is visible as a preview in the orbit, and a preview's object name starts
            // with the requested kind's name.
            if (Acts.Orbit().Any(item => item.name.StartsWith("Bandages"))) return world;
        }
        // The setup fails only after all 20 worlds sold bandages themselves.
        throw new Xunit.Sdk.XunitException("no shop asked for the carried bandages");
    }

    /// <summary>
    /// The buy price depends on the current shop progress, so it is read from the live state each
    /// time.
    /// </summary>
    private static int BuyPrice(Item item) => ContractCatalog.GetBuyPrice(item, (int)Game.State()["progress"]);

    [Fact]
    public void HandingInARequestedKindPaysItsRecycleValueAndCompletesTheRequest()
    {
        World world = ShopAskingForBandages();
        Item bandages = ItemDatabase.Instance.Objects.First(i => i.gameObject.name == "Bandages");
        Acts.Hold(world.Player, bandages.itemID);
        Acts.Stash(world.Player);

        // The credit is truncated, not rounded: a buy price of 17 gives 17 × 1.5 = 25.5, and 25
        // coins are paid.
        Assert.Equal((int)(BuyPrice(bandages) * 1.5f), Game.Shop.CoinBalance);
        Assert.DoesNotContain(Acts.Orbit(), item => item.itemID == bandages.itemID);
        // The shop opened with three requests, as the orbit test asserts, so filling one leaves
        // two previews.
        Assert.Equal(2, Acts.Orbit().Length);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void RequestedKindsCircleTheKeepersHeadAsProtectedPreviewsThatShowTheirPrice()
    {
        World world = ShopAskingForBandages();
        Character keeper = Acts.Keeper;
        Item[] orbit = Acts.Orbit();
        // A shop that asks for bandages shows exactly three requested kinds.
        Assert.Equal(3, orbit.Length);
        // The orbit's centre sits 0.75 above the keeper's head; each preview must stay 1.1 to 1.2
        // from that point.
        Vector3 center = keeper.Head + Vector3.up * 0.75f;
        foreach (Item item in orbit)
        {
            Assert.InRange(Vector3.Distance(item.Center(), center), 1.1f, 1.2f);
            // Previews are shown at 0.6 of normal scale.
            Assert.Equal(0.6f, item.transform.localScale.x, 3);
            // Every collider is a trigger, so a preview can be looked at without blocking
            // movement.
            Assert.All(item.GetComponentsInChildren<Collider>(), c => Assert.True(c.isTrigger));
            Assert.Contains("Recycle Orbit", item.GetComponentInChildren<Renderer>().sharedMaterial.name);
            // The price shown on hover must equal ContractCatalog.GetRecycleValue for that
            // preview's own item data.
            Assert.Equal(ContractCatalog.GetRecycleValue(item, 0, item.data), item.GetComponent<RecycleOrbitHoverTarget>().Price);
        }

        // They turn around the head, and nobody can take one.
        Vector3 before = orbit[0].Center();
        // After 30 frames the first preview has moved but is still on the ring.
        Host.Step(30);
        Assert.NotEqual(before, orbit[0].Center());
        Assert.InRange(Vector3.Distance(orbit[0].Center(), center), 1.1f, 1.2f);
        orbit[0].RequestPickup(world.Player.photonView);
        Host.Step();
        // Unity's overloaded != reports a destroyed object as null, so this proves the pickup
        // request did not consume the preview.
        Assert.True(orbit[0] != null);

        // Looking at one shows the recycle prompt with its price.
        Item looked = orbit.First(item => item.name.StartsWith("Bandages"));
        // The direction is flattened onto the horizontal plane, so the camera stays level with the
        // preview and sits outside the ring.
        Vector3 outward = Vector3.ProjectOnPlane(looked.Center() - center, Vector3.up).normalized;
        MainCamera.instance.transform.position = looked.Center() + outward * 2f;
        // The camera looks back toward the ring from 2 metres out, so the bandages preview is the
        // interact target.
        MainCamera.instance.transform.rotation = Quaternion.LookRotation(-outward);
        Host.Step();
        string prompt = GUIManager.instance.interactNameText.text;
        Assert.Contains(LocalizedText.GetText("BINGBONG_RECYCLE", true), prompt);
        // Wrapping the price in '>' and '<' demands that it stand as a whole run between markup
        // tags, not as digits inside a longer number.
        Assert.Contains(">" + looked.GetComponent<RecycleOrbitHoverTarget>().Price + "<", prompt);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void EachRequestedKindPaysItsOwnValueForTheUsesLeftAndOtherKindsAreSold()
    {
        World world = ShopAskingForBandages();
        Item bandages = ItemDatabase.Instance.Objects.First(i => i.gameObject.name == "Bandages");
        Acts.Hold(world.Player, bandages.itemID);
        // The RPC reaches all clients and removes one use from the held bandages before they are
        // stashed.
        world.Player.data.currentItem.photonView.RPC("ReduceUsesRPC", RpcTarget.All);
        Acts.Stash(world.Player);
        // One of its two uses is left.
        int bandagesValue = (int)(BuyPrice(bandages) * 1.5f * 0.5f);
        Assert.Equal(bandagesValue, Game.Shop.CoinBalance);

        // The other two previews are kinds the player does not carry; Acts.Sell hands one in
        // directly by name.
        Item other = Acts.Orbit().First(item => !item.name.StartsWith("Bandages"));
        int otherValue = (int)(BuyPrice(other) * 1.5f);
        Acts.Sell(world.Player, Acts.Name(other.itemID));
        Assert.Equal(bandagesValue + otherValue, Game.Shop.CoinBalance);
        // Two requests have been filled, so one preview remains.
        Assert.Single(Acts.Orbit());

        // Bandages are no longer asked for: a second one is an ordinary sale.
        Acts.Sell(world.Player, "Bandages");
        // The bandages request is filled, so a further bandage pays the ordinary sale rate of 0.6
        // of its buy price.
        Assert.Equal(bandagesValue + otherValue + (int)(BuyPrice(bandages) * 0.6f), Game.Shop.CoinBalance);
        Assert.Contains(Host.Log, line => line.Contains("Sold items"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AKindOwedToAnActiveTransportIsNeverRequestedForRecycling()
    {
        (World world, JToken offer) = Acts.ShopOffering(c =>
            Acts.Is(c, ContractKind.Transport) && ItemDatabase.TryGetItem((ushort)(int)c["target"], out Item cargo) && ContractCatalog.IsStockItem(cargo));
        // Accepting the transport contract puts its cargo in a player slot; byte.MaxValue from
        // SlotOf would mean no slot holds it.
        Acts.Accept(world.Player, (int)offer["id"]);
        Assert.NotEqual(byte.MaxValue, Acts.SlotOf(world.Player, (int)offer["target"]));

        // Lighting the second campfire opens a new shop, whose requests are drawn while the cargo
        // is owed.
        world.Light(world.Second);
        Host.StepSeconds(2f);

        Assert.NotEmpty(Acts.Orbit());
        // The new shop does make requests, but none of them is for the cargo kind.
        Assert.DoesNotContain(Acts.Orbit(), item => item.itemID == (int)offer["target"]);
        Assert.Empty(Host.Exceptions);
    }
}
