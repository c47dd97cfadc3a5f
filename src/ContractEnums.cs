/*
 * Declares the enumerations shared by the contract and shop code: contract kinds and lifecycle
 * states, luggage layouts, shop NPC variants, route regions, special task identifiers and a 64-bit
 * tag set. ModTag is the only bit field, and every other enum here uses plain sequential values
 * starting at zero.
 */
using System;

namespace BingBongContracts;

internal enum ContractKind
{
    Transport,
    Collection,
    Special
}

internal enum ContractState
{
    Offered,
    Active,
    Completed,
    Defaulted
}

internal enum LuggageLayout
{
    Original,
    Big,
    LargestBig
}

/// <summary>
/// Each member has its own bit, so tags combine with bitwise OR, as in Stock | RecommendTropics,
/// and one value can carry any mix of them. The ulong base allows bits up to 63.
/// </summary>
[Flags]
internal enum ModTag : ulong
{
    None = 0,
    Stock = 1UL << 0,
    RecycleRequest = 1UL << 1,
    Transport = 1UL << 2,
    PeakStore = 1UL << 3,
    CollectShore = 1UL << 4,
    CollectTropics = 1UL << 5,
    CollectRoots = 1UL << 6,
    CollectAlpine = 1UL << 7,
    CollectMesa = 1UL << 8,
    CollectCaldera = 1UL << 9,
    CollectGloom = 1UL << 10,
    RecommendTropics = 1UL << 11,
    RecommendRoots = 1UL << 12,
    RecommendAlpine = 1UL << 13,
    RecommendMesa = 1UL << 14,
    RecommendCaldera = 1UL << 15,
    RecommendGloom = 1UL << 16,
    RecommendKiln = 1UL << 17,
    RecommendCitadel = 1UL << 18,
    SpecialCollection = 1UL << 19,
    ColorMushroom = 1UL << 20,
    ColorApple = 1UL << 21,
    ColorBerrynana = 1UL << 22,
    ColorClusterberry = 1UL << 23,
    ColorKingberry = 1UL << 24,
    ColorPrickleberry = 1UL << 25,
    ColorShroomberry = 1UL << 26,
    ColorWinterberry = 1UL << 27
}

internal enum NpcVariant
{
    RandomPlayer,
    PlayerZombie,
    MushroomZombie,
    RandomSkeleton,
    Scoutmaster,
    Clown
}

internal enum RouteRegion
{
    Shore,
    Tropics,
    Roots,
    Alpine,
    Mesa,
    Caldera,
    Gloom,
    Kiln,
    Citadel,
    Peak
}

/// <summary>
/// None is zero, so a default-initialised SpecialTaskId reads as no task.
/// </summary>
internal enum SpecialTaskId
{
    None,
    LightGloomBells,
    BreakCalderaEggs,
    BreakGloomEggs,
    OpenLuggage,
    OpenChests,
    FeedTeammate,
    PullTeammate,
    EatFood,
    UseConsumableItem,
    WarmTogether,
    RainClimb,
    VineTravel,
    EatDifferentMushrooms,
    PlaceMushroomItems,
    MushroomBounce,
    KnockCoconuts,
    SoakHotSpring,
    WarmByGeyser,
    GeothermalCook,
    ThrowIntoLava,
    NoFoodUntilNextShop,
    NoItemUseUntilNextShop,
    SprintDistance,
    PickDifferentItems,
    UseStageAmulet,
    DescendWithoutGround,
    CookItems,
    CookDifferentDoneness,
    ThrowDifferentBananaPeels,
    ThrowDynamite
}
