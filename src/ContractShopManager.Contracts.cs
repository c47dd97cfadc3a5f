/*
 * Runs the contract side of the camp shops. Offers are built when a shop's stock unlocks and shown
 * as closed scrolls or standing pages; interacting with them accepts or defaults them. They are
 * settled by items placed in a shop backpack or by special-task tracking. Every contract lives in
 * the shared contracts list, with ids from nextContractId, and coins is changed on completion,
 * recycling and default, with each change published. On the host, a campfire advance first
 * completes arrival-constraint tasks and then defaults overdue contracts. The departure shop's
 * stock stays locked until no accepted, unsettled contract targets its bag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using UnityEngine;
using Photon.Pun;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Peak;
using Zorro.Core;
using Zorro.Core.CLI;
using Zorro.Settings;


namespace BingBongContracts;


internal sealed partial class ContractShopManager : MonoBehaviour
{
    /// <summary>
    /// Counts distinct item guids for each active special offer of the task. A guid already in an
    /// offer's set is skipped, so the same item reported twice adds nothing. Progress is the set
    /// size capped at RequiredCount: with 3 required, guids A, B, A give progress 2.
    /// </summary>
    private void RecordUniqueItemGuid(SpecialTaskId task, Guid guid)
    {
        foreach (ContractOffer offer in ActiveSpecialOffers(task))
        {
            if (!offer.SpecialUniqueGuids.Add(guid))
                continue;
            offer.Progress = Math.Min(offer.RequiredCount, offer.SpecialUniqueGuids.Count);
            if (offer.Progress >= offer.RequiredCount)
                CompleteSpecialOffer(offer);
        }
    }

    /// <summary>
    /// Each offer keeps its own set of seen event ids, so one event can advance several offers but
    /// never the same offer twice. Unlike the guid variant, progress grows by one for each new id
    /// and is not taken from the set size.
    /// </summary>
    private void RecordUniqueEvent(SpecialTaskId task, int eventId)
    {
        foreach (ContractOffer offer in ActiveSpecialOffers(task))
        {
            if (!offer.SpecialUniqueEventIds.Add(eventId))
                continue;
            offer.Progress = Math.Min(offer.RequiredCount, offer.Progress + 1);
            if (offer.Progress >= offer.RequiredCount)
                CompleteSpecialOffer(offer);
        }
    }

    /// <summary>
    /// Fails only the offers this player accepted, matched by the view id stored in AcceptContract.
    /// </summary>
    private void FailPersonalSpecialTask(SpecialTaskId task, int viewId)
    {
        FailSpecialTask(task, offer => offer.AcceptedByViewId == viewId);
    }

    /// <summary>
    /// A null predicate fails every active offer of the task. Offers already marked failed are not
    /// counted again, so the failure feedback plays at most once per call and only if some offer
    /// newly failed. The offer's State is left unchanged here.
    /// </summary>
    private void FailSpecialTask(SpecialTaskId task, Func<ContractOffer, bool> predicate = null)
    {
        bool failedAnyOffer = false;
        foreach (ContractOffer offer in ActiveSpecialOffers(task))
            if (!offer.SpecialFailed && (predicate == null || predicate(offer)))
            {
                offer.SpecialFailed = true;
                failedAnyOffer = true;
            }
        if (failedAnyOffer)
            PlayTaskFailedFeedback();
    }

    /// <summary>
    /// The Active guard makes completion one-shot: a second call on a completed offer pays nothing.
    /// Coins rise even for a zero reward, but the change is only published, with money feedback,
    /// when Reward is positive.
    /// </summary>
    private void CompleteSpecialOffer(ContractOffer offer)
    {
        if (offer.State != ContractState.Active)
            return;
        // Progress is forced to full so that the recorded count matches the completed state.
        offer.Progress = offer.RequiredCount;
        offer.State = ContractState.Completed;
        coins += offer.Reward;
        PlayTaskCompletedFeedback();
        if (offer.Reward > 0)
        {
            PublishCoinChange(offer.Reward, false);
            PlayMoneyGainFeedback();
        }
        RemoveContractDisplay(offer, PaperBurnStyle.Gold);
        log.LogInfo($"Completed special contract #{offer.Id} (+{offer.Reward}); balance {coins}");
        // A completed special may be the last open obligation, so the shop stock is rechecked
        // here.
        TryOpenShopStock();
    }

    /// <summary>
    /// Linear search by Photon view id; returns null when no player in the list has that id.
    /// </summary>
    private static Character FindPlayer(List<Character> players, int viewId)
    {
        for (int i = 0; i < players.Count; i++)
            if (players[i].photonView.ViewID == viewId)
                return players[i];
        return null;
    }

    /// <summary>
    /// Maps a route region to the biome type whose presence stands for it. Caldera and Kiln both
    /// accept Volcano, Gloom and Citadel compare against enum values cast from integers, and any
    /// other region returns false.
    /// </summary>
    private static bool RegionMatchesBiome(RouteRegion region, Biome.BiomeType biome)
    {
        switch (region)
        {
            case RouteRegion.Shore: return biome == Biome.BiomeType.Shore;
            case RouteRegion.Tropics: return biome == Biome.BiomeType.Tropics;
            case RouteRegion.Roots: return biome == Biome.BiomeType.Roots;
            case RouteRegion.Alpine: return biome == Biome.BiomeType.Alpine;
            case RouteRegion.Mesa: return biome == Biome.BiomeType.Mesa;
            case RouteRegion.Caldera: return biome == Biome.BiomeType.Volcano;
            case RouteRegion.Gloom: return biome == (Biome.BiomeType)8;
            case RouteRegion.Citadel: return biome == (Biome.BiomeType)9;
            case RouteRegion.Kiln: return biome == Biome.BiomeType.Volcano;
            case RouteRegion.Peak: return biome == Biome.BiomeType.Peak;
            default: return false;
        }
    }

    /// <summary>
    /// Only active special offers count; offered, completed or defaulted offers with the same task
    /// do not.
    /// </summary>
    private bool HasActiveSpecialTask(SpecialTaskId task)
    {
        return contracts.Exists(offer => offer.State == ContractState.Active
            && offer.Kind == ContractKind.Special
            && offer.SpecialTask == task);
    }

    /// <summary>
    /// An unknown view id yields null from PhotonView.Find, the null-conditional passes null on,
    /// and IsPlayerCharacter returns false.
    /// </summary>
    private static bool IsPlayerView(int viewId)
    {
        return IsPlayerCharacter(PhotonView.Find(viewId)?.GetComponent<Character>());
    }

    private static bool IsPlayerCharacter(Character character)
    {
        return character != null && PlayerHandler.GetAllPlayerCharacters().Contains(character);
    }

    /// <summary>
    /// An item counts as food if the catalog classes it as natural or packaged food, or if it
    /// carries a hunger-restoring action.
    /// </summary>
    private static bool IsFoodTaskItem(Item item)
    {
        return ContractCatalog.IsNaturalFood(item)
            || ContractCatalog.IsPackagedFood(item)
            || item.GetComponent<Action_RestoreHunger>() != null;
    }

    /// <summary>
    /// Clears all contract and special-task tracking for a new run. The id counter restarts at 1,
    /// so contract ids are unique only within one run.
    /// </summary>
    private void ResetContracts()
    {
        contracts.Clear();
        usedSpecialTasks.Clear();
        activeFeeds.Clear();
        pullLatchedPlayers.Clear();
        specialLastPositions.Clear();
        specialAnchorHeights.Clear();
        specialTrackingOffers.Clear();
        cachedRainZones.Clear();
        cachedHotSpringWaters.Clear();
        cachedGeyserAreas.Clear();
        nextThermalAreaScanAt = 0f;
        warmTogetherRemainder = 0f;
        nextContractId = 1;
    }

    /// <summary>
    /// A second interaction with an accepted contract's page forfeits it, while an unaccepted
    /// scroll is accepted.
    /// </summary>
    private void HandleContractInteraction(Character interactor, DisplayItem target)
    {
        if (target.Contract.Accepted)
        {
            DefaultContract(target);
            return;
        }

        AcceptContract(interactor, target);
    }

    /// <summary>
    /// Walks every slot of a shop backpack. A contract match takes priority over a recycle request,
    /// and the matched slot is emptied even when the delivery pays nothing. Contract coins are
    /// added inside RecordContractDelivery, recycle coins here, and the two totals are published
    /// together as one change.
    /// </summary>
    internal void ProcessTaskBackpackChanged(ShopBackpackInventory backpack)
    {
        CampShop shop = FindShop(backpack.photonView.ViewID);
        // Backpacks that belong to no shop are ignored.
        if (shop == null)
            return;

        BackpackData data = backpack.Data;
        int deliveredCount = 0;
        int coinsDelta = 0;
        int recycleCoins = 0;
        bool recycleCompleted = false;
        for (byte slotIndex = 0; slotIndex < data.itemSlots.Length; slotIndex++)
        {
            ItemSlot slot = data.itemSlots[slotIndex];
            if (slot.prefab == null)
                continue;

            // FindMatchingContract returns the first suitable offer in list order, so each slot
            // feeds at most one contract.
            ContractOffer offer = FindMatchingContract(shop, slot);
            if (offer != null)
            {
                // A reward of 0 means the item only advanced progress, or was a repeated
                // collection variant; such slots are consumed but not counted as deliveries.
                int reward = RecordContractDelivery(offer, shop, slot.prefab, slot.data);
                if (reward > 0)
                {
                    deliveredCount++;
                    coinsDelta += reward;
                }
                slot.EmptyOut();
                continue;
            }

            // Recycling is only tried for slots that no contract claimed.
            if (FindMatchingRecycleRequest(shop, slot, out RecycleRequest recycleRequest))
            {
                recycleRequest.Completed = true;
                recycleCompleted = true;
                // The recycle value depends on the shop's progress and the slot's instance data,
                // so identical prefabs can pay different amounts.
                int value = ContractCatalog.GetRecycleValue(slot.prefab, shop.Progress, slot.data);
                coins += value;
                recycleCoins += value;
                slot.EmptyOut();
            }
        }

        // The orbit is resynced once after the loop rather than once per recycled item.
        if (recycleCompleted)
            SyncRecycleOrbit(shop);

        if (deliveredCount > 0 || recycleCoins > 0)
        {
            if (coinsDelta + recycleCoins > 0)
            {
                PublishCoinChange(coinsDelta + recycleCoins, false);
                PlayMoneyGainFeedback();
            }
            log.LogInfo($"Delivered {deliveredCount} contract(s) (+{coinsDelta}), recycled items (+{recycleCoins}); balance {coins}");
        }

        // Both emotes can be triggered in the same pass when contracts and recycling both paid.
        if (deliveredCount > 0)
            shop.Npc.GetComponent<KeeperActionController>().Play("A_Scout_Emote_Salute");
        if (recycleCoins > 0)
            shop.Npc.GetComponent<KeeperActionController>().Play("A_Scout_Emote_Think");

        // A delivery that completed the last contract for this bag unlocks the departure shop's
        // stock.
        TryOpenShopStock();
    }

    /// <summary>
    /// Removes every contract that came from the shop, whatever its state.
    /// </summary>
    private void RemoveContractsForShop(int shopId)
    {
        contracts.RemoveAll(offer => offer.OriginShopId == shopId);
    }

    /// <summary>
    /// Returns true only when the host, during an active run, moves the campfire to a different
    /// segment. Deadlines are then checked against the light ordinal one past the current one.
    /// </summary>
    public bool BeforeCampfireAdvance(Campfire campfire, bool updateSegment)
    {
        if (!runActive || !IsHost || !updateSegment || campfire.advanceToSegment == MapHandler.CurrentSegmentNumber)
            return false;

        ResolveArrivalAndDeadlines(departureShop, campfireLightOrdinal + 1);
        DeferCampfireQuicksave();
        return true;
    }

    private void ResolveArrivalAndDeadlines(CampShop originShop, int nextLightOrdinal)
    {
        // No-food and no-item-use tasks from the departing shop are completed before the
        // deadline sweep, so reaching the next camp pays them instead of defaulting them. A
        // stage-amulet task from that shop that is still open at this point fails.
        CompleteArrivalConstraintTasks(originShop);
        if (originShop != null)
            FailSpecialTask(SpecialTaskId.UseStageAmulet, offer => offer.OriginShopId == originShop.ShopId);

        // An accepted, unsettled offer defaults when its deadline is at or below the next ordinal.
        // AddContractOffer sets the deadline to the current ordinal plus 2: a contract made at
        // ordinal 3 has deadline 5, survives the advance to 4 and defaults on the advance to 5.
        int penalty = 0;
        int defaulted = 0;
        for (int i = 0; i < contracts.Count; i++)
        {
            ContractOffer offer = contracts[i];
            if (!offer.Accepted || offer.Settled || offer.DeadlineLightOrdinal > nextLightOrdinal)
                continue;
            offer.State = ContractState.Defaulted;
            penalty += offer.Penalty;
            defaulted++;
        }

        // All penalties are summed so the balance changes once, with a single published change and
        // one feedback cue. No floor is applied, so the balance can go negative.
        if (defaulted > 0)
        {
            coins -= penalty;
            PublishCoinChange(-penalty, true);
            PlayDefaultPenaltyFeedback();
            log.LogInfo($"{defaulted} contract(s) defaulted: -{penalty} (balance {coins})");
        }
    }

    /// <summary>
    /// Completes only active, unfailed no-food and no-item-use tasks from the departing shop; a
    /// failed one stays active until the deadline sweep defaults it.
    /// </summary>
    private void CompleteArrivalConstraintTasks(CampShop originShop)
    {
        if (originShop == null)
            return;

        for (int i = 0; i < contracts.Count; i++)
        {
            ContractOffer offer = contracts[i];
            if (offer.State != ContractState.Active
                || offer.OriginShopId != originShop.ShopId
                || offer.SpecialFailed
                || offer.SpecialTask is not (SpecialTaskId.NoFoodUntilNextShop or SpecialTaskId.NoItemUseUntilNextShop))
                continue;
            CompleteSpecialOffer(offer);
        }
    }

    /// <summary>
    /// Builds the offers for a newly unlocked shop at tier shop.Progress + 1. The multiplayer flag
    /// is set when more than one player character exists. Each offer gets an id and a deadline, and
    /// is spawned as a scroll in a centred row.
    /// </summary>
    private void CreateContractOffers(CampShop shop, RouteRegion region)
    {
        bool hasStageAmulet = TryGetStageAmuletItemId(region, out var stageAmuletId);
        Biome activeBiome = FindActiveBiome(region);
        bool mesaTombOpen = region == RouteRegion.Mesa && IsMesaTombOpenFromMap(activeBiome);
        // Outside Alpine this is always true; in Alpine it requires a Napberry source found in the
        // active biome.
        bool allNapberryAvailable = region != RouteRegion.Alpine || MapBiomeContainsItemPrefab(activeBiome, "Napberry");
        // A copy is taken so that excluding WarmByGeyser for this shop does not mark it used for
        // later shops.
        HashSet<SpecialTaskId> excludedTasks = new(usedSpecialTasks);
        if (!HasGeyserInRegion(region))
            excludedTasks.Add(SpecialTaskId.WarmByGeyser);
        List<ContractOffer> offers = ContractCatalog.BuildContracts(
            region, shop.Progress + 1, random, mesaTombOpen, PlayerHandler.GetAllPlayerCharacters().Count > 1,
            Ascents.currentAscent, hasStageAmulet, allNapberryAvailable, excludedTasks);
        for (int i = 0; i < offers.Count; i++)
        {
            // Stage-amulet tasks are bound to the amulet item id found on this region's statue,
            // which the catalog itself does not know.
            if (offers[i].SpecialTask == SpecialTaskId.UseStageAmulet)
            {
                offers[i].HasSpecialTargetItemId = true;
                offers[i].SpecialTargetItemId = stageAmuletId;
            }
            AddContractOffer(shop, offers[i]);
            // Recording the task keeps it out of every later shop's offers until ResetContracts
            // clears the set.
            if (offers[i].Kind == ContractKind.Special)
                usedSpecialTasks.Add(offers[i].SpecialTask);
            SpawnContractScroll(shop, offers[i], i, offers.Count);
        }
        log.LogInfo($"Shop opened with {offers.Count} contract offers");
    }

    /// <summary>
    /// Returns the first matching biome; with no sort order the result is not fixed if several
    /// biomes match the region.
    /// </summary>
    private static Biome FindActiveBiome(RouteRegion region)
    {
        foreach (Biome biome in UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsSortMode.None))
            if (biome != null && RegionMatchesBiome(region, biome.biomeType))
                return biome;
        return null;
    }

    /// <summary>
    /// A null biome gives a null transform and false. The tomb counts as open when the connector's
    /// first child has exactly two children.
    /// </summary>
    private static bool IsMesaTombOpenFromMap(Biome mesaBiome)
    {
        Transform tombConnector = mesaBiome?.transform.Find("Desert_Segment/Platteau/Rocks/Timple/Enterences/2");
        return tombConnector != null && tombConnector.childCount > 0 &&
            tombConnector.GetChild(0).childCount == 2;
    }

    /// <summary>
    /// Includes inactive children. A fake item also counts when it has already been picked up, so a
    /// Napberry taken before the check still counts as available; spawners count only while active.
    /// </summary>
    private static bool MapBiomeContainsItemPrefab(Biome biome, string prefabName)
    {
        if (biome == null)
            return false;

        FakeItem[] fakeItems = biome.GetComponentsInChildren<FakeItem>(true);
        for (int i = 0; i < fakeItems.Length; i++)
            if (fakeItems[i] != null
                && (fakeItems[i].gameObject.activeInHierarchy || fakeItems[i].pickedUp)
                && PrefabNameEquals(fakeItems[i].realItemPrefab != null ? fakeItems[i].realItemPrefab.gameObject : null, prefabName))
                return true;

        SingleItemSpawner[] spawners = biome.GetComponentsInChildren<SingleItemSpawner>(true);
        for (int i = 0; i < spawners.Length; i++)
            if (spawners[i] != null
                && spawners[i].gameObject.activeInHierarchy
                && PrefabNameEquals(spawners[i].prefab, prefabName))
                return true;

        return false;
    }

    private static bool PrefabNameEquals(GameObject gameObject, string prefabName)
    {
        return gameObject != null && CleanObjectName(gameObject.name) == prefabName;
    }

    /// <summary>
    /// Strips the "(Clone)" suffix Unity adds to instantiated objects. A null name becomes empty,
    /// which matches no real prefab name.
    /// </summary>
    private static string CleanObjectName(string name)
    {
        return name?.Replace("(Clone)", string.Empty).Trim() ?? string.Empty;
    }

    /// <summary>
    /// Restores only offers not yet accepted; sorting by id lays the scrolls out in the order they
    /// were created.
    /// </summary>
    private void SpawnRestoredCurrentOffers(CampShop shop)
    {
        List<ContractOffer> current = contracts.FindAll(offer => offer.State == ContractState.Offered && offer.OriginShopId == shop.ShopId);
        current.Sort((left, right) => left.Id.CompareTo(right.Id));
        for (int i = 0; i < current.Count; i++)
            SpawnContractScroll(shop, current[i], i, current.Count);
    }

    /// <summary>
    /// itemId is 0 when no amulet is found, so callers must rely on the return value.
    /// </summary>
    private static bool TryGetStageAmuletItemId(RouteRegion region, out ushort itemId)
    {
        if (TryGetStageAmuletFakeItem(region, out FakeItem stageAmulet) && stageAmulet.realItemPrefab != null)
        {
            itemId = stageAmulet.realItemPrefab.itemID;
            return true;
        }

        itemId = 0;
        return false;
    }

    /// <summary>
    /// Only Alpine can qualify; other regions return false without scanning the scene.
    /// </summary>
    private static bool HasGeyserInRegion(RouteRegion region)
    {
        if (region != RouteRegion.Alpine)
            return false;

        BiomeVariant[] variants = UnityEngine.Object.FindObjectsByType<BiomeVariant>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < variants.Length; i++)
            if (variants[i] != null && variants[i].gameObject.activeInHierarchy
                && CleanObjectName(variants[i].gameObject.name).Contains("Geyser", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// The amulet counts as taken when its fake item was picked up or its object is no longer
    /// active.
    /// </summary>
    private static bool IsStageAmuletTakenFromStatue(RouteRegion region, ushort itemId)
    {
        return TryGetStageAmuletFakeItem(region, out FakeItem stageAmulet)
            && stageAmulet.realItemPrefab != null && stageAmulet.realItemPrefab.itemID == itemId
            && (stageAmulet.pickedUp || !stageAmulet.gameObject.activeInHierarchy);
    }

    // Resources.FindObjectsOfTypeAll also sees inactive templates, scene assets and scriptable objects of the type;
    // every occurrence is therefore filtered to a live scene instance whose active child pedestal is the authored
    // four-slot statue.
    private static bool TryGetStageAmuletFakeItem(RouteRegion region, out FakeItem stageAmulet)
    {
        foreach (PropSpawner_AmuletStatues propSpawner in Resources.FindObjectsOfTypeAll<PropSpawner_AmuletStatues>())
        {
            if (propSpawner == null)
                continue;
            if (!propSpawner.gameObject.scene.IsValid() || !propSpawner.gameObject.activeInHierarchy
                || propSpawner.transform.childCount == 0)
                continue;

            Biome biome = propSpawner.GetComponentInParent<Biome>();
            if (biome == null || !RegionMatchesBiome(region, biome.biomeType))
                continue;

            // The first child is treated as the statue variant in use, and it must be active.
            GameObject activeStatue = propSpawner.transform.GetChild(0).gameObject;
            if (activeStatue == null || !activeStatue.activeInHierarchy)
                continue;

            FakeItem[] fakeItems = activeStatue.GetComponentsInChildren<FakeItem>(true);
            for (int i = 0; i < fakeItems.Length; i++)
            {
                Item prefab = fakeItems[i]?.realItemPrefab;
                // Only amulets with indices 0 to 3 qualify; the first qualifying fake item is
                // returned.
                if (prefab == null || !prefab.TryGetComponent(out AmuletBase amulet) || amulet.amuletIndex < 0 || amulet.amuletIndex >= 4)
                    continue;
                stageAmulet = fakeItems[i];
                return true;
            }
        }

        stageAmulet = null;
        return false;
    }

    private void AddContractOffer(CampShop shop, ContractOffer offer)
    {
        offer.Id = nextContractId++;
        offer.OriginShopId = shop.ShopId;
        offer.OriginRegion = shop.Region;
        // Every new offer is due two campfire lights after the one at which the shop opened.
        offer.DeadlineLightOrdinal = campfireLightOrdinal + 2;
        contracts.Add(offer);
    }

    /// <summary>
    /// Collects the accepted, unsettled contracts whose destination is this shop's bag and shows
    /// them as standing pages.
    /// </summary>
    private void CreateSettlementScrolls(CampShop shop)
    {
        List<ContractOffer> settlements = new List<ContractOffer>(3);
        for (int i = 0; i < contracts.Count; i++)
        {
            ContractOffer offer = contracts[i];
            if (offer.Accepted && !offer.Settled && offer.DestinationBagViewId == shop.Inventory.photonView.ViewID)
                settlements.Add(offer);
        }

        for (int i = 0; i < settlements.Count; i++)
            SpawnContractScroll(shop, settlements[i], i, settlements.Count);
    }

    /// <summary>
    /// Accepted contracts appear as open pages standing beside the second container; offered ones
    /// appear as closed scrolls laid on that container's lid. Containers[1] therefore has to exist.
    /// </summary>
    private void SpawnContractScroll(CampShop shop, ContractOffer offer, int displayIndex, int displayCount)
    {
        Item itemPrefab = offer.Accepted ? BingBongContractVisuals.OpenPage : BingBongContractVisuals.ClosedScroll;
        Luggage displayLuggage = shop.Containers[1];

        if (offer.Accepted)
        {
            Vector3 position = GetStandingPaperPosition(shop, displayLuggage, displayIndex, displayCount);
            Item page = SpawnDisplayItem(displayLuggage, itemPrefab, position, Quaternion.identity, null);
            AlignStandingPaper((Guidebook)page, shop, position);
            BingBongContractPageVisual.Attach((Guidebook)page, offer);
            RegisterDisplay(shop, page, null, offer, displayIndex, 1, displayLuggage, null);
            return;
        }

        Transform lid = displayLuggage.transform.Find("luggage/Lid");
        Renderer lidRenderer = lid.GetComponentInChildren<Renderer>(true);
        // The world-space size of the lid renderer; its thinnest axis is taken as the plate
        // normal.
        Vector3 rendererSize = Vector3.Scale(lidRenderer.localBounds.size, lidRenderer.transform.lossyScale);
        // Pick the axis the closed shell presents as a thin plate, irrespective of its 180-degree mirror flip.
        Vector3 panelNormal = Mathf.Abs(rendererSize.x) <= Mathf.Abs(rendererSize.y) && Mathf.Abs(rendererSize.x) <= Mathf.Abs(rendererSize.z)
            ? lidRenderer.transform.right
            : Mathf.Abs(rendererSize.y) <= Mathf.Abs(rendererSize.z) ? lidRenderer.transform.up : lidRenderer.transform.forward;
        Bounds lidBounds = HelperFunctions.GetTotalBounds(lid.gameObject);
        // The normal is flipped when it points toward the luggage centre, so it always faces
        // outward.
        if (Vector3.Dot(panelNormal, displayLuggage.transform.position - lidBounds.center) > 0f)
            panelNormal = -panelNormal;

        BoxCollider lidCollider = lid.GetComponentInChildren<BoxCollider>(true);
        Vector3 colliderExtent = Vector3.Scale(lidCollider.size * 0.5f, lidCollider.transform.lossyScale);
        // Projects the collider's world half-extents onto the normal, which gives the distance
        // from the collider centre to its outer face along that normal.
        float outerFace = Mathf.Abs(Vector3.Dot(panelNormal, lidCollider.transform.right) * colliderExtent.x)
            + Mathf.Abs(Vector3.Dot(panelNormal, lidCollider.transform.up) * colliderExtent.y)
            + Mathf.Abs(Vector3.Dot(panelNormal, lidCollider.transform.forward) * colliderExtent.z);
        Vector3 panelCenter = lidCollider.transform.TransformPoint(lidCollider.center) + panelNormal * outerFace;
        Vector3 along = Vector3.ProjectOnPlane(displayLuggage.transform.right, panelNormal).normalized;
        Vector3 boundsExtent = lidBounds.extents;
        // The same projection of the bounds extents, taken along the row direction, gives the
        // half-width used to spread the scrolls.
        float boundsSpan = Mathf.Abs(along.x) * boundsExtent.x + Mathf.Abs(along.y) * boundsExtent.y + Mathf.Abs(along.z) * boundsExtent.z;
        // Each closed scroll is offset from the lid centre by (index - (count - 1) / 2) * 0.4 of
        // the lid's bounds span along the bag's right axis, so the row is centred: with 3 scrolls
        // and a span of 0.5 the offsets are -0.2, 0 and +0.2. It is then pulled back along the
        // normal by 0.3.
        Vector3 spawnPosition = panelCenter + along * ((displayIndex - (displayCount - 1) * 0.5f) * boundsSpan * 0.4f) - panelNormal * 0.3f;

        Quaternion closedBagRotation = luggageSpawnLayouts[displayLuggage].spawnSpots[0].rotation;
        // The closed bag's spawn-spot rotation is tilted so the bag's up axis lines up with the
        // panel normal.
        Quaternion spawnRotation = Quaternion.FromToRotation(displayLuggage.transform.up, panelNormal) * closedBagRotation;
        Item item = SpawnDisplayItem(displayLuggage, itemPrefab, spawnPosition, spawnRotation, null);
        RegisterDisplay(shop, item, null, offer, displayIndex, 1, displayLuggage, null);
    }

    private void AcceptContract(Character interactor, DisplayItem selectedScroll)
    {
        ContractOffer offer = selectedScroll.Contract;
        // Repeat interactions and settled offers are ignored.
        if (offer.Accepted || offer.Settled)
            return;
        offer.State = ContractState.Active;
        // The accepting player's view id is what FailPersonalSpecialTask matches on.
        if (offer.Kind == ContractKind.Special)
            offer.AcceptedByViewId = interactor.photonView.ViewID;
        RemoveDisplay(selectedScroll, true);
        // Transport contracts hand cargo to the accepting player through a coroutine.
        if (offer.Kind == ContractKind.Transport)
            StartCoroutine(GiveTransportCargo(interactor, offer));
        log.LogInfo($"Contract #{offer.Id} accepted: reward {offer.Reward}, default {offer.Penalty}");
    }

    private void DefaultContract(DisplayItem selectedScroll)
    {
        ContractOffer offer = selectedScroll.Contract;
        // Only accepted, unsettled contracts can be forfeited; the penalty is charged with no
        // floor on the balance.
        if (!offer.Accepted || offer.Settled)
            return;

        offer.State = ContractState.Defaulted;
        coins -= offer.Penalty;
        PublishCoinChange(-offer.Penalty, true);
        PlayDefaultPenaltyFeedback();
        RemoveContractDisplay(offer, PaperBurnStyle.Forfeit);
        log.LogInfo($"Contract #{offer.Id} defaulted: -{offer.Penalty} (balance {coins})");
        TryOpenShopStock();
    }

    private IEnumerator GiveTransportCargo(Character interactor, ContractOffer offer)
    {
        // The cargo spawns 0.6 units ahead of the player's centre along the look direction and one
        // unit up, facing that direction.
        Vector3 forward = interactor.data.lookDirection.normalized;
        Vector3 spawnPosition = interactor.Center + forward * 0.6f + Vector3.up;
        Item cargo = PhotonNetwork.InstantiateItemRoom(offer.TargetItem.gameObject.name, spawnPosition, Quaternion.LookRotation(forward, Vector3.up), true)
            .GetComponent<Item>();
        cargo.itemState = ItemState.Ground;
        yield return null;

        // Send the exact delivery/variant state to all clients, then request the pickup from the requester's real view.
        CaptureTransportIntegrity(offer, cargo.data);
        // This guid is the only thing FindMatchingContract uses to recognise the cargo at its
        // destination.
        offer.CargoGuid = cargo.data.guid;
        cargo.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, cargo.data);
        cargo.RequestPickup(interactor.photonView);
    }

    private void RemoveContractDisplay(ContractOffer offer, PaperBurnStyle burnStyle = PaperBurnStyle.None)
    {
        // The values are copied first so RemoveDisplay can change the displays dictionary during
        // the loop.
        List<DisplayItem> matches = new List<DisplayItem>(displays.Values);
        for (int i = 0; i < matches.Count; i++)
            if (matches[i].Contract == offer)
                RemoveDisplay(matches[i], true, burnStyle);
    }

    /// <summary>
    /// Only the departure shop is considered, and only while it is locked. Any accepted, unsettled
    /// contract destined for its bag keeps it locked.
    /// </summary>
    private void TryOpenShopStock()
    {
        CampShop shop = departureShop;
        if (shop == null || shop.StockState != ShopStockState.Locked)
            return;
        for (int i = 0; i < contracts.Count; i++)
        {
            ContractOffer offer = contracts[i];
            if (offer.Accepted && !offer.Settled && offer.DestinationBagViewId == shop.Inventory.photonView.ViewID)
                return;
        }

        // The Opening state is held while the luggage animations start; the blind boxes are
        // spawned later by the coroutine.
        shop.StockState = ShopStockState.Opening;
        for (int i = 0; i < shop.Containers.Count; i++)
            OpenDisplayLuggage(shop.Containers[i], spawnItems: false);
        shop.StockState = ShopStockState.Open;
        // The helicopter ticket is offered only in the greedy ascent, at the Peak shop, and only
        // until it has been bought.
        if (GreedyAscentRuntime.Active && shop.Region == RouteRegion.Peak && !helicopterTicketPurchased)
            SpawnHelicopterTicket(shop);

        StartCoroutine(PopulateShopAfterLuggageOpened(shop));
    }

    private IEnumerator PopulateShopAfterLuggageOpened(CampShop shop)
    {
        Luggage luggage = shop.Containers[1];
        // Waits for the luggage open time plus the length of its open animation before filling the
        // shop.
        yield return new WaitForSeconds(luggage.timeToOpen + GetAnimationDuration(luggage.GetComponent<Animator>(), "Luggage_Open", 0.5f));
        // If the departure shop changed during the wait, this shop is left unfilled.
        if (departureShop != shop)
            yield break;

        // Restored stock and restored offer displays are one-shot flags, cleared so a later unlock
        // builds fresh contents.
        if (shop.RestoreOpenStock)
            RestoreBlindBoxes(shop);
        else
            SpawnBlindBoxes(shop, ShopVariants.For(shop.Variant).BlindBoxes);
        shop.RestoreOpenStock = false;
        shop.RestoredProducts = null;
        if (shop.RestoreOfferDisplays)
        {
            shop.RestoreOfferDisplays = false;
            SpawnRestoredCurrentOffers(shop);
        }
        else if (shop.Region != RouteRegion.Peak)
        {
            CreateContractOffers(shop, shop.Region);
        }

        log.LogInfo("Shop stock unlocked");
    }

    /// <summary>
    /// Records cooked amount, uses and remaining-use percentage at pickup, together with whether
    /// each entry existed, so delivery can detect changes.
    /// </summary>
    private static void CaptureTransportIntegrity(ContractOffer offer, ItemInstanceData data)
    {
        offer.RequiredCookingCount = ReadIntEntry(data, DataEntryKey.CookedAmount, out _);
        offer.RequiredItemUses = ReadIntEntry(data, DataEntryKey.ItemUses, out offer.HasRequiredItemUses);
        offer.RequiredUseRemainingPercentage = ReadFloatEntry(data, DataEntryKey.UseRemainingPercentage, out offer.HasRequiredUseRemainingPercentage);
    }

    /// <summary>
    /// The cooked amount is compared by value only, so a missing entry reads as 0. Uses and
    /// percentage must also match in presence, and percentages may differ by less than 0.001.
    /// </summary>
    private static bool MatchesTransportIntegrity(ContractOffer offer, ItemInstanceData data)
    {
        if (ReadIntEntry(data, DataEntryKey.CookedAmount, out _) != offer.RequiredCookingCount)
            return false;
        if (ReadIntEntry(data, DataEntryKey.ItemUses, out bool hasUses) != offer.RequiredItemUses || hasUses != offer.HasRequiredItemUses)
            return false;

        float percentage = ReadFloatEntry(data, DataEntryKey.UseRemainingPercentage, out bool hasPercentage);
        return hasPercentage == offer.HasRequiredUseRemainingPercentage
            && (!hasPercentage || Mathf.Abs(percentage - offer.RequiredUseRemainingPercentage) < 0.001f);
    }

    /// <summary>
    /// Accepts plain int entries, or optionable ints that hold data; anything else returns 0 with
    /// hasValue false.
    /// </summary>
    private static int ReadIntEntry(ItemInstanceData data, DataEntryKey key, out bool hasValue)
    {
        hasValue = false;
        if (data?.data == null || !data.data.TryGetValue(key, out DataEntryValue value))
            return 0;

        if (value is IntItemData intValue)
        {
            hasValue = true;
            return intValue.Value;
        }

        if (value is OptionableIntItemData optionableValue && optionableValue.HasData)
        {
            hasValue = true;
            return optionableValue.Value;
        }

        return 0;
    }

    private static float ReadFloatEntry(ItemInstanceData data, DataEntryKey key, out bool hasValue)
    {
        hasValue = false;
        if (data?.data == null || !data.data.TryGetValue(key, out DataEntryValue value) || value is not FloatItemData floatValue)
            return 0f;

        hasValue = true;
        return floatValue.Value;
    }

    private ContractOffer FindMatchingContract(CampShop shop, ItemSlot slot)
    {
        int bagViewId = shop.Inventory.photonView.ViewID;
        for (int i = 0; i < contracts.Count; i++)
        {
            ContractOffer offer = contracts[i];
            // Skips unaccepted, settled or already full contracts.
            if (!offer.Accepted || offer.Settled || offer.Progress >= offer.RequiredCount)
                continue;

            // A collection contract can also be delivered back to the shop that issued it, not
            // only to its destination bag.
            bool isOwnCollectionDelivery = offer.Kind == ContractKind.Collection && offer.OriginShopId == shop.ShopId;
            if (offer.DestinationBagViewId != bagViewId && !isOwnCollectionDelivery)
                continue;

            // Transport matches only the exact cargo instance, by guid.
            if (offer.Kind == ContractKind.Transport)
            {
                if (slot.data != null && slot.data.guid == offer.CargoGuid)
                    return offer;
            }
            else if (offer.Kind == ContractKind.Collection)
            {
                // Multi-target collections match by variant id, and only while that variant has
                // not yet been delivered.
                if (offer.CollectionTargets.Count > 1)
                {
                    ushort variantId = ContractCatalog.GetCollectionVariantId(slot.prefab);
                    Item candidate = offer.CollectionTargets.Find(item => ContractCatalog.GetCollectionVariantId(item) == variantId);
                    if (candidate != null && !offer.DeliveredCollectionItemIds.Contains(candidate.itemID))
                        return offer;
                }
                else if (slot.prefab.itemID == offer.TargetItem.itemID)
                {
                    return offer;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Advances a matched contract by one item and returns the coins paid. Partial progress and
    /// repeated variants return 0. The caller publishes the coin change and triggers the stock
    /// check.
    /// </summary>
    private int RecordContractDelivery(ContractOffer offer, CampShop shop, Item deliveredItem, ItemInstanceData data)
    {
        if (offer.CollectionTargets.Count > 1)
        {
            ushort variantId = ContractCatalog.GetCollectionVariantId(deliveredItem);
            Item matched = offer.CollectionTargets.Find(item => ContractCatalog.GetCollectionVariantId(item) == variantId);
            // A variant that was already delivered leaves progress unchanged, although the caller
            // still empties the slot.
            if (matched == null || offer.DeliveredCollectionItemIds.Contains(matched.itemID))
                return 0;
            offer.DeliveredCollectionItemIds.Add(matched.itemID);
        }

        if (offer.Kind == ContractKind.Collection)
            offer.DeliveredCollectionSellValue += GetShopSellValue(shop, deliveredItem, data);
        offer.Progress++;
        if (offer.Progress < offer.RequiredCount)
            return 0;

        offer.State = ContractState.Completed;
        // A transport cargo whose cooked amount, uses or remaining-use percentage changed since
        // pickup earns only 10% of its Reward, with a floor of 1. The integer division
        // truncates, so any reward below 10 pays exactly 1.
        int reward = offer.Kind == ContractKind.Transport && !MatchesTransportIntegrity(offer, data)
            ? Math.Max(1, offer.Reward * 10 / 100)
            : offer.Reward;
        coins += reward;
        PlayTaskCompletedFeedback();
        RemoveContractDisplay(offer, PaperBurnStyle.Gold);
        return reward;
    }
}
