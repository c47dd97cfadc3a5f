// Stand-in for the game's item types (Item, ItemComponent, ItemCooking, ItemDatabase, LootData, SpawnPool, ...): plain holders with the acts the plug-in hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState { Ground, Held }

public interface IInteractible { }

public class Item : MonoBehaviourPun, IInteractible
{
    [Flags]
    public enum ItemTags { None = 0, Berry = 1, Mushroom = 2, PackagedFood = 4, Consumable = 8, card = 16 }

    [Serializable]
    public class ItemUIData
    {
        public string itemName;
        public Texture2D icon;
        public string mainInteractPrompt;
        public bool canPocket = true, canBackpack = true;
        public Texture2D GetIcon() => icon;
    }

    public static readonly int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");
    public ushort itemID;
    public ItemTags itemTags;
    public ItemUIData UIData = new();
    public int totalUses;
    public float mass = 1f, usingTimePrimary;
    public Vector3 defaultPos;
    public ItemState itemState;
    public Character holderCharacter;
    public ItemInstanceData data;
    public Optionable<(byte, BackpackReference)> backpackReference;
    public event Action OnPrimaryFinishedCast;

    public ItemCooking cooking => GetComponent<ItemCooking>();

    // A fresh item gets its own data, with a full uses counter when it has uses.
    private void Awake()
    {
        data ??= new ItemInstanceData(Guid.NewGuid());
        if (totalUses > 0 && !HasData(DataEntryKey.ItemUses))
        {
            var uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            uses.HasData = true;
            uses.Value = totalUses;
        }
    }

    public Vector3 Center() => HelperFunctions.GetTotalBounds(gameObject).center;

    public bool HasData(DataEntryKey key) => data != null && data.data.ContainsKey(key);

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        data ??= new ItemInstanceData(Guid.NewGuid());
        return data.TryGetDataEntry(key, out T value) ? value : data.RegisterNewEntry<T>(key);
    }

    public string GetName()
    {
        string key = "NAME_" + UIData.itemName;
        string text = LocalizedText.GetText(key);
        return text == key ? UIData.itemName : text;
    }

    public string GetItemName(ItemInstanceData instanceData = null) => GetName();

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        foreach (ItemComponent component in GetComponents<ItemComponent>()) component.OnInstanceDataSet();
    }

    // The master puts the item into the character's first free slot and removes it from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character == null || character.player == null || !character.player.AddItem(itemID, data, out byte slotID))
        {
            if (characterView != null) photonView.RPC(nameof(DenyPickupRPC), characterView.Owner);
            return;
        }
        character.photonView.RPC(nameof(Character.OnPickupAccepted), characterView.Owner, slotID);
        PhotonNetwork.Destroy(gameObject);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DenyPickupRPC() => gameObject.SetActive(true);

    // Eating or using the item up: it leaves the holder's slot and the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume(int consumerID)
    {
        if (holderCharacter != null && holderCharacter.player != null)
        {
            CharacterItems items = holderCharacter.refs.items;
            holderCharacter.player.EmptySlot(items.currentSelectedSlot, true);
            items.EquipSlot(Optionable<byte>.None);
        }
        PhotonNetwork.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary() => OnPrimaryFinishedCast?.Invoke();

    // Secondary uses have no effect of their own in the stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastSecondary() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HoverEnter()
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetFloat(PROPERTY_INTERACTABLE, 1f);
            renderer.SetPropertyBlock(block);
        }
    }

    public void SetKinematicNetworked(bool value) => SetKinematicNetworked(value, transform.position, transform.rotation);

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation) =>
        photonView.RPC(nameof(SetKinematicRPC), RpcTarget.All, value, position, rotation);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        if (TryGetComponent(out Rigidbody body)) body.isKinematic = value;
        transform.SetPositionAndRotation(position, rotation);
    }

    // Taking the item out of a backpack empties the backpack slot it came from.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearDataFromBackpack()
    {
        if (backpackReference.IsNone) return;
        (byte slotID, BackpackReference backpack) = backpackReference.Value;
        backpack.GetData()?.itemSlots[slotID].EmptyOut();
        backpackReference = Optionable<(byte, BackpackReference)>.None;
    }

    // Feeding, its end and a throw are moments the game reacts to with animation and effects only.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendFeedDataRPC(int giverID, int receiverID, ushort feedItemID, float totalItemTime) { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFeedDataRPC(int giverID) { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetThrownData(int characterID) => itemState = ItemState.Ground;
}

public abstract class ItemComponent : MonoBehaviourPun
{
    public Item item;
    public virtual void Awake() => item = GetComponent<Item>();
    public abstract void OnInstanceDataSet();
}

public class ItemCooking : ItemComponent
{
    public bool ignoreDefaultCookBehavior;
    public int timesCookedLocal;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCooking() => FinishCookingImpl();

    // One more round of cooking; an item with its own cook behaviour keeps its cooked amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FinishCookingImpl()
    {
        timesCookedLocal++;
        if (!ignoreDefaultCookBehavior) item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value++;
    }

    public override void OnInstanceDataSet() { }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new();
    public Dictionary<ushort, Item> itemLookup = new();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        return Instance != null && Instance.itemLookup.TryGetValue(itemID, out item) && item != null;
    }

    public static bool TryGetItem(string prefabName, out Item item)
    {
        item = Instance != null ? Instance.Objects.Find(i => i != null && i.gameObject.name == prefabName) : null;
        return item != null;
    }
}

[Flags]
public enum SpawnPool
{
    None = 0, Nothing = 1, SnowGlobeBelieverMisc = 1 << 3, CalderaMisc = 1 << 5,
    Shore = 1 << 10, ItemBoxLegendary = 1 << 13, Clown = 1 << 24
}

// Where an item can spawn; the pools are read from the items in the database.
public class LootData : MonoBehaviour
{
    public SpawnPool spawnLocations;

    public static List<Item> GetAllItemsInPool(SpawnPool pool) =>
        ItemDatabase.Instance == null ? new List<Item>() : ItemDatabase.Instance.Objects
            .Where(i => i != null && i.TryGetComponent(out LootData loot) && (loot.spawnLocations & pool) != 0).ToList();

    public static List<GameObject> GetRandomItems(SpawnPool pool, int count, bool canRepeat, GameObject fallback)
    {
        List<GameObject> candidates = GetAllItemsInPool(pool).Select(i => i.gameObject).ToList();
        var result = new List<GameObject>(count);
        for (int i = 0; i < count; i++)
        {
            if (candidates.Count == 0)
            {
                if (fallback != null) result.Add(fallback);
                continue;
            }
            int index = UnityEngine.Random.Range(0, candidates.Count);
            result.Add(candidates[index]);
            if (!canRepeat) candidates.RemoveAt(index);
        }
        return result;
    }
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask => LayerMask.GetMask("Terrain", "Map");
    public static LayerMask CharacterMask => LayerMask.GetMask("Character");
    public static LayerMask CharacterAndDefaultMask => LayerMask.GetMask("Character", "Default");

    // The renderers' world bounds together; an object without renderers is a point at its position.
    public static Bounds GetTotalBounds(GameObject gameObject)
    {
        Bounds? total = null;
        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            Bounds b = renderer.bounds;
            if (total is Bounds t) { t.Encapsulate(b); total = t; }
            else total = b;
        }
        return total ?? new Bounds(gameObject.transform.position, Vector3.zero);
    }
}
