/*
 * Saves the contract shop's run state to JSON and restores it from JSON, using Newtonsoft
 * serialization and a fixed snapshot file under the app's persistent data path. Saving builds a
 * SaveState from live fields such as coins, the campfire light ordinal, contracts and the
 * departure shop's displays. Restoring takes three steps. A Prepare method loads, validates and
 * migrates the file into pendingRestore. ApplyPendingRestoreCore pushes the scalars and contracts
 * into live fields. TryRestoreDepartureShop rebuilds the shop and then clears pendingRestore.
 * Contract acceptors are held in restoredPlayers until matching characters appear. Host-only test
 * helpers force, clear and describe special tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using NPC;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace BingBongContracts;

internal sealed partial class ContractShopManager : MonoBehaviour
{
  /// <summary>
  /// Writes the snapshot queued in pendingSnapshotPath, if there is one. A write failure is only
  /// logged, and the path is cleared either way, so a failed write is not retried on the next
  /// flush.
  /// </summary>
  internal void FlushCampfireQuicksave()
  {
    // Deferral ends even when nothing is queued, because this runs before the early return.
    deferQuicksaveState = false;
    if (pendingSnapshotPath is null)
    {
      return;
    }

    try
    {
      WriteSnapshot(pendingSnapshotPath);
    }
    catch (Exception exception)
    {
      log.LogError($"Failed to save BingBong quicksave state: {exception}");
    }

    pendingSnapshotPath = null;
  }

  /// <summary>
  /// State is captured when the write happens, so the file reflects the live fields at flush time,
  /// not at the time the path was queued.
  /// </summary>
  private void WriteSnapshot(string path) => WriteSnapshot(path, CaptureState());

  private static void WriteSnapshot(string path, SaveState state)
  {
    // CreateDirectory does nothing if the folder exists and is needed for the very first save.
    // WriteAllText replaces the whole file.
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllText(path, SerializeState(state));
  }

  /// <summary>
  /// Clears any earlier restore first, so stale pendingRestore data or player bindings never
  /// survive. If the native file is missing, nothing is left pending.
  /// </summary>
  internal void PrepareQuicksaveRestore()
  {
    ClearRestoreState();
    try
    {
      string path = NativeSnapshotPath();
      if (!File.Exists(path))
      {
        return;
      }

      SaveState loaded = DeserializeState(File.ReadAllText(path));
      // Normalization mutates loaded in place: it bumps older versions and replaces null lists
      // with empty ones.
      if (!TryNormalizeLoadedState(loaded, out bool migrated))
      {
        log.LogWarning("Ignored incompatible BingBong quicksave state");
        return;
      }

      // Writing the migrated state back puts the file at the current version, so later loads skip
      // migration.
      if (migrated)
      {
        File.WriteAllText(path, SerializeState(loaded));
        log.LogInfo($"Migrated BingBong quicksave state to v{SaveStateVersion}");
      }

      pendingRestore = loaded;
      log.LogInfo($"Prepared BingBong quicksave state with {loaded.contracts.Count} contract(s)");
    }
    catch (Exception exception)
    {
      log.LogError($"Failed to read BingBong quicksave state: {exception}");
    }
  }

  /// <summary>
  /// Same load path as PrepareQuicksaveRestore, but for a caller-supplied file, returning whether a
  /// restore is now pending. It never rewrites the file after migration. A missing file returns
  /// false before ClearRestoreState, so any restore already pending is kept.
  /// </summary>
  internal bool PrepareExternalRestore(string path)
  {
    if (!File.Exists(path))
    {
      return false;
    }

    try
    {
      ClearRestoreState();
      SaveState loaded = DeserializeState(File.ReadAllText(path));
      if (!TryNormalizeLoadedState(loaded, out _))
      {
        return false;
      }

      pendingRestore = loaded;
      log.LogInfo($"Prepared Quick Resume BingBong state with {loaded.contracts.Count} contract(s)");
      return true;
    }
    catch (Exception exception)
    {
      log.LogError($"Failed to read Quick Resume BingBong state: {exception}");
      return false;
    }
  }

  /// <summary>
  /// Makes the native snapshot match the external one. It copies the external file when present, or
  /// deletes the native file when the external one is absent, so a later PrepareQuicksaveRestore
  /// cannot load state belonging to a different save. If neither file exists, nothing changes.
  /// </summary>
  internal void MirrorExternalSnapshotToNative(string externalPath)
  {
    try
    {
      string nativePath = NativeSnapshotPath();
      Directory.CreateDirectory(Path.GetDirectoryName(nativePath));
      if (File.Exists(externalPath))
      {
        File.Copy(externalPath, nativePath, overwrite: true);
        log.LogInfo($"Mirrored BingBong sidecar for staged PEAK save: {Path.GetFileName(externalPath)}");
      }
      else if (File.Exists(nativePath))
      {
        File.Delete(nativePath);
        log.LogInfo("Removed native BingBong sidecar because the staged PEAK save has no matching sidecar");
      }
    }
    catch (Exception exception)
    {
      log.LogError($"Failed to mirror staged BingBong sidecar: {exception}");
    }
  }

  /// <summary>
  /// Returns null when there is no active run, this client is not host, or RunManager is missing
  /// (CaptureState dereferences it). It also returns null when the departure shop is in the Peak
  /// region. A null departureShop passes this check and just leaves the shop field uncaptured.
  /// </summary>
  internal string ExportCheckpointState()
  {
    if (!runActive
      || !IsHost
      || RunManager.Instance == null
      || departureShop?.Region == RouteRegion.Peak)
    {
      return null;
    }

    return SerializeState(CaptureState());
  }

  private static string SerializeState(SaveState state) =>
    JsonConvert.SerializeObject(state, Formatting.None);

  private static SaveState DeserializeState(string json) =>
    JsonConvert.DeserializeObject<SaveState>(json);

  /// <summary>
  /// Accepts only versions from MinimumSupportedSaveStateVersion through SaveStateVersion, so files
  /// from newer versions are rejected. On success, every list the restore code iterates is
  /// non-null, so those loops need no null checks.
  /// </summary>
  private static bool TryNormalizeLoadedState(SaveState state, out bool migrated)
  {
    migrated = false;
    if (state == null
      || state.shop == null
      || state.contracts == null
      || state.version < MinimumSupportedSaveStateVersion
      || state.version > SaveStateVersion)
    {
      return false;
    }

    // An older but supported file is stamped as the current version, with greedyAscent forced off,
    // and migrated reports true. A file already at SaveStateVersion passes with migrated false.
    if (state.version < SaveStateVersion)
    {
      state.greedyAscent = false;
      state.version = SaveStateVersion;
      migrated = true;
    }

    if (state.usedSpecialTasks == null)
    {
      state.usedSpecialTasks = [];
    }

    if (state.contracts == null)
    {
      state.contracts = [];
    }

    if (state.shop.luggage == null)
    {
      state.shop.luggage = [];
    }

    if (state.shop.products == null)
    {
      state.shop.products = [];
    }

    if (state.shop.recycle == null)
    {
      state.shop.recycle = [];
    }

    return true;
  }

  internal void DiscardPendingRestore() => ClearRestoreState();

  /// <summary>
  /// Resets all four restore fields together. Nulling pendingSnapshotPath also cancels a deferred
  /// write, because FlushCampfireQuicksave then returns early.
  /// </summary>
  private void ClearRestoreState()
  {
    pendingRestore = null;
    restoredPlayers.Clear();
    deferQuicksaveState = false;
    pendingSnapshotPath = null;
  }

  /// <summary>
  /// Requires RunManager.Instance to be non-null. Enums are stored as ints. The lists are filled
  /// with Add directly, so SaveState must create them itself, and shop keeps its default when there
  /// is no departure shop.
  /// </summary>
  private SaveState CaptureState()
  {
    SaveState state = new()
    {
      version = SaveStateVersion,
      runId = RunManager.Instance.RunId.ToString(),
      coins = coins,
      light = campfireLightOrdinal,
      warmRemainder = warmTogetherRemainder,
      greedyAscent = GreedyAscentRuntime.Active
    };
    foreach (SpecialTaskId task in usedSpecialTasks)
    {
      state.usedSpecialTasks.Add((int)task);
    }

    foreach (ContractOffer offer in contracts)
    {
      state.contracts.Add(CaptureContract(offer));
    }

    if (departureShop != null)
    {
      state.shop = CaptureShop(departureShop);
    }

    return state;
  }

  /// <summary>
  /// Luggage is saved by prefab object name, which GetRestoredDisplayPrefabs reloads under
  /// "0_Items/". Only displays carrying a Product are saved, so contract displays are rebuilt from
  /// contracts instead. A recycle request without a target item is stored with id 65535.
  /// </summary>
  private ShopSave CaptureShop(CampShop shop)
  {
    ShopSave saved = new()
    {
      variant = (int)shop.Variant,
      stockOpen = shop.StockState == ShopStockState.Open
    };
    if (NpcAppearance.TryGetAppearance(shop.Npc.GetComponent<PhotonView>(), out NpcAppearance appearance))
    {
      saved.appearance = AppearanceSave.From(appearance.Customization);
    }

    foreach (DisplayLuggagePlan plan in shop.DisplayLuggage)
    {
      saved.luggage.Add(plan.Prefab.gameObject.name);
    }

    foreach (DisplayItem display in shop.Displays)
    {
      if (display.Product != null)
      {
        saved.products.Add(CaptureProduct(shop, display));
      }
    }

    foreach (RecycleRequest request in shop.RecycleRequests)
    {
      saved.recycle.Add(
        new RecycleSave { itemId = request.TargetItem?.itemID ?? 65535, completed = request.Completed });
    }

    return saved;
  }

  /// <summary>
  /// Container is saved as an index into shop.Containers, or -1 when there is none; IndexOf also
  /// yields -1 for a container not in the list. blindKind is -1 for ordinary products. Products
  /// without a container return early, with no pose or item data.
  /// </summary>
  private ProductSave CaptureProduct(CampShop shop, DisplayItem display)
  {
    ProductSave saved = new()
    {
      itemId = display.Product.Item.itemID,
      price = display.Product.Price,
      discounted = display.Product.Discounted,
      container = display.Container == null ? -1 : shop.Containers.IndexOf(display.Container),
      spot = display.SpotIndex,
      saleCount = display.SaleCount,
      blindKind = (int?)display.BlindBox?.Kind ?? -1,
      blindIndex = display.BlindBoxIndex
    };
    if (display.Container == null)
    {
      return saved;
    }

    // Requires a layout entry for this container and a spot at SpotIndex.
    Transform spot = luggageSpawnLayouts[display.Container].spawnSpots[display.SpotIndex];
    // The pose is stored relative to the container, so RestoreProductSlot can rebuild it under the
    // container wherever that container spawns.
    Vector3 localPosition = display.Container.transform.InverseTransformPoint(spot.position);
    // The inverse of the parent rotation times the world rotation gives the rotation relative to
    // the container, matching what localRotation expects on restore.
    Quaternion localRotation = Quaternion.Inverse(display.Container.transform.rotation) * spot.rotation;
    saved.px = localPosition.x;
    saved.py = localPosition.y;
    saved.pz = localPosition.z;
    saved.rx = localRotation.x;
    saved.ry = localRotation.y;
    saved.rz = localRotation.z;
    saved.rw = localRotation.w;
    saved.itemData = SerializeItemData(display.Item.data);
    return saved;
  }

  /// <summary>
  /// Saves a contract as primitives: enums become ints, a missing target becomes -1, and the cargo
  /// GUID becomes a string. The destination bag's view id is reduced to whether one was set,
  /// because RestoreContract writes -1 as a placeholder and TryRestoreDepartureShop swaps it for
  /// the shop inventory's view id.
  /// </summary>
  private static ContractSave CaptureContract(ContractOffer offer)
  {
    ContractSave saved = new()
    {
      id = offer.Id,
      kind = (int)offer.Kind,
      target = offer.TargetItem == null ? -1 : offer.TargetItem.itemID,
      required = offer.RequiredCount,
      reward = offer.Reward,
      penaltyBase = offer.PenaltyRewardBase,
      progress = offer.Progress,
      state = (int)offer.State,
      cargo = offer.CargoGuid.ToString(),
      destination = offer.DestinationBagViewId != 0,
      deadline = offer.DeadlineLightOrdinal,
      region = (int)offer.OriginRegion,
      special = (int)offer.SpecialTask,
      specialKey = offer.SpecialTaskLocalizationKey,
      failed = offer.SpecialFailed,
      hasSpecialTarget = offer.HasSpecialTargetItemId,
      specialTarget = offer.SpecialTargetItemId,
      specialProgress = offer.SpecialProgressFloat,
      deliveredValue = offer.DeliveredCollectionSellValue,
      mesa = offer.IsMesaSpecialCollection,
      cooked = offer.RequiredCookingCount,
      hasUses = offer.HasRequiredItemUses,
      uses = offer.RequiredItemUses,
      hasRemaining = offer.HasRequiredUseRemainingPercentage,
      remaining = offer.RequiredUseRemainingPercentage
    };
    // View ids are not saved. The acceptor is recorded as LocalPlayerMarker if the view is local,
    // or otherwise as the owner's UserId. A missing view or owner stores null, and the acceptance
    // is then not restored.
    PhotonView acceptedBy = PhotonView.Find(offer.AcceptedByViewId);
    saved.user = acceptedBy == null
      ? null
      : (acceptedBy.IsMine ? LocalPlayerMarker : acceptedBy.Owner?.UserId);
    foreach (Item target in offer.CollectionTargets)
    {
      saved.targets.Add(target.itemID);
    }

    foreach (ushort delivered in offer.DeliveredCollectionItemIds)
    {
      saved.delivered.Add(delivered);
    }

    foreach (ushort uniqueItem in offer.SpecialUniqueItemIds)
    {
      saved.uniqueItems.Add(uniqueItem);
    }

    foreach (int eventId in offer.SpecialUniqueEventIds)
    {
      saved.uniqueEvents.Add(eventId);
    }

    foreach (Guid guid in offer.SpecialUniqueGuids)
    {
      saved.uniqueGuids.Add(guid.ToString());
    }

    // The dictionary is split into two parallel lists that RestoreContractCollections pairs up by
    // index.
    foreach (KeyValuePair<Guid, int> cooked in offer.SpecialCookedAmounts)
    {
      saved.cookedGuids.Add(cooked.Key.ToString());
      saved.cookedAmounts.Add(cooked.Value);
    }

    return saved;
  }

  /// <summary>
  /// Appends to usedSpecialTasks and contracts without clearing them, and leaves pendingRestore in
  /// place for the shop restore. nextContractId ends one past the highest restored id: restored ids
  /// 3, 7 and 5 give 8. Skipped contracts do not count.
  /// </summary>
  private bool ApplyPendingRestoreCore()
  {
    if (pendingRestore == null)
    {
      return false;
    }

    coins = pendingRestore.coins;
    campfireLightOrdinal = pendingRestore.light;
    warmTogetherRemainder = pendingRestore.warmRemainder;
    GreedyAscentRuntime.SetActive(pendingRestore.greedyAscent);
    foreach (int task in pendingRestore.usedSpecialTasks)
    {
      usedSpecialTasks.Add((SpecialTaskId)task);
    }

    nextContractId = 1;
    foreach (ContractSave saved in pendingRestore.contracts)
    {
      ContractOffer offer = RestoreContract(saved);
      if (offer == null)
      {
        continue;
      }

      contracts.Add(offer);
      nextContractId = Math.Max(nextContractId, offer.Id + 1);
    }

    return true;
  }

  /// <summary>
  /// A target id that no longer resolves drops ordinary contracts by returning null. Special
  /// contracts are kept with a null TargetItem.
  /// </summary>
  private ContractOffer RestoreContract(ContractSave saved)
  {
    Item target = null;
    if (saved.target >= 0)
    {
      if (!ItemDatabase.TryGetItem((ushort)saved.target, out target) && saved.kind != (int)ContractKind.Special)
      {
        return null;
      }
    }

    ContractOffer offer = new()
    {
      Id = saved.id,
      Kind = (ContractKind)saved.kind,
      TargetItem = target,
      RequiredCount = saved.required,
      Reward = saved.reward,
      PenaltyRewardBase = saved.penaltyBase,
      Progress = saved.progress,
      State = (ContractState)saved.state,
      DestinationBagViewId = saved.destination ? -1 : 0,
      DeadlineLightOrdinal = saved.deadline,
      OriginRegion = (RouteRegion)saved.region,
      SpecialTask = (SpecialTaskId)saved.special,
      SpecialTaskLocalizationKey = saved.specialKey,
      SpecialFailed = saved.failed,
      HasSpecialTargetItemId = saved.hasSpecialTarget,
      SpecialTargetItemId = (ushort)saved.specialTarget,
      SpecialProgressFloat = saved.specialProgress,
      DeliveredCollectionSellValue = saved.deliveredValue,
      IsMesaSpecialCollection = saved.mesa,
      RequiredCookingCount = saved.cooked,
      HasRequiredItemUses = saved.hasUses,
      RequiredItemUses = saved.uses,
      HasRequiredUseRemainingPercentage = saved.hasRemaining,
      RequiredUseRemainingPercentage = saved.remaining
    };
    // A cargo string that fails to parse leaves CargoGuid as Guid.Empty.
    Guid.TryParse(saved.cargo, out offer.CargoGuid);
    RestoreContractCollections(offer, saved);
    if (saved.user != null)
    {
      // Keyed by contract id, so a duplicate id keeps the later user.
      restoredPlayers[offer.Id] = saved.user;
    }

    return offer;
  }

  /// <summary>
  /// Collection targets with unknown item ids and unparsable GUIDs are silently dropped.
  /// </summary>
  private static void RestoreContractCollections(ContractOffer offer, ContractSave saved)
  {
    foreach (int itemId in saved.targets)
    {
      if (ItemDatabase.TryGetItem((ushort)itemId, out Item item))
      {
        offer.CollectionTargets.Add(item);
      }
    }

    foreach (int delivered in saved.delivered)
    {
      offer.DeliveredCollectionItemIds.Add((ushort)delivered);
    }

    foreach (int uniqueItem in saved.uniqueItems)
    {
      offer.SpecialUniqueItemIds.Add((ushort)uniqueItem);
    }

    foreach (int uniqueEvent in saved.uniqueEvents)
    {
      offer.SpecialUniqueEventIds.Add(uniqueEvent);
    }

    foreach (string guid in saved.uniqueGuids)
    {
      if (Guid.TryParse(guid, out Guid value))
      {
        offer.SpecialUniqueGuids.Add(value);
      }
    }

    // Pairs stop at the shorter list: 3 GUIDs and 2 amounts restore 2 entries. A repeated GUID
    // keeps its later amount.
    int cookedPairCount = Math.Min(saved.cookedGuids.Count, saved.cookedAmounts.Count);
    for (int i = 0; i < cookedPairCount; i++)
    {
      if (Guid.TryParse(saved.cookedGuids[i], out Guid cookedGuid))
      {
        offer.SpecialCookedAmounts[cookedGuid] = saved.cookedAmounts[i];
      }
    }
  }

  /// <summary>
  /// If nothing is saved for the shop, the whole pending restore is discarded and the caller gets
  /// false. Otherwise the shop's progress comes from the restored light ordinal. Contracts whose
  /// deadline is progress + 2 count as offered by this shop: with progress 4, deadline 6 gets this
  /// ShopId and any other deadline gets 0.
  /// </summary>
  private bool TryRestoreDepartureShop(CampShop shop, RouteRegion region)
  {
    ShopSave saved = pendingRestore?.shop;
    if (saved == null)
    {
      pendingRestore = null;
      return false;
    }

    shop.Region = region;
    shop.Progress = campfireLightOrdinal;
    shop.RestoreOfferDisplays = contracts.Exists(offer => offer.DeadlineLightOrdinal == shop.Progress + 2);
    shop.RestoreOpenStock = saved.stockOpen;
    // Only blind-box products are kept here for RestoreBlindBoxes, while RestoreProducts handles
    // the rest immediately.
    shop.RestoredProducts =
      saved.products.FindAll(product => product.blindKind >= 0);
    foreach (ContractOffer offer in contracts)
    {
      offer.OriginShopId = offer.DeadlineLightOrdinal == shop.Progress + 2 ? shop.ShopId : 0;
      if (offer.DestinationBagViewId < 0)
      {
        offer.DestinationBagViewId = shop.Inventory.photonView.ViewID;
      }
    }

    // RestoreProducts skips any product whose container index is outside shop.Containers at that
    // moment, so the luggage displays are spawned first.
    SpawnLuggageDisplays(shop);
    RestoreProducts(shop, saved.products);
    RestoreRecycle(shop, saved.recycle);
    CreateSettlementScrolls(shop);
    // Cleared here, so GetRestoredAppearance and GetRestoredDisplayPrefabs return null after this
    // point.
    pendingRestore = null;
    RebindRestoredPlayers();
    TryOpenShopStock();
    log.LogInfo($"Restored BingBong shop with {contracts.Count} contract(s)");
    return true;
  }

  /// <summary>
  /// Skips blind boxes, products without a container, container indexes out of range, and unknown
  /// item ids. The slot is rebuilt before spawning so SpawnDisplayItem finds a transform at
  /// product.spot. Saved instance data is applied locally and sent to all clients by RPC.
  /// </summary>
  private void RestoreProducts(CampShop shop, List<ProductSave> products)
  {
    foreach (ProductSave product in products)
    {
      if (product.blindKind >= 0 ||
          product.container < 0 ||
          product.container >= shop.Containers.Count ||
          !ItemDatabase.TryGetItem((ushort)product.itemId, out Item item))
      {
        continue;
      }

      Luggage container = shop.Containers[product.container];
      RestoreProductSlot(container, product);
      Item displayed = SpawnDisplayItem(container, item, product.spot);
      ItemInstanceData data = DeserializeItemData(product.itemData);
      if (data != null)
      {
        displayed.data = data;
        displayed.photonView.RPC(
          "SetItemInstanceDataRPC",
          RpcTarget.All,
          data);
      }

      RegisterDisplay(
        shop,
        displayed,
        new ShopProduct(item, product.price, product.discounted),
        null,
        product.spot,
        product.saleCount,
        container,
        null,
        -1,
        SpecialDisplayType.None);
    }
  }

  /// <summary>
  /// Pads spawnSpots with nulls until the saved index exists: with 2 spots and spot 4, nulls are
  /// added at 2, 3 and 4, and 4 is then replaced. Parenting with worldPositionStays false lets the
  /// saved local pose apply directly.
  /// </summary>
  private void RestoreProductSlot(Luggage container, ProductSave saved)
  {
    List<Transform> spots = luggageSpawnLayouts[container].spawnSpots;
    while (spots.Count <= saved.spot)
    {
      spots.Add(null);
    }

    GameObject slotObject = new("BingBong Display Slot");
    Transform slot = slotObject.transform;
    slot.SetParent(container.transform, false);
    slot.localPosition = new Vector3(saved.px, saved.py, saved.pz);
    slot.localRotation = new Quaternion(saved.rx, saved.ry, saved.rz, saved.rw);
    spots[saved.spot] = slot;
  }

  /// <summary>
  /// Saved requests with unknown items are dropped. If none remain, fresh requests are generated
  /// instead of syncing an empty list.
  /// </summary>
  private void RestoreRecycle(CampShop shop, List<RecycleSave> requests)
  {
    foreach (RecycleSave request in requests)
    {
      if (ItemDatabase.TryGetItem((ushort)request.itemId, out Item item))
      {
        shop.RecycleRequests.Add(new RecycleRequest(item) { Completed = request.completed });
      }
    }

    if (shop.RecycleRequests.Count == 0)
    {
      CreateRecycleRequests(shop);
    }
    else
    {
      SyncRecycleOrbit(shop);
    }
  }

  /// <summary>
  /// Counts repeats per blindIndex, so entries sharing an index get increasing multiplicities.
  /// Indexes [2, 2, 5] spawn (2, 0), (2, 1) and (5, 0), each as a single-count offer.
  /// </summary>
  private void RestoreBlindBoxes(CampShop shop)
  {
    Dictionary<int, int> counters = [];
    foreach (ProductSave product in shop.RestoredProducts)
    {
      counters.TryGetValue(product.blindIndex, out int multiplicity);
      SpawnBlindBox(
        shop,
        new BlindBoxOffer((BlindBoxKind)product.blindKind, 1),
        product.blindIndex,
        multiplicity);
      counters[product.blindIndex] = multiplicity + 1;
    }
  }

  /// <summary>
  /// Uses the saved appearance when present. Otherwise it falls back to the Scoutmaster default or
  /// a random look for the variant. It returns null when no shop is pending.
  /// </summary>
  private NpcAppearance? GetRestoredAppearance()
  {
    ShopSave saved = pendingRestore?.shop;
    if (saved == null)
    {
      return null;
    }

    NpcVariant variant = (NpcVariant)saved.variant;
    return saved.appearance != null
      ? NpcAppearance.CreateForVariant(variant, saved.appearance.ToData())
      : variant == NpcVariant.Scoutmaster
        ? NpcAppearance.CreateScoutmaster()
        : NpcAppearance.CreateForVariant(variant, random);
  }

  private Luggage[] GetRestoredDisplayPrefabs()
  {
    List<string> saved = pendingRestore?.shop?.luggage;
    // Anything other than exactly three saved names is ignored and returns null.
    if (saved is not { Count: 3 })
    {
      return null;
    }

    Luggage[] prefabs = new Luggage[3];
    for (int i = 0; i < prefabs.Length; i++)
    {
      prefabs[i] = LoadLuggagePrefab($"0_Items/{saved[i]}");
    }

    return prefabs;
  }

  /// <summary>
  /// Each pending contract id is claimed by the first character whose user matches. Unmatched
  /// entries stay for a later call. A matched entry is removed even if its contract no longer
  /// exists.
  /// </summary>
  private void RebindRestoredPlayers()
  {
    if (restoredPlayers.Count == 0)
    {
      return;
    }

    List<int> resolved = [];
    foreach (KeyValuePair<int, string> pair in restoredPlayers)
    {
      foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
      {
        if (character == null)
        {
          continue;
        }

        bool sameUser = pair.Value == LocalPlayerMarker
          ? character.IsLocal
          : character.photonView.Owner?.UserId == pair.Value;
        if (!sameUser)
        {
          continue;
        }

        ContractOffer offer = contracts.Find(candidate => candidate.Id == pair.Key);
        if (offer != null)
        {
          offer.AcceptedByViewId = character.photonView.ViewID;
          RestoreStreakAnchor(offer, character);
        }

        resolved.Add(pair.Key);
        break;
      }
    }

    // Removal is deferred until after the loop because changing a Dictionary during foreach
    // throws.
    foreach (int id in resolved)
    {
      restoredPlayers.Remove(id);
    }
  }

  /// <summary>
  /// Only active offers with positive progress get an anchor, and only for the two height-based
  /// tasks. Progress is divided by unitsToMeters. If that gives 10 and the character's center is at
  /// y 50, the rain-climb anchor is 40 (progress counts upward) and the descent anchor is 60.
  /// </summary>
  private void RestoreStreakAnchor(ContractOffer offer, Character character)
  {
    if (offer.State != ContractState.Active || offer.SpecialProgressFloat <= 0f)
    {
      return;
    }

    float progressMeters = offer.SpecialProgressFloat / CharacterStats.unitsToMeters;
    if (offer.SpecialTask == SpecialTaskId.RainClimb)
    {
      specialAnchorHeights[offer.Id] = character.Center.y - progressMeters;
    }
    else if (offer.SpecialTask == SpecialTaskId.DescendWithoutGround)
    {
      specialAnchorHeights[offer.Id] = character.Center.y + progressMeters;
    }
    else
    {
      return;
    }

    specialTrackingOffers.Add(offer.Id);
  }

  /// <summary>
  /// The serializer is a static method invoked through reflection, and Base64 lets its bytes sit in
  /// a JSON string. Null data saves as null, and null or empty text loads as null, so no data is
  /// applied.
  /// </summary>
  private static string SerializeItemData(ItemInstanceData data) => data == null
    ? null
    : Convert.ToBase64String((byte[])SerializeItemDataMethod.Invoke(null, [data]));

  private static ItemInstanceData DeserializeItemData(string data) => string.IsNullOrEmpty(data)
    ? null
    : (ItemInstanceData)DeserializeItemDataMethod.Invoke(
        null,
        [Convert.FromBase64String(data)]);

  private static string NativeSnapshotPath() =>
    Path.Combine(Application.persistentDataPath, "BingBongContracts", "native-quicksave.json");

  /// <summary>
  /// Host-only and tied to the current shop. It removes every unsettled special contract from that
  /// shop, then adds the forced task. Old tasks are removed before the new offer is validated, so a
  /// false return after that loop still leaves them removed.
  /// </summary>
  internal bool TryForceSpecialTaskForTest(
    SpecialTaskId task,
    out int offerId,
    out string message)
  {
    offerId = 0;
    if (!runActive
      || !IsHost
      || departureShop == null)
    {
      message = "No active host shop.";
      return false;
    }

    if (task == SpecialTaskId.None)
    {
      message = "SpecialTaskId.None cannot be spawned.";
      return false;
    }

    int scrollSpot = 2;
    List<ContractOffer> cleared = [];
    // Walks backwards so RemoveAt does not shift entries still to be visited.
    for (int i = contracts.Count - 1; i >= 0; i--)
    {
      ContractOffer current = contracts[i];
      if (current.OriginShopId != departureShop.ShopId ||
          current.Kind != ContractKind.Special ||
          current.Settled)
      {
        continue;
      }

      DisplayItem oldDisplay = departureShop.Displays.Find(candidate =>
        candidate.Contract == current);
      if (oldDisplay != null)
      {
        // The scroll spot defaults to 2. When several old displays exist, the last one visited,
        // which is the lowest list index, wins.
        scrollSpot = oldDisplay.SpotIndex;
      }

      CleanupSpecialTaskRuntimeForTest(current);
      RemoveContractDisplay(current, PaperBurnStyle.None);
      contracts.RemoveAt(i);
      cleared.Add(current);
    }

    ContractOffer offer = ContractCatalog.CreateSpecialContractForTest(task);
    if (offer == null)
    {
      message = $"No factory for {task}.";
      return false;
    }

    if (task == SpecialTaskId.UseStageAmulet)
    {
      if (!TryGetStageAmuletItemId(departureShop.Region, out ushort targetItemId))
      {
        message = "Current region has no stage amulet.";
        return false;
      }

      offer.HasSpecialTargetItemId = true;
      offer.SpecialTargetItemId = targetItemId;
    }
    else if (task == SpecialTaskId.WarmByGeyser
      && !HasGeyserInRegion(departureShop.Region))
    {
      message = "Current region has no geyser.";
      return false;
    }

    AddContractOffer(departureShop, offer);
    SpawnContractScroll(
      departureShop,
      offer,
      scrollSpot,
      3);
    offerId = offer.Id;
    message = cleared.Count == 0
      ? $"已生成 #{offer.Id}：{GetContractDisplayText(offer)}，奖励 {offer.Reward}。"
      : $"已自动清理并替换 {cleared.Count} 个旧特殊任务；新任务 #{offer.Id}：{GetContractDisplayText(offer)}，奖励 {offer.Reward}。";
    log.LogWarning($"[SpecialTaskTest] {message}");
    return true;
  }

  /// <summary>
  /// Drops per-contract tracking for one contract. Feed, pull and warm-together state is shared, so
  /// it is reset entirely rather than per contract.
  /// </summary>
  private void CleanupSpecialTaskRuntimeForTest(ContractOffer offer)
  {
    if (offer == null)
    {
      return;
    }

    specialAnchorHeights.Remove(offer.Id);
    specialTrackingOffers.Remove(offer.Id);
    // Keys are collected first because removing entries while enumerating Keys throws.
    List<(int contractId, int characterViewId)> removedSnapshots = [];
    foreach ((int contractId, int characterViewId) in specialLastPositions.Keys)
    {
      if (contractId == offer.Id)
      {
        removedSnapshots.Add((contractId, characterViewId));
      }
    }

    for (int i = 0; i < removedSnapshots.Count; i++)
    {
      specialLastPositions.Remove(removedSnapshots[i]);
    }

    if (offer.SpecialTask == SpecialTaskId.FeedTeammate)
    {
      activeFeeds.Clear();
    }
    else if (offer.SpecialTask == SpecialTaskId.PullTeammate)
    {
      pullLatchedPlayers.Clear();
    }
    else if (offer.SpecialTask == SpecialTaskId.WarmTogether)
    {
      warmTogetherRemainder = 0f;
    }
  }

  /// <summary>
  /// Falls back to Shore and returns false when there is no departure shop.
  /// </summary>
  internal bool TryGetSpecialTaskTestRegion(out RouteRegion region)
  {
    if (departureShop != null)
    {
      region = departureShop.Region;
      return true;
    }

    region = RouteRegion.Shore;
    return false;
  }

  /// <summary>
  /// An offerId of 0 means no forced task is tracked. A contract that is already gone counts as
  /// success, and non-special contracts are refused. The task is removed without forfeit, and the
  /// shop stock may reopen.
  /// </summary>
  internal bool TryClearSpecialTaskForTest(int offerId, out string message)
  {
    if (offerId == 0)
    {
      message = "No forced test task is tracked.";
      return false;
    }

    ContractOffer offer = contracts.Find(candidate => candidate.Id == offerId);
    if (offer == null)
    {
      message = $"Forced task #{offerId} is already gone.";
      return true;
    }

    if (offer.Kind != ContractKind.Special)
    {
      message = $"#{offerId} is not a special task.";
      return false;
    }

    RemoveContractDisplay(offer, PaperBurnStyle.None);
    contracts.Remove(offer);
    TryOpenShopStock();
    message = $"Cleared forced task #{offerId} without forfeit.";
    log.LogWarning($"[SpecialTaskTest] {message}");
    return true;
  }

  internal string BuildSpecialTaskTestSnapshot()
  {
    System.Text.StringBuilder builder = new();
    if (!runActive || departureShop == null)
    {
      builder.AppendLine("No active departure shop.");
      return builder.ToString();
    }

    builder.AppendLine(
      $"Shop: region={departureShop.Region}, progress={departureShop.Progress}, id={departureShop.ShopId}");
    Biome mapData = FindActiveBiome(departureShop.Region);
    // Tomb state is read from the map only in Mesa, and is false in every other region.
    bool mapTombOpen = departureShop.Region == RouteRegion.Mesa
      && IsMesaTombOpenFromMap(mapData);
    // True outside Alpine, so the candidate list is filtered by Napberry only in Alpine.
    bool alpineNapberry = departureShop.Region != RouteRegion.Alpine
      || MapBiomeContainsItemPrefab(mapData, "Napberry");
    builder.AppendLine($"Mesa TombOpen(map): {mapTombOpen}");
    if (departureShop.Region == RouteRegion.Alpine)
    {
      builder.AppendLine($"Alpine Napberry present(map): {alpineNapberry}");
    }

    string regionCandidates =
      ContractCatalog.DescribeSpecialCollectionCandidatesForTest(
        departureShop.Region,
        alpineNapberry);
    // Alpine and Gloom are always eligible, and Mesa only while the tomb is open.
    bool eligible = departureShop.Region is
      RouteRegion.Alpine or
      RouteRegion.Gloom ||
      (departureShop.Region == RouteRegion.Mesa && mapTombOpen);
    builder.AppendLine($"Special collection eligible now: {eligible}");
    builder.AppendLine($"Special collection chance: {ContractCatalog.SpecialCollectionChance:P0}");
    builder.AppendLine($"Special collection candidates: {regionCandidates}");

    List<ContractOffer> shopOffers = [];
    for (int i = 0; i < contracts.Count; i++)
    {
      if (contracts[i].OriginShopId == departureShop.ShopId)
      {
        shopOffers.Add(contracts[i]);
      }
    }

    // Sorted by id, so if several offers are special collections, the highest id is reported as
    // the actual one.
    shopOffers.Sort((left, right) => left.Id.CompareTo(right.Id));
    ContractOffer specialCollection = null;
    builder.AppendLine("Current shop contracts:");
    for (int i = 0; i < shopOffers.Count; i++)
    {
      ContractOffer offer = shopOffers[i];
      bool isSpecialCollection =
        ContractCatalog.IsSpecialCollectionOfferForTest(offer);
      if (isSpecialCollection)
      {
        specialCollection = offer;
      }

      string displayText = offer.Kind == ContractKind.Special
        ? $"{offer.SpecialTask}: {GetContractDisplayText(offer)}"
        : GetContractDisplayText(offer);
      builder.AppendLine(
        $"  #{offer.Id} {offer.State} {offer.Kind} reward={offer.Reward}" +
        (isSpecialCollection ? " [SPECIAL COLLECTION]" : string.Empty) +
        " :: " +
        displayText);
    }

    builder.AppendLine(specialCollection == null
      ? "Actual special collection: NONE"
      : $"Actual special collection: #{specialCollection.Id} {GetContractDisplayText(specialCollection)}");
    return builder.ToString();
  }
}
