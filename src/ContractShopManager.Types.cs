/*
 * Declares the nested data types, reflection handles, shared constants and per-instance
 * collections that the rest of the partial ContractShopManager class works on. Runtime types
 * (CampShop, DisplayItem, RecycleRequest and the two placement structs) hold references to live
 * Unity and game objects. The [System.Serializable] classes hold only primitives, strings, arrays
 * and lists of each other. NetworkShopState and NetworkDisplay flatten shop state into ints and
 * flags, and SaveState nests ShopSave, ContractSave, ProductSave, RecycleSave and AppearanceSave.
 * Static members are shared by every manager instance and set up once before the class is first
 * used, while the readonly collections at the end belong to one manager.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace BingBongContracts;

internal sealed partial class ContractShopManager : MonoBehaviour
{
    /// <summary>
    /// Three stock stages; a newly built CampShop starts at Locked.
    /// </summary>
    private enum ShopStockState
    {
        Locked,
        Opening,
        Open
    }

    /// <summary>
    /// Immutable once built, but the Luggage array is held by reference, so any code holding the
    /// same array can still change its elements.
    /// </summary>
    private readonly struct ShopPlacement
    {
        public ShopPlacement(Vector3 npcGround, Quaternion npcRotation, DisplayLuggagePlan[] luggage)
        {
            NpcGround = npcGround;
            NpcRotation = npcRotation;
            Luggage = luggage;
        }

        public Vector3 NpcGround { get; }
        public Quaternion NpcRotation { get; }
        public DisplayLuggagePlan[] Luggage { get; }
    }

    /// <summary>
    /// Pairs a luggage prefab with a world position and rotation; as a readonly struct, every copy
    /// refers to the same prefab object.
    /// </summary>
    private readonly struct DisplayLuggagePlan
    {
        public DisplayLuggagePlan(Luggage prefab, Vector3 position, Quaternion rotation)
        {
            Prefab = prefab;
            Position = position;
            Rotation = rotation;
        }

        public Luggage Prefab { get; }
        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
    }

    private enum PaperBurnStyle
    {
        None,
        Forfeit,
        Gold
    }

    /// <summary>
    /// Live state of one shop. Members set by the constructor (id, NPC, inventory, variant, luggage
    /// plan) cannot change afterwards, while stock state, restore flags, region and progress are
    /// settable. The three lists are created per instance and exposed get-only, so they are never
    /// null but their contents can be edited. RestoredProducts has no initializer and stays null
    /// until something assigns it.
    /// </summary>
    private sealed class CampShop
    {
        public CampShop(int shopId, GameObject npc, ShopBackpackInventory backpack, NpcVariant variant, DisplayLuggagePlan[] displayLuggage)
        {
            ShopId = shopId;
            Npc = npc;
            Inventory = backpack;
            Variant = variant;
            DisplayLuggage = displayLuggage;
        }

        public int ShopId { get; }
        public ShopStockState StockState { get; set; } = ShopStockState.Locked;
        public bool RestoreOfferDisplays { get; set; }
        public bool RestoreOpenStock { get; set; }
        public List<ProductSave> RestoredProducts { get; set; }
        public List<Luggage> Containers { get; } = new List<Luggage>();
        public List<DisplayItem> Displays { get; } = new List<DisplayItem>();
        public List<RecycleRequest> RecycleRequests { get; } = new List<RecycleRequest>();
        public RouteRegion Region { get; set; }
        public int Progress { get; set; }
        public GameObject Npc { get; }
        public ShopBackpackInventory Inventory { get; }
        public NpcVariant Variant { get; }
        public DisplayLuggagePlan[] DisplayLuggage { get; }
    }

    /// <summary>
    /// Tracks one target item; Completed starts false and is its only mutable part.
    /// </summary>
    private sealed class RecycleRequest
    {
        public RecycleRequest(Item targetItem)
        {
            TargetItem = targetItem;
        }

        public Item TargetItem { get; }
        public bool Completed { get; set; }
    }

    private enum SpecialDisplayType
    {
        None,
        HelicopterTicket
    }

    /// <summary>
    /// Links a spawned item to the product, contract, shop, spot and container it was displayed
    /// for.
    /// </summary>
    private sealed class DisplayItem
    {
        public DisplayItem(Item item, ShopProduct product, ContractOffer contractOffer, CampShop shop, int spotIndex, int saleCount, Luggage container, BlindBoxOffer? blindBox, int blindBoxIndex, SpecialDisplayType specialType)
        {
            Item = item;
            // ViewId is read once here, so the constructor needs an item with a photonView, and
            // the cached int stays readable even after the item's object is gone.
            ViewId = item.photonView.ViewID;
            Product = product;
            Contract = contractOffer;
            Shop = shop;
            SpotIndex = spotIndex;
            SaleCount = saleCount;
            Container = container;
            BlindBox = blindBox;
            BlindBoxIndex = blindBoxIndex;
            SpecialType = specialType;
        }

        public int ViewId { get; }
        public Item Item { get; }
        /// <summary>
        /// Product and Contract can be swapped after construction; every other link is fixed.
        /// </summary>
        public ShopProduct Product { get; set; }
        public ContractOffer Contract { get; set; }
        public CampShop Shop { get; }
        public int SpotIndex { get; }
        public int SaleCount { get; }
        public Luggage Container { get; }
        public BlindBoxOffer? BlindBox { get; }
        public int BlindBoxIndex { get; }
        public SpecialDisplayType SpecialType { get; }
        /// <summary>
        /// Null until assigned; the constructor does not create this list.
        /// </summary>
        public List<DisplayHighlightOverlay> HighlightOverlays { get; set; }
    }

    /// <summary>
    /// Flat form of a shop's state using only ints, bools and lists; values such as variant, region
    /// and stock are plain ints here rather than enums.
    /// </summary>
    [System.Serializable]
    private sealed class NetworkShopState
    {
        public bool active;
        public bool penalty;
        public bool ticket;
        public bool greedy;
        public int balance;
        public int serial;
        public int amount;
        public int keeper;
        public int shopId;
        public int variant;
        public int region;
        public int progress;
        public int stock;
        public List<int> containers = new List<int>();
        public List<ContractSave> contracts = new List<ContractSave>();
        public List<NetworkDisplay> displays = new List<NetworkDisplay>();
    }

    /// <summary>
    /// One entry of NetworkShopState.displays; pose is an array with no fixed size, so its length
    /// depends on whoever fills it.
    /// </summary>
    [System.Serializable]
    private sealed class NetworkDisplay
    {
        public int view;
        public int contract;
        public int price;
        public int special;
        public int container;
        public bool product;
        public bool discounted;
        public float[] pose;
    }

    /// <summary>
    /// Root save record; version is an int stored with the data, and the two lists start empty
    /// rather than null when the object is constructed.
    /// </summary>
    [System.Serializable]
    private sealed class SaveState
    {
        public int version;
        public int coins;
        public int light;
        public string runId;
        public float warmRemainder;
        public bool greedyAscent;
        public ShopSave shop;
        public List<int> usedSpecialTasks = new List<int>();
        public List<ContractSave> contracts = new List<ContractSave>();
    }

    [System.Serializable]
    private sealed class ShopSave
    {
        public int variant;
        public bool stockOpen;
        public AppearanceSave appearance;
        public List<string> luggage = new List<string>();
        public List<ProductSave> products = new List<ProductSave>();
        public List<RecycleSave> recycle = new List<RecycleSave>();
    }

    /// <summary>
    /// Flattened contract record. hasUses, hasRemaining and hasSpecialTarget are separate bools, so
    /// readers must check them, because uses, remaining and specialTarget default to 0 whether or
    /// not they were set.
    /// </summary>
    [System.Serializable]
    private sealed class ContractSave
    {
        public int id;
        public int kind;
        public int target;
        public int required;
        public int reward;
        public int penaltyBase;
        public int progress;
        public int state;
        public int deadline;
        public int region;
        public List<int> targets = new List<int>();
        public List<int> delivered = new List<int>();
        public int deliveredValue;
        public List<int> uniqueItems = new List<int>();
        public List<int> uniqueEvents = new List<int>();
        public List<string> uniqueGuids = new List<string>();
        public int cooked;
        public List<string> cookedGuids = new List<string>();
        public List<int> cookedAmounts = new List<int>();
        public int uses;
        public bool hasUses;
        public bool hasRemaining;
        public string cargo;
        public string user;
        public bool destination;
        public bool failed;
        public int special;
        public bool mesa;
        public string specialKey;
        public float specialProgress;
        public float remaining;
        public int specialTarget;
        public bool hasSpecialTarget;
    }

    /// <summary>
    /// One displayed product. Pose is stored as loose floats, so the class holds no Unity types.
    /// </summary>
    [System.Serializable]
    private sealed class ProductSave
    {
        public int itemId;
        public int price;
        public int container;
        public int spot;
        public int saleCount;
        public int blindIndex;
        public bool discounted;
        /// <summary>
        /// Starts at -1 instead of 0, so an instance whose field is never assigned keeps -1.
        /// </summary>
        public int blindKind = -1;
        public string itemData;
        public float px, py, pz, rx, ry, rz, rw;
    }

    /// <summary>
    /// Saved form of a RecycleRequest, keyed by an item id rather than an Item reference.
    /// </summary>
    [System.Serializable]
    private sealed class RecycleSave
    {
        public int itemId;
        public bool completed;
    }

    /// <summary>
    /// Eight ints matching the current* fields of CharacterCustomizationData.
    /// </summary>
    [System.Serializable]
    private sealed class AppearanceSave
    {
        public int skin;
        public int accessory;
        public int eyes;
        public int mouth;
        public int outfit;
        public int hat;
        public int sash;
        public int medal;

        /// <summary>
        /// Copies the eight current* values one to one into a new record.
        /// </summary>
        public static AppearanceSave From(CharacterCustomizationData data)
        {
            return new AppearanceSave
            {
                skin = data.currentSkin,
                accessory = data.currentAccessory,
                eyes = data.currentEyes,
                mouth = data.currentMouth,
                outfit = data.currentOutfit,
                hat = data.currentHat,
                sash = data.currentSash,
                medal = data.currentMedal
            };
        }

        /// <summary>
        /// Builds a fresh CharacterCustomizationData and copies the same eight values back, so From
        /// followed by ToData reproduces those fields. Any other fields of the type keep their
        /// defaults.
        /// </summary>
        public CharacterCustomizationData ToData()
        {
            var data = new CharacterCustomizationData();
            data.currentSkin = skin;
            data.currentAccessory = accessory;
            data.currentEyes = eyes;
            data.currentMouth = mouth;
            data.currentOutfit = outfit;
            data.currentHat = hat;
            data.currentSash = sash;
            data.currentMedal = medal;
            return data;
        }
    }

    /// <summary>
    /// Non-public members of game types, looked up by name once. GetField and GetMethod return null
    /// when nothing matches, so any of these handles can be null.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AllCampfiresField =
        typeof(Campfire).GetField("ALL_CAMPFIRES", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    private static readonly System.Reflection.MethodInfo RecalculateLookDirectionsMethod =
        typeof(Character).GetMethod("RecalculateLookDirections", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.MethodInfo LuggageOffsetSpawnMethod =
        typeof(Luggage).GetMethod("OffsetSpawn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.MethodInfo LuggageGetSpawnSpotsMethod =
        typeof(Spawner).GetMethod("GetSpawnSpots", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.MethodInfo SpawnerInitializePhysicsMethod =
        typeof(Spawner).GetMethod("InitializePhysics", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Computed once when the class is set up, from the shop layout search constants.
    /// </summary>
    private static readonly Vector2[] LocalShopLayoutSearchOffsets = CreateRadialOffsets(ShopLayoutSearchDistance, ShopLayoutSearchStep);
    private static readonly Vector2[] DisplayAdjustmentOffsets = CreateLateralOffsets(0.5f, 0.1f);
    /// <summary>
    /// Eight horizontal offsets around a point: four on the axes at 0.8 and four diagonals at 0.7.
    /// A diagonal's length is about 0.99 (0.7² + 0.7² = 0.98), so all eight lie near a ring of
    /// radius 0.8 to 1.
    /// </summary>
    private static readonly Vector2[] PlacementSupportProbes =
    {
        new Vector2(0.8f, 0f),
        new Vector2(-0.8f, 0f),
        new Vector2(0f, 0.8f),
        new Vector2(0f, -0.8f),
        new Vector2(0.7f, 0.7f),
        new Vector2(-0.7f, 0.7f),
        new Vector2(0.7f, -0.7f),
        new Vector2(-0.7f, -0.7f)
    };
    /// <summary>
    /// A single 32-slot hit array allocated once and shared by every manager instance.
    /// </summary>
    private static readonly RaycastHit[] PlacementRaycastBuffer = new RaycastHit[32];
    /// <summary>
    /// Static, so its entries outlive any single manager instance.
    /// </summary>
    private static readonly Dictionary<string, Luggage> luggagePrefabs = new Dictionary<string, Luggage>();
    private static readonly Color DiscountValueGreen = new Color(0.2f, 0.72f, 0.32f, 1f);
    private static readonly Color ForfeitValueRed = new Color(0.88f, 0.16f, 0.14f, 1f);
    private static readonly Color TicketGold = new Color(1f, 0.66f, 0.08f, 1f);
    private static readonly Color ForfeitBurnColor = new Color(0.62f, 0.018f, 0.07f, 1f);
    /// <summary>
    /// Unity's Color keeps components above 1, so this is an HDR intensity, unlike the 0 to 1
    /// colors above.
    /// </summary>
    private static readonly Color TicketBurnColor = new Color(9f, 3.8f, 0.08f, 1f);
    /// <summary>
    /// AccessTools.Method finds a method by name whatever its visibility and yields null if none
    /// exists.
    /// </summary>
    private static readonly System.Reflection.MethodInfo SerializeItemDataMethod =
        AccessTools.Method(typeof(CustomTypeRPCSerialization), "SerializeItemData");
    private static readonly System.Reflection.MethodInfo DeserializeItemDataMethod =
        AccessTools.Method(typeof(CustomTypeRPCSerialization), "DeserializeItemData");
    /// <summary>
    /// Per-instance state. Each field is readonly, so the collections are never replaced and only
    /// their contents change.
    /// </summary>
    private readonly List<ContractOffer> contracts = new List<ContractOffer>();
    private readonly HashSet<SpecialTaskId> usedSpecialTasks = new HashSet<SpecialTaskId>();
    private readonly Dictionary<int, (float startTime, float duration)> activeFeeds = new Dictionary<int, (float, float)>();
    private readonly HashSet<int> pullLatchedPlayers = new HashSet<int>();
    /// <summary>
    /// Keyed by a pair of ints instead of a single id.
    /// </summary>
    private readonly Dictionary<(int, int), Vector3> specialLastPositions = new Dictionary<(int, int), Vector3>();
    private readonly Dictionary<int, float> specialAnchorHeights = new Dictionary<int, float>();
    private readonly HashSet<int> specialTrackingOffers = new HashSet<int>();
    private readonly List<WindChillZone> cachedRainZones = new List<WindChillZone>();
    private readonly List<MeshRenderer> cachedHotSpringWaters = new List<MeshRenderer>();
    private readonly List<SphereCollider> cachedGeyserAreas = new List<SphereCollider>();
    private readonly Dictionary<int, DisplayItem> displays = new Dictionary<int, DisplayItem>();
    /// <summary>
    /// Keeps each luggage's spawn spots and layout source so they can be put back after shop
    /// edits.
    /// </summary>
    private readonly Dictionary<Luggage, (List<Transform> spawnSpots, Luggage layoutSource)> luggageSpawnLayouts =
        new Dictionary<Luggage, (List<Transform>, Luggage)>();
    /// <summary>
    /// Seeded by the runtime rather than with a fixed value, and separate from UnityEngine.Random.
    /// </summary>
    private readonly System.Random random = new System.Random();
    private readonly Dictionary<int, string> restoredPlayers = new Dictionary<int, string>();
    /// <summary>
    /// Ping selection per pinging player: which display was pinged and when.
    /// </summary>
    private readonly Dictionary<int, (int displayViewId, float pingTime)> pingSelections = new Dictionary<int, (int, float)>();
}
