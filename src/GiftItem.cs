/*
 * Adds a networked "surprise box" item built from a cloned skull prefab, and opening it turns it
 * into a random reward item. Register must run first: it builds the hidden prefab, loads the gift
 * meshes through GiftVisualResources and adds the item to the item database, the Photon pool and
 * the text table. Spawn places a box and stores its kind and a random appearance seed in the
 * item's instance data, so every client picks the same mesh. When the controller uses or cooks the
 * box, GiftItem asks the master client, which destroys the box and spawns the reward into the
 * holder's slot or into the world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace BingBongContracts;

/// <summary>
/// Immutable description of one box kind: its display-name key, its price, the loot pool rewards
/// come from, and whether it is a discounted variant.
/// </summary>
internal readonly struct BlindBoxInfo
{
    internal BlindBoxInfo(string itemName, int price, SpawnPool pool, bool discounted = false)
    {
        ItemName = itemName;
        Price = price;
        Pool = pool;
        Discounted = discounted;
    }

    internal string ItemName { get; }
    internal int Price { get; }
    internal SpawnPool Pool { get; }
    internal bool Discounted { get; }
}

internal static class GiftItemRegistry
{
    internal const string PrefabName = "BingBongGift";
    internal const ushort ItemId = 65000;
    private const string BundleResourceName = "BingBongContracts.bingbong_gift";
    /// <summary>
    /// Instance-data keys for the appearance seed and the box kind; both values travel to other
    /// clients inside the item data sent by SetItemInstanceDataRPC.
    /// </summary>
    internal const DataEntryKey AppearanceSeedKey = (DataEntryKey)255;
    internal const DataEntryKey BlindBoxKindKey = (DataEntryKey)254;
    private const float VisualScale = 0.35477f;
    /// <summary>
    /// Filled by CreateVisual and sorted by name, so a given index names the same mesh on every
    /// client; VisualReady reports whether it has been loaded.
    /// </summary>
    private static Mesh[] giftMeshes;

    internal static class GiftVisualResources
    {
        /// <summary>
        /// Loads the embedded asset bundle, takes its first GameObject and first Texture2D,
        /// attaches a copy of the visual under the given parent with a fixed material, and returns
        /// the preview icon for the UI.
        /// </summary>
        internal static Texture2D CreateVisual(Transform parent, int layer)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResourceName);
            AssetBundle bundle = AssetBundle.LoadFromStream(stream);
            GameObject visual = bundle.LoadAllAssets<GameObject>()[0];
            Texture giftTexture = bundle.LoadAllAssets<Texture2D>()[0];
            Texture2D previewIcon = bundle.LoadAsset<Texture2D>("Assets/GiftSource/gift_icon.png");
            giftMeshes = bundle.LoadAllAssets<Mesh>();
            // Ordinal sorting makes the mesh order stable regardless of bundle load order, which
            // ApplyAppearance's seed-to-index mapping relies on.
            Array.Sort(giftMeshes, (left, right) => string.CompareOrdinal(left.name, right.name));
            Material material = new Material(Shader.Find("W/Character")) { name = "M_HolidayProps_Gift", hideFlags = HideFlags.HideAndDontSave };
            material.SetTexture("_MainTex", giftTexture);
            material.SetColor("_Tint", new Color(0.7490197f, 0.7490197f, 0.7490197f, 1f));
            material.SetColor("_Color0", new Color(4.0f, 2.191751f, 0.0f, 0.0f));
            material.SetColor("_Color1", new Color(0.8584906f, 0.6924617f, 0.6924617f, 1f));
            material.SetColor("_Color2", new Color(0.7197648f, 0.8773585f, 0.7159576f, 0.6509804f));
            material.SetColor("_HueShifts", new Color(-0.05f, 0.01f, 0.0f, 0.0f));
            material.SetColor("_Remap1", new Color(0.3903309f, 0.5865926f, 0.0f, 0.0f));
            material.SetColor("_Remap2", new Color(0.4819798f, 0.883849f, 0.0f, 0.0f));
            material.SetFloat("_BaseSmooth", 0.565f);
            material.SetFloat("_Smooth1", 0.37f);
            material.SetFloat("_Smooth2", 0.51f);
            material.SetFloat("_UV1", 1.15f);
            material.SetFloat("_UV2", 0.99f);
            material.SetFloat("_UseTextureAlpha", 1f);
            GameObject instance = UnityEngine.Object.Instantiate(visual, parent, false);
            instance.layer = layer;
            instance.transform.localRotation = Quaternion.Euler(-90.0f, 0.0f, 0.0f);
            instance.transform.localScale = Vector3.one * VisualScale;
            instance.GetComponent<MeshRenderer>().sharedMaterial = material;
            // Unloading with false frees the bundle but keeps the assets already loaded, which the
            // instance, the meshes and the returned icon still use.
            bundle.Unload(false);
            return previewIcon;
        }

        /// <summary>
        /// Copies the confetti child out of the clown luggage prefab, plays it at the position and
        /// destroys it after three seconds.
        /// </summary>
        internal static void PlayConfetti(Vector3 position)
        {
            GameObject luggage = Resources.Load<GameObject>("0_Items/LuggageClown");
            Transform confetti = luggage.transform.Find("ClownLuggage/Confetti");
            GameObject instance = UnityEngine.Object.Instantiate(confetti.gameObject, position, confetti.rotation);
            // The copy is activated explicitly so the effect plays even if the child is inactive
            // inside the prefab.
            instance.SetActive(true);
            UnityEngine.Object.Destroy(instance, 3.0f);
        }
    }

    /// <summary>
    /// Builds the gift prefab once from the skull item, keeping its components but replacing all of
    /// its children with two hand anchors and the gift visual.
    /// </summary>
    internal static void Register()
    {
        ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
        GameObject skullPrefab = Resources.Load<GameObject>("0_Items/Skull");
        // The resource prefab is deactivated before it is cloned, so the copy starts inactive and
        // its components do not wake up during setup.
        skullPrefab.SetActive(false);
        GameObject prefab = UnityEngine.Object.Instantiate(skullPrefab);
        prefab.name = PrefabName;
        prefab.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        // Children are destroyed from the last index down, so removing one does not shift the
        // indices still to be visited.
        for (int i = prefab.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
        }

        CreateHandAnchor(prefab.transform, "Hand_R", new Vector3(0.49f, -0.05f, -0.12f));
        CreateHandAnchor(prefab.transform, "Hand_L", new Vector3(-0.49f, -0.05f, -0.12f));
        Texture2D icon = GiftVisualResources.CreateVisual(prefab.transform, prefab.layer);

        Item item = prefab.GetComponent<Item>();
        item.itemID = ItemId;
        item.defaultPos = new Vector3(0.0f, -0.2f, 0.5f);
        item.mass = 5.0f;
        item.itemTags = Item.ItemTags.None;
        item.usingTimePrimary = 2.0f;
        item.UIData = new Item.ItemUIData
        {
            itemName = "BINGBONG_GIFT",
            icon = icon,
            mainInteractPrompt = "OPEN_GIFT",
            canPocket = false,
            canBackpack = false,
        };

        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<ItemImpactSFX>());
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<ItemParticles>());
        // Adding ItemCooking with default behaviour turned off lets GiftItem.Update notice cooking
        // and open the box.
        prefab.AddComponent<ItemCooking>().ignoreDefaultCookBehavior = true;
        prefab.AddComponent<GiftItem>();

        database.Objects.Add(item);
        database.itemLookup.Add(ItemId, item);
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Add("0_Items/" + PrefabName, prefab);

        // TryAdd leaves entries that already exist, so a second Register does not replace them;
        // each list holds one string per language slot.
        LocalizedText.mainTable.TryAdd("NAME_BINGBONG_GIFT", new List<string>
        {
            "SURPRISE BOX", "BOÎTE SURPRISE", "SCATOLA SORPRESA", "ÜBERRASCHUNGSBOX",
            "CAJA SORPRESA", "CAJA SORPRESA", "CAIXA SURPRESA", "СЮРПРИЗ-БОКС",
            "ПОДАРУНОК-СЮРПРИЗ", "惊喜盲盒", "驚喜盲盒", "サプライズボックス",
            "깜짝 상자", "PUDEŁKO NIESPODZIANKA", "SÜRPRİZ KUTUSU",
        });
        LocalizedText.mainTable.TryAdd("OPEN_GIFT", new List<string>
        {
            "OPEN", "OUVRIR", "APRI", "ÖFFNEN",
            "ABRIR", "ABRIR", "ABRIR", "ОТКРЫТЬ",
            "ВІДКРИТИ", "打开", "打開", "開ける",
            "열기", "OTWÓRZ", "AÇ",
        });
        LocalizedText.mainTable.TryAdd("NAME_CLOWN_BLIND_BOX", new List<string>
        {
            "CLOWN SURPRISE BOX", "BOITE SURPRISE CLOWN", "SCATOLA SORPRESA CLOWN", "CLOWN-UBERRASCHUNGSBOX",
            "CAJA SORPRESA DE PAYASO", "CAJA SORPRESA DE PAYASO", "CAIXA SURPRESA DE PALHACO", "CLOWN SURPRISE BOX",
            "CLOWN SURPRISE BOX", "小丑盲盒", "小丑盲盒", "BOITE CLOWN",
            "CLOWN SURPRISE BOX", "PUDEŁKO CLOWNA", "KUTU CLOWN",
        });
        LocalizedText.mainTable.TryAdd("NAME_MUSHROOM_BLIND_BOX", new List<string>
        {
            "MUSHROOM SURPRISE BOX", "BOITE SURPRISE CHAMPIGNON", "SCATOLA SORPRESA FUNGHI", "PILZ-UBERRASCHUNGSBOX",
            "CAJA SORPRESA DE SETAS", "CAJA SORPRESA DE SETAS", "CAIXA SURPRESA DE COGUMELOS", "MUSHROOM SURPRISE BOX",
            "MUSHROOM SURPRISE BOX", "蘑菇盲盒", "蘑菇盲盒", "BOITE CHAMPIGNON",
            "MUSHROOM SURPRISE BOX", "PUDEŁKO GRZYBOWE", "MUSHROOM SURPRISE BOX",
        });
    }

    /// <summary>
    /// Master-side spawn: the box is dropped onto the terrain below the position, faces the given
    /// direction and is tilted to the ground normal.
    /// </summary>
    internal static Item Spawn(Vector3 position, Vector3 facing, BlindBoxKind kind)
    {
        Physics.Raycast(position, Vector3.down, out RaycastHit groundHit, 10.0f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        Quaternion rotation = Quaternion.LookRotation(facing, groundHit.normal);
        Item item = PhotonNetwork.InstantiateItemRoom(
            PrefabName, groundHit.point, rotation, true).GetComponent<Item>();
        item.GetData<IntItemData>(BlindBoxKindKey).Value = (int)kind;
        item.UIData.itemName = GetInfo(kind).ItemName;
        // Range's upper bound is exclusive for ints, so the seed is between 1 and int.MaxValue - 1
        // and never 0, which ApplyAppearanceFromData treats as "no appearance".
        item.GetComponent<GiftItem>().SetAppearanceSeed(UnityEngine.Random.Range(1, int.MaxValue), true);
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data);
        // After instance data is set, the box is raised 0.27 units along the ground normal and
        // made kinematic so it stays in place.
        item.transform.position += groundHit.normal * 0.27f;
        item.SetKinematicNetworked(true);
        return item;
    }

    internal static bool IsGift(Item item)
    {
        return item != null && item.itemID == ItemId;
    }

    /// <summary>
    /// Mushroom boxes draw from catalog items the shop marks as mushroom items. Kinds with no pool
    /// (Standard, ClownDiscounted) draw from the whole contract catalog, and Clown draws from the
    /// clown loot pool. Each source must contain at least one item, because an empty list makes the
    /// index step fail.
    /// </summary>
    internal static Item ChooseRandomReward(BlindBoxKind kind)
    {
        BlindBoxInfo info = GetInfo(kind);
        if (kind == BlindBoxKind.Mushroom)
        {
            List<Item> mushroomItems = ContractCatalog.items
                .Where(entry => ContractCatalog.IsMushroomShopItem(entry.Item))
                .Select(entry => entry.Item)
                .ToList();
            return mushroomItems[UnityEngine.Random.Range(0, mushroomItems.Count)];
        }

        if (info.Pool == SpawnPool.None)
        {
            return ContractCatalog.items[UnityEngine.Random.Range(0, ContractCatalog.items.Count)].Item;
        }

        List<Item> items = LootData.GetAllItemsInPool(info.Pool);
        return items[UnityEngine.Random.Range(0, items.Count)];
    }

    /// <summary>
    /// Prices: Standard 19, ClownDiscounted 15, Clown 10, Mushroom 8. Any other value throws,
    /// including a corrupted stored kind read by GetKind.
    /// </summary>
    internal static BlindBoxInfo GetInfo(BlindBoxKind kind)
    {
        return kind switch
        {
            BlindBoxKind.Standard => new BlindBoxInfo("BINGBONG_GIFT", 19, SpawnPool.None),
            BlindBoxKind.ClownDiscounted => new BlindBoxInfo("BINGBONG_GIFT", 15, SpawnPool.None, discounted: true),
            BlindBoxKind.Clown => new BlindBoxInfo("CLOWN_BLIND_BOX", 10, SpawnPool.Clown),
            BlindBoxKind.Mushroom => new BlindBoxInfo("MUSHROOM_BLIND_BOX", 8, SpawnPool.None),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
    }

    internal static BlindBoxKind GetKind(Item item)
    {
        return (BlindBoxKind)item.GetData<IntItemData>(BlindBoxKindKey).Value;
    }

    /// <summary>
    /// The anchor rotation (0, 0.7071, 0.7071, 0) is a 180 degree turn about the normalised (0, 1,
    /// 1) axis.
    /// </summary>
    private static void CreateHandAnchor(Transform root, string name, Vector3 position)
    {
        Transform anchor = new GameObject(name).transform;
        anchor.SetParent(root, false);
        anchor.localPosition = position;
        anchor.localRotation = new Quaternion(0.0f, 0.7071068f, 0.7071068f, 0.0f);
    }
    internal static bool VisualReady => giftMeshes != null && giftMeshes.Length > 0;

    /// <summary>
    /// A System.Random seeded with the same value gives the same index, so clients that share the
    /// seed show the same mesh.
    /// </summary>
    internal static void ApplyAppearance(Transform root, int seed)
    {
        Mesh mesh = giftMeshes[new System.Random(seed).Next(giftMeshes.Length)];
        MeshFilter filter = root.GetComponentInChildren<MeshFilter>();
        filter.sharedMesh = mesh;
        BoxCollider interactBounds = filter.GetComponent<BoxCollider>();
        // The interact collider is fitted to the first mesh only, while its size is still zero;
        // later seed changes keep those bounds.
        if (interactBounds.size.x == 0.0f)
        {
            interactBounds.center = mesh.bounds.center;
            interactBounds.size = mesh.bounds.size;
        }
    }
}

/// <summary>
/// Per-instance behaviour of the box: it keeps its appearance in sync with the instance data and
/// runs the open request on use or cooking.
/// </summary>
internal sealed class GiftItem : ItemComponent
{
    internal int AppearanceSeed => appearanceSeed;
    private bool opening;
    private int appearanceSeed;

    public override void Awake()
    {
        base.Awake();
        // Fires after the primary use has been held for usingTimePrimary, which Register sets to
        // two seconds.
        item.OnPrimaryFinishedCast += OpenFromUse;
    }

    private void Start()
    {
        ApplyAppearanceFromData();
    }

    /// <summary>
    /// Runs when another client's instance data arrives, so late or remote copies pick up the seed
    /// and kind name.
    /// </summary>
    public override void OnInstanceDataSet()
    {
        ApplyAppearanceFromData();
    }

    /// <summary>
    /// Stores the seed in the instance data and, when sync is true, sends all the item data to the
    /// other clients. The mesh is only swapped once the gift meshes are loaded.
    /// </summary>
    internal void SetAppearanceSeed(int seed, bool sync)
    {
        appearanceSeed = seed;
        item.GetData<IntItemData>(GiftItemRegistry.AppearanceSeedKey).Value = seed;
        if (sync)
        {
            item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data);
        }

        if (GiftItemRegistry.VisualReady)
        {
            GiftItemRegistry.ApplyAppearance(transform, seed);
        }
    }

    private void ApplyAppearanceFromData()
    {
        if (!item.HasData(GiftItemRegistry.AppearanceSeedKey))
        {
            return;
        }

        // The display name is refreshed from the stored kind, so a Clown box keeps its clown name
        // after data sync.
        item.UIData.itemName = GiftItemRegistry.GetInfo(GiftItemRegistry.GetKind(item)).ItemName;
        appearanceSeed = item.GetData<IntItemData>(GiftItemRegistry.AppearanceSeedKey).Value;
        if (appearanceSeed != 0 && GiftItemRegistry.VisualReady)
        {
            GiftItemRegistry.ApplyAppearance(transform, appearanceSeed);
        }
    }

    private void Update()
    {
        // Cooking opens the box as cooked; the opening flag prevents a second request once one has
        // been sent.
        if (!opening && item.cooking.timesCookedLocal > 0)
        {
            Open(cooked: true);
        }
    }

    private void OpenFromUse()
    {
        Open(cooked: false);
    }

    /// <summary>
    /// Runs only on the controlling client and only once. Boxes the shop protects as displays never
    /// open. It sends the holder's view id (-1 when not held) and the selected slot (255 when none)
    /// to the master.
    /// </summary>
    private void Open(bool cooked)
    {
        if (opening || !photonView.AmController || ContractShopManager.Instance.IsProtectedDisplay(item))
        {
            return;
        }

        opening = true;
        Character holder = item.holderCharacter;
        int holderViewId = holder != null ? holder.photonView.ViewID : -1;
        byte slotId = holder != null && holder.refs.items.currentSelectedSlot.IsSome
            ? holder.refs.items.currentSelectedSlot.Value : byte.MaxValue;
        photonView.RPC(nameof(RequestOpenGiftRPC), RpcTarget.MasterClient, cooked, holderViewId, slotId);
    }

    [PunRPC]
    private void RequestOpenGiftRPC(bool cooked, int holderViewId, byte slotId)
    {
        // Runs on the master client, which alone chooses the reward and spawns or destroys network
        // objects.
        Item reward = GiftItemRegistry.ChooseRandomReward(GiftItemRegistry.GetKind(item));
        Character holder = null;
        if (holderViewId >= 0)
        {
            PhotonView holderView = PhotonNetwork.GetPhotonView(holderViewId);
            if (holderView != null)
            {
                holder = holderView.GetComponent<Character>();
            }
        }

        // The reward goes into the hand only if the same character still holds the box; otherwise
        // it is dropped at the box's position.
        if (holder != null && holder == item.holderCharacter)
        {
            Vector3 giftCenter = item.Center();
            photonView.RPC(nameof(PlayOpenEffectsRPC), RpcTarget.All, giftCenter);
            holder.player.GetItemSlot(slotId).EmptyOut();
            PhotonNetwork.Destroy(gameObject);
            Item spawnedReward = PhotonNetwork.InstantiateItemRoom(
                reward.gameObject.name, giftCenter, Quaternion.identity, true).GetComponent<Item>();
            // The coroutine runs on the holder because the gift's own object has just been
            // destroyed, which would stop a coroutine started on it.
            holder.StartCoroutine(EquipRewardAfterSpawn(spawnedReward, reward, holder, slotId, cooked));
        }
        else
        {
            Vector3 giftCenter = item.Center();
            photonView.RPC(nameof(PlayOpenEffectsRPC), RpcTarget.All, giftCenter);
            Item spawnedReward = PhotonNetwork.InstantiateItemRoom(
                reward.gameObject.name, giftCenter, Quaternion.identity, true).GetComponent<Item>();
            // In the dropped case the cooked state is applied right away to the spawned reward.
            if (cooked)
            {
                spawnedReward.cooking.FinishCooking();
            }
            PhotonNetwork.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Turns the spawned world item into an inventory item. After one frame it applies cooking and
    /// saves the item's data. It then destroys the world object, puts the prefab with that data
    /// into the slot, and syncs the inventory to other clients. Finally it tells the holder's owner
    /// that the pickup was accepted.
    /// </summary>
    private static IEnumerator EquipRewardAfterSpawn(Item reward, Item rewardPrefab, Character holder,
        byte slotId, bool cooked)
    {
        // Waiting one frame lets the new item finish its own setup before its data is read.
        yield return null;
        if (cooked)
        {
            reward.cooking.FinishCooking();
        }

        // The data is read before Destroy, since the slot is refilled from it afterwards.
        ItemInstanceData data = reward.data;
        PhotonNetwork.Destroy(reward.gameObject);
        holder.player.GetItemSlot(slotId).SetItem(rewardPrefab, data);
        InventorySyncData syncData = new InventorySyncData(holder.player.itemSlots, holder.player.backpackSlot, holder.player.tempFullSlot);
        holder.player.photonView.RPC(nameof(Player.SyncInventoryRPC), RpcTarget.Others,
            IBinarySerializable.ToManagedArray(syncData), false);
        holder.photonView.RPC(nameof(Character.OnPickupAccepted), holder.photonView.Owner, slotId);
    }

    [PunRPC]
    private void PlayOpenEffectsRPC(Vector3 position)
    {
        // Runs on every client. When nobody holds the box, the poof effect plays through the local
        // character.
        Character character = item.holderCharacter ?? Character.localCharacter;
        if (character != null)
        {
            character.PlayPoofVFX(position);
        }

        GiftItemRegistry.GiftVisualResources.PlayConfetti(position);
    }
}
