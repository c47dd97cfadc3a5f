/*
 * Drives the contract shop as a player would and checks the outcome in the room-state JSON that
 * Game.State parses. Most tests build worlds through Acts.ShopOffering until the first shop offers
 * a wanted contract. They then ping scrolls and pages, hold and stash cargo at the keeper, and
 * light campfires. Afterwards they assert the contract's state, the coin balance, the burn RPCs on
 * the wire and an empty Host.Exceptions. The helpers re-read the room state on every call, so a
 * lookup by id sees the state after the latest step. The last two tests build a bare page instead
 * and inspect the icon images laid on it.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BingBongContracts.Tests;

/// <summary>
/// Shares the "host" collection with the other test classes, so it never runs alongside them on the
/// process-wide host.
/// </summary>
[Collection("host")]
public class ContractTests
{
    /// <summary>
    /// Predicate for ShopOffering and Offer that selects contracts whose "kind" field is Transport.
    /// </summary>
    private static bool Transport(JToken c) => Acts.Is(c, ContractKind.Transport);

    /// <summary>
    /// Parses the room state again on each call and yields null when no contract has that id, so
    /// callers see the latest state.
    /// </summary>
    private static JToken Contract(int id) => Game.State()["contracts"].FirstOrDefault(c => (int)c["id"] == id);

    private static int State(int id) => (int)Contract(id)["state"];

    /// <summary>
    /// Takes the last RPC_PlayBurn on the page's view, so an earlier burn of another display cannot
    /// match; yields null if none was sent.
    /// </summary>
    private static Network.Rpc Burn(Item page) =>
        Network.Sent.LastOrDefault(rpc => rpc.Method == "RPC_PlayBurn" && rpc.ViewId == page.photonView.ViewID);

    /// <summary>
    /// Expected default charge. For example, penaltyBase 7 and deliveredValue 0 give ceil(10.5) - 0
    /// = 11, and penaltyBase 10 and deliveredValue 4 give 15 - 4 = 11.
    /// </summary>
    private static int Penalty(JToken contract) => (int)Math.Ceiling((int)contract["penaltyBase"] * 1.5) - (int)contract["deliveredValue"];

    [Fact]
    public void AcceptingATransportOfferAndDeliveringItsCargoCreditsTheReward()
    {
        (World world, JToken offer) = Acts.ShopOffering(Transport);
        int id = (int)offer["id"];
        Acts.Accept(world.Player, id);
        // The cargo is delivered at the shop of the next campfire, so the second one must be lit
        // before stashing.
        world.Light(world.Second);
        Acts.Hold(world.Player, (int)offer["target"]);
        Acts.Stash(world.Player);

        Assert.Equal((int)ContractState.Completed, State(id));
        // A fresh world starts at zero coins, so the balance equals exactly the reward paid.
        Assert.Equal((int)offer["reward"], Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AnAcceptedTransportGivesItsCargoStandsItsPageAtTheNextShopAndBurnsGoldOnDelivery()
    {
        (World world, JToken offer) = Acts.ShopOffering(Transport);
        int id = (int)offer["id"];
        Item scroll = Acts.Display(id);

        // A single ping must not accept: after 0.3 s the contract is still Offered, and only the
        // pair of pings accepts it.
        Acts.Ping(world.Player, scroll.transform.position);
        Host.StepSeconds(0.3f);
        Assert.Equal((int)ContractState.Offered, State(id));
        Acts.PingTwice(world.Player, scroll);

        JToken accepted = Contract(id);
        Assert.Equal((int)ContractState.Active, (int)accepted["state"]);
        // Unity's overloaded equality makes a destroyed scroll compare equal to null.
        Assert.True(scroll == null);
        Assert.Null(Acts.Display(id));
        // The cargo slot is found by item id, and its instance guid must match the contract's
        // cargo field, so the contract tracks that exact item.
        ItemSlot cargo = world.Player.player.itemSlots[Acts.SlotOf(world.Player, (int)offer["target"])];
        Assert.Equal((string)accepted["cargo"], cargo.data.guid.ToString());

        world.Light(world.Second);
        Host.StepSeconds(1f);
        Item page = Acts.Display(id);
        Assert.IsType<Guidebook>(page);
        Assert.NotNull(page.GetComponent<BingBongContractPageVisual>());
        // The accepted contract bound to this shop keeps its stock shut, and no offers are laid out.
        Assert.Equal(0, (int)Game.State()["stock"]);
        Assert.DoesNotContain(Game.State()["contracts"], c => (int)c["state"] == 0);

        Acts.Hold(world.Player, (int)offer["target"]);
        Acts.Stash(world.Player);
        Assert.Equal((int)ContractState.Completed, State(id));
        // Completion burns the page and reopens the stock, which now reports 2.
        Assert.Equal(9f, (float)Burn(page).Args[0]);
        Assert.Equal(2, (int)Game.State()["stock"]);
        // Waits past the burn's dissolve time so that the page is destroyed and fresh offers
        // (state 0) are laid out again.
        Host.StepSeconds(PaperBurnDissolveEffect.Duration + 2f);
        Assert.True(page == null);
        Assert.Contains(Game.State()["contracts"], c => (int)c["state"] == 0);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void CargoCookedOnTheWayPaysTheReducedReward()
    {
        // Every stand-in item but the skull can be cooked.
        (World world, JToken offer) = Acts.ShopOffering(c => Transport(c) && (int)c["target"] != 62);
        Acts.Accept(world.Player, (int)offer["id"]);
        world.Light(world.Second);
        Acts.Hold(world.Player, (int)offer["target"]);
        // Cooking the held cargo before stashing it is what cuts the payout.
        world.Player.data.currentItem.cooking.FinishCooking();
        Acts.Stash(world.Player);

        Assert.Equal((int)ContractState.Completed, State((int)offer["id"]));
        // The reward is a tenth, but never below 1. A reward of 25 pays 2, and a reward of 7 gives
        // 0, which Math.Max lifts to 1.
        Assert.Equal(Math.Max(1, (int)offer["reward"] / 10), Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AFamilyCollectionCountsOneOfEachVariantAndCompletesAtItsCount()
    {
        (World world, JToken offer) = Acts.ShopOffering(c => Acts.Is(c, ContractKind.Collection) && c["targets"].Count() > 1);
        int id = (int)offer["id"];
        int[] variants = offer["targets"].Select(t => (int)t).ToArray();
        // One of each variant is required, so required equals the number of targets.
        Assert.Equal(variants.Length, (int)offer["required"]);
        Acts.Accept(world.Player, id);

        // A collection is handed in at the shop that issued it.
        Acts.Sell(world.Player, Acts.Name(variants[0]));
        Assert.Equal(1, (int)Contract(id)["progress"]);
        // Nothing is paid until the collection completes.
        Assert.Equal(0, Game.Shop.CoinBalance);

        // A second copy of a delivered variant is no delivery: it goes to the keeper's sale instead.
        Acts.Sell(world.Player, Acts.Name(variants[0]));
        Assert.Equal(1, (int)Contract(id)["progress"]);
        // Records the keeper's sale price, so the final balance can be checked as that sale plus
        // the reward.
        int sold = Game.Shop.CoinBalance;
        Assert.True(sold > 0);

        // Starts at 1 because variant 0 was handed in above.
        for (int i = 1; i < variants.Length; i++) Acts.Sell(world.Player, Acts.Name(variants[i]));
        JToken done = Contract(id);
        Assert.Equal(variants.Length, (int)done["progress"]);
        Assert.Equal((int)ContractState.Completed, (int)done["state"]);
        Assert.Equal(sold + (int)offer["reward"], Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ContractsStillOpenAtTheirDeadlineCampfireDefaultWithTheSummedPenalty()
    {
        (World world, JToken transport) = Acts.ShopOffering(Transport);
        // Any second offered contract except a special one; both are accepted together, so two
        // defaults can be summed.
        JToken other = Acts.Offer(c => (int)c["id"] != (int)transport["id"] && !Acts.Is(c, ContractKind.Special));
        Acts.Accept(world.Player, (int)transport["id"]);
        Acts.Accept(world.Player, (int)other["id"]);

        world.Light(world.Second);
        // Lighting the second campfire is not their deadline, so both stay Active.
        Host.StepSeconds(0.3f);
        Assert.Equal((int)ContractState.Active, State((int)transport["id"]));
        Assert.Equal((int)ContractState.Active, State((int)other["id"]));

        // A third campfire leading to the Caldera; lighting it is the deadline that defaults both
        // contracts.
        var third = new GameObject("Campfire C").AddComponent<Campfire>();
        third.transform.position = new Vector3(60f, 0f, 60f);
        third.advanceToSegment = Segment.Caldera;
        world.Light(third);

        // Uses the snapshots taken before acceptance. Nothing was delivered, so deliveredValue
        // still holds its offered value.
        int penalty = Penalty(transport) + Penalty(other);
        Assert.Equal(-penalty, Game.Shop.CoinBalance);
        Assert.Equal(-penalty, Game.Shop.LastCoinChangeAmount);
        Assert.True(Game.Shop.LastCoinChangeWasPenalty);
        Assert.Contains(Host.Log, line => line.Contains($"2 contract(s) defaulted: -{penalty}"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TwoPingsOnAnActiveContractsPageForfeitItAtOnceWithARedBurn()
    {
        (World world, JToken offer) = Acts.ShopOffering(Transport);
        int id = (int)offer["id"];
        Acts.Accept(world.Player, id);
        world.Light(world.Second);
        // Waits one second for the contract's page to stand at the second shop.
        Host.StepSeconds(1f);
        Item page = Acts.Display(id);

        // As with a scroll, one ping alone leaves the contract Active.
        Acts.Ping(world.Player, page.transform.position);
        Host.StepSeconds(0.3f);
        Assert.Equal((int)ContractState.Active, State(id));
        Acts.PingTwice(world.Player, page);

        Assert.Equal((int)ContractState.Defaulted, State(id));
        Assert.Equal(-Penalty(offer), Game.Shop.CoinBalance);
        Assert.True(Game.Shop.LastCoinChangeWasPenalty);
        Network.Rpc burn = Burn(page);
        // The forfeit burn is checked by its first and fourth arguments, which set it apart from a
        // delivery burn.
        Assert.Equal(0.62f, (float)burn.Args[0]);
        Assert.True((bool)burn.Args[3]);
        // Nothing is owed to this shop any more, so its stock opens.
        Assert.Equal(2, (int)Game.State()["stock"]);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ItemsMatchingNoContractGoToSaleAndABlockedShopSellsNothing()
    {
        (World world, JToken transport) = Acts.ShopOffering(Transport);
        Acts.Accept(world.Player, (int)transport["id"]);
        world.Light(world.Second);
        Host.StepSeconds(1f);
        // Serialized snapshot of every contract, compared after the sale to prove the sale changed
        // none of them.
        string before = Game.State()["contracts"].ToString();

        // The stock of a shop that waits for a delivery is not even offered for sale.
        JToken product = Game.State()["displays"].First(d => (bool)d["product"]);
        Acts.PingTwice(world.Player, Acts.ItemOf(product));
        // Without a price check in the log, the double ping made no purchase attempt.
        Assert.DoesNotContain(Host.Log, line => line.Contains("Purchase price check"));

        // An item that is neither the cargo nor a requested kind is sold.
        int[] requested = Acts.Orbit().Select(i => (int)i.itemID).ToArray();
        // Picks the first candidate that is neither the cargo nor an orbiting request; First
        // throws if all four are excluded.
        string name = new[] { "Granola Bar", "TrailMix", "Compass", "Binoculars" }
            .First(n => ItemDatabase.Instance.Objects.First(i => i.gameObject.name == n) is var item && item.itemID != (int)transport["target"] && !requested.Contains(item.itemID));
        Acts.Sell(world.Player, name);

        Assert.Equal(before, Game.State()["contracts"].ToString());
        Assert.True(Game.Shop.CoinBalance > 0);
        Assert.Contains(Host.Log, line => line.Contains("Sold items"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void APageAttachedAgainToAnotherContractOrToTheTicketShowsOnlyItsNewIcons()
    {
        // Constructed only for its side effects: the plug-in is loaded, the previous scene is
        // cleared and the local player is spawned.
        new World();
        Guidebook page = NewPage();
        BingBongContractPageVisual.Attach(page, Carrying(1, 1));
        Assert.Equal(["BingBong Contract Ink Apple Berry Red"], Icons(page));

        // A second Attach must replace the first contract's icons rather than add to them, after a
        // frame runs.
        BingBongContractPageVisual.Attach(page, Carrying(2, 2));
        Host.Step();
        Assert.Equal(["BingBong Contract Ink Apple Berry Yellow"], Icons(page));

        // The ticket shows the plane of the game's loading screen.
        var handler = new GameObject("Loading Screens").AddComponent<LoadingScreenHandler>();
        handler.loadingScreenPrefabPlane = new GameObject("Plane Screen").AddComponent<LoadingScreen>();
        var plane = new GameObject("Plane", typeof(RectTransform)).AddComponent<Image>();
        plane.transform.SetParent(handler.loadingScreenPrefabPlane.transform);
        plane.sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        BingBongContractPageVisual.AttachTicket(page);
        Host.Step();
        Assert.Equal(["BingBong Contract Ink Plane"], Icons(page));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void APageHiddenWhileItWaitsForItsRenderTargetIsBuiltWhenShownAgain()
    {
        new World();
        Guidebook page = NewPage();
        page.renderCamera.targetTexture = null; // the camera has not taken the page's target yet
        BingBongContractPageVisual.Attach(page, Carrying(1, 1));
        // With no render target, two frames build nothing.
        Host.Step(2);
        Assert.Empty(Icons(page));

        page.gameObject.SetActive(false);
        Host.Step();
        // Re-enabling the page retries the build, which now finds a target and marks the page
        // ready to burn.
        page.gameObject.SetActive(true);
        Host.Step(2);
        Assert.Equal(["BingBong Contract Ink Apple Berry Red"], Icons(page));
        Assert.True(page.GetComponent<BingBongContractPageVisual>().ReadyForBurn);
        Assert.Empty(Host.Exceptions);
    }

    /// <summary>
    /// Spawns a room-owned page, the same prefab the shop uses for contract pages.
    /// </summary>
    private static Guidebook NewPage() =>
        PhotonNetwork.InstantiateItemRoom("GuidebookPage", Vector3.up, Quaternion.identity, true).GetComponent<Guidebook>();

    /// <summary>
    /// An Active transport offer for the given item id; the assertion fails fast if the database
    /// has no such item.
    /// </summary>
    private static ContractOffer Carrying(int id, ushort itemId)
    {
        Assert.True(ItemDatabase.TryGetItem(itemId, out Item target));
        return new ContractOffer { Id = id, Kind = ContractKind.Transport, TargetItem = target, RequiredCount = 1, State = ContractState.Active };
    }

    /// <summary>
    /// Distinct sprite names of the "Item Ink" images, so repeated images of one icon count once.
    /// </summary>
    private static string[] Icons(Guidebook page) =>
        page.GetComponentsInChildren<Image>().Where(i => i.name.StartsWith("Item Ink")).Select(i => i.sprite.name).Distinct().ToArray();
}
