/*
 * Tracks progress on special contract tasks during a run and pays out coins when they finish. Game
 * event hooks call the Handle methods, which drop non-player or non-matching input. They then
 * forward to ReportSpecialTaskProgress or to one of the unique-record helpers, so a repeated item
 * type, object or guid counts once. UpdateContinuousSpecialTasks instead polls player state on
 * each call for pulling, warming, climbing, descending, travel distance, hot springs and geysers.
 * It keeps per-offer tracking in collections keyed by offer Id, or by offer Id plus player view
 * ID. Completion sounds are built lazily into static copies shared by every manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongContracts;

internal sealed partial class ContractShopManager : MonoBehaviour
{
    private const float PingTargetRadius = 1.25f;
    private const float DoublePingWindow = 4f;
    internal const float ShopUseDistance = 7f;
    private const double FoodRestockChance = 0.80;
    private const int MaxProductStock = 5;
    private const int HelicopterTicketPrice = 100;
    /// <summary>
    /// Null until first needed; each is filled lazily by the Play...Feedback methods below and
    /// shared across all manager instances.
    /// </summary>
    private static SFX_Instance taskCompletedSfx;
    private static SFX_Instance taskFailedSfx;
    private static SFX_Instance moneyGainSfx;
    private const float CampfireNpcDistance = 5f;
    private const float CampfireNpcRayHeight = 8f;
    private const float CampfireNpcRayDistance = 20f;
    private const float CampfireNpcMinGroundNormalY = 0.75f;
    private const float NpcMinGroundNormalY = 0.6428f;
    private const float CampfireNpcCapsuleRadius = 0.45f;
    private const float CampfireNpcCapsuleHeight = 1.8f;
    private const float ShopLayoutSearchDistance = 3f;
    private const float ShopLayoutSearchStep = 0.5f;
    private const float PlacementSurfaceClearance = 0.08f;
    private const float PlacementSupportTolerance = 0.2f;
    private const float SameSurfaceSupportTolerance = 0.5f;
    private const float DisplayHighObstacleMinHeight = 0.55f;
    private const float DisplayObstacleHeight = 1.8f;
    private const float ScoutShopStatueGap = 5f;
    private const float CitadelStatueRightDistance = 5f;
    private const float DisplayGap = 0.15f;
    private const float DisplayArcDepth = 0.12f;
    private const float StandingPaperHeight = 0.6f;
    private const float StandingPaperSpacing = 0.55f;
    private const float PriceTextScale = 1.4f;
    private const float PriceCoinScale = 0.84f;
    private const float PriceCoinGapScale = -0.18f;
    private const float PriceVisualBalanceScale = 0.14f;
    private const SpawnPool OriginalLuggageSpawnPools = (SpawnPool)0x7501FC00;
    private const float DisplayLidOpacity = 0.30f;

    /// <summary>
    /// Does nothing while no local character exists, leaving the cache empty so a later call can
    /// try again.
    /// </summary>
    private static void PlayTaskCompletedFeedback()
    {
        Character character = Character.localCharacter;
        if (character == null)
        {
            return;
        }

        // Because ??= only assigns when the field is null, a missing cook sound leaves it null and
        // the copy is retried on the next call.
        taskCompletedSfx ??= CreateLoudFeedbackSfx(character.refs.items?.cookSfx);
        // The copy has zero spatial blend, so the default position passed here does not affect how
        // loud it plays.
        taskCompletedSfx?.Play(default);
    }

    /// <summary>
    /// Same lazy pattern as the completion sound, but built from the local character's fire injury
    /// sound.
    /// </summary>
    private static void PlayTaskFailedFeedback()
    {
        Character character = Character.localCharacter;
        if (character == null)
        {
            return;
        }

        taskFailedSfx ??= CreateLoudFeedbackSfx(character.refs.afflictions.injuryFire);
        taskFailedSfx?.Play(default);
    }

    /// <summary>
    /// Returns a separate copy of the given sound so the game's own asset keeps its settings. The
    /// copy plays at full volume with no random volume change, no positional falloff and no
    /// doppler. Pitch, pitch variation, range, cooldown and the instance limit are carried over
    /// from the source. Null input gives null, which the callers' ??= treats as "try again later".
    /// </summary>
    private static SFX_Instance CreateLoudFeedbackSfx(SFX_Instance source)
    {
        if (source == null)
        {
            return null;
        }

        SFX_Instance loud = Instantiate(source);
        loud.name = source.name + " (BingBong Feedback)";
        // Keeps the runtime copy out of the hierarchy and out of scene saving.
        loud.hideFlags = HideFlags.HideAndDontSave;
        loud.settings = new SFX_Settings
        {
            volume = 1f,
            volume_Variation = 0f,
            pitch = source.settings.pitch,
            pitch_Variation = source.settings.pitch_Variation,
            spatialBlend = 0f,
            dopplerLevel = 0f,
            range = source.settings.range,
            cooldown = source.settings.cooldown,
            maxInstances_NOT_IMPLEMENTED = source.settings.maxInstances_NOT_IMPLEMENTED,
        };
        return loud;
    }

    /// <summary>
    /// The squeak is taken from the ask action on the BingBong item prefab, searched including
    /// inactive children. The lookup repeats on each call until a sound is found.
    /// </summary>
    private static void PlayMoneyGainFeedback()
    {
        if (moneyGainSfx == null && ItemDatabase.TryGetItem("BingBong", out Item bingBongItem))
        {
            moneyGainSfx = bingBongItem.GetComponentInChildren<Action_AskBingBong>(true)?.squeak;
        }

        // When no sound was found, the null-conditional call skips evaluating GetFeedbackPosition
        // as well, so no local character is touched.
        moneyGainSfx?.Play(GetFeedbackPosition());
    }

    /// <summary>
    /// Plays the small injury sound at the local character's centre.
    /// </summary>
    private static void PlayDefaultPenaltyFeedback()
    {
        Character character = Character.localCharacter;
        character.refs.afflictions.injurySmall?.Play(character.Center);
    }

    private static Vector3 GetFeedbackPosition()
    {
        return Character.localCharacter.Center;
    }

    private BepInEx.Logging.ManualLogSource log;
    private ContractShopManager.CampShop departureShop;
    private bool runActive;
    private bool runResetPending;
    private bool wasInRoom;
    private int failedShopCampfireId;
    private int campfireLightOrdinal;
    private int nextContractId;
    private float warmTogetherRemainder;
    private float nextThermalAreaScanAt;
    /// <summary>
    /// Coin balance; ReportSpecialTaskProgress credits contract rewards straight into it before
    /// publishing the change.
    /// </summary>
    private int coins;
    private int coinChangeSerial;
    private int lastCoinChangeAmount;
    private bool lastCoinChangeWasPenalty;
    private bool helicopterTicketPurchased;
    private float nextMaintenanceAt;
    private ContractShopManager.DisplayItem hoveredDisplay;
    private Image displayValueCoinIcon;
    private const int GreedySashPricePercent = 90;
    internal const string DisplayLuggageMarker = "BingBong.DisplayLuggage.v1";
    private const string NetworkStateKey = "BingBong.Shop.v1";
    private float nextNetworkSyncAt;
    private string lastAppliedNetworkState;
    private const int SaveStateVersion = 7;
    private const int MinimumSupportedSaveStateVersion = 6;
    private const string LocalPlayerMarker = "__LOCAL__";
    private ContractShopManager.SaveState pendingRestore;
    private bool deferQuicksaveState;
    private string pendingSnapshotPath;
    /// <summary>
    /// Hands out the live contracts list through a read-only interface, so callers see later
    /// changes but cannot add or remove offers.
    /// </summary>
    internal IReadOnlyList<ContractOffer> ContractOffers
    {
        get
        {
            return contracts;
        }
    }

    /// <summary>
    /// Lazily yields the active special offers for one task. It yields nothing when no run is
    /// active, on non-host clients, or while quicksave data is in use. Every counting path that
    /// goes through it therefore ignores events in those states.
    /// </summary>
    private IEnumerable<ContractOffer> ActiveSpecialOffers(SpecialTaskId task)
    {
        if (!this.runActive || !this.IsHost || Peak.Quicksave.ShouldUseSaveData)
        {
            yield break;
        }

        foreach (ContractOffer offer in this.contracts)
        {
            if (offer.State == ContractState.Active && offer.Kind == ContractKind.Special && offer.SpecialTask == task)
            {
                yield return offer;
            }
        }
    }

    /// <summary>
    /// Adds amount to every matching active offer, clamped at RequiredCount. For example,
    /// RequiredCount 3, Progress 2 and amount 5 gives Progress 3, which completes the offer. Each
    /// completed offer pays its reward and has its paper burned gold. Zero, negative or None input
    /// does nothing.
    /// </summary>
    internal void ReportSpecialTaskProgress(SpecialTaskId task, int amount = 1)
    {
        if (task == SpecialTaskId.None || amount <= 0)
        {
            return;
        }

        int completedCount = 0;
        int reward = 0;
        foreach (ContractOffer offer in this.ActiveSpecialOffers(task))
        {
            offer.Progress = Math.Min(offer.RequiredCount, offer.Progress + amount);
            if (offer.Progress < offer.RequiredCount)
            {
                continue;
            }

            // Completion is handled inline here, not through CompleteSpecialOffer, so that rewards
            // and counts can be summed for one combined report.
            offer.State = ContractState.Completed;
            this.coins += offer.Reward;
            reward += offer.Reward;
            completedCount++;
            this.RemoveContractDisplay(offer, PaperBurnStyle.Gold);
        }

        // Sound and coin publishing happen once per call, not once per completed offer. A
        // completion worth zero coins still plays the completion sound but not the money sound.
        if (completedCount > 0)
        {
            PlayTaskCompletedFeedback();
            if (reward > 0)
            {
                this.PublishCoinChange(reward, false);
                PlayMoneyGainFeedback();
            }
            this.log.LogInfo($"Completed {completedCount} special contract(s) (+{reward}); balance {this.coins}");
            this.TryOpenShopStock();
        }
    }

    internal void HandleGloomBellLit()
    {
        this.ReportSpecialTaskProgress(SpecialTaskId.LightGloomBells);
    }

    /// <summary>
    /// Ignored while quicksave data is in use, for null luggage, and for objects tagged
    /// RespawnStatue. One opening counts toward both the luggage task and the chest task.
    /// </summary>
    internal void HandleLuggageOpened(Luggage luggage)
    {
        if (Peak.Quicksave.ShouldUseSaveData || luggage == null || luggage.gameObject.CompareTag("RespawnStatue"))
        {
            return;
        }

        this.ReportSpecialTaskProgress(SpecialTaskId.OpenLuggage);
        this.ReportSpecialTaskProgress(SpecialTaskId.OpenChests);
    }

    internal void HandleEggBroken(Breakable breakable)
    {
        Item item = breakable != null ? breakable.GetComponent<Item>() : null;
        if (item == null)
        {
            return;
        }

        // Uses the network view ID when the egg has one, else the local Unity instance ID, so
        // reporting the same egg twice only counts once.
        int instanceId = item.photonView != null && item.photonView.ViewID != 0 ? item.photonView.ViewID : item.GetInstanceID();
        // The broken item is told apart by comparing its itemID with the database entries for the
        // raven egg and the regular nest egg.
        if (ItemDatabase.TryGetItem("NestEgg_Raven", out Item ravenEgg) && item.itemID == ravenEgg.itemID)
        {
            this.RecordUniqueEvent(SpecialTaskId.BreakGloomEggs, instanceId);
            return;
        }

        if (ItemDatabase.TryGetItem("NestEgg", out Item calderaEgg) && item.itemID == calderaEgg.itemID)
        {
            this.RecordUniqueEvent(SpecialTaskId.BreakCalderaEggs, instanceId);
        }
    }

    /// <summary>
    /// Self-feeding and non-player views are ignored. The start time and expected duration are
    /// stored per giver, and a new feed from the same giver replaces the old one.
    /// </summary>
    internal void HandleFeedStarted(int giverId, int receiverId, float duration)
    {
        if (giverId == receiverId || !IsPlayerView(giverId) || !IsPlayerView(receiverId))
        {
            return;
        }

        this.activeFeeds[giverId] = (Time.time, duration);
    }

    /// <summary>
    /// A feed counts only if it ran its full duration, with 0.1 seconds of slack. For example,
    /// start 10 and duration 2 count when it ends at 11.95 (12.05 &gt;= 12) but not when it ends at
    /// 11.5.
    /// </summary>
    internal void HandleFeedEnded(int giverId)
    {
        if (!this.activeFeeds.Remove(giverId, out var feed))
        {
            return;
        }

        if (Time.time + 0.1f >= feed.startTime + feed.duration)
        {
            this.ReportSpecialTaskProgress(SpecialTaskId.FeedTeammate);
        }
    }

    internal void HandleItemConsumed(Item item, int consumerId)
    {
        if (item == null || !IsPlayerView(consumerId))
        {
            return;
        }

        // Food fails the consumer's no-food task and counts toward eating. Mushrooms also add
        // their item type toward the different-mushrooms task.
        if (IsFoodTaskItem(item))
        {
            this.FailPersonalSpecialTask(SpecialTaskId.NoFoodUntilNextShop, consumerId);
            this.ReportSpecialTaskProgress(SpecialTaskId.EatFood);
            if (item.itemTags.HasFlag(Item.ItemTags.Mushroom))
            {
                this.RecordUniqueItemType(SpecialTaskId.EatDifferentMushrooms, item.itemID);
            }

            return;
        }

        // Only non-food items without Action_ReduceUses count here; multi-use items are counted
        // through HandleItemUseReduced when their stored uses drop.
        if (item.GetComponent<Action_ReduceUses>() == null)
        {
            this.FailPersonalSpecialTask(SpecialTaskId.NoItemUseUntilNextShop, consumerId);
            this.ReportSpecialTaskProgress(SpecialTaskId.UseConsumableItem);
        }
    }

    /// <summary>
    /// Counts only when a player holds the item, the item is not food, and its stored use count now
    /// exists and is below beforeUses.
    /// </summary>
    internal void HandleItemUseReduced(Item item, int beforeUses)
    {
        if (item?.holderCharacter == null || !IsPlayerCharacter(item.holderCharacter) || IsFoodTaskItem(item))
        {
            return;
        }

        OptionableIntItemData usesData = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!usesData.HasData || usesData.Value >= beforeUses)
        {
            return;
        }

        this.ReportSpecialTaskProgress(SpecialTaskId.UseConsumableItem);
        this.FailPersonalSpecialTask(SpecialTaskId.NoItemUseUntilNextShop, item.holderCharacter.photonView.ViewID);
    }

    /// <summary>
    /// Counts a used item by ID for a player character and fails that player's no-item-use task;
    /// food is excluded.
    /// </summary>
    internal void HandleConsumedItem(Character character, ushort itemId)
    {
        if (!IsPlayerCharacter(character) || !ItemDatabase.TryGetItem(itemId, out Item item) || IsFoodTaskItem(item))
        {
            return;
        }

        this.ReportSpecialTaskProgress(SpecialTaskId.UseConsumableItem);
        this.FailPersonalSpecialTask(SpecialTaskId.NoItemUseUntilNextShop, character.photonView.ViewID);
    }

    /// <summary>
    /// Each distinct item type a player picks up counts once toward the pick-different-items task.
    /// </summary>
    internal void HandleItemPickedUp(Character character, ushort itemId)
    {
        if (IsPlayerCharacter(character))
        {
            this.RecordUniqueItemType(SpecialTaskId.PickDifferentItems, itemId);
        }
    }

    /// <summary>
    /// Every placement of a deployable mushroom counts, including repeats of the same type.
    /// </summary>
    internal void HandleMushroomPlaced(ushort itemId)
    {
        if (ItemDatabase.TryGetItem(itemId, out Item item) && ContractCatalog.IsDeployableMushroom(item))
        {
            this.ReportSpecialTaskProgress(SpecialTaskId.PlaceMushroomItems);
        }
    }

    internal void HandleMushroomBounce(Character character)
    {
        if (IsPlayerCharacter(character))
        {
            this.ReportSpecialTaskProgress(SpecialTaskId.MushroomBounce);
        }
    }

    /// <summary>
    /// Only items carrying a BananaPeel component count, once per item type.
    /// </summary>
    internal void HandleBananaPeelThrown(ushort itemId)
    {
        if (ItemDatabase.TryGetItem(itemId, out Item item) && item.GetComponent<BananaPeel>() != null)
        {
            this.RecordUniqueItemType(SpecialTaskId.ThrowDifferentBananaPeels, itemId);
        }
    }

    /// <summary>
    /// Keyed by item guid, so throwing the same stick again does not add progress.
    /// </summary>
    internal void HandleDynamiteThrown(Guid guid)
    {
        this.RecordUniqueItemGuid(SpecialTaskId.ThrowDynamite, guid);
    }

    /// <summary>
    /// Coconuts are matched by cleaned object name. As with eggs, the view ID or instance ID keeps
    /// repeated hits on one coconut from counting twice.
    /// </summary>
    internal void HandleCoconutHit(Item coconut)
    {
        if (coconut == null || CleanObjectName(coconut.gameObject.name) != "Item_Coconut")
        {
            return;
        }

        int instanceId = coconut.photonView != null && coconut.photonView.ViewID != 0
            ? coconut.photonView.ViewID
            : coconut.GetInstanceID();
        this.RecordUniqueEvent(SpecialTaskId.KnockCoconuts, instanceId);
    }

    /// <summary>
    /// Any item with data counts, once per item guid.
    /// </summary>
    internal void HandleItemEnteredLava(Lava lava, Item item)
    {
        if (lava == null || item?.data == null)
        {
            return;
        }

        this.RecordUniqueItemGuid(SpecialTaskId.ThrowIntoLava, item.data.guid);
    }

    /// <summary>
    /// Only food items count, once per item guid.
    /// </summary>
    internal void HandleGeothermalCook(Item item)
    {
        if (item?.data != null && IsFoodTaskItem(item))
        {
            this.RecordUniqueItemGuid(SpecialTaskId.GeothermalCook, item.data.guid);
        }
    }

    /// <summary>
    /// Each cooked item guid counts once toward the cooking task. For the doneness task, each offer
    /// keeps the latest cooked amount per guid, and progress is the number of distinct positive
    /// amounts. For example, A at 1 and B at 2 give progress 2; if A is recooked to 2, the map
    /// holds {A:2, B:2} and progress falls back to 1.
    /// </summary>
    internal void HandleCookingCompleted(Item item)
    {
        if (item?.data == null)
        {
            return;
        }

        this.RecordUniqueItemGuid(SpecialTaskId.CookItems, item.data.guid);
        int cookedAmount = item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value;
        if (cookedAmount <= 0)
        {
            return;
        }

        foreach (ContractOffer offer in this.ActiveSpecialOffers(SpecialTaskId.CookDifferentDoneness))
        {
            offer.SpecialCookedAmounts[item.data.guid] = cookedAmount;
            HashSet<int> distinctDoneness = new HashSet<int>();
            foreach (int amount in offer.SpecialCookedAmounts.Values)
            {
                if (amount > 0)
                {
                    distinctDoneness.Add(amount);
                }
            }

            offer.Progress = Math.Min(offer.RequiredCount, distinctDoneness.Count);
            if (offer.Progress >= offer.RequiredCount)
            {
                this.CompleteSpecialOffer(offer);
            }
        }
    }

    /// <summary>
    /// Only fails the user's no-item-use task; usage counting happens in the other handlers.
    /// </summary>
    internal void HandlePlayerUsedItem(Character character, ushort itemId)
    {
        if (!IsPlayerCharacter(character) || !ItemDatabase.TryGetItem(itemId, out Item item) || IsFoodTaskItem(item))
        {
            return;
        }

        this.FailPersonalSpecialTask(SpecialTaskId.NoItemUseUntilNextShop, character.photonView.ViewID);
    }

    /// <summary>
    /// Counts non-food items that have no Action_ReduceUses, with no check on who used them.
    /// </summary>
    internal void HandleOneShotItemUsed(ushort itemId)
    {
        if (!ItemDatabase.TryGetItem(itemId, out Item item) || IsFoodTaskItem(item) || item.GetComponent<Action_ReduceUses>() != null)
        {
            return;
        }

        this.ReportSpecialTaskProgress(SpecialTaskId.UseConsumableItem);
    }

    /// <summary>
    /// Completes only offers whose target item ID matches the amulet and whose amulet was taken
    /// from the statue in the offer's origin region.
    /// </summary>
    internal void HandleStageAmuletUsed(ushort itemId)
    {
        foreach (ContractOffer offer in this.ActiveSpecialOffers(SpecialTaskId.UseStageAmulet))
        {
            if (!offer.HasSpecialTargetItemId || offer.SpecialTargetItemId != itemId)
            {
                continue;
            }

            if (IsStageAmuletTakenFromStatue(offer.OriginRegion, itemId))
            {
                this.CompleteSpecialOffer(offer);
            }
        }
    }

    /// <summary>
    /// Host-only polling for tasks that depend on ongoing player state. The time-based tasks add
    /// Time.deltaTime per call, so calling it more or less than once per frame would skew their
    /// seconds.
    /// </summary>
    internal void UpdateContinuousSpecialTasks()
    {
        if (!this.runActive || !this.IsHost)
        {
            return;
        }

        // Skips fetching the player list when no active special offer needs polling.
        if (!this.HasContinuousSpecialTask())
        {
            return;
        }

        List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
        this.UpdatePullTask(characters);
        this.UpdateWarmTask(characters);
        this.UpdateMovementSpecialTasks(characters);
        this.UpdateHotSpringTask(characters);
        this.UpdateGeyserTask(characters);
    }

    /// <summary>
    /// The task kinds listed here are the ones updated by polling rather than by events; a new
    /// polled task must be added here or it is never updated.
    /// </summary>
    private bool HasContinuousSpecialTask()
    {
        for (int index = 0; index < this.contracts.Count; index++)
        {
            ContractOffer offer = this.contracts[index];
            if (offer.State != ContractState.Active || offer.Kind != ContractKind.Special)
            {
                continue;
            }

            switch (offer.SpecialTask)
            {
                case SpecialTaskId.PullTeammate:
                case SpecialTaskId.WarmTogether:
                case SpecialTaskId.RainClimb:
                case SpecialTaskId.VineTravel:
                case SpecialTaskId.SoakHotSpring:
                case SpecialTaskId.WarmByGeyser:
                case SpecialTaskId.SprintDistance:
                case SpecialTaskId.DescendWithoutGround:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each puller is latched after one counted pull, so holding a reach over a helpable teammate
    /// counts once. The latch clears when the reach ends or the task is inactive. A target must be
    /// within 4 units, within 60 degrees of the look direction, and helpable.
    /// </summary>
    private void UpdatePullTask(List<Character> players)
    {
        bool active = this.HasActiveSpecialTask(SpecialTaskId.PullTeammate);
        for (int index = 0; index < players.Count; index++)
        {
            Character puller = players[index];
            int pullerId = puller.photonView.ViewID;
            if (!active || !puller.data.isReaching)
            {
                this.pullLatchedPlayers.Remove(pullerId);
                continue;
            }

            if (this.pullLatchedPlayers.Contains(pullerId))
            {
                continue;
            }

            for (int otherIndex = 0; otherIndex < players.Count; otherIndex++)
            {
                Character target = players[otherIndex];
                if (target == puller ||
                    Vector3.Distance(puller.Center, target.Center) > 4f ||
                    Vector3.Angle(puller.data.lookDirection, target.Center - puller.Center) > 60f ||
                    !CharacterGrabbing.TargetCanBeHelped(target, puller))
                {
                    continue;
                }

                this.pullLatchedPlayers.Add(pullerId);
                this.ReportSpecialTaskProgress(SpecialTaskId.PullTeammate);
                break;
            }
        }
    }

    /// <summary>
    /// Counts time while any two living players stand within 1 unit of each other. Whole seconds
    /// are reported and the fraction is kept; for example, 0.98 + 0.05 = 1.03 reports 1 and keeps
    /// 0.03.
    /// </summary>
    private void UpdateWarmTask(List<Character> players)
    {
        if (!this.HasActiveSpecialTask(SpecialTaskId.WarmTogether) || players.Count < 2)
        {
            this.warmTogetherRemainder = 0f;
            return;
        }

        bool sideBySide = false;
        for (int firstIndex = 0; !sideBySide && firstIndex < players.Count; firstIndex++)
        {
            for (int secondIndex = firstIndex + 1; secondIndex < players.Count; secondIndex++)
            {
                if (!players[firstIndex].data.dead && !players[secondIndex].data.dead &&
                    Vector3.Distance(players[firstIndex].Center, players[secondIndex].Center) < 1f)
                {
                    sideBySide = true;
                    break;
                }
            }
        }
        // Standing apart pauses the timer; the remainder is only reset when the task is inactive
        // or fewer than two players exist.
        if (!sideBySide)
        {
            return;
        }

        this.warmTogetherRemainder += Time.deltaTime;
        if (this.warmTogetherRemainder >= 1f)
        {
            int seconds = (int)this.warmTogetherRemainder;
            this.warmTogetherRemainder -= seconds;
            this.ReportSpecialTaskProgress(SpecialTaskId.WarmTogether, seconds);
        }
    }

    /// <summary>
    /// Rain climbing and descending follow only the player who accepted the offer, while vine and
    /// sprint distance add up across all players.
    /// </summary>
    private void UpdateMovementSpecialTasks(List<Character> players)
    {
        for (int offerIndex = 0; offerIndex < this.contracts.Count; offerIndex++)
        {
            ContractOffer offer = this.contracts[offerIndex];
            if (offer.State != ContractState.Active || offer.Kind != ContractKind.Special)
            {
                continue;
            }

            switch (offer.SpecialTask)
            {
                case SpecialTaskId.RainClimb:
                    this.UpdateRainClimbTask(offer, FindPlayer(players, offer.AcceptedByViewId));
                    break;
                case SpecialTaskId.DescendWithoutGround:
                    this.UpdateDescendTask(offer, FindPlayer(players, offer.AcceptedByViewId));
                    break;
                case SpecialTaskId.VineTravel:
                    this.UpdateDistanceTask(offer, players, true);
                    break;
                case SpecialTaskId.SprintDistance:
                    this.UpdateDistanceTask(offer, players, false);
                    break;
            }
        }
    }

    /// <summary>
    /// Streak task: progress is the meters climbed above the height where the current rainy climb
    /// began. Leaving the wall, leaving the rain, or dying clears the anchor and resets progress to
    /// zero. Mathf.Max keeps dropping below the anchor at zero.
    /// </summary>
    private void UpdateRainClimbTask(ContractOffer offer, Character character)
    {
        if (character == null || character.data.dead || !character.data.isClimbing || !this.IsRainingOn(character))
        {
            this.specialTrackingOffers.Remove(offer.Id);
            this.specialAnchorHeights.Remove(offer.Id);
            this.SetSpecialStreakProgress(offer, 0f);
            return;
        }

        if (!this.specialTrackingOffers.Contains(offer.Id))
        {
            this.specialTrackingOffers.Add(offer.Id);
            this.specialAnchorHeights[offer.Id] = character.Center.y;
        }

        this.SetSpecialStreakProgress(offer,
            Mathf.Max(0f, (character.Center.y - this.specialAnchorHeights[offer.Id]) * CharacterStats.unitsToMeters));
    }

    /// <summary>
    /// Streak task measured from the last grounded height. Every grounded frame moves the anchor to
    /// the current height and zeroes progress, so only meters fallen since leaving the ground
    /// count. Death, a missing player or warping clears the tracking.
    /// </summary>
    private void UpdateDescendTask(ContractOffer offer, Character character)
    {
        if (character == null || character.data.dead || character.warping)
        {
            this.specialTrackingOffers.Remove(offer.Id);
            this.specialAnchorHeights.Remove(offer.Id);
            this.SetSpecialStreakProgress(offer, 0f);
            return;
        }

        if (character.data.isGrounded)
        {
            this.specialTrackingOffers.Add(offer.Id);
            this.specialAnchorHeights[offer.Id] = character.Center.y;
            this.SetSpecialStreakProgress(offer, 0f);
            return;
        }

        if (!this.specialTrackingOffers.Contains(offer.Id))
        {
            this.specialTrackingOffers.Add(offer.Id);
            this.specialAnchorHeights[offer.Id] = character.Center.y;
        }

        this.SetSpecialStreakProgress(offer,
            Mathf.Max(0f, (this.specialAnchorHeights[offer.Id] - character.Center.y) * CharacterStats.unitsToMeters));
    }

    /// <summary>
    /// Progress is added per player from the step between this call and the last. The first
    /// eligible call only records a position. Sprint steps ignore height and vine steps do not. A
    /// step over 5 meters adds nothing, but the position is still updated.
    /// </summary>
    private void UpdateDistanceTask(ContractOffer offer, List<Character> players, bool vine)
    {
        for (int playerIndex = 0; playerIndex < players.Count; playerIndex++)
        {
            Character character = players[playerIndex];
            bool eligible = !character.data.dead && (vine
                ? character.data.isVineClimbing
                : character.data.isSprinting && character.data.isGrounded);
            (int, int) key = (offer.Id, character.photonView.ViewID);
            if (!eligible)
            {
                this.specialLastPositions.Remove(key);
                continue;
            }

            Vector3 position = character.Center;
            if (this.specialLastPositions.TryGetValue(key, out Vector3 previous))
            {
                Vector3 delta = position - previous;
                if (!vine)
                {
                    delta.y = 0f;
                }

                float meters = delta.magnitude * CharacterStats.unitsToMeters;
                if (meters <= 5f)
                {
                    this.AddSpecialFloatProgress(offer, meters);
                }
            }

            this.specialLastPositions[key] = position;
            // Once the offer settles, the remaining players are skipped so no extra distance is
            // added.
            if (offer.Settled)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Adds time at most once per call, when any living player is in a cached hot spring. The water
    /// list is rebuilt at most once per second.
    /// </summary>
    private void UpdateHotSpringTask(List<Character> players)
    {
        ContractOffer offer = this.contracts.Find(delegate(ContractOffer candidate)
        {
            return candidate.State == ContractState.Active && candidate.SpecialTask == SpecialTaskId.SoakHotSpring;
        });
        if (offer == null)
        {
            return;
        }

        if (Time.time >= this.nextThermalAreaScanAt)
        {
            this.RefreshThermalAreas(offer.OriginRegion);
        }

        for (int playerIndex = 0; playerIndex < players.Count; playerIndex++)
        {
            Character character = players[playerIndex];
            if (character.data.dead)
            {
                continue;
            }

            for (int waterIndex = 0; waterIndex < this.cachedHotSpringWaters.Count; waterIndex++)
            {
                MeshRenderer water = this.cachedHotSpringWaters[waterIndex];
                if (water != null && water.gameObject.scene == character.gameObject.scene &&
                    IsCharacterInHotSpringWater(character, water))
                {
                    this.AddSharedTimeProgress(SpecialTaskId.SoakHotSpring, Time.deltaTime);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds both thermal caches, clearing them first. Hot springs are looked for only in Alpine
    /// or Mesa, as active renderers named Water under an Onsen parent. Geysers are looked for only
    /// in Alpine, as trigger spheres named Geyser. Both must sit under a Biome matching the region.
    /// The hot spring and geyser tasks share one scan timer.
    /// </summary>
    private void RefreshThermalAreas(RouteRegion region)
    {
        this.nextThermalAreaScanAt = Time.time + 1f;
        this.cachedHotSpringWaters.Clear();
        this.cachedGeyserAreas.Clear();
        if (region == RouteRegion.Alpine || region == RouteRegion.Mesa)
        {
            MeshRenderer[] waters = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            for (int waterIndex = 0; waterIndex < waters.Length; waterIndex++)
            {
                MeshRenderer water = waters[waterIndex];
                if (water == null || !water.gameObject.activeInHierarchy ||
                    CleanObjectName(water.gameObject.name) != "Water" || water.transform.parent == null ||
                    CleanObjectName(water.transform.parent.gameObject.name) != "Onsen" ||
                    !IsActiveInRegion(water, region))
                {
                    continue;
                }

                this.cachedHotSpringWaters.Add(water);
            }
        }

        if (region == RouteRegion.Alpine)
        {
            SphereCollider[] areas = UnityEngine.Object.FindObjectsByType<SphereCollider>(FindObjectsSortMode.None);
            for (int areaIndex = 0; areaIndex < areas.Length; areaIndex++)
            {
                SphereCollider area = areas[areaIndex];
                if (area == null || !area.gameObject.activeInHierarchy || !area.isTrigger ||
                    CleanObjectName(area.gameObject.name) != "Geyser" || !IsActiveInRegion(area, region))
                {
                    continue;
                }

                this.cachedGeyserAreas.Add(area);
            }
        }
    }

    /// <summary>
    /// A player is in the water when any ragdoll part lies inside the water's horizontal bounds and
    /// between 1.5 units below and 0.35 above the bounds' centre height. For example, a centre of
    /// 50 accepts heights 48.5 to 50.35.
    /// </summary>
    private static bool IsCharacterInHotSpringWater(Character character, MeshRenderer water)
    {
        if (character == null || water == null)
        {
            return false;
        }

        Bounds bounds = water.bounds;
        float surfaceY = bounds.center.y;
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            if (part == null)
            {
                continue;
            }

            Vector3 position = part.transform.position;
            if (position.x >= bounds.min.x && position.x <= bounds.max.x &&
                position.z >= bounds.min.z && position.z <= bounds.max.z &&
                position.y <= surfaceY + 0.35f && position.y >= surfaceY - 1.5f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same shape as the hot spring task, but a player counts when their centre lies inside a
    /// cached geyser trigger.
    /// </summary>
    private void UpdateGeyserTask(List<Character> players)
    {
        ContractOffer offer = this.contracts.Find(delegate(ContractOffer candidate)
        {
            return candidate.State == ContractState.Active && candidate.SpecialTask == SpecialTaskId.WarmByGeyser;
        });
        if (offer == null)
        {
            return;
        }

        if (Time.time >= this.nextThermalAreaScanAt)
        {
            this.RefreshThermalAreas(offer.OriginRegion);
        }

        for (int playerIndex = 0; playerIndex < players.Count; playerIndex++)
        {
            Character character = players[playerIndex];
            if (character.data.dead)
            {
                continue;
            }

            for (int areaIndex = 0; areaIndex < this.cachedGeyserAreas.Count; areaIndex++)
            {
                SphereCollider area = this.cachedGeyserAreas[areaIndex];
                if (area != null && area.gameObject.scene == character.gameObject.scene &&
                    IsPointInsideCollider(area, character.Center))
                {
                    this.AddSharedTimeProgress(SpecialTaskId.WarmByGeyser, Time.deltaTime);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Collider.ClosestPoint returns the point itself when it is inside the collider, so a squared
    /// gap of at most 0.0001 means inside.
    /// </summary>
    private static bool IsPointInsideCollider(Collider collider, Vector3 point)
    {
        return (collider.ClosestPoint(point) - point).sqrMagnitude <= 0.0001f;
    }

    /// <summary>
    /// A component is in the region only if it is active and has a Biome ancestor whose type
    /// RegionMatchesBiome accepts.
    /// </summary>
    private static bool IsActiveInRegion(Component component, RouteRegion region)
    {
        if (component == null || !component.gameObject.activeInHierarchy)
        {
            return false;
        }

        Biome biome = component.GetComponentInParent<Biome>();
        return biome != null && RegionMatchesBiome(region, biome.biomeType);
    }

    /// <summary>
    /// Case-insensitive substring match on the transform's own name and each ancestor's name.
    /// </summary>
    private static bool HasAncestorNamed(Transform transform, string fragment)
    {
        for (Transform current = transform; current != null; current = current.parent)
        {
            if (current.name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rain zones are the WindChillZones above rain-type storm visuals, cached once found. While
    /// the cache is empty, each call searches the scene again. A character counts as rained on
    /// inside an active zone's wind bounds.
    /// </summary>
    private bool IsRainingOn(Character character)
    {
        if (this.cachedRainZones.Count == 0)
        {
            StormVisual[] storms = UnityEngine.Object.FindObjectsByType<StormVisual>(FindObjectsSortMode.None);
            for (int stormIndex = 0; stormIndex < storms.Length; stormIndex++)
            {
                StormVisual storm = storms[stormIndex];
                if (storm.stormType != StormVisual.StormType.Rain)
                {
                    continue;
                }

                WindChillZone zone = storm.GetComponentInParent<WindChillZone>();
                if (zone != null && !this.cachedRainZones.Contains(zone))
                {
                    this.cachedRainZones.Add(zone);
                }
            }
        }

        for (int index = 0; index < this.cachedRainZones.Count; index++)
        {
            WindChillZone zone = this.cachedRainZones[index];
            if (zone != null && zone.windActive && zone.windZoneBounds.Contains(character.Center))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds the same elapsed time to every active offer of the task, so parallel offers progress
    /// together.
    /// </summary>
    private void AddSharedTimeProgress(SpecialTaskId task, float delta)
    {
        for (int index = 0; index < this.contracts.Count; index++)
        {
            ContractOffer offer = this.contracts[index];
            if (offer.State == ContractState.Active && offer.SpecialTask == task)
            {
                this.AddSpecialFloatProgress(offer, delta);
            }
        }
    }

    /// <summary>
    /// Accumulates fractional progress. Progress shows the floored value clamped to RequiredCount;
    /// for example, 2.7 shows 2. The offer completes once the raw float reaches RequiredCount.
    /// </summary>
    private void AddSpecialFloatProgress(ContractOffer offer, float delta)
    {
        if (offer.State != ContractState.Active || delta <= 0f)
        {
            return;
        }

        offer.SpecialProgressFloat += delta;
        offer.Progress = Math.Min(offer.RequiredCount, Mathf.FloorToInt(offer.SpecialProgressFloat));
        if (offer.SpecialProgressFloat >= offer.RequiredCount)
        {
            this.CompleteSpecialOffer(offer);
        }
    }

    /// <summary>
    /// Unlike AddSpecialFloatProgress this replaces the value, so streak tasks can fall back to
    /// zero; negative values are clamped to zero.
    /// </summary>
    private void SetSpecialStreakProgress(ContractOffer offer, float value)
    {
        if (offer.State != ContractState.Active)
        {
            return;
        }

        offer.SpecialProgressFloat = Mathf.Max(0f, value);
        offer.Progress = Math.Min(offer.RequiredCount, Mathf.FloorToInt(offer.SpecialProgressFloat));
        if (offer.SpecialProgressFloat >= offer.RequiredCount)
        {
            this.CompleteSpecialOffer(offer);
        }
    }

    /// <summary>
    /// Adds an item ID to each active offer's set; an ID already in the set adds nothing, so
    /// progress equals the number of distinct item types.
    /// </summary>
    private void RecordUniqueItemType(SpecialTaskId task, ushort itemId)
    {
        foreach (ContractOffer offer in this.ActiveSpecialOffers(task))
        {
            if (!offer.SpecialUniqueItemIds.Add(itemId))
            {
                continue;
            }

            offer.Progress = Math.Min(offer.RequiredCount, offer.SpecialUniqueItemIds.Count);
            if (offer.Progress >= offer.RequiredCount)
            {
                this.CompleteSpecialOffer(offer);
            }
        }
    }
}
