// Stand-in for the game's item data and inventory types (ItemInstanceData, DataEntryKey, item data values, slots, backpacks, their serialization) and Zorro.Core's Optionable and singletons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Object = UnityEngine.Object;

public enum DataEntryKey : byte { ItemUses, CookedAmount, Backpack, UseRemainingPercentage, RemainingUses }

public abstract class DataEntryValue : IBinarySerializable
{
    public abstract void Serialize(BinaryWriter writer);
    public abstract void Deserialize(BinaryReader reader);

    private static readonly Type[] Kinds = { typeof(IntItemData), typeof(OptionableIntItemData), typeof(FloatItemData), typeof(BackpackData) };
    internal byte Kind => (byte)Array.IndexOf(Kinds, GetType());
    internal static DataEntryValue Create(byte kind) => (DataEntryValue)Activator.CreateInstance(Kinds[kind]);
}

public class IntItemData : DataEntryValue
{
    public int Value;
    public override void Serialize(BinaryWriter writer) => writer.Write(Value);
    public override void Deserialize(BinaryReader reader) => Value = reader.ReadInt32();
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
    public override void Serialize(BinaryWriter writer) { writer.Write(HasData); writer.Write(Value); }
    public override void Deserialize(BinaryReader reader) { HasData = reader.ReadBoolean(); Value = reader.ReadInt32(); }
}

public class FloatItemData : DataEntryValue
{
    public float Value;
    public override void Serialize(BinaryWriter writer) => writer.Write(Value);
    public override void Deserialize(BinaryReader reader) => Value = reader.ReadSingle();
}

public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = Enumerable.Range(0, 4).Select(i => new ItemSlot((byte)i)).ToArray();

    public void AddItem(Item prefab, ItemInstanceData data, byte slotID) => itemSlots[slotID].SetItem(prefab, data);

    public override void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)itemSlots.Length);
        foreach (ItemSlot slot in itemSlots) slot.Serialize(writer);
    }

    public override void Deserialize(BinaryReader reader)
    {
        itemSlots = new ItemSlot[reader.ReadByte()];
        for (int i = 0; i < itemSlots.Length; i++) (itemSlots[i] = new ItemSlot((byte)i)).Deserialize(reader);
    }
}

public class ItemInstanceData : IBinarySerializable
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new();

    public ItemInstanceData(Guid guid) => this.guid = guid;

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var value = new T();
        data[key] = value;
        return value;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue entry) ? entry as T : null;
        return value != null;
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write(guid.ToByteArray());
        writer.Write((byte)data.Count);
        foreach (var (key, value) in data)
        {
            writer.Write((byte)key);
            writer.Write(value.Kind);
            value.Serialize(writer);
        }
    }

    public void Deserialize(BinaryReader reader)
    {
        guid = new Guid(reader.ReadBytes(16));
        data = new();
        for (int count = reader.ReadByte(); count > 0; count--)
        {
            var key = (DataEntryKey)reader.ReadByte();
            DataEntryValue value = DataEntryValue.Create(reader.ReadByte());
            value.Deserialize(reader);
            data[key] = value;
        }
    }
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
    public byte itemSlotID;

    public ItemSlot(byte slotID) => itemSlotID = slotID;

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item item, ItemInstanceData instanceData)
    {
        prefab = item;
        data = instanceData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    // The prefab travels as its item id, 65535 for an empty slot.
    internal void Serialize(BinaryWriter writer)
    {
        writer.Write(prefab != null ? prefab.itemID : ushort.MaxValue);
        writer.Write(data != null);
        data?.Serialize(writer);
    }

    internal void Deserialize(BinaryReader reader)
    {
        ushort itemID = reader.ReadUInt16();
        prefab = itemID != ushort.MaxValue && ItemDatabase.TryGetItem(itemID, out Item item) ? item : null;
        data = null;
        if (reader.ReadBoolean()) (data = new ItemInstanceData(Guid.Empty)).Deserialize(reader);
    }
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { MagicBackpack }
    public BackpackSlot(byte slotID) : base(slotID) { }
}

// Names the object whose data holds a backpack: an item lying in the world or a player wearing one.
public struct BackpackReference
{
    public enum BackpackType { JungleBackpack }
    public BackpackType type;
    public PhotonView view;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BackpackData GetData() =>
        GetItemInstanceData() is { } data && data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData backpack) ? backpack : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemInstanceData GetItemInstanceData()
    {
        if (view == null) return null;
        if (view.TryGetComponent(out Item item)) return item.data;
        return view.TryGetComponent(out Player player) ? player.backpackSlot.data : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOnMyBack() => view != null && view.TryGetComponent(out Character character) && character.IsLocal;
}

// The backpack worn on a character's back: which items it shows is kept, nothing is drawn.
public class BackpackOnBackVisuals : MonoBehaviour
{
    public int slotCount = 4;
    public BackpackSlot.BackpackType backpackType;
    public bool viewActive;
    public Item[] shownItems = Array.Empty<Item>();

    public void SetViewActive(bool active) => viewActive = active;

    // Pockets are colliders for stashing by hand, which the stand-in does not simulate.
    public void RefreshPocketBehaviors() { }

    public void RefreshVisuals()
    {
        shownItems = GetBackpackData()?.itemSlots.Select(slot => slot.prefab).ToArray() ?? Array.Empty<Item>();
        RefreshCooking();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BackpackData GetBackpackData()
    {
        Player player = GetComponentInParent<Player>();
        return player != null && player.backpackSlot.data != null
            && player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData data) ? data : null;
    }

    // Cooking shows on the items' meshes only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshCooking() { }
}

// One slice of the backpack wheel: a storage slot, the stash slice, the wear slice or the fuel slice.
public class BackpackWheelSlice : MonoBehaviour
{
    public bool isBackpackWear, jetpackFuelSlice, stashSlice;
    public byte backpackSlot;
    private BackpackReference backpack;

    public bool canInteract
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (isBackpackWear || jetpackFuelSlice) return false;
            if (stashSlice) return true;
            BackpackData data = backpack.GetData();
            return data != null && backpackSlot < data.itemSlots.Length && !data.itemSlots[backpackSlot].IsEmpty();
        }
    }
}

public class InventorySyncData : IBinarySerializable
{
    public ItemSlot[] slots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        this.slots = slots;
        this.backpackSlot = backpackSlot;
        this.tempFullSlot = tempFullSlot;
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)slots.Length);
        foreach (ItemSlot slot in slots.Append(backpackSlot).Append(tempFullSlot)) slot.Serialize(writer);
    }
}

// The network layer's custom type for item data: its bytes.
public static class CustomTypeRPCSerialization
{
    internal static byte[] SerializeItemData(ItemInstanceData data) => IBinarySerializable.ToManagedArray(data);

    internal static ItemInstanceData DeserializeItemData(byte[] bytes)
    {
        var data = new ItemInstanceData(Guid.Empty);
        using var reader = new BinaryReader(new MemoryStream(bytes));
        data.Deserialize(reader);
        return data;
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }
    }
}

namespace Zorro.Core
{
    public readonly struct Optionable<T>
    {
        public bool IsSome { get; }
        public T Value { get; }
        public bool IsNone => !IsSome;
        private Optionable(T value) { IsSome = true; Value = value; }
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new(value);
    }

    // The one live object of a type, unless one was set.
    public class Singleton<T> : MonoBehaviour where T : Object
    {
        private static T instance;
        public static T Instance { get => (Object)instance ? instance : instance = FindFirstObjectByType<T>(); set => instance = value; }
    }

    // An asset found among the loaded objects, unless one was set.
    public class SingletonAsset<T> : ScriptableObject where T : Object
    {
        private static T instance;
        public static T Instance { get => (Object)instance ? instance : instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(); set => instance = value; }
    }

    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : Object
    {
        private static T instance;
        public static T Instance { get => (Object)instance ? instance : instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(); set => instance = value; }
    }
}
