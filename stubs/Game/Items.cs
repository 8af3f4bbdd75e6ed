// Stand-in for the game's items: Item, item slots, backpacks, per-item instance data, the item database (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum DataEntryKey
{
    None = 0, UsesRemaining = 1, ItemUsed = 2, Consumed = 3, CookedAmount = 4, BackpackData = 5, Color = 6, FlareLit = 7,
    FuelSeconds = 8, PetterItemUsesLeft = 9, Remainingspray = 10, ScreamTime = 11, SpawnedBees = 12
}

public abstract class DataEntryValue
{
    public override string ToString() => GetType().Name;
}
public class IntItemData : DataEntryValue { public int Value; public override string ToString() => Value.ToString(); }
public class FloatItemData : DataEntryValue { public float Value; public override string ToString() => Value.ToString(); }
public class BoolItemData : DataEntryValue { public bool Value; public override string ToString() => Value.ToString(); }
public class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; public override string ToString() => HasData ? Value.ToString() : "none"; }
public class OptionableBoolItemData : DataEntryValue { public bool HasData; public bool Value; public override string ToString() => HasData ? Value.ToString() : "none"; }
public class ColorItemData : DataEntryValue { public Color Value = Color.white; public override string ToString() => Value.ToString(); }

// The slots of a backpack, kept in the backpack's instance data.
public class BackpackData : DataEntryValue
{
    public const int SlotCount = 4;
    public ItemSlot[] itemSlots;
    public void Init()
    {
        itemSlots = new ItemSlot[SlotCount];
        for (int i = 0; i < SlotCount; i++) itemSlots[i] = new ItemSlot((byte)i);
    }
    public void AddItem(Item prefab, ItemInstanceData data, byte slotID)
    {
        if (itemSlots == null || itemSlots.Length == 0) Init();
        itemSlots[slotID].SetItem(prefab, data);
    }
}

// Per-item state (uses left, lit, colour, backpack contents...) keyed by DataEntryKey; identified by a guid.
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData() { }
    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool HasData(DataEntryKey key) => data != null && data.ContainsKey(key);
    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = null;
        if (data != null && data.TryGetValue(key, out DataEntryValue raw) && raw is T typed) { value = typed; return true; }
        return false;
    }
    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var entry = new T();
        RegisterEntry(key, entry);
        return entry;
    }
    public void RegisterEntry(DataEntryKey key, DataEntryValue value)
    {
        if (data == null) data = new Dictionary<DataEntryKey, DataEntryValue>();
        data[key] = value;
    }
    public override string ToString() => "ItemInstanceData " + guid + " {" + string.Join(", ", (data ?? new Dictionary<DataEntryKey, DataEntryValue>()).Select(kv => kv.Key + "=" + kv.Value)) + "}";
}

// All live instance data by guid (the game syncs inventories by guid).
public static class ItemInstanceDataHandler
{
    static readonly Dictionary<Guid, ItemInstanceData> all = new Dictionary<Guid, ItemInstanceData>();
    public static void AddInstanceData(ItemInstanceData data) { if (data != null) all[data.guid] = data; }
    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData data) => all.TryGetValue(guid, out data);
    public static ItemInstanceData CreateNew()
    {
        var data = new ItemInstanceData(Guid.NewGuid());
        AddInstanceData(data);
        return data;
    }
}

public enum ItemState { Ground = 0, Held = 1, InBackpack = 2 }

[Serializable]
public class ItemUIData
{
    public string itemName;
}

// One inventory slot: the item's prefab (from ItemDatabase) and its instance data.
[Serializable]
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot() { }
    public ItemSlot(byte slotID) { itemSlotID = slotID; }

    public bool IsEmpty() => prefab == null;
    public void EmptyOut() { prefab = null; data = null; }
    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData ?? ItemInstanceDataHandler.CreateNew();
    }
    public override string ToString() => IsEmpty() ? "Empty slot " + itemSlotID : "Slot " + itemSlotID + ": " + prefab.GetName();
}

[Serializable]
public class BackpackSlot : ItemSlot
{
    public enum BackpackType : byte { None = 0, Hiking = 1 }
    public BackpackType backpackType;
    public BackpackSlot() : base(3) { }
    public BackpackSlot(byte slotID) : base(slotID) { }
}

[RequireComponent(typeof(PhotonView))]
public class Item : MonoBehaviourPun
{
    public ushort itemID = ushort.MaxValue;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public ItemState itemState = ItemState.Ground;
    public Rigidbody rig;
    public Character holderCharacter;
    public Character trueHolderCharacter;
    public int pickupDeniedCount;
    [SerializeField] internal int totalUses = -1;

    public string GetName() => UIData != null && !string.IsNullOrEmpty(UIData.itemName) ? UIData.itemName : gameObject.name;

    protected virtual void Awake()
    {
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (data == null) data = ItemInstanceDataHandler.CreateNew();
        InitData(data);
    }

    // Default entries of a fresh item (uses left for consumables).
    internal void InitData(ItemInstanceData d)
    {
        if (totalUses > 0 && !d.HasData(DataEntryKey.UsesRemaining))
            d.RegisterEntry(DataEntryKey.UsesRemaining, new OptionableIntItemData { HasData = true, Value = totalUses });
    }

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        if (photonView != null) photonView.RPC("SetKinematicRPC", RpcTarget.All, value, position, rotation);
        else SetKinematicRPC(value, position, rotation);
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rig != null)
        {
            rig.isKinematic = value;
            if (value) { rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; }
        }
    }

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        ItemInstanceDataHandler.AddInstanceData(instanceData);
    }

    public void SetUseRemainingPercentage(float percentage)
    {
        if (data == null) data = ItemInstanceDataHandler.CreateNew();
        if (data.TryGetDataEntry(DataEntryKey.Remainingspray, out FloatItemData entry)) entry.Value = percentage;
        else data.RegisterNewEntry<FloatItemData>(DataEntryKey.Remainingspray).Value = percentage;
    }

    // Uses the item once: one use less (consumed at zero).
    public void StandInUseOnce()
    {
        if (data != null && data.TryGetDataEntry(DataEntryKey.UsesRemaining, out OptionableIntItemData uses) && uses.HasData && uses.Value > 0)
        {
            uses.Value--;
            if (uses.Value == 0) data.RegisterNewEntry<BoolItemData>(DataEntryKey.Consumed).Value = true;
        }
        if (!data.HasData(DataEntryKey.ItemUsed)) data.RegisterNewEntry<BoolItemData>(DataEntryKey.ItemUsed).Value = true;
    }

    // A character asks to pick this item up: it goes into the first free main slot of the character's player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        Player player = character != null ? character.player : null;
        if (player == null || itemState != ItemState.Ground) return;
        ItemSlot free = player.itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (free == null || !ItemDatabase.TryGetItem(itemID, out Item prefab)) return;
        free.SetItem(prefab, data);
        Debug.Log("[Item] '" + character.characterName + "' picked up " + GetName() + " into slot " + free.itemSlotID + ".");
        if (PhotonNetwork.InRoom && photonView != null) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [PunRPC]
    public void DenyPickupRPC()
    {
        pickupDeniedCount++;
        Debug.Log("[Item] Pickup of " + GetName() + " was denied.");
    }

    public override string ToString() => GetName() + " (" + itemID + ")";
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Hiking;

    protected override void Awake()
    {
        base.Awake();
        if (!data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bd)) data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData).Init();
    }
}

// A flare lights once used (ItemUsed set) and then burns with its colour.
public class Flare : MonoBehaviour
{
    public Color flareColor = Color.red;
    Item item;

    void Awake() => item = GetComponent<Item>();

    void Update()
    {
        ItemInstanceData d = item != null ? item.data : null;
        if (d == null) return;
        bool used = d.TryGetDataEntry(DataEntryKey.ItemUsed, out BoolItemData u) && u.Value;
        bool lit = d.TryGetDataEntry(DataEntryKey.FlareLit, out BoolItemData l) && l.Value;
        if (used && !lit)
        {
            if (l != null) l.Value = true; else d.RegisterNewEntry<BoolItemData>(DataEntryKey.FlareLit).Value = true;
            if (d.TryGetDataEntry(DataEntryKey.Color, out ColorItemData c)) flareColor = c.Value;
        }
    }
}

// The bugle's sound: RPC_StartToot / RPC_EndToot switch it, UpdateTooting plays it each frame.
public class BugleSFX : MonoBehaviourPun
{
    public bool hold;
    public float currentPitch;
    public int tootCount;
    public float tootedSeconds;

    void Update() => UpdateTooting();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTooting()
    {
        if (hold) tootedSeconds += Time.deltaTime;
    }

    [PunRPC]
    public void RPC_StartToot(int clip, float pitch)
    {
        hold = true;
        currentPitch = pitch;
        tootCount++;
    }

    [PunRPC]
    public void RPC_EndToot() => hold = false;
}

// The item prefabs of the game, by id; they are also registered for PhotonNetwork.Instantiate under "0_Items/<name>".
public static class ItemDatabase
{
    public const ushort AirlineFood = 1, Flare = 2, Bugle = 3, RopeSpool = 4, Backpack = 5, Marshmallow = 6, ChainShooter = 7;
    static readonly Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();

    public static IEnumerable<Item> AllItems { get { Ensure(); return items.Values; } }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        Ensure();
        return items.TryGetValue(itemID, out item) && item != null;
    }

    // Instantiates an item into the current scene (networked in a room, as the game does).
    public static Item StandInSpawnItem(ushort itemID, Vector3 position, Quaternion rotation)
    {
        if (!TryGetItem(itemID, out Item prefab)) return null;
        GameObject go = PhotonNetwork.InRoom ? PhotonNetwork.Instantiate("0_Items/" + prefab.gameObject.name, position, rotation)
                                              : UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
        return go != null ? go.GetComponent<Item>() : null;
    }

    internal static void Ensure()
    {
        if (items.Count > 0) return;
        Add(AirlineFood, "Airline Food", typeof(Item), 2);
        Add(Flare, "Flare", typeof(Item), 1, typeof(Flare));
        Add(Bugle, "Bugle", typeof(Item), -1, typeof(BugleSFX), typeof(AudioSource));
        Add(RopeSpool, "RopeSpool", typeof(Item), -1);
        Add(Backpack, "Backpack", typeof(global::Backpack), -1);
        Add(Marshmallow, "Marshmallow", typeof(Item), 1);
        Add(ChainShooter, "ChainShooter", typeof(Item), 3, typeof(RopeShooter));
        CharacterSpawner.RegisterPrefabs();
    }

    static void Add(ushort id, string name, Type itemType, int uses, params Type[] extra)
    {
        var types = new List<Type> { typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), itemType };
        types.AddRange(extra);
        GameObject go = StandInHost.NewPrefab(name, types.ToArray());
        Item item = (Item)go.GetComponent(itemType);
        item.itemID = id;
        item.UIData = new ItemUIData { itemName = name };
        item.totalUses = uses;
        item.rig = go.GetComponent<Rigidbody>();
        items[id] = item;
        if (PhotonNetwork.PrefabPool is DefaultPool pool) pool.ResourceCache["0_Items/" + name] = go;
        StandInHost.Resources["0_Items/" + name] = go;
    }
}

// A behaviour belonging to an item (on the item's object).
public abstract class ItemComponent : MonoBehaviourPun
{
    public Item item;
    protected virtual void Awake() { if (item == null) item = GetComponent<Item>(); }
}

// The chain launcher: its ammo is the item's uses left.
public class RopeShooter : ItemComponent
{
    public int Ammo
    {
        get => item != null && item.data != null && item.data.TryGetDataEntry(DataEntryKey.UsesRemaining, out OptionableIntItemData u) && u.HasData ? u.Value : 0;
        set
        {
            if (item == null) return;
            if (item.data == null) item.data = ItemInstanceDataHandler.CreateNew();
            if (item.data.TryGetDataEntry(DataEntryKey.UsesRemaining, out OptionableIntItemData u)) { u.HasData = true; u.Value = value; }
            else item.data.RegisterEntry(DataEntryKey.UsesRemaining, new OptionableIntItemData { HasData = true, Value = value });
        }
    }
}

// A ghost ball hazard: a floating orb that drifts toward the nearest living character.
public class GhostBall : MonoBehaviour
{
    public float speed = 1f;
    public float traveled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Character target = Character.AllCharacters.Where(c => c != null && c.data != null && !c.data.dead)
            .OrderBy(c => (c.Center - transform.position).sqrMagnitude).FirstOrDefault();
        if (target == null) return;
        Vector3 step = Vector3.MoveTowards(transform.position, target.Center, speed * Time.deltaTime) - transform.position;
        transform.position += step;
        traveled += step.magnitude;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate() { }
}

// A zombie grown from a dead player's character (RPC_Arise links it); NPC zombies have no source character.
public class MushroomZombie : MonoBehaviourPun
{
    public bool isNPCZombie;
    Character spawnedFromCharacter;

    [PunRPC]
    public void RPC_Arise(int characterViewID)
    {
        PhotonView view = PhotonView.Find(characterViewID);
        spawnedFromCharacter = view != null ? view.GetComponent<Character>() : null;
        isNPCZombie = spawnedFromCharacter == null;
        if (spawnedFromCharacter != null) transform.position = spawnedFromCharacter.Center;
    }
}
