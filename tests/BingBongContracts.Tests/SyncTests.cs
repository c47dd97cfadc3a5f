/*
 * Tests how the shop state moves from host to client through a Photon room property. Each test
 * plays as master to build a state, reads the JSON the host wrote under one room key, then makes
 * the local player a client and writes that JSON back to see what the client applies. HostState
 * steps frames and reads the property. JoinAsClient drops master status and applies an inactive
 * state. SetHostState writes the property and steps frames. The tests share the "host" xUnit
 * collection, so they run one after another against the same static game.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class SyncTests
{
    /// <summary>
    /// The room property key that every read and write in these tests uses.
    /// </summary>
    private const string Key = "BingBong.Shop.v1";
    /// <summary>
    /// Two different item ids, so that a task counting different items gets two separate deeds.
    /// </summary>
    private const ushort RedApple = 1, YellowApple = 2;

    [Fact]
    public void ANonMasterClientAppliesTheHostsRoomPropertyToItsCoinsAndContracts()
    {
        var world = Acts.OpenShop();
        var hud = new GameObject("AscentUI").AddComponent<AscentUI>();
        Acts.Sell(world.Player, "Apple Berry Red");
        ContractOffer accepted = Accept(world, Game.Shop.ContractOffers.First(o => o.Kind == ContractKind.Transport));
        string hostState = HostState();
        int balance = Game.Shop.CoinBalance;
        Assert.True(balance > 0);

        // JoinAsClient wipes the local coins and offers, so the checks after it can only pass if
        // they come from the applied state.
        JoinAsClient();
        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.Empty(Game.Shop.ContractOffers);

        SetHostState(hostState);
        Assert.Equal(balance, Game.Shop.CoinBalance);
        ContractOffer synced = Assert.Single(Game.Shop.ContractOffers, o => o.Accepted);
        Assert.Equal((accepted.Id, accepted.Kind, accepted.Reward), (synced.Id, synced.Kind, synced.Reward));
        var texts = hud.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToList();
        // The HUD pads the balance to three digits: a balance of 42 shows as "042".
        Assert.Contains(balance.ToString("D3"), texts);
        Assert.Contains(ContractShopManager.GetContractDisplayText(synced), texts);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheHostsRoomPropertyHoldsItsCoinsRunKeeperContainersContractsAndDisplays()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, "Apple Berry Red");
        ContractOffer accepted = Accept(world, Acts.Force(SpecialTaskId.PickDifferentItems));
        // Only the publish matters here; Game.State() then reads that same state as a JObject.
        HostState();

        JObject state = Game.State();
        Assert.True((bool)state["active"]);
        Assert.Equal(Game.Shop.CoinBalance, (int)state["balance"]);
        Assert.Equal(Game.Shop.CoinChangeSerial, (int)state["serial"]);
        Assert.Equal(Game.Shop.LastCoinChangeAmount, (int)state["amount"]);
        Assert.NotNull(PhotonView.Find((int)state["keeper"]).GetComponent<ShopBackpackInventory>());
        Assert.All(state["containers"], c => Assert.NotNull(PhotonView.Find((int)c).GetComponent<Luggage>()));
        Assert.Equal(Game.Shop.ContractOffers.Select(o => o.Id), state["contracts"].Select(c => (int)c["id"]));
        JToken contract = state["contracts"].Single(c => (int)c["id"] == accepted.Id);
        Assert.Equal((int)ContractState.Active, (int)contract["state"]);
        Assert.Equal(JTokenType.Null, contract["user"].Type); // who accepted it stays with the host
        // At least one display must be a product that has a price above zero.
        Assert.Contains(state["displays"], d => (bool)d["product"] && (int)d["price"] > 0);
        // Each pose holds at least ten floats: the first three are the position and the last three
        // are the local scale. The four between them are not checked here.
        foreach (JToken display in state["displays"])
        {
            Transform item = PhotonView.Find((int)display["view"]).transform;
            float[] pose = display["pose"].Select(f => (float)f).ToArray();
            Assert.Equal(item.position, new Vector3(pose[0], pose[1], pose[2]));
            Assert.Equal(item.localScale, new Vector3(pose[7], pose[8], pose[9]));
        }
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheHostKeepsPublishingItsStateWhenADisplayLuggageIsGone()
    {
        var world = Acts.OpenShop();
        // The first listed luggage is destroyed before any sale, so the next publish runs with a
        // container missing.
        Object.Destroy(PhotonView.Find((int)Game.State()["containers"][0]).gameObject);
        Acts.Sell(world.Player, "Apple Berry Red");
        string hostState = HostState();
        int balance = Game.Shop.CoinBalance;
        // The published balance still matches after the loss, which shows that publishing went on.
        Assert.Equal(balance, (int)JObject.Parse(hostState)["balance"]);
        Assert.Empty(Host.Exceptions);

        // A client applies it: the luggage that is left and the displays in it are all it names.
        JoinAsClient();
        SetHostState(hostState);
        Assert.Equal(balance, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AClientAppliesTheHostStateOnceEveryObjectItNamesExists()
    {
        var world = Acts.OpenShop();
        ContractOffer accepted = Accept(world, Game.Shop.ContractOffers.First(o => o.Kind == ContractKind.Transport));
        world.Light(world.Second); // where its open page stands
        // The host needs some frames before the accepted contract's page shows up as a display.
        // The extra second lets its page settle before the state is read.
        Assert.True(Host.StepUntil(() => Game.State()["displays"].Any(d => (int)d["contract"] == accepted.Id)));
        Host.StepSeconds(1f);
        JObject state = JObject.Parse(HostState());
        Guidebook page = Acts.Display(accepted.Id).GetComponent<Guidebook>();
        JToken product = state["displays"].First(d => (bool)d["product"]);
        Item productItem = PhotonView.Find((int)product["view"]).GetComponent<Item>();

        JoinAsClient();
        // The client's copy of the page has none of what the host added to it.
        Object.DestroyImmediate(page.GetComponent<BingBongContractPageVisual>());
        Object.DestroyImmediate(page.GetComponentsInChildren<RectTransform>(true).First(t => t.name == "BingBong Contract Spread").gameObject);
        PhotonView keeper = PhotonView.Find((int)state["keeper"]);
        // With the id at 0, a lookup of the published keeper id finds nothing. The client then
        // waits: it adds no offers and does not register the product.
        keeper.ViewID = 0; // the keeper has not reached this client yet
        SetHostState(state.ToString());
        Assert.Empty(Game.Shop.ContractOffers);
        Assert.False(Game.Shop.IsShopItem(productItem));

        keeper.ViewID = (int)state["keeper"];
        // Moving the product off its pose lets the check below show that the client put it back at
        // the published height, pose[1].
        productItem.transform.position += Vector3.up * 3f;
        Host.StepSeconds(0.5f);
        Assert.Contains(Game.Shop.ContractOffers, o => o.Id == accepted.Id && o.Accepted);
        Assert.All(state["displays"], d => Assert.True(Game.Shop.IsShopItem(PhotonView.Find((int)d["view"]).GetComponent<Item>())));
        Assert.Equal((float)product["pose"][1], productItem.transform.position.y);
        Assert.NotNull(page.GetComponent<BingBongContractPageVisual>());
        Host.StepSeconds(0.5f);
        // The Task Type text only fills in half a second after the page visual is restored.
        Assert.Contains(page.GetComponentsInChildren<TextMeshProUGUI>(true), t => t.name == "Task Type" && t.text.Length > 0);

        // A pick-up of a display is refused, and a client sends no denial of its own.
        int held = world.Player.player.itemSlots.Count(s => !s.IsEmpty());
        // The pick-up is asked for from the player's own view. An unchanged slot count and a
        // surviving item show that it was refused.
        productItem.RequestPickup(world.Player.photonView);
        Host.Step();
        Assert.True(productItem != null);
        Assert.Equal(held, world.Player.player.itemSlots.Count(s => !s.IsEmpty()));
        Assert.DoesNotContain(Network.Sent, r => r.Method == "DenyPickupRPC");

        // A display that leaves the host's state is unregistered here; the host destroys it.
        state["displays"] = new JArray(state["displays"].Where(d => d != product));
        SetHostState(state.ToString());
        Assert.False(Game.Shop.IsShopItem(productItem));
        // Unity overloads != so that a destroyed object compares equal to null; this shows the
        // client did not destroy it.
        Assert.True(productItem != null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AClientOfAGreedyRunSeesTheHelicopterTicketPage()
    {
        // The run starts at the greedy ascent's display index. Once the peak is reached, exactly
        // one display has a nonzero special field.
        new World(startRun: false).StartRun(GreedyAscentRegistry.DisplayAscentIndex);
        Acts.ReachPeak();
        JObject state = JObject.Parse(HostState());
        JToken ticket = state["displays"].Single(d => (int)d["special"] != 0);
        var page = PhotonView.Find((int)ticket["view"]).GetComponent<Guidebook>();
        Assert.True((bool)state["greedy"]);

        JoinAsClient();
        Object.DestroyImmediate(page.GetComponent<BingBongContractPageVisual>());
        Assert.False(GreedyAscentRuntime.Active);
        SetHostState(state.ToString());
        // The state's greedy flag switches the client's greedy runtime on.
        Assert.True(GreedyAscentRuntime.Active);
        Assert.False(Game.Shop.CanSummonGreedyHelicopter);
        Assert.NotNull(page.GetComponent<BingBongContractPageVisual>());
        Host.StepSeconds(0.5f);
        string title = LocalizedText.GetText("BINGBONG_HELICOPTER_TICKET", true);
        Assert.Contains(page.GetComponentsInChildren<TextMeshProUGUI>(true), t => t.name == "Task Type" && t.text == title);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AClientsReportedDeedReachesTheMastersTaskAndAForgedOneDoesNot()
    {
        var world = Acts.OpenShop();
        ContractOffer offer = Accept(world, Acts.Force(SpecialTaskId.PickDifferentItems));

        // As a non-master, adding items sends one ReportRPC each to the master and does not
        // advance progress locally.
        Network.LocalIsMasterClient = false;
        Network.Sent.Clear();
        Assert.True(world.Player.player.AddItem(RedApple, null, out _));
        Assert.True(world.Player.player.AddItem(YellowApple, null, out _));
        Assert.Equal(0, offer.Progress);
        Network.Rpc[] reports = Network.Sent.Where(r => r.Method == "ReportRPC").ToArray();
        Assert.Equal(2, reports.Length);
        Assert.All(reports, r => Assert.Equal(RpcTarget.MasterClient, r.Target));

        // At the master: the first report comes from a player who does not own the character.
        Network.LocalIsMasterClient = true;
        PhotonView view = world.Player.photonView;
        // The first report is replayed with RemoteMaster as its sender, so progress stays at 0.
        Network.Receive(view, reports[0].Method, Network.RemoteMaster, reports[0].Args);
        Assert.Equal(0, offer.Progress);
        // Replaying both reports with their real senders counts both, giving 2; the rejected
        // replay did not use up the first one.
        foreach (Network.Rpc report in reports) Network.Receive(view, report.Method, report.Sender, report.Args);
        Assert.Equal(2, offer.Progress);
        Assert.Empty(Host.Exceptions);
    }

    /// <summary>Lets the host's sync run, and gives the state it wrote into the room.</summary>
    private static string HostState()
    {
        // Half a second of frames gives the sync time to write. The property holds the same JSON
        // string that SetHostState stores.
        Host.StepSeconds(0.5f);
        return (string)PhotonNetwork.CurrentRoom.CustomProperties[Key];
    }

    /// <summary>Accepts an offer with two pings on its scroll, standing beside it.</summary>
    private static ContractOffer Accept(World world, ContractOffer offer)
    {
        Acts.Accept(world.Player, offer.Id);
        Assert.True(offer.Accepted);
        return offer;
    }

    /// <summary>Makes the local player a plain client of a remote host whose room holds no run yet, as a
    /// player who has just joined: the plug-in applies that state and forgets the run of the host side.</summary>
    private static void JoinAsClient()
    {
        Network.LocalIsMasterClient = false;
        // The inactive state makes the client drop the host-side run, which is why the tests see
        // zero coins and no offers afterwards.
        SetHostState("{\"active\":false}");
    }

    /// <summary>The remote host writes its shop state into the room; the frames after it run.</summary>
    private static void SetHostState(string json)
    {
        // This is Photon's own Hashtable type, which is what SetCustomProperties takes.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [Key] = json });
        // Half a second of frames lets the client apply the new property before the caller checks
        // anything.
        Host.StepSeconds(0.5f);
    }
}
