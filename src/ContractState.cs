/*
 * Holds the plain data for shop products and contract offers. ContractOffer keeps a contract's
 * mutable progress and settings as public fields that other classes read and write directly; its
 * derived properties compute the penalty and group states.
 */
using System;
using System.Collections.Generic;

namespace BingBongContracts;

internal sealed class ShopProduct
{
    /// <summary>
    /// Discounted defaults to false, so only callers that pass it explicitly mark a product as
    /// discounted.
    /// </summary>
    public ShopProduct(Item item, int price, bool discounted = false)
    {
        Item = item;
        Price = price;
        Discounted = discounted;
    }

    public Item Item { get; }

    public int Price { get; }

    public bool Discounted { get; }
}

internal sealed class ContractOffer
{
    public int Id;

    public ContractKind Kind;

    public Item? TargetItem;

    public int RequiredCount;

    public int Reward;

    public int PenaltyRewardBase;

    /// <summary>
    /// Penalty is 1.5 times PenaltyRewardBase rounded up, minus the sell value already delivered,
    /// and never below 0; base 7 gives 11, minus 4 delivered gives 7, and 20 delivered gives 0.
    /// </summary>
    public int Penalty => Math.Max(0, (int)Math.Ceiling(PenaltyRewardBase * 1.5f) - DeliveredCollectionSellValue);

    public int Progress;

    public ContractState State;

    public Guid CargoGuid;

    public int DestinationBagViewId;

    public int DeadlineLightOrdinal;

    public int OriginShopId;

    public RouteRegion OriginRegion;

    public SpecialTaskId SpecialTask;

    public string? SpecialTaskLocalizationKey;

    public int AcceptedByViewId;

    public bool SpecialFailed;

    public float SpecialProgressFloat;

    /// <summary>
    /// Hash sets count each id only once, so adding the same id again does not add progress.
    /// </summary>
    public HashSet<ushort> SpecialUniqueItemIds { get; } = new();

    public HashSet<Guid> SpecialUniqueGuids { get; } = new();

    public HashSet<int> SpecialUniqueEventIds { get; } = new();

    public Dictionary<Guid, int> SpecialCookedAmounts { get; } = new();

    public bool HasSpecialTargetItemId;

    public ushort SpecialTargetItemId;

    public int DeliveredCollectionSellValue;

    public List<Item> CollectionTargets { get; } = new();

    public HashSet<ushort> DeliveredCollectionItemIds { get; } = new();

    public bool IsMesaSpecialCollection;

    public int RequiredCookingCount;

    public bool HasRequiredItemUses;

    public int RequiredItemUses;

    public bool HasRequiredUseRemainingPercentage;

    public float RequiredUseRemainingPercentage;

    /// <summary>
    /// Accepted covers every state other than Offered, including settled ones.
    /// </summary>
    public bool Accepted => State != ContractState.Offered;

    /// <summary>
    /// Settled means finished either way, as Completed or Defaulted, while the HUD lists only
    /// Completed contracts among the finished ones.
    /// </summary>
    public bool Settled => State is ContractState.Completed or ContractState.Defaulted;

    public bool Completed => State == ContractState.Completed;
}
