/*
 * Exercises the plug-in's HUD inside a stepped host: the coin balance panel and its change notice,
 * the task sidebar that lists contracts, the key that toggles that sidebar, and the interaction
 * prompt shown when looking at shop displays and accepted contract pages. Each test opens a shop,
 * or builds a world whose run has not started. It then adds an AscentUI, performs player acts and
 * reads the resulting UI objects back by hierarchy path. The "host" collection keeps these tests
 * from running in parallel against the shared host and game state, and each test ends by requiring
 * that the host logged no exceptions.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class HudTests
{
    /// <summary>
    /// Section and key names of the toggle entry in the plug-in's config file; the config test
    /// searches the saved file for them and binds a fresh entry with them, so they must match the
    /// plug-in's own Bind call character for character.
    /// </summary>
    private static readonly string[] ToggleKey = { "Task HUD 任务侧栏", "Toggle key 显示隐藏快捷键" };

    /// <summary>
    /// Steps two frames after adding the component, because callers look up the "BingBong Currency"
    /// and "BingBong Tasks" children straight away.
    /// </summary>
    private static AscentUI NewAscentUi()
    {
        var ui = new GameObject("AscentUI").AddComponent<AscentUI>();
        Host.Step(2);
        return ui;
    }

    /// <summary>
    /// Transform.Find returns null for an unknown path, so a renamed HUD child fails here with a
    /// NullReferenceException rather than with an assertion message.
    /// </summary>
    private static TextMeshProUGUI Text(AscentUI ui, string path) => ui.transform.Find(path).GetComponent<TextMeshProUGUI>();

    private static GameObject Tasks(AscentUI ui) => ui.transform.Find("BingBong Tasks").gameObject;

    [Fact]
    public void ASaleUpdatesTheCoinHudTextAndNotice()
    {
        World world = Acts.OpenShop();
        AscentUI ui = NewAscentUi();
        // Before any sale the balance reads zero, padded to three digits.
        Assert.Equal("000", Text(ui, "BingBong Currency/Balance").text);

        Acts.Sell(world.Player, "Ancient Idol");

        int coins = Game.Shop.CoinBalance;
        Assert.True(coins > 0);
        // "D3" pads to at least three digits, so a balance of 30 reads "030" and 1200 reads
        // "1200".
        Assert.Equal(coins.ToString("D3"), Text(ui, "BingBong Currency/Balance").text);
        TextMeshProUGUI notice = Text(ui, "BingBong Currency/Balance Change");
        Assert.True(notice.gameObject.activeSelf);
        // The notice shows the signed change, so a sale worth 30 reads "+30".
        Assert.Equal("+" + coins, notice.text);
        Assert.Same(BingBongUiResources.CoinSprite, ui.transform.Find("BingBong Currency/Coin").GetComponent<Image>().sprite);
        // After 3.4 seconds of simulated time the notice must have switched itself off again.
        Host.StepSeconds(3.4f);
        Assert.False(notice.gameObject.activeSelf);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheToggleKeyHidesAndShowsTheTaskHud()
    {
        World world = Acts.OpenShop();
        AscentUI ui = NewAscentUi();
        Assert.False(Tasks(ui).activeSelf);
        // The sidebar stays hidden while no contract is taken; pinging a display whose contract id
        // is positive twice takes that contract and brings the sidebar up.
        Acts.PingTwice(world.Player, Acts.Display(d => (int)d["contract"] > 0));
        Assert.True(Tasks(ui).activeSelf);

        // J is the default toggle key. The three extra steps after hiding check that the sidebar's
        // own refresh does not switch it back on.
        Host.Press(KeyCode.J);
        Host.Step();
        Assert.False(Tasks(ui).activeSelf);
        Host.Step(3);
        Assert.False(Tasks(ui).activeSelf);
        Host.Press(KeyCode.J);
        Host.Step();
        Assert.True(Tasks(ui).activeSelf);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void CoinNoticesFadeAndShowPurchasesAndRedPenalties()
    {
        World world = Acts.OpenShop();
        AscentUI ui = NewAscentUi();
        TextMeshProUGUI notice = Text(ui, "BingBong Currency/Balance Change");
        Acts.Pick(world.Player, "Ancient Idol");
        // The notice fades in from alpha 0 to 1 within a second, then fades out; two seconds later
        // it must be partly transparent.
        Acts.Stash(world.Player, frames: 1);
        Assert.Equal(0f, notice.color.a);
        Host.StepSeconds(1f);
        Assert.Equal(1f, notice.color.a);
        Host.StepSeconds(2f);
        Assert.InRange(notice.color.a, 0.01f, 0.99f);

        int coins = Game.Shop.CoinBalance;
        // Takes the first product the current balance can pay for, so the purchase below goes
        // through.
        JToken product = Game.State()["displays"].First(d => (bool)d["product"] && (int)d["price"] <= coins);
        Acts.PingTwice(world.Player, Acts.ItemOf(product));
        Assert.Equal(coins - (int)product["price"], Game.Shop.CoinBalance);
        Assert.Equal("-" + product["price"], notice.text);
        // A purchase is shown in a neutral colour: only the red and green channels are compared
        // with white's.
        Assert.Equal((Color.white.r, Color.white.g), (notice.color.r, notice.color.g));

        // A forfeit at the next shop is a penalty, shown in red.
        Acts.PingTwice(world.Player, Acts.Display(d => (int)d["contract"] > 0));
        // Lighting the second campfire opens the next shop, where the contract taken above can be
        // forfeited.
        world.Light(world.Second);
        Host.StepSeconds(1f);
        // Single throws unless exactly one contract is active, which here is the one taken just
        // before.
        ContractOffer accepted = Game.Shop.ContractOffers.Single(o => o.State == ContractState.Active);
        coins = Game.Shop.CoinBalance;
        Acts.PingTwice(world.Player, Acts.Display(accepted.Id));
        Assert.Equal(ContractState.Defaulted, accepted.State);
        Assert.Equal(coins - accepted.Penalty, Game.Shop.CoinBalance);
        Assert.Equal("-" + accepted.Penalty, notice.text);
        // Penalties turn the notice red. The expected channels are r 0.65 and g 0.12, against 1
        // and 1 for a purchase.
        Assert.Equal((0.65f, 0.12f), (notice.color.r, notice.color.g));
        Assert.Equal(Game.Shop.CoinBalance.ToString("D3"), Text(ui, "BingBong Currency/Balance").text);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void NeitherHudShowsUntilTheRunIsActive()
    {
        // The run is not started, so the HUD has to stay hidden until it begins.
        var world = new World(startRun: false);
        AscentUI ui = NewAscentUi();
        // The kiosk begins the island load; the run starts once the scouts have left the loading screen.
        world.Kiosk.StartGame(0);
        // One step after the kiosk starts the load, both panels are still hidden.
        Host.Step();
        Assert.False(ui.transform.Find("BingBong Currency").gameObject.activeSelf);
        Assert.False(Tasks(ui).activeSelf);

        // Two steps later the currency panel appears at "000". The task sidebar stays hidden
        // because no contract has been taken.
        Host.Step(2);
        Assert.True(ui.transform.Find("BingBong Currency").gameObject.activeSelf);
        Assert.Equal("000", Text(ui, "BingBong Currency/Balance").text);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheTaskHudListsActiveThenCompletedContractsWithProgress()
    {
        World world = Acts.OpenShop();
        AscentUI ui = NewAscentUi();
        // First throws unless the opened shop offers at least one collection and one transport
        // contract.
        ContractOffer collection = Game.Shop.ContractOffers.First(o => o.Kind == ContractKind.Collection);
        ContractOffer transport = Game.Shop.ContractOffers.First(o => o.Kind == ContractKind.Transport);
        Acts.PingTwice(world.Player, Acts.Display(collection.Id));
        Host.Step();
        // Progress reads "done / required", for example "0 / 3" right after a three-item
        // collection is taken.
        Assert.Equal("0 / " + collection.RequiredCount, Text(ui, "BingBong Tasks/Task 1/Progress").text);
        // A family offer takes one of each of its colours, a single target its count.
        foreach (Item target in collection.CollectionTargets.Count > 1 ? collection.CollectionTargets.ToList() : Enumerable.Repeat(collection.TargetItem, collection.RequiredCount))
            Acts.Sell(world.Player, target.gameObject.name);
        // Selling every target must complete the collection before the transport contract is
        // taken.
        Assert.Equal(ContractState.Completed, collection.State);
        Acts.PingTwice(world.Player, Acts.Display(transport.Id));
        Host.Step();

        // Active contracts come first: the transport contract, taken last, is Task 1, and the
        // completed collection drops to Task 2 with full progress.
        Assert.Equal(LocalizedText.GetText(Plugin.ContractsHudLocalizationKey), Text(ui, "BingBong Tasks/Header").text);
        Assert.Equal(ContractShopManager.GetContractDisplayText(transport), Text(ui, "BingBong Tasks/Task 1/Description").text);
        Assert.StartsWith("TRANSPORT: ", Text(ui, "BingBong Tasks/Task 1/Description").text);
        Assert.Equal("0 / 1", Text(ui, "BingBong Tasks/Task 1/Progress").text);
        Assert.Equal(ContractShopManager.GetContractDisplayText(collection), Text(ui, "BingBong Tasks/Task 2/Description").text);
        Assert.Equal($"{collection.RequiredCount} / {collection.RequiredCount}", Text(ui, "BingBong Tasks/Task 2/Progress").text);
        // The settled row is faded and struck through; the active one is not.
        Assert.Equal(0.42f, ui.transform.Find("BingBong Tasks/Task 2").GetComponent<CanvasGroup>().alpha);
        Assert.Contains(Text(ui, "BingBong Tasks/Task 2/Description").GetComponentsInChildren<Image>(), strike => strike.name == "Strike");
        Assert.DoesNotContain(Text(ui, "BingBong Tasks/Task 1/Description").GetComponentsInChildren<Image>(), strike => strike.name == "Strike");
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AToggleKeySetInTheConfigFileReplacesJAtTheNextStart()
    {
        World world = Acts.OpenShop();
        AscentUI ui = NewAscentUi();
        Acts.PingTwice(world.Player, Acts.Display(d => (int)d["contract"] > 0));
        // BepInEx keeps a plug-in's config at ConfigPath/<guid>.cfg; the plug-in must already have
        // written J there as the default.
        string path = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
        string saved = File.ReadAllText(path);
        Assert.Contains($"[{ToggleKey[0]}]", saved);
        Assert.Contains($"{ToggleKey[1]} = J", saved);
        // The property is non-public and static, so reflection is the only way to swap in the
        // entry read from the edited file. The finally block puts the loaded entry back.
        var property = typeof(Plugin).GetProperty(nameof(Plugin.TaskHudToggleKey), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        ConfigEntry<KeyCode> loaded = Plugin.TaskHudToggleKey;
        try
        {
            File.WriteAllText(path, saved.Replace($"{ToggleKey[1]} = J", $"{ToggleKey[1]} = K"));
            // The next start: the loader opens the file again and the plug-in binds the same entry.
            ConfigEntry<KeyCode> next = new ConfigFile(path, true).Bind(ToggleKey[0], ToggleKey[1], KeyCode.J, "");
            Assert.Equal(KeyCode.K, next.Value);
            // From here on the HUD reads its key from the entry bound to the edited file.
            property.SetValue(null, next);

            // J no longer does anything, and K now hides the sidebar.
            Host.Press(KeyCode.J);
            Host.Step();
            Assert.True(Tasks(ui).activeSelf);
            Host.Press(KeyCode.K);
            Host.Step();
            Assert.False(Tasks(ui).activeSelf);
            // None turns the toggle off.
            next.Value = KeyCode.None;
            // With None set, pressing K leaves the sidebar hidden.
            Host.Press(KeyCode.K);
            Host.Step();
            Assert.False(Tasks(ui).activeSelf);
        }
        finally
        {
            // Restores both the entry and the file, so later tests in the collection see J again.
            property.SetValue(null, loaded);
            File.WriteAllText(path, saved);
        }
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void LookingAtADisplayShowsItsPriceAndLookingAtAnAcceptedPageOffersTheForfeit()
    {
        World world = Acts.OpenShop();
        GUIManager gui = GUIManager.instance;
        // A price of at least 10 keeps the 10 % greedy discount below visible as a different
        // number.
        JToken listed = Game.State()["displays"].First(d => (bool)d["product"] && (int)d["price"] >= 10);
        Item item = Acts.ItemOf(listed);
        Acts.StandAt(world.Player, item.transform.position);
        Acts.Look(item);
        Image coin = gui.interactNameText.transform.Find("BingBong Value Coin").GetComponent<Image>();
        Assert.True(gui.interactName.activeSelf);
        // The prompt puts the item name first, a line-height tag next, then the price at 140 %
        // size beside a coin image.
        Assert.Contains(item.GetItemName() + "<line-height", gui.interactNameText.text);
        Assert.Contains($"<size=140%>{listed["price"]}</size>", gui.interactNameText.text);
        Assert.True(coin.gameObject.activeSelf);
        Assert.Same(BingBongUiResources.CoinSprite, coin.sprite);
        // Looking at a display turns on the renderers of its highlight overlays. The NotEmpty
        // check stops All from passing on an empty set.
        Assert.NotEmpty(item.GetComponentsInChildren<DisplayHighlightOverlay>());
        Assert.All(item.GetComponentsInChildren<DisplayHighlightOverlay>(), o => Assert.True(o.GetComponent<Renderer>().enabled));

        // A team wearing the Greedy sash sees the lowered price in green.
        var players = GameHandler.GetService<PersistentPlayerDataService>();
        // Swaps the local player's sash for the greedy sash; the finally block restores it so
        // other tests see the original look.
        PersistentPlayerData data = players.GetPlayerData(PhotonNetwork.LocalPlayer);
        int sash = data.customizationData.currentSash;
        data.customizationData.currentSash = GreedyAscentRegistry.GreedySashIndex;
        try
        {
            Host.Step();
            // The expected colour is the prompt's text colour moved 55 % toward the asserted
            // green. The price drops by 10 % with integer division, so 25 shows as 22.
            string green = ColorUtility.ToHtmlStringRGBA(Color.Lerp(gui.interactNameText.color, new Color(0.2f, 0.72f, 0.32f, 1f), 0.55f));
            Assert.Contains($"<color=#{green}>{(int)listed["price"] * 90 / 100}</color>", gui.interactNameText.text);
        }
        finally { data.customizationData.currentSash = sash; }

        // Raising the camera 20 m takes the item out of view, so the coin is hidden and the
        // overlay renderers are switched off.
        MainCamera.instance.transform.position += Vector3.up * 20f;
        Host.Step();
        Assert.False(coin.gameObject.activeSelf);
        Assert.All(item.GetComponentsInChildren<DisplayHighlightOverlay>(), o => Assert.False(o.GetComponent<Renderer>().enabled));

        // An accepted contract stands as an open page at the next shop: verb and count, and the forfeit prompt.
        ContractOffer offer = Game.Shop.ContractOffers.First();
        Acts.PingTwice(world.Player, Acts.Display(offer.Id));
        world.Light(world.Second);
        Host.StepSeconds(1f);
        Item page = Acts.Display(offer.Id);
        string verb = offer.Kind == ContractKind.Transport ? "TRANSPORT" : "COLLECT";
        var texts = page.GetComponent<BingBongContractPageVisual>().GetComponentsInChildren<TextMeshProUGUI>(true);
        // The search includes inactive children, and each label has to appear exactly twice on the
        // page.
        Assert.Equal(2, texts.Count(t => t.name == "Task Type" && t.text == verb));
        Assert.Equal(2, texts.Count(t => t.name == "Quantity" && t.text == "× " + offer.RequiredCount));
        Acts.StandAt(world.Player, page.transform.position);
        Acts.Look(page);
        // On an accepted page the prompt leads with a centred FORFEIT line, then the contract
        // text, and names the penalty in a coloured tag.
        Assert.StartsWith("<align=center>FORFEIT<line-height=215%>\n</line-height>" + ContractShopManager.GetContractDisplayText(offer), gui.interactNameText.text);
        Assert.Contains($">{offer.Penalty}</color>", gui.interactNameText.text);
        Assert.Empty(Host.Exceptions);
    }
}
