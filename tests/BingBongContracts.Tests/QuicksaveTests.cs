/*
 * Exercises persistence of the plug-in's shop across the game's quicksave. The coins, campfire
 * index, contracts and built shop are written to a JSON snapshot under the persistent folder and
 * restored after loading. A version 6 snapshot is migrated, versions 5 and 8 and a null shop are
 * ignored, and a Quick Resume save writes a ".bingbong" sidecar that resuming restores from. A new
 * island from the kiosk drops a pending restore. Helpers read and rewrite the snapshot directly
 * and take contracts by kind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PEAKQuickResume;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class QuicksaveTests
{
    /// <summary>
    /// Each sale of this item is checked below to leave the balance at 30 coins.
    /// </summary>
    private const string Effigy = GreedyTests.Effigy;
    private static string Snapshot => Path.Combine(Game.Root, "persistent", "BingBongContracts", "native-quicksave.json");

    [Fact]
    public void ASaveALoadAndANewRunGiveBackTheCoinsAndTheAcceptedContract()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, Effigy);
        int id = Accept(world, ContractKind.Special);
        Peak.Quicksave.SaveNow();
        // This second sale comes after the save, so loading must return the saved 30 coins rather
        // than the later balance.
        Acts.Sell(world.Player, Effigy);

        Peak.Quicksave.LoadSavedGameScene();
        Host.StepSeconds(3f);
        // The accepted contract also comes back active and is still bound to the same player's
        // view id.
        Assert.Equal(30, Game.Shop.CoinBalance);
        ContractOffer contract = Contracts().Single(c => c.Id == id);
        Assert.Equal(ContractState.Active, contract.State);
        Assert.Equal(world.Player.photonView.ViewID, contract.AcceptedByViewId);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheRestoredShopIsTheSavedOneAtItsCampfire()
    {
        var world = Acts.OpenShop();
        Accept(world, ContractKind.Special);
        int collection = Accept(world, ContractKind.Collection);
        ContractOffer offer = Contracts().Single(c => c.Id == collection);
        Acts.Sell(world.Player, offer.CollectionTargets[0].gameObject.name);
        Assert.Equal(1, offer.Progress);
        Peak.Quicksave.SaveNow();
        JObject saved = Saved();
        // The snapshot records schema version 7, campfire index 0 for the first shop, all three
        // contracts and the listed products.
        Assert.Equal(7, (int)saved["version"]);
        Assert.Equal(Game.Shop.CoinBalance, (int)saved["coins"]);
        Assert.Equal(0, (int)saved["light"]);
        Assert.Equal(3, saved["contracts"].Count());
        Assert.NotEmpty(saved["shop"]["products"]);
        // Contract ids on the displays are recorded so the restored shop can be compared display
        // for display.
        int[] offers = OfferDisplays();

        Peak.Quicksave.LoadSavedGameScene();
        Host.StepSeconds(3f);
        Assert.Contains(Host.Log, line => line.Contains("Restored BingBong shop with 3 contract(s)"));
        // Only log lines after the restore message are searched: the restored shop must not create
        // its recycle set again.
        Assert.DoesNotContain(Host.Log.SkipWhile(line => !line.Contains("Restored BingBong")), line => line.Contains("Created 3 recycle"));
        Assert.InRange(Vector3.Distance(Acts.Keeper.transform.position, world.First.transform.position), 1f, 20f);
        Assert.Equal(offers, OfferDisplays());

        // The plug-in's own save of the restored run reads back what was saved.
        Peak.Quicksave.SaveNow();
        // A second save of the restored run must reproduce the saved values key by key.
        JObject again = Saved();
        foreach (string key in new[] { "coins", "light", "contracts" })
            Assert.True(JToken.DeepEquals(saved[key], again[key]), key);
        foreach (string key in new[] { "variant", "stockOpen", "appearance", "luggage", "recycle" })
            Assert.True(JToken.DeepEquals(saved["shop"][key], again["shop"][key]), key);
        // Products are compared as sorted strings, so only the set of products matters, not their
        // order.
        Assert.Equal(Products(saved), Products(again));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheCampfireSaveIsWrittenAfterTheNewShopIsBuilt()
    {
        var world = Acts.OpenShop();
        // Deleting the snapshot first means the file read below can only come from the campfire
        // save.
        File.Delete(Snapshot);
        world.Light(world.Second);
        JObject saved = Saved();
        Assert.Equal(1, (int)saved["light"]); // the second shop's; the first one's is 0
        Assert.Equal(3, saved["shop"]["luggage"].Count());
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AVersion6SaveIsMigratedAndOtherVersionsOrNoShopStartFresh()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, Effigy);
        Peak.Quicksave.SaveNow();
        string written = File.ReadAllText(Snapshot);

        // A version 6 save keeps its coins, but greedy mode stays off and the next save is
        // rewritten as version 7 with greedyAscent false.
        Edit(written, save => { save["version"] = 6; save["greedyAscent"] = true; });
        Peak.Quicksave.LoadSavedGameScene();
        Host.StepSeconds(1f);
        Assert.Equal(30, Game.Shop.CoinBalance);
        Assert.False(GreedyAscentRuntime.Active);
        Assert.Equal(7, (int)Saved()["version"]);
        Assert.False((bool)Saved()["greedyAscent"]);

        // Each broken save starts fresh: no coins and no contract past Offered. Each one logs the
        // "Ignored incompatible" line once, which gives the count of 3.
        foreach (System.Action<JObject> broken in new System.Action<JObject>[] { save => save["version"] = 5, save => save["version"] = 8, save => save["shop"] = null })
        {
            Edit(written, broken);
            Peak.Quicksave.LoadSavedGameScene();
            Host.StepSeconds(1f);
            Assert.Equal(0, Game.Shop.CoinBalance);
            Assert.DoesNotContain(Contracts(), c => c.State != ContractState.Offered);
        }
        Assert.Equal(3, Host.Log.Count(line => line.Contains("Ignored incompatible BingBong quicksave state")));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AQuickResumeSaveWritesASidecarAndResumingItRestoresFromIt()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, Effigy);
        // The sidecar sits beside the archive with ".bingbong" appended to its path.
        SaveArchive archive = OwnSaveCapture.SavePlayerOffline();
        Assert.True(File.Exists(archive.FilePath + ".bingbong"));
        Assert.Equal(30, (int)JObject.Parse(File.ReadAllText(archive.FilePath + ".bingbong"))["coins"]);

        Acts.Sell(world.Player, Effigy);
        Peak.Quicksave.SaveNow();
        // With the native snapshot deleted, the 30 coins can only come back from the sidecar.
        File.Delete(Snapshot);
        ResumeOrchestrator.RequestResume(archive);
        Host.StepSeconds(3f);
        Assert.Equal(30, Game.Shop.CoinBalance);
        Assert.Contains(Host.Log, line => line.Contains("Prepared Quick Resume BingBong state"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ANewIslandFromTheKioskDiscardsAPendingRestore()
    {
        var world = Acts.OpenShop();
        Acts.Sell(world.Player, Effigy);
        Peak.Quicksave.SaveNow();
        Peak.Quicksave.LoadSavedGameScene();
        // The load leaves a restore pending; starting a run from the kiosk must drop it instead of
        // applying it.
        Assert.True(Game.Shop.HasPendingRestore);

        world.StartRun(0);
        Host.StepSeconds(1f);
        Assert.False(Game.Shop.HasPendingRestore);
        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    /// <summary>The player accepts the first offered contract of that kind; gives its id.</summary>
    private static int Accept(World world, ContractKind kind)
    {
        // Offer returns the first contract whose kind matches; Single afterwards requires that
        // exactly one contract has that id.
        int id = (int)Acts.Offer(c => Acts.Is(c, kind))["id"];
        Acts.Accept(world.Player, id);
        Assert.Equal(ContractState.Active, Contracts().Single(c => c.Id == id).State);
        return id;
    }

    /// <summary>
    /// Displays without a contract carry a negative id and are skipped; sorting makes the array
    /// comparable across shops.
    /// </summary>
    private static int[] OfferDisplays() => Game.State()["displays"].Select(d => (int)d["contract"]).Where(id => id >= 0).OrderBy(id => id).ToArray();

    private static IReadOnlyList<ContractOffer> Contracts() => Game.Shop.ContractOffers;

    private static JObject Saved() => JObject.Parse(File.ReadAllText(Snapshot));

    /// <summary>
    /// Rewrites the snapshot from the saved text with one change, so each load starts from the same
    /// base.
    /// </summary>
    private static void Edit(string written, System.Action<JObject> change)
    {
        JObject save = JObject.Parse(written);
        change(save);
        File.WriteAllText(Snapshot, save.ToString());
    }

    private static string[] Products(JObject save) =>
        save["shop"]["products"].Select(p => $"{p["itemId"]}:{p["price"]}:{p["discounted"]}:{p["container"]}:{p["spot"]}:{p["saleCount"]}:{p["blindKind"]}").OrderBy(p => p).ToArray();
}
