using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BingBongContracts.Tests;

[Collection("host")]
public class RecycleTests
{
    private static Item[] Orbit() =>
        Object.FindObjectsByType<RecycleOrbitHoverTarget>(FindObjectsSortMode.None).Select(t => t.GetComponent<Item>()).ToArray();

    /// <summary>A shop opened while the player carries bandages, which a request then names unless the
    /// shop sells them itself; worlds are built until one does.</summary>
    private static World ShopAskingForBandages()
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            var world = new World();
            Counter.Pick(world.Player, "Bandages");
            world.Light(world.First);
            Host.StepSeconds(2f);
            if (Orbit().Any(item => item.name.StartsWith("Bandages"))) return world;
        }
        throw new Xunit.Sdk.XunitException("no shop asked for the carried bandages");
    }

    private static int BuyPrice(Item item) => ContractCatalog.GetBuyPrice(item, (int)Game.State()["progress"]);

    [Fact]
    public void HandingInARequestedKindPaysItsRecycleValueAndCompletesTheRequest()
    {
        World world = ShopAskingForBandages();
        Item bandages = ItemDatabase.Instance.Objects.First(i => i.gameObject.name == "Bandages");
        Counter.Stash(world.Player, Counter.SlotOf(world.Player, bandages.itemID));

        Assert.Equal((int)(BuyPrice(bandages) * 1.5f), Game.Shop.CoinBalance);
        Assert.DoesNotContain(Orbit(), item => item.itemID == bandages.itemID);
        Assert.Equal(2, Orbit().Length);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void RequestedKindsCircleTheKeepersHeadAsProtectedPreviewsThatShowTheirPrice()
    {
        World world = ShopAskingForBandages();
        Character keeper = Counter.Keeper;
        Item[] orbit = Orbit();
        Assert.Equal(3, orbit.Length);
        Vector3 center = keeper.Head + Vector3.up * 0.75f;
        foreach (Item item in orbit)
        {
            Assert.InRange(Vector3.Distance(item.Center(), center), 1.1f, 1.2f);
            Assert.Equal(0.6f, item.transform.localScale.x, 3);
            Assert.All(item.GetComponentsInChildren<Collider>(), c => Assert.True(c.isTrigger));
            Assert.Contains("Recycle Orbit", item.GetComponentInChildren<Renderer>().sharedMaterial.name);
            Assert.Equal(ContractCatalog.GetRecycleValue(item, 0, item.data), item.GetComponent<RecycleOrbitHoverTarget>().Price);
        }

        // They turn around the head, and nobody can take one.
        Vector3 before = orbit[0].Center();
        Host.Step(30);
        Assert.NotEqual(before, orbit[0].Center());
        Assert.InRange(Vector3.Distance(orbit[0].Center(), center), 1.1f, 1.2f);
        orbit[0].RequestPickup(world.Player.photonView);
        Host.Step();
        Assert.True(orbit[0] != null);

        // Looking at one shows the recycle prompt with its price.
        Item looked = orbit.First(item => item.name.StartsWith("Bandages"));
        Vector3 outward = Vector3.ProjectOnPlane(looked.Center() - center, Vector3.up).normalized;
        MainCamera.instance.transform.position = looked.Center() + outward * 2f;
        MainCamera.instance.transform.rotation = Quaternion.LookRotation(-outward);
        Host.Step();
        string prompt = GUIManager.instance.interactNameText.text;
        Assert.Contains(LocalizedText.GetText("BINGBONG_RECYCLE", true), prompt);
        Assert.Contains(">" + looked.GetComponent<RecycleOrbitHoverTarget>().Price + "<", prompt);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void EachRequestedKindPaysItsOwnValueForTheUsesLeftAndOtherKindsAreSold()
    {
        World world = ShopAskingForBandages();
        Item bandages = ItemDatabase.Instance.Objects.First(i => i.gameObject.name == "Bandages");
        byte slot = Counter.SlotOf(world.Player, bandages.itemID);
        world.Player.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot));
        world.Player.data.currentItem.photonView.RPC("ReduceUsesRPC", RpcTarget.All);
        Counter.Stash(world.Player, slot);
        // One of its two uses is left.
        int bandagesValue = (int)(BuyPrice(bandages) * 1.5f * 0.5f);
        Assert.Equal(bandagesValue, Game.Shop.CoinBalance);

        Item other = Orbit().First(item => !item.name.StartsWith("Bandages"));
        int otherValue = (int)(BuyPrice(other) * 1.5f);
        Counter.Stash(world.Player, Counter.Pick(world.Player, other.itemID));
        Assert.Equal(bandagesValue + otherValue, Game.Shop.CoinBalance);
        Assert.Single(Orbit());

        // Bandages are no longer asked for: a second one is an ordinary sale.
        Counter.Stash(world.Player, Counter.Pick(world.Player, "Bandages"));
        Assert.Equal(bandagesValue + otherValue + (int)(BuyPrice(bandages) * 0.6f), Game.Shop.CoinBalance);
        Assert.Contains(Host.Log, line => line.Contains("Sold items"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AKindOwedToAnActiveTransportIsNeverRequestedForRecycling()
    {
        (World world, JToken offer) = Counter.ShopOffering(c =>
            Counter.Is(c, ContractKind.Transport) && ItemDatabase.TryGetItem((ushort)(int)c["target"], out Item cargo) && ContractCatalog.IsStockItem(cargo));
        Counter.Accept(world, offer);
        Assert.NotEqual(byte.MaxValue, Counter.SlotOf(world.Player, (int)offer["target"]));

        world.Light(world.Second);
        Host.StepSeconds(2f);

        Assert.NotEmpty(Orbit());
        Assert.DoesNotContain(Orbit(), item => item.itemID == (int)offer["target"]);
        Assert.Empty(Host.Exceptions);
    }
}
