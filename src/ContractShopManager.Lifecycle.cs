/*
 * Runs the per-run lifecycle of the camp shops inside a partial MonoBehaviour. Update watches the
 * Photon room and, on the host only, resets the run and does quarter-second maintenance. When a
 * campfire is lit or the summit is reached, a new departure shop is built, accepted contracts from
 * the previous shop are bound to the new shop's backpack as their destination, and the old shop is
 * destroyed together with its unaccepted offers. Double pings on displays buy tickets or products
 * or act on contracts, and items dropped into a shop backpack are sold for coins. Coin changes
 * bump a serial that readers poll; the rest builds contract text, highlight overlays and recycle
 * requests.
 */
using BepInEx.Logging;
using Newtonsoft.Json;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Zorro.Core;

namespace BingBongContracts
{
    sealed partial class ContractShopManager : MonoBehaviour
    {
        /// <summary>
        /// Set only by Attach; other code reaches the single manager through this property.
        /// </summary>
        public static ContractShopManager Instance { get; private set; }

        internal int CoinBalance => coins;
        /// <summary>
        /// Increases once per nonzero coin change, so a reader that stores the last serial it saw
        /// can detect a new change even when two changes have the same amount.
        /// </summary>
        internal int CoinChangeSerial => coinChangeSerial;
        internal int LastCoinChangeAmount => lastCoinChangeAmount;
        internal bool LastCoinChangeWasPenalty => lastCoinChangeWasPenalty;
        internal bool ShouldShowCurrencyHud => runActive;
        /// <summary>
        /// Outside a greedy ascent the helicopter is always allowed; inside one it needs the
        /// purchased ticket and an ascent that does not require Nadir.
        /// </summary>
        internal bool CanSummonGreedyHelicopter =>
            !GreedyAscentRuntime.Active ||
            (helicopterTicketPurchased &&
             !Ascents.shouldRequireNadir);
        internal bool CanActivateGreedyScoutsHonor =>
            !GreedyAscentRuntime.Active ||
            helicopterTicketPurchased;

        /// <summary>
        /// False when offline, so every host-only path below does nothing outside a Photon room.
        /// </summary>
        bool IsHost => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// A zero amount is ignored and leaves the serial untouched; otherwise amount and penalty
        /// flag are stored before the serial moves, so a reader that sees the new serial reads the
        /// matching values.
        /// </summary>
        void PublishCoinChange(int amount, bool penalty = false)
        {
            if (amount == 0) return;
            lastCoinChangeAmount = amount;
            lastCoinChangeWasPenalty = penalty;
            coinChangeSerial++;
        }

        /// <summary>
        /// Seeds wasInRoom from the current room state so the first Update only reacts to a real
        /// leave.
        /// </summary>
        public static void Attach(GameObject owner, ManualLogSource logger)
        {
            Instance = owner.AddComponent<ContractShopManager>();
            Instance.log = logger;
            Instance.wasInRoom = PhotonNetwork.InRoom;
        }

        public void BeginRunTransition()
        {
            // Only marks the run for reset; the reset itself waits until Update finds the host
            // ready to run.
            runActive = false; runResetPending = true; lastAppliedNetworkState = null;
        }

        /// <summary>
        /// Called from Update once the host can run. Coins and the campfire ordinal come from a
        /// pending restore when ApplyPendingRestoreCore returns true, otherwise both start at zero.
        /// </summary>
        public void ResetRun()
        {
            hoveredDisplay = null;
            if (displayValueCoinIcon != null) displayValueCoinIcon.gameObject.SetActive(false);
            if (departureShop != null) DestroyShop(departureShop);
            pingSelections.Clear();
            helicopterTicketPurchased = false;
            ResetContracts();
            if (!ApplyPendingRestoreCore())
            {
                campfireLightOrdinal = 0; coins = 0;
            }
            failedShopCampfireId = 0;
            runResetPending = false; runActive = true;
        }

        /// <summary>
        /// The ordinal advances only when a departure shop already exists: the first shop of a run
        /// keeps ordinal 0, the next lit campfire moves it from 0 to 1. It is committed only after
        /// EnsureShop succeeds.
        /// </summary>
        public void AfterCampfireAdvance(Campfire campfire, int replacedBagViewId = 0)
        {
            // Read at entry; while a restore is pending, settled contracts are kept instead of
            // pruned.
            bool wasRestoring = pendingRestore != null;
            int nextCampfireLightOrdinal = departureShop == null ? campfireLightOrdinal : campfireLightOrdinal + 1;
            CampShop nextShop = EnsureShop(campfire);
            if (nextShop == null)
            {
                // Remembers which campfire failed and returns with the ordinal, the departure shop
                // and all contracts unchanged.
                failedShopCampfireId = campfire.GetInstanceID();
                log.LogWarning("Could not create the newly lit campfire shop.");
                return;
            }
            failedShopCampfireId = 0;
            campfireLightOrdinal = nextCampfireLightOrdinal;

            CampShop oldDepartureShop = departureShop;
            if (!wasRestoring) RemoveSettledContracts();
            // Active contracts that pointed at a replaced backpack are redirected to this shop's
            // inventory.
            if (replacedBagViewId != 0) RebindDestinationContracts(replacedBagViewId, nextShop.Inventory);
            // Accepted, unbound contracts from the previous departure shop now deliver to the new
            // shop's backpack.
            BindDestinationContracts(oldDepartureShop, nextShop.Inventory);
            departureShop = nextShop;
            Segment segment = campfire.advanceToSegment;
            RouteRegion region = ContractCatalog.ResolveRegion((int)segment, MapHandler.GetBiomeForSegment((int)segment));
            // The region comes from the advanced segment and its biome; saved shop state is
            // restored when available, otherwise the shop is stocked fresh.
            if (!TryRestoreDepartureShop(nextShop, region))
            {
                ActivateDepartureShop(nextShop, region);
            }
            // The old shop goes only after binding, so its accepted contracts keep their
            // destination while its unaccepted offers are discarded.
            if (oldDepartureShop != null && oldDepartureShop != nextShop)
            {
                RemoveUnacceptedContracts(oldDepartureShop.ShopId);
                DestroyShop(oldDepartureShop);
            }
        }

        public void HandlePeakReached(Transform summitMarker)
        {
            // Host only, and only during an active run.
            if (!runActive || !IsHost) return;
            int replacedBagViewId = 0;
            // A Peak shop whose keeper is active is already in place, so the call returns;
            // otherwise that shop is destroyed and its backpack view id kept for rebinding.
            if (departureShop?.Region == RouteRegion.Peak)
            {
                if (departureShop.Npc != null && departureShop.Npc.activeInHierarchy) return;
                replacedBagViewId = departureShop.Inventory.photonView.ViewID;
                DestroyShop(departureShop);
            }
            // Example: marker at the origin facing +z with right +x, departing from Kiln, gives a
            // shop point of (10, 0, 48) and a look point of (5.4, 0, 0); from any other region the
            // side offset is 7.
            float sideOffset = departureShop?.Region == RouteRegion.Kiln ? 10f : 7f;
            Vector3 shopPoint = summitMarker.position + summitMarker.forward * 48f + summitMarker.right * sideOffset;
            Vector3 lookPoint = summitMarker.position + summitMarker.right * 5.4f;
            NpcAppearance appearance = NpcAppearance.CreateScoutmaster();
            Luggage[] displayPrefabs = ChooseDisplayPrefabs(appearance.Variant);
            // On failure nothing else changes: contracts, ordinal and departure shop stay as they
            // were.
            if (!TryFindShopPlacement(shopPoint, lookPoint, displayPrefabs, out ShopPlacement placement, false))
            {
                log.LogWarning("Could not find a clear layout for the Peak shop.");
                return;
            }
            CampShop peakShop = CreateShop(summitMarker.GetInstanceID(), placement, appearance);
            CampShop originShop = departureShop;
            // Runs before RemoveSettledContracts, so any contract it marks settled is pruned in
            // this same call; the arrival is judged at the next ordinal.
            ResolveArrivalAndDeadlines(originShop, campfireLightOrdinal + 1);
            RemoveSettledContracts();
            if (replacedBagViewId != 0) RebindDestinationContracts(replacedBagViewId, peakShop.Inventory);
            BindDestinationContracts(originShop, peakShop.Inventory);
            departureShop = peakShop;
            peakShop.Region = RouteRegion.Peak;
            // Progress stays at the current ordinal; sell values and the recycle orbit read it.
            peakShop.Progress = campfireLightOrdinal;
            // The Peak shop is stocked here in order: displays, products, recycle requests,
            // settlement scrolls, then opening the stock.
            SpawnLuggageDisplays(peakShop);
            SpawnShopProducts(peakShop);
            CreateRecycleRequests(peakShop);
            CreateSettlementScrolls(peakShop);
            TryOpenShopStock();
            if (originShop != null && originShop != peakShop)
            {
                RemoveUnacceptedContracts(originShop.ShopId);
                DestroyShop(originShop);
            }
        }

        /// <summary>
        /// Host only. A first ping on a display records its view id and time; a second ping on the
        /// same display within DoublePingWindow acts. Example: pings at 10.0 s and 10.3 s on one
        /// display act when the window is at least 0.3 s, while a ping on another display restarts
        /// the pair.
        /// </summary>
        public void HandlePing(Character pinger, Vector3 point)
        {
            if (!IsHost) return;
            int pingerViewId = pinger.photonView.ViewID;
            DisplayItem display = FindDisplay(point);
            // Pinging empty space or standing beyond ShopUseDistance cancels any pending
            // selection.
            if (display == null)
            {
                pingSelections.Remove(pingerViewId);
                return;
            }
            if (Vector3.Distance(pinger.Center, display.Item.transform.position) > ShopUseDistance)
            {
                pingSelections.Remove(pingerViewId);
                return;
            }
            if (!pingSelections.TryGetValue(pingerViewId, out var selection) ||
                selection.displayViewId != display.ViewId ||
                Time.time - selection.pingTime > DoublePingWindow)
            {
                pingSelections[pingerViewId] = (display.ViewId, Time.time);
                return;
            }
            // The selection is cleared before acting, so a third ping starts a new pair.
            pingSelections.Remove(pingerViewId);
            // Priority is helicopter ticket, then product purchase, then contract handling.
            if (display.SpecialType == SpecialDisplayType.HelicopterTicket)
            {
                PurchaseHelicopterTicket(pinger, display);
                return;
            }
            if (display.Product != null)
            {
                Purchase(pinger, display);
                return;
            }
            HandleContractInteraction(pinger, display);
        }

        /// <summary>
        /// Only backpacks that belong to a known shop are handled. Each slot with a positive sell
        /// value is paid out and emptied; items worth zero stay in the bag. Example: items worth 5
        /// and 0 add 5 coins and empty one slot.
        /// </summary>
        public void ShopBackpackChanged(ShopBackpackInventory backpack)
        {
            CampShop shop = FindShop(backpack.photonView.ViewID);
            if (shop == null) return;
            BackpackData data = backpack.Data;
            bool sold = false;
            int earned = 0;
            for (int i = 0; i < data.itemSlots.Length; i++)
            {
                ItemSlot slot = data.itemSlots[i];
                if (slot.prefab == null) continue;
                int value = GetShopSellValue(shop, slot.prefab, slot.data);
                if (value > 0)
                {
                    coins += value;
                    earned += value;
                    slot.EmptyOut();
                    sold = true;
                }
            }
            if (!sold) return;
            if (earned > 0)
            {
                PublishCoinChange(earned);
                PlayMoneyGainFeedback();
                log.LogInfo($"Sold items (+{earned}); balance {coins}");
            }
            // The keeper's think emote plays after any sale.
            shop.Npc.GetComponent<KeeperActionController>().Play("A_Scout_Emote_Think");
        }

        /// <summary>
        /// The variant's packaged-food multiplier is used only when it differs from 1 and the item
        /// is packaged food; otherwise 0.6 applies. Example: a multiplier of 1.2 sells packaged
        /// food at 1.2 and other items at 0.6, while a multiplier of 1 sells everything at 0.6.
        /// </summary>
        static int GetShopSellValue(CampShop shop, Item item, ItemInstanceData data)
        {
            ShopVariant variant = ShopVariants.For(shop.Variant);
            float multiplier = variant.PackagedFoodSellMultiplier != 1f && ContractCatalog.IsPackagedFood(item)
                ? variant.PackagedFoodSellMultiplier
                : 0.6f;
            return ContractCatalog.GetSellValue(item, data, shop.Progress, multiplier);
        }

        void Update()
        {
            // Leaving a room starts the run transition, so the next room begins with a reset.
            bool inRoom = PhotonNetwork.InRoom;
            if (wasInRoom && !inRoom) BeginRunTransition();
            wasInRoom = inRoom;
            // Every client in a room syncs network state, at most every 0.25 s of unscaled time,
            // so time scaling does not slow it.
            if (inRoom && Time.unscaledTime >= nextNetworkSyncAt)
            {
                nextNetworkSyncAt = Time.unscaledTime + 0.25f;
                SyncNetworkState();
            }
            // Running needs the host outside loading screens and the airport, with a local
            // character and an existing map.
            bool canRun = IsHost && !LoadingScreenHandler.loading && Character.localCharacter != null &&
                          !Character.localCharacter.inAirport && MapHandler.Exists;
            // A pending reset runs before maintenance in the same frame, so the run is active at
            // once.
            if (runResetPending && canRun) ResetRun();
            if (runActive && canRun)
            {
                if (Time.unscaledTime >= nextMaintenanceAt)
                {
                    nextMaintenanceAt = Time.unscaledTime + 0.25f;
                    RebindRestoredPlayers();
                    TryEnsureLitCampfireShop();
                }
                UpdateContinuousSpecialTasks();
            }
        }

        /// <summary>
        /// Host only; re-applies the keeper's look in LateUpdate so it comes after this frame's
        /// Update calls.
        /// </summary>
        void LateUpdate()
        {
            if (!IsHost) return;
            if (departureShop?.Npc != null) ApplyNpcLook(departureShop.Npc);
        }

        /// <summary>
        /// Offered contracts keep an outline even when not hovered. A hovered ticket uses the
        /// ticket material, a hovered active contract the forfeit material, and any other hovered
        /// display the hover material. If the chosen material is missing, the call returns without
        /// touching overlays.
        /// </summary>
        void SetDisplayHighlight(DisplayItem display, bool highlighted)
        {
            bool offered = display.Contract?.State == ContractState.Offered;
            bool visible = highlighted || offered;
            Material material = null;
            if (visible)
            {
                material = highlighted
                    ? display.SpecialType == SpecialDisplayType.HelicopterTicket
                        ? DisplayHighlightResources.TicketHoverMaterial
                        : display.Contract?.State == ContractState.Active
                            ? DisplayHighlightResources.ForfeitHoverMaterial
                            : DisplayHighlightResources.HoverMaterial
                    : DisplayHighlightResources.ContractOfferOutlineMaterial;
                if (material == null) return;
            }

            List<DisplayHighlightOverlay> overlays = display.HighlightOverlays;
            if (visible && overlays != null && overlays.Count > 0)
            {
                // Flame overlays and per-renderer overlays are different kinds, so when the wanted
                // kind differs from the existing one all overlays are destroyed and rebuilt.
                bool wantsFlame = DisplayHighlightResources.IsForfeitFlame(material);
                bool hasFlame = false;
                for (int i = 0; i < overlays.Count; i++)
                {
                    if (overlays[i] != null && overlays[i].IsForfeitFlameOverlay)
                    {
                        hasFlame = true;
                        break;
                    }
                }
                if (wantsFlame != hasFlame)
                {
                    for (int i = 0; i < overlays.Count; i++)
                        if (overlays[i] != null) SafeDestroy(overlays[i].gameObject);
                    overlays = null;
                    display.HighlightOverlays = null;
                }
            }
            // An empty list counts as no overlays.
            if (overlays != null && overlays.Count == 0)
            {
                overlays = null;
                display.HighlightOverlays = null;
            }
            if (overlays == null)
            {
                // With no overlays and nothing to show, there is nothing to hide.
                if (!visible) return;
                overlays = CreateDisplayHighlightOverlays(display.Item, material);
                if (overlays == null || overlays.Count == 0)
                {
                    display.HighlightOverlays = null;
                    return;
                }
                display.HighlightOverlays = overlays;
            }
            // Walks backwards so RemoveAt drops destroyed overlays without skipping entries; when
            // hidden, the material is left as it was.
            for (int i = overlays.Count - 1; i >= 0; i--)
            {
                if (overlays[i] == null)
                {
                    overlays.RemoveAt(i);
                    continue;
                }
                if (visible) overlays[i].SetMaterial(material);
                overlays[i].SetHighlighted(visible);
            }
        }

        /// <summary>
        /// A guidebook with the forfeit flame gets one paper-flame overlay after its pages are
        /// zeroed; any other item gets one overlay per renderer, using only a guidebook's pages or
        /// every child renderer including inactive ones.
        /// </summary>
        List<DisplayHighlightOverlay> CreateDisplayHighlightOverlays(Item item, Material material)
        {
            var overlays = new List<DisplayHighlightOverlay>();
            if (item is Guidebook book && DisplayHighlightResources.IsForfeitFlame(material))
            {
                if (book.pageRenderers != null)
                {
                    for (int i = 0; i < book.pageRenderers.Length; i++)
                    {
                        Renderer page = book.pageRenderers[i];
                        if (page == null) continue;
                        var block = new MaterialPropertyBlock();
                        page.GetPropertyBlock(block);
                        // Written through a property block, so the interactable value changes per
                        // renderer without editing the shared material.
                        block.SetFloat(Item.PROPERTY_INTERACTABLE, 0f);
                        page.SetPropertyBlock(block);
                    }
                }
                DisplayHighlightOverlay flame = DisplayHighlightOverlay.CreatePaperFlame(book, material);
                if (flame != null) overlays.Add(flame);
                return overlays;
            }

            Renderer[] renderers = item is Guidebook guidebook && guidebook.pageRenderers != null
                ? guidebook.pageRenderers
                : item.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetFloat(Item.PROPERTY_INTERACTABLE, 0f);
                renderer.SetPropertyBlock(block);
                DisplayHighlightOverlay overlay = DisplayHighlightOverlay.Create(renderer, material);
                if (overlay != null) overlays.Add(overlay);
            }
            return overlays;
        }

        /// <summary>
        /// Only accepted, unsettled contracts from this origin that have no destination yet (view
        /// id 0) are bound; contracts that already have one keep it.
        /// </summary>
        void BindDestinationContracts(CampShop originShop, ShopBackpackInventory backpack)
        {
            if (originShop == null || backpack == null) return;
            for (int i = 0; i < contracts.Count; i++)
            {
                ContractOffer offer = contracts[i];
                if (offer.Accepted && !offer.Settled && offer.DestinationBagViewId == 0 &&
                    offer.OriginShopId == originShop.ShopId)
                {
                    offer.DestinationBagViewId = backpack.photonView.ViewID;
                }
            }
        }
        /// <summary>
        /// Only contracts in the Active state are moved to the new backpack.
        /// </summary>
        void RebindDestinationContracts(int oldBagViewId, ShopBackpackInventory backpack)
        {
            foreach (var offer in contracts)
            {
                if (offer.State == ContractState.Active &&
                    offer.DestinationBagViewId == oldBagViewId)
                {
                    offer.DestinationBagViewId = backpack.photonView.ViewID;
                }
            }
        }

        void RemoveUnacceptedContracts(int originShopId)
        {
            // Accepted contracts from the shop survive its destruction.
            contracts.RemoveAll(offer => offer.OriginShopId == originShopId && !offer.Accepted);
        }

        void RemoveSettledContracts()
        {
            contracts.RemoveAll(offer => offer.Settled);
        }

        /// <summary>
        /// Special tasks show the action plus an optional requirement; transports put the item name
        /// in place of "#". A single collection target shows "name × count"; several targets from
        /// one colour family with a key show the colour, unit and target count, e.g. three
        /// apple-family targets give "&lt;colour&gt; &lt;unit&gt;×3". Otherwise the names are
        /// joined with " / ".
        /// </summary>
        internal static string GetContractDisplayText(ContractOffer offer)
        {
            if (offer.Kind == ContractKind.Special)
            {
                string task = GetSpecialTaskActionText(offer);
                string requirement = GetSpecialTaskRequirementText(offer);
                if (!string.IsNullOrEmpty(requirement))
                    return task + " " + requirement;
                return task;
            }

            if (offer.Kind == ContractKind.Transport)
            {
                string item = offer.TargetItem.GetName();
                return LocalizedText.GetText("BINGBONG_CONTRACT_TRANSPORT").Replace("#", item);
            }

            if (offer.CollectionTargets.Count == 1)
            {
                string item = $"{offer.TargetItem.GetName()} × {offer.RequiredCount}";
                return LocalizedText.GetText("BINGBONG_CONTRACT_COLLECT").Replace("#", item);
            }

            ModTag family = ContractCatalog.GetCollectionColorFamily(offer.CollectionTargets[0]);
            if (family != default)
            {
                bool sameFamily = true;
                for (int i = 1; i < offer.CollectionTargets.Count; i++)
                {
                    if (ContractCatalog.GetCollectionColorFamily(offer.CollectionTargets[i]) != family)
                    {
                        sameFamily = false;
                        break;
                    }
                }
                if (sameFamily && TryGetCollectionColorFamilyLocalizationKey(family, out string colorKey))
                {
                    string colour = LocalizedText.GetText(colorKey);
                    string unit = LocalizedText.GetText("BINGBONG_COLLECTION_COLOR_UNIT");
                    string familyText = $"{colour} {unit}×{offer.CollectionTargets.Count}";
                    return LocalizedText.GetText("BINGBONG_CONTRACT_COLLECT").Replace("#", familyText);
                }
            }

            string[] names = new string[offer.CollectionTargets.Count];
            for (int i = 0; i < names.Length; i++) names[i] = offer.CollectionTargets[i].GetName();
            return LocalizedText.GetText("BINGBONG_CONTRACT_COLLECT").Replace("#", string.Join(" / ", names));
        }

        static bool TryGetCollectionColorFamilyLocalizationKey(ModTag family, out string key)
        {
            // Families without a key give null, so the caller falls back to listing names.
            key = family switch
            {
                ModTag.ColorMushroom => "BINGBONG_COLLECTION_FAMILY_MUSHROOM",
                ModTag.ColorApple => "BINGBONG_COLLECTION_FAMILY_APPLE",
                ModTag.ColorBerrynana => "BINGBONG_COLLECTION_FAMILY_BERRYNANA",
                ModTag.ColorClusterberry => "BINGBONG_COLLECTION_FAMILY_CLUSTERBERRY",
                ModTag.ColorKingberry => "BINGBONG_COLLECTION_FAMILY_KINGBERRY",
                ModTag.ColorPrickleberry => "BINGBONG_COLLECTION_FAMILY_PRICKLEBERRY",
                ModTag.ColorShroomberry => "BINGBONG_COLLECTION_FAMILY_SHROOMBERRY",
                ModTag.ColorWinterberry => "BINGBONG_COLLECTION_FAMILY_WINTERBERRY",
                _ => null
            };
            return key != null;
        }

        /// <summary>
        /// Empty for non-special contracts or tasks without a unit. Example: RequiredCount 3 with
        /// the seconds unit gives "3 " followed by the unit text; an empty unit text leaves just
        /// "3".
        /// </summary>
        internal static string GetSpecialTaskRequirementText(ContractOffer offer)
        {
            if (offer == null || offer.Kind != ContractKind.Special) return string.Empty;
            string unitKey = GetSpecialTaskUnitKey(offer.SpecialTask);
            if (unitKey == null) return string.Empty;
            string unit = LocalizedText.GetText(unitKey);
            return !string.IsNullOrEmpty(unit)
                ? $"{offer.RequiredCount} {unit}"
                : offer.RequiredCount.ToString();
        }

        internal static string GetSpecialTaskActionText(ContractOffer offer)
        {
            // Uses the enum name when the contract carries no localization key.
            string action = string.IsNullOrEmpty(offer.SpecialTaskLocalizationKey)
                ? offer.SpecialTask.ToString()
                : LocalizedText.GetText(offer.SpecialTaskLocalizationKey);
            // Accepter-only tasks get the accepter-only text put before the action.
            return IsAccepterOnlySpecialTask(offer.SpecialTask)
                ? LocalizedText.GetText("BINGBONG_SPECIAL_ACCEPTER_ONLY") + action
                : action;
        }

        static bool IsAccepterOnlySpecialTask(SpecialTaskId task)
        {
            // These four are the distance tasks counted in meters.
            return task == SpecialTaskId.RainClimb ||
                   task == SpecialTaskId.VineTravel ||
                   task == SpecialTaskId.SprintDistance ||
                   task == SpecialTaskId.DescendWithoutGround;
        }

        static string GetSpecialTaskUnitKey(SpecialTaskId task)
        {
            // Tasks not listed return null, which makes the requirement text empty.
            return task switch
            {
                SpecialTaskId.LightGloomBells or SpecialTaskId.BreakCalderaEggs or SpecialTaskId.BreakGloomEggs or
                SpecialTaskId.OpenLuggage or SpecialTaskId.OpenChests or SpecialTaskId.EatFood or
                SpecialTaskId.KnockCoconuts or SpecialTaskId.GeothermalCook or SpecialTaskId.ThrowIntoLava or
                SpecialTaskId.CookItems or SpecialTaskId.CookDifferentDoneness => "BINGBONG_SPECIAL_UNIT_EACH",
                SpecialTaskId.FeedTeammate or SpecialTaskId.PullTeammate or SpecialTaskId.UseConsumableItem or
                SpecialTaskId.PlaceMushroomItems or SpecialTaskId.MushroomBounce or SpecialTaskId.UseStageAmulet
                    => "BINGBONG_SPECIAL_UNIT_TIMES",
                SpecialTaskId.RainClimb or SpecialTaskId.VineTravel or SpecialTaskId.SprintDistance or
                SpecialTaskId.DescendWithoutGround => "BINGBONG_SPECIAL_UNIT_METERS",
                SpecialTaskId.WarmTogether or SpecialTaskId.SoakHotSpring or SpecialTaskId.WarmByGeyser
                    => "BINGBONG_SPECIAL_UNIT_SECONDS",
                SpecialTaskId.EatDifferentMushrooms or SpecialTaskId.PickDifferentItems or
                SpecialTaskId.ThrowDifferentBananaPeels => "BINGBONG_SPECIAL_UNIT_KINDS",
                SpecialTaskId.ThrowDynamite => "BINGBONG_SPECIAL_UNIT_EACH",
                _ => null
            };
        }

        /// <summary>
        /// Builds up to three requests: a high-value item (ordinary fallback), one drawn from what
        /// players carry, and a blind ordinary pick. The exclusion set starts with the shop's
        /// products, active transport targets and undelivered collection targets, and grows by each
        /// chosen item, always widened to every item of the same kind, so no two requests share a
        /// kind.
        /// </summary>
        void CreateRecycleRequests(CampShop shop)
        {
            var excluded = new HashSet<ushort>();
            for (int i = 0; i < shop.Displays.Count; i++)
                if (shop.Displays[i].Product != null) AddRecycleEquivalentIds(excluded, shop.Displays[i].Product.Item);
            foreach (var offer in contracts)
            {
                if (offer.State == ContractState.Active && offer.Kind == ContractKind.Transport)
                {
                    AddRecycleEquivalentIds(excluded, offer.TargetItem);
                }
                else if (offer.State == ContractState.Active && offer.Kind == ContractKind.Collection)
                {
                    foreach (var target in offer.CollectionTargets)
                        if (!offer.DeliveredCollectionItemIds.Contains(target.itemID))
                            AddRecycleEquivalentIds(excluded, target);
                }
            }

            var requests = new List<RecycleRequest>(3);

            Item highValue = ContractCatalog.ChooseHighValueRecycleItem(random, excluded) ??
                             ContractCatalog.ChooseOrdinaryRecycleItem(shop.Region, random, excluded);
            if (highValue != null)
            {
                requests.Add(new RecycleRequest(highValue));
                AddRecycleEquivalentIds(excluded, highValue);
            }

            var playerItems = new List<Item>();
            bool anyPlayerItem = false;
            // Any non-empty slot marks anyPlayerItem, even one that is excluded or not a stock
            // item, so the ground scan runs only when players carry nothing at all.
            void Add(ItemSlot slot)
            {
                if (slot?.prefab == null) return;
                anyPlayerItem = true;
                if (ItemDatabase.TryGetItem(slot.prefab.itemID, out Item item) &&
                    !excluded.Contains(item.itemID) && ContractCatalog.IsStockItem(item))
                    playerItems.Add(item);
            }
            foreach (var character in PlayerHandler.GetAllPlayerCharacters())
            {
                foreach (var slot in character.player.itemSlots) Add(slot);
                Add(character.player.tempFullSlot);
                Add(character.player.backpackSlot);
                // Items inside a worn backpack are counted too.
                if (!character.player.backpackSlot.IsEmpty() &&
                    character.player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData backpack))
                    foreach (var slot in backpack.itemSlots) Add(slot);
            }
            if (!anyPlayerItem)
            {
                // The campfire is found by matching its instance id to ShopId. For the Peak shop,
                // whose id comes from the summit marker, no campfire matches and the loop below
                // stops at once.
                Campfire campfire = ((List<Campfire>)AllCampfiresField.GetValue(null))
                    .Find(light => light.GetInstanceID() == shop.ShopId);
                RespawnChest scoutStatue = MapHandler.BaseCampScoutStatue;
                // At progress 0 the radius is 20; otherwise it is the horizontal distance from the
                // campfire to the base-camp scout statue, e.g. 35 m, or 0 when either is missing.
                float maximumDistance = shop.Progress == 0
                    ? 20f
                    : campfire != null && scoutStatue != null
                        ? Vector3.ProjectOnPlane(
                            scoutStatue.transform.position - campfire.transform.position,
                            Vector3.up).magnitude
                        : 0.0f;
                foreach (Item spawned in UnityEngine.Object.FindObjectsByType<Item>(
                             FindObjectsSortMode.None))
                {
                    if (campfire == null) break;
                    float horizontalDistance = Vector3.ProjectOnPlane(
                        spawned.transform.position - campfire.transform.position,
                        Vector3.up).magnitude;
                    if (horizontalDistance <= maximumDistance &&
                        ItemDatabase.TryGetItem(spawned.itemID, out Item item) &&
                        !excluded.Contains(item.itemID) && ContractCatalog.IsStockItem(item))
                        playerItems.Add(item);
                }
            }
            // Each carried slot adds an entry, so items held several times are proportionally more
            // likely; with no candidates an ordinary item is chosen instead.
            Item playerItem = playerItems.Count > 0
                ? playerItems[random.Next(playerItems.Count)]
                : ContractCatalog.ChooseOrdinaryRecycleItem(shop.Region, random, excluded);
            if (playerItem != null)
            {
                requests.Add(new RecycleRequest(playerItem));
                AddRecycleEquivalentIds(excluded, playerItem);
            }

            Item blindPick = ContractCatalog.ChooseOrdinaryRecycleItem(shop.Region, random, excluded);
            if (blindPick != null) requests.Add(new RecycleRequest(blindPick));
            // Appends to any requests the shop already has instead of replacing them.
            for (int i = 0; i < requests.Count; i++) shop.RecycleRequests.Add(requests[i]);
            log.LogInfo($"Created {shop.RecycleRequests.Count} recycle request(s): " +
                       string.Join(", ", shop.RecycleRequests.ConvertAll(request =>
                           (request.TargetItem?.name ?? "<null>") + "#" + (request.TargetItem?.itemID.ToString() ?? "?"))));
            SyncRecycleOrbit(shop);
        }

        /// <summary>
        /// Sends the indices of open requests with their item ids and the shop's progress; indices
        /// keep their list positions, so open requests 0 and 2 send [0, 2]. AllBuffered lets
        /// players who join later receive the call.
        /// </summary>
        static void SyncRecycleOrbit(CampShop shop)
        {
            if (shop?.Npc == null) return;
            var npcView = shop.Npc.GetComponent<PhotonView>();
            if (npcView == null) return;
            var activeSlots = new List<int>(shop.RecycleRequests.Count);
            var itemIds = new List<int>(shop.RecycleRequests.Count);
            for (int i = 0; i < shop.RecycleRequests.Count; i++)
            {
                RecycleRequest request = shop.RecycleRequests[i];
                if (request.Completed || request.TargetItem == null) continue;
                activeSlots.Add(i);
                itemIds.Add(request.TargetItem.itemID);
            }
            npcView.RPC("SetTargetsV2RPC", RpcTarget.AllBuffered, activeSlots.ToArray(), itemIds.ToArray(), shop.Progress);
        }

        /// <summary>
        /// Returns the first open request whose kind key matches the slot's item, ignoring case.
        /// </summary>
        bool FindMatchingRecycleRequest(CampShop shop, ItemSlot slot, out RecycleRequest request)
        {
            string sourceKind = GetRecycleKindKey(slot.prefab);
            for (int i = 0; i < shop.RecycleRequests.Count; i++)
            {
                RecycleRequest candidate = shop.RecycleRequests[i];
                if (candidate.Completed || candidate.TargetItem == null) continue;
                if (string.Equals(GetRecycleKindKey(candidate.TargetItem), sourceKind, StringComparison.OrdinalIgnoreCase))
                {
                    request = candidate;
                    return true;
                }
            }
            request = null;
            return false;
        }

        /// <summary>
        /// The kind key is the trimmed display name, then the trimmed UI item name, then the object
        /// name; null gives an empty key.
        /// </summary>
        static string GetRecycleKindKey(Item item)
        {
            if (item == null) return string.Empty;
            string name = item.GetName();
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            return item.UIData?.itemName?.Trim() ?? item.gameObject.name;
        }

        /// <summary>
        /// Scans the whole item database on each call, adding every item whose kind key matches,
        /// ignoring case.
        /// </summary>
        static void AddRecycleEquivalentIds(HashSet<ushort> excluded, Item item)
        {
            if (excluded == null || item == null) return;
            string kind = GetRecycleKindKey(item);
            foreach (var candidate in ItemDatabase.Instance.Objects)
            {
                if (candidate == null) continue;
                if (string.Equals(GetRecycleKindKey(candidate), kind, StringComparison.OrdinalIgnoreCase))
                    excluded.Add(candidate.itemID);
            }
        }
    }
}
