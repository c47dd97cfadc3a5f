/*
 * Checks the Greedy Ascent. A run started at DisplayAscentIndex keeps the helicopter and the
 * scouts' honour shut until the peak shop's ticket is bought for 100 coins, while a lower run has
 * neither ticket nor gate. The boarding pass and the passport show the added ascent and sash.
 * Winning or equipping writes flags to the plug-in's config, which ReadSaved reopens from disk the
 * way the next start would. Tests that change process-wide values (max ascent, the saved
 * completion flag, the equipped sash) restore them in finally blocks, so later tests in the shared
 * collection start clean.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace BingBongContracts.Tests;

[Collection("host")]
public class GreedyTests
{
    /// <summary>
    /// These section and key strings must match the plug-in's bindings exactly, non-ASCII text
    /// included, or ReadSaved and the reset would read other entries.
    /// </summary>
    private const string Section = "Greedy Ascent 贪婪天阶", CompletedKey = "Completed 已完成", EquippedKey = "Greedy sash equipped 当前佩戴贪婪绶带";
    internal const string Effigy = "ScoutEffigy"; // sells for 30 at any shop and is never a recycle request

    [Fact]
    public void AGreedyRunRefusesTheHelicopterUntilTheTicketIsBoughtWith100Coins()
    {
        var world = new World(startRun: false);
        world.StartRun(GreedyAscentRegistry.DisplayAscentIndex);
        // Opens the peak shop, which lays out the ticket display.
        Acts.ReachPeak();
        var helicopter = new GameObject("Peak").AddComponent<PeakHandler>();
        helicopter.SummonHelicopter();
        // Before the ticket is bought, the summon request is refused.
        Assert.False(helicopter.helicopterSummoned);

        // Four sales make 120 coins, enough for the 100-coin ticket, which leaves 20.
        Acts.Sell(world.Player, Effigy, Effigy, Effigy, Effigy);
        Assert.Equal(120, Game.Shop.CoinBalance);
        Acts.PingTwice(world.Player, Ticket());
        Assert.Equal(20, Game.Shop.CoinBalance);
        helicopter.SummonHelicopter();
        Assert.True(helicopter.helicopterSummoned);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void BelowOneHundredCoinsTheTicketIsNotSoldAndScoutsHonorWaitsForIt()
    {
        var world = new World(startRun: false);
        world.StartRun(GreedyAscentRegistry.DisplayAscentIndex);
        // The greedy run reports the game's current ascent as 7, the same number as a plain
        // ascent-7 run.
        Assert.Equal(7, Ascents.currentAscent);
        Acts.ReachPeak();
        var statue = new GameObject("Scout Statue").AddComponent<Peak.ScoutStatue>();

        // Three sales make only 90, so the double ping buys nothing and the ticket stays on
        // display.
        Acts.Sell(world.Player, Effigy, Effigy, Effigy);
        Acts.PingTwice(world.Player, Ticket());
        Assert.Equal(90, Game.Shop.CoinBalance);
        Assert.NotNull(Ticket());
        statue.SpawnScoutsHonor();
        Assert.False(statue.scoutsHonorSpawned);

        // A fourth sale reaches 120; the purchase takes 100 and removes the ticket.
        Acts.Sell(world.Player, Effigy);
        Acts.PingTwice(world.Player, Ticket());
        Assert.Equal(20, Game.Shop.CoinBalance);
        Assert.Null(Ticket());
        statue.SpawnScoutsHonor();
        Assert.True(statue.scoutsHonorSpawned);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ARunBelowTheGreedyAscentHasNoTicketAndNoGate()
    {
        var world = new World(startRun: false);
        world.StartRun(GreedyAscentRegistry.DisplayAscentIndex);
        Assert.True(GreedyAscentRuntime.Active);
        // Starting an ascent-7 run clears the runtime flag even though currentAscent is 7 in both
        // runs, so only the flag tells them apart.
        world.StartRun(7);
        Assert.False(GreedyAscentRuntime.Active);
        Assert.Equal(7, Ascents.currentAscent);

        Acts.ReachPeak();
        // A keeper exists, so a shop opened at the peak but laid out no ticket.
        Assert.NotNull(Acts.Keeper);
        Assert.Null(Ticket());
        var helicopter = new GameObject("Peak").AddComponent<PeakHandler>();
        var statue = new GameObject("Scout Statue").AddComponent<Peak.ScoutStatue>();
        helicopter.SummonHelicopter();
        statue.SpawnScoutsHonor();
        Assert.True(helicopter.helicopterSummoned && statue.scoutsHonorSpawned);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AfterStartTheBoardingPassOffersTheGreedyAscentAndItsSashIsLocked()
    {
        new World(startRun: false);
        var ascents = SingletonAsset<AscentData>.Instance.ascents;
        // The entry two past DisplayAscentIndex holds the greedy title key, and the one after it
        // localizes to "ASCENT 9".
        Assert.Equal("BINGBONG_GREEDY_ASCENT", ascents[GreedyAscentRegistry.DisplayAscentIndex + 2].title);
        Assert.Equal("ASCENT 9", LocalizedText.GetText(ascents[GreedyAscentRegistry.DisplayAscentIndex + 3].title));

        WithMaxAscent(8, () =>
        {
            BoardingPass pass = NewBoardingPass(9);
            Assert.Equal(8, pass.ascentIndex); // 9 stays shut until Greed is completed
            Assert.Equal(LocalizedText.GetText("ASCENT 8"), pass.ascentTitle.text);
            Assert.StartsWith("BUY A HELICOPTER TICKET FOR 100 COINS", pass.ascentDesc.text);
            Assert.Equal("GREEDY SCOUT", pass.rewardText.text);
            Assert.True(pass.reward.gameObject.activeSelf);
            // With maxAscent at 8, the pass cannot be turned further.
            Assert.False(pass.incrementAscentButton.interactable);
        });

        Customization catalog = Singleton<Customization>.Instance;
        CustomizationOption sash = catalog.sashes[GreedyAscentRegistry.GreedySashIndex];
        Assert.Equal("BingBong Greedy Scout Sash", sash.name);
        Assert.True(sash.IsLocked);

        // The passport shows the sash right after the last ascent sash, on its second page here.
        var passport = new GameObject("Passport").AddComponent<PassportManager>();
        passport.activeType = Customization.Type.Sash;
        // The page field is private, so it is set by reflection to show the second page of sashes.
        AccessTools.Field(typeof(PassportManager), "page").SetValue(passport, 1);
        passport.SetButtons();
        // Converts the display index to a button index on the second page, which starts at display
        // index 8; for example, display index 11 is button 3.
        int onPage = GreedyAscentRegistry.GreedySashDisplayIndex - 8;
        Assert.Same(sash.texture, passport.buttons[onPage].icon.texture);
        // The sash that held the greedy display index now sits one button later, pushed along by
        // the inserted greedy sash.
        Assert.Same(catalog.sashes[GreedyAscentRegistry.GreedySashDisplayIndex].texture, passport.buttons[onPage + 1].icon.texture);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void WinningAGreedyRunIsSavedAndUnlocksTheSashAndTheNextAscent()
    {
        var world = new World(startRun: false);
        try
        {
            world.StartRun(7);
            GlobalEvents.TriggerLocalCharacterWonRun();
            // Winning an ascent-7 run must not save completion.
            Assert.False(ReadSaved(CompletedKey));

            world.StartRun(GreedyAscentRegistry.DisplayAscentIndex);
            GlobalEvents.TriggerLocalCharacterWonRun();
            Assert.True(ReadSaved(CompletedKey));
            Assert.False(Singleton<Customization>.Instance.sashes[GreedyAscentRegistry.GreedySashIndex].IsLocked);
            // After completion, a max of 8 is enough for the pass to stay on 9.
            WithMaxAscent(8, () =>
            {
                BoardingPass pass = NewBoardingPass(9);
                Assert.Equal(9, pass.ascentIndex);
                Assert.Equal("ASCENT 9", pass.ascentTitle.text);
            });
            Assert.Contains(Host.Log, line => line.Contains("Greedy Scout sash permanently unlocked"));
            Assert.Empty(Host.Exceptions);
        }
        finally
        {
            // Writes false through the plug-in's own config and saves, so the file that ReadSaved
            // opens is reset for later tests.
            Plugin.InstanceConfig.Bind(Section, CompletedKey, false, "").Value = false;
            Plugin.InstanceConfig.Save();
        }
    }

    [Fact]
    public void ChoosingTheGreedySashIsSavedAndComesBackAfterTheCosmeticLoad()
    {
        var world = new World(startRun: false);
        CustomizationOption[] sashes = Singleton<Customization>.Instance.sashes;
        int greedy = GreedyAscentRegistry.GreedySashIndex;
        var passport = new GameObject("Passport").AddComponent<PassportManager>();
        var data = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;
        try
        {
            // Equipping the greedy sash through the passport saves the equipped flag.
            passport.SetOption(sashes[greedy], greedy);
            Assert.True(ReadSaved(EquippedKey));

            // The game's cosmetic load puts back the sash stored in its stats.
            Singleton<AchievementManager>.Instance.SetSteamStat(STEAMSTATTYPE.CurrentSash, 3);
            world.Player.GetComponent<CharacterCustomization>().TryGetCosmeticsFromSteam();
            Assert.Equal(greedy, data.currentSash);
            // The cosmetic load had put back stat 3, and the greedy sash is restored into both the
            // player's data and the stat.
            Assert.Equal(greedy, Singleton<AchievementManager>.Instance.GetSteamStat(STEAMSTATTYPE.CurrentSash));
        }
        finally
        {
            // Equipping sash 0 clears the saved flag, even when an assertion above failed.
            passport.SetOption(sashes[0], 0);
        }
        Assert.False(ReadSaved(EquippedKey));
        world.Player.GetComponent<CharacterCustomization>().TryGetCosmeticsFromSteam();
        Assert.Equal(0, data.currentSash);
        Assert.Empty(Host.Exceptions);
    }

    /// <summary>The value as the next start reads it: the plug-in's config file opened afresh.</summary>
    private static bool ReadSaved(string key) =>
        new ConfigFile(Path.Combine(Game.Root, "BepInEx", "config", "BingBongContracts.cfg"), false).Bind(Section, key, false, "").Value;

    /// <summary>
    /// Sets the achievement manager's max ascent for the action and restores it in finally, so a
    /// failed assertion cannot leave it changed.
    /// </summary>
    private static void WithMaxAscent(int max, System.Action act)
    {
        AchievementManager achievements = Singleton<AchievementManager>.Instance;
        int before = achievements.maxAscent;
        achievements.maxAscent = max;
        try { act(); }
        finally { achievements.maxAscent = before; }
    }

    /// <summary>The airport's boarding pass, turned to the given ascent.</summary>
    private static BoardingPass NewBoardingPass(int ascentIndex)
    {
        var pass = new GameObject("Boarding Pass").AddComponent<BoardingPass>();
        pass.ascentIndex = ascentIndex;
        // The pass applies its limits here; with max 8 a requested 9 reads back as 8 until Greed
        // is completed.
        pass.UpdateAscent();
        return pass;
    }

    /// <summary>The helicopter ticket on the peak shop, or null.</summary>
    private static Item Ticket() => Acts.Display(d => (int)d["special"] != 0);
}
