/*
 * Defines how each NPC variant's shop is stocked, and a networked backpack that holds items
 * players store at a shop. ShopVariants.For maps a variant to a fixed ShopVariant. Its parallel
 * arrays give each luggage box an appearance, a layout and weighted item sources, alongside blind
 * boxes, fixed products and a packaged-food sell multiplier. ShopBackpackInventory keeps its
 * authoritative slots on the master client. Stash asks the master to store the held item, and the
 * master validates and moves it. The master then tells the owner to drop its held copy and
 * republishes the contents as a buffered RPC that other clients mirror.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace BingBongContracts;

/// <summary>
/// One weighted item source. Pool gives the items and Tags derives tags from the current region.
/// Filter and PricePercent are optional, and PricePercent defaults to 100. In every list below the
/// weights add up to 1, for example 0.75 plus 0.25, or 0.5 plus 0.5.
/// </summary>
internal readonly struct ShopSource
{
    internal ShopSource(SpawnPool pool, Func<RouteRegion, ModTag> tags, double weight,
        Func<Item, bool> filter = null, int pricePercent = 100)
    {
        Pool = pool;
        Tags = tags;
        Weight = weight;
        Filter = filter;
        PricePercent = pricePercent;
    }

    internal SpawnPool Pool { get; }
    internal Func<RouteRegion, ModTag> Tags { get; }
    internal double Weight { get; }
    internal Func<Item, bool> Filter { get; }
    internal int PricePercent { get; }
}

/// <summary>
/// BoxIndex and SlotIndex are zero-based. For example, ("Flare", 2, 1) names box 2, slot 1, which
/// falls within the three boxes every variant here defines.
/// </summary>
internal readonly struct FixedProduct
{
    internal FixedProduct(string itemName, int boxIndex, int slotIndex)
    {
        ItemName = itemName;
        BoxIndex = boxIndex;
        SlotIndex = slotIndex;
    }

    internal string ItemName { get; }
    internal int BoxIndex { get; }
    internal int SlotIndex { get; }
}

internal readonly struct BlindBoxOffer
{
    internal BlindBoxOffer(BlindBoxKind kind, int count)
    {
        Kind = kind;
        Count = count;
    }

    internal BlindBoxKind Kind { get; }
    internal int Count { get; }
}

internal enum BlindBoxKind
{
    Standard,
    ClownDiscounted,
    Clown,
    Mushroom
}

/// <summary>
/// Appearances, Layouts and Sources are parallel arrays with one entry per box, and every variant
/// here has exactly three entries. A box's appearance may be an empty string, as in Standard's
/// third box, and its source list may be null.
/// </summary>
internal sealed class ShopVariant
{
    internal ShopVariant(string[] appearances, LuggageLayout[] layouts,
        IReadOnlyList<ShopSource>[] sources, bool applyGhostMaterial,
        float packagedFoodSellMultiplier, IReadOnlyList<BlindBoxOffer> blindBoxes,
        IReadOnlyList<FixedProduct> fixedProducts)
    {
        Appearances = appearances;
        Layouts = layouts;
        Sources = sources;
        ApplyGhostMaterial = applyGhostMaterial;
        PackagedFoodSellMultiplier = packagedFoodSellMultiplier;
        BlindBoxes = blindBoxes;
        FixedProducts = fixedProducts;
    }

    internal string[] Appearances { get; }
    internal LuggageLayout[] Layouts { get; }
    internal IReadOnlyList<ShopSource>[] Sources { get; }
    internal bool ApplyGhostMaterial { get; }
    internal float PackagedFoodSellMultiplier { get; }
    internal IReadOnlyList<BlindBoxOffer> BlindBoxes { get; }
    internal IReadOnlyList<FixedProduct> FixedProducts { get; }
}

internal static class ShopVariants
{
    /// <summary>
    /// Each NpcVariant member has its own case. Any other value, such as an out-of-range cast,
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    internal static ShopVariant For(NpcVariant variant)
    {
        return variant switch
        {
            NpcVariant.RandomPlayer => Standard,
            NpcVariant.PlayerZombie => PlayerZombie,
            NpcVariant.MushroomZombie => Mushroom,
            NpcVariant.RandomSkeleton => Skeleton,
            NpcVariant.Scoutmaster => Scoutmaster,
            NpcVariant.Clown => Clown,
            _ => throw new ArgumentOutOfRangeException(nameof(variant), variant, null)
        };
    }

    /// <summary>
    /// Gives three quarters of the weight to Stock items carrying the region's recommendation tag,
    /// and the remaining quarter to plain Stock items.
    /// </summary>
    private static readonly IReadOnlyList<ShopSource> RecommendedSources = new[]
    {
        new ShopSource(SpawnPool.Shore,
            region => ModTag.Stock | ContractCatalog.RecommendationTag(region), 0.75),
        new ShopSource(SpawnPool.Shore, _ => ModTag.Stock, 0.25)
    };

    private static readonly IReadOnlyList<ShopSource> GeneralSources = new[]
    {
        new ShopSource(SpawnPool.Shore, _ => ModTag.Stock, 1)
    };

    private static readonly IReadOnlyList<ShopSource> ClownSources = new[]
    {
        new ShopSource(SpawnPool.SnowGlobeBelieverMisc, _ => ModTag.Stock, 1)
    };

    private static readonly IReadOnlyList<ShopSource> MushroomSources = new[]
    {
        new ShopSource(SpawnPool.Shore, _ => ModTag.Stock, 1, ContractCatalog.IsMushroomShopItem)
    };

    private static readonly IReadOnlyList<ShopSource> SkeletonSources = new[]
    {
        new ShopSource(SpawnPool.CalderaMisc, _ => ModTag.Stock, 0.5, ContractCatalog.IsHighValueItem),
        new ShopSource(SpawnPool.Shore, _ => ModTag.Stock, 0.5)
    };

    /// <summary>
    /// Splits the Shore pool evenly between natural food at PricePercent 60 and all other items at
    /// 100. The two filters are complementary, so every item matches exactly one source.
    /// </summary>
    private static readonly IReadOnlyList<ShopSource> ZombieSources = new[]
    {
        new ShopSource(SpawnPool.Shore, _ => ModTag.Stock, 0.5, ContractCatalog.IsNaturalFood, 60),
        new ShopSource(SpawnPool.Shore, _ => ModTag.Stock, 0.5,
            item => !ContractCatalog.IsNaturalFood(item), 100)
    };

    private static readonly ShopVariant Standard = new(
        new[] { "0_Items/LuggageSmall", "0_Items/LuggageBig", string.Empty },
        new[] { LuggageLayout.Original, LuggageLayout.Original, LuggageLayout.Original },
        new IReadOnlyList<ShopSource>[] { RecommendedSources, GeneralSources, null },
        false,
        1,
        new[] { new BlindBoxOffer(BlindBoxKind.Standard, 1) },
        Array.Empty<FixedProduct>());

    /// <summary>
    /// Every source list here is null, so the stock comes from the fixed products: two in box 0,
    /// three in box 1 and two in box 2. This is the only variant with ApplyGhostMaterial set to
    /// true.
    /// </summary>
    private static readonly ShopVariant Scoutmaster = new(
        new[] { "0_Items/LuggageAncient", "0_Items/LuggageAncient", "0_Items/LuggageEpic" },
        new[] { LuggageLayout.LargestBig, LuggageLayout.LargestBig, LuggageLayout.LargestBig },
        new IReadOnlyList<ShopSource>[] { null, null, null },
        true,
        1,
        Array.Empty<BlindBoxOffer>(),
        new[]
        {
            new FixedProduct("ScoutEffigy", 0, 0),
            new FixedProduct("Amulet_Healing", 0, 1),
            new FixedProduct("Amulet_Clone", 1, 0),
            new FixedProduct("Amulet_InfiniteStamina", 1, 1),
            new FixedProduct("Amulet_SuperJump", 1, 2),
            new FixedProduct("BingBong", 2, 0),
            new FixedProduct("Flare", 2, 1)
        });

    /// <summary>
    /// Box 1 has no sources and holds the three bugles. It offers two blind boxes, one discounted
    /// and one regular.
    /// </summary>
    private static readonly ShopVariant Clown = new(
        new[] { "0_Items/LuggageClown", "0_Items/LuggageBig", "0_Items/LuggageClown" },
        new[] { LuggageLayout.Original, LuggageLayout.LargestBig, LuggageLayout.Original },
        new IReadOnlyList<ShopSource>[] { ClownSources, null, ClownSources },
        false,
        1,
        new[] { new BlindBoxOffer(BlindBoxKind.ClownDiscounted, 1), new BlindBoxOffer(BlindBoxKind.Clown, 1) },
        new[]
        {
            new FixedProduct("Bugle_Magic", 1, 0),
            new FixedProduct("Bugle_Scoutmaster Variant", 1, 1),
            new FixedProduct("Bugle", 1, 2)
        });

    private static readonly ShopVariant Mushroom = new(
        new[] { "0_Items/LuggageBig", "0_Items/LuggageBig", "0_Items/LuggageBig" },
        new[] { LuggageLayout.Big, LuggageLayout.Big, LuggageLayout.Big },
        new[] { MushroomSources, MushroomSources, MushroomSources },
        false,
        1,
        new[] { new BlindBoxOffer(BlindBoxKind.Mushroom, 1) },
        Array.Empty<FixedProduct>());

    private static readonly ShopVariant Skeleton = new(
        new[] { "0_Items/LuggageAncient", "0_Items/LuggageBig", "0_Items/LuggageAncient" },
        new[] { LuggageLayout.Big, LuggageLayout.Original, LuggageLayout.Big },
        new IReadOnlyList<ShopSource>[] { null, SkeletonSources, null },
        false,
        1,
        Array.Empty<BlindBoxOffer>(),
        Array.Empty<FixedProduct>());

    /// <summary>
    /// This is the only variant whose packaged-food sell multiplier differs from 1, set here to
    /// 1.2.
    /// </summary>
    private static readonly ShopVariant PlayerZombie = new(
        new[] { "0_Items/LuggageBig", "0_Items/LuggageBig", "0_Items/LuggageEpic" },
        new[] { LuggageLayout.Original, LuggageLayout.Original, LuggageLayout.Original },
        new IReadOnlyList<ShopSource>[] { ZombieSources, ZombieSources, null },
        false,
        1.2f,
        Array.Empty<BlindBoxOffer>(),
        Array.Empty<FixedProduct>());
}

internal sealed class ShopBackpackInventory : MonoBehaviourPun
{
    public ItemInstanceData ItemData { get; private set; }
    public BackpackData Data { get; private set; }
    public BackpackOnBackVisuals Visual { get; private set; }

    /// <summary>
    /// Each instance creates a fresh item identity with one backpack entry. SyncRpc later swaps in
    /// the master's ItemData but keeps this Data object.
    /// </summary>
    private void Awake()
    {
        ItemData = new ItemInstanceData(Guid.NewGuid());
        Data = ItemData.RegisterNewEntry<BackpackData>(DataEntryKey.Backpack);
    }

    /// <summary>
    /// Reuses the character's backpack visuals, sized to this backpack's slot count. The master
    /// publishes at once so that other clients receive the initial contents.
    /// </summary>
    public void InitializeVisual(Character character)
    {
        Visual = character.refs.backpackHandler.backpackVisuals;
        Visual.slotCount = Data.itemSlots.Length;
        Visual.backpackType = BackpackSlot.BackpackType.MagicBackpack;
        Visual.SetViewActive(true);
        Visual.RefreshPocketBehaviors();
        if (PhotonNetwork.IsMasterClient)
            PublishInventory();
    }

    /// <summary>
    /// Runs on the interactor's own client. It checks locally that an item is held and that the
    /// target slot exists and is empty, then sends the item's guid. The master uses the guid to
    /// confirm that the same item is still in that slot.
    /// </summary>
    public void Stash(Character interactor, byte targetSlot)
    {
        var items = interactor.refs.items;
        if (items.currentSelectedSlot.IsNone) return;
        var sourceSlot = items.currentSelectedSlot.Value;
        var slot = interactor.player.GetItemSlot(sourceSlot);
        if (slot == null || slot.IsEmpty() || targetSlot >= Data.itemSlots.Length
            || !Data.itemSlots[targetSlot].IsEmpty()) return;
        photonView.RPC(
            nameof(StoreRpc),
            RpcTarget.MasterClient,
            interactor.player.photonView.ViewID,
            sourceSlot,
            targetSlot,
            slot.data.guid.ToString());
    }

    /// <summary>
    /// Acts only on the master. It rejects a sender that does not own the player's view, and a
    /// player farther than ShopUseDistance from this character. It then rechecks the slot, the guid
    /// and the target before moving the item, clearing the player's slot and telling the owner.
    /// Only after that does it notify the manager and republish.
    /// </summary>
    [PunRPC]
    private void StoreRpc(int playerViewId, byte sourceSlot, byte targetSlot, string sourceGuid,
        PhotonMessageInfo info)
    {
        var player = PhotonNetwork.GetPhotonView(playerViewId)?.GetComponent<Player>();
        if (!PhotonNetwork.IsMasterClient || player == null || info.Sender != player.photonView.Owner
            || player.character == null
            || Vector3.Distance(player.character.Center, GetComponent<Character>().Center) > ContractShopManager.ShopUseDistance)
            return;
        var source = player.GetItemSlot(sourceSlot);
        if (source == null || source.IsEmpty() || source.data.guid.ToString() != sourceGuid
            || targetSlot >= Data.itemSlots.Length
            || !Data.itemSlots[targetSlot].IsEmpty()) return;
        Data.AddItem(source.prefab, source.data, targetSlot);
        player.EmptySlot(Optionable<byte>.Some(sourceSlot), true);
        photonView.RPC(nameof(CommitStoreRpc), player.photonView.Owner, playerViewId, sourceSlot, sourceGuid);
        var manager = ContractShopManager.Instance;
        manager.ProcessTaskBackpackChanged(this);
        manager.ShopBackpackChanged(this);
        PublishInventory();
        Visual.RefreshVisuals();
    }

    /// <summary>
    /// Accepted only from the master and only on the owning client. If the player has since changed
    /// slot or holds a different item, it does nothing, so the wrong held item is not destroyed.
    /// </summary>
    [PunRPC]
    private void CommitStoreRpc(int playerViewId, byte sourceSlot, string sourceGuid, PhotonMessageInfo info)
    {
        if (!info.Sender.IsMasterClient) return;
        var player = PhotonNetwork.GetPhotonView(playerViewId)?.GetComponent<Player>();
        if (player == null || !player.photonView.IsMine) return;
        var items = player.character.refs.items;
        if (!items.currentSelectedSlot.IsSome || items.currentSelectedSlot.Value != sourceSlot) return;
        var current = player.character.data.currentItem;
        if (current != null && current.data.guid.ToString() != sourceGuid) return;
        player.character.photonView.RPC(nameof(Character.DestroyHeldItemRpc), RpcTarget.All);
        items.EquipSlot(Optionable<byte>.None);
    }

    /// <summary>
    /// Removing the previous buffered SyncRpc before sending a new one to OthersBuffered leaves
    /// only the latest snapshot in the buffer. Late joiners therefore receive the current contents
    /// instead of every earlier change.
    /// </summary>
    private void PublishInventory()
    {
        PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, nameof(SyncRpc));
        photonView.RPC(nameof(SyncRpc), RpcTarget.OthersBuffered, ItemData);
    }

    /// <summary>
    /// Expects a valid slot index. After emptying the slot it republishes to the other clients and
    /// redraws the visuals.
    /// </summary>
    internal void RemoveStoredItem(byte slot)
    {
        Data.itemSlots[slot].EmptyOut();
        PublishInventory();
        Visual.RefreshVisuals();
    }

    /// <summary>
    /// Ignored unless the sender is the master. Copies each slot into the existing Data so that
    /// other references to Data stay valid, then stores Data in the received item data and adopts
    /// that item data. The received backpack needs at least as many slots as Data.
    /// </summary>
    [PunRPC]
    private void SyncRpc(ItemInstanceData itemData, PhotonMessageInfo info)
    {
        if (!info.Sender.IsMasterClient) return;
        itemData.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData storedItems);
        for (var i = 0; i < Data.itemSlots.Length; i++)
            Data.itemSlots[i].SetItem(storedItems.itemSlots[i].prefab, storedItems.itemSlots[i].data);
        itemData.data[DataEntryKey.Backpack] = Data;
        ItemData = itemData;
        Visual?.RefreshPocketBehaviors();
    }
}
