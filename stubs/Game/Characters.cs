// Stand-in for the game's characters: Character with its data, afflictions (statuses), held items, body parts, and the spawner (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak;
using Photon.Pun;
using UnityEngine;
using PhotonPlayer = Photon.Realtime.Player;

// A value that may be absent (hasValue 1 = present), as the game passes slot selections.
[Serializable]
public struct Optionable<T>
{
    public T value;
    public byte hasValue;
    public Optionable(T value, byte hasValue) { this.value = value; this.hasValue = hasValue; }
    public bool IsSome => hasValue != 0;
    public bool IsNone => hasValue == 0;
    public T Value => value;
    public static Optionable<T> Some(T value) => new Optionable<T>(value, 1);
    public static Optionable<T> None => new Optionable<T>(default(T), 0);
    public override string ToString() => IsSome ? "Some(" + value + ")" : "None";
}

public enum BodypartType { Hip = 0, Torso = 1, Head = 2, Hand_L = 3, Hand_R = 4, Foot_L = 5, Foot_R = 6 }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    Rigidbody rig;
    public Rigidbody Rig => rig != null ? rig : (rig = GetComponent<Rigidbody>());
}

[Serializable]
public class CharacterRefs
{
    public CharacterData data;
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public PhotonView view;
    public Bodypart hip;
    public Bodypart head;
    public List<Bodypart> bodyparts = new List<Bodypart>();
}

public class ThornSyncData
{
    public List<ushort> stuckThornIndices = new List<ushort>();
}

public class CharacterData : MonoBehaviour
{
    public bool dead, passedOut, fullyPassedOut, isGrounded = true, isClimbing, isRopeClimbing, isVineClimbing, isSprinting, isInFog;
    public bool isSkeleton;
    public float currentStamina = 1f, extraStamina, sinceGrounded, deathTimer;
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 avarageVelocity, avarageLastFrameVelocity;
    public Item currentItem;
    public int petrifyAmount;
    List<CheckpointFlag> checkpointFlags = new List<CheckpointFlag>();

    public void SetSkeleton(bool value) => isSkeleton = value;
    public void SetPetrify(int amount) => petrifyAmount = Mathf.Clamp(amount, 0, 100);
}

// The character's statuses (injury, hunger, cold...), one float each, 0..1; plus stuck thorns.
public class CharacterAfflictions : MonoBehaviourPun
{
    public enum STATUSTYPE { Injury = 0, Hunger = 1, Cold = 2, Poison = 3, Crab = 4, Curse = 5, Drowsy = 6, Weight = 7, Hot = 8, Thorns = 9 }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetNames(typeof(STATUSTYPE)).Length];
    public ThornSyncData thornData = new ThornSyncData();
    public int pushCount;

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
    public float statusSum => currentStatuses.Sum();

    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(amount);
        if (pushStatus) PushStatuses();
    }
    public void AddStatus(STATUSTYPE type, float amount, bool fromRPC = false) => SetStatus(type, GetCurrentStatus(type) + amount, !fromRPC);
    public void SubtractStatus(STATUSTYPE type, float amount, bool fromRPC = false) => SetStatus(type, GetCurrentStatus(type) - amount, !fromRPC);
    public void ClearAllStatus(bool excludeCurse = true, bool pushStatus = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!(excludeCurse && i == (int)STATUSTYPE.Curse)) currentStatuses[i] = 0f;
        if (pushStatus) PushStatuses();
    }
    // The game sends the statuses to the other clients here; offline there is nobody to send to.
    public void PushStatuses() => pushCount++;
    // Ends the ongoing poison effects (venom ticking over time); the stand-in holds none, and the Poison status stays.
    public void ClearPoisonAfflictions() { }

    [PunRPC]
    public void RPC_ApplyStatusesFromFloatArray(float[] deltas)
    {
        for (int i = 0; i < deltas.Length && i < currentStatuses.Length; i++) currentStatuses[i] = Mathf.Clamp01(currentStatuses[i] + deltas[i]);
    }

    public void AddThorn(int sourceViewID, ushort thornIndex, bool fromRPC)
    {
        if (!thornData.stuckThornIndices.Contains(thornIndex)) thornData.stuckThornIndices.Add(thornIndex);
    }

    [PunRPC]
    public void RemoveThornRPC(int thornIndex, bool fromRPC)
    {
        thornData.stuckThornIndices.Remove((ushort)thornIndex);
    }
}

// What the character holds: equipping a slot puts a live copy of the slot's item in the character's hands.
public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    Optionable<byte> currentSelectedSlot = Optionable<byte>.None;

    public void EquipSlot(Optionable<byte> slotID)
    {
        Unequip();
        currentSelectedSlot = slotID;
        Player player = character != null ? character.player : null;
        if (!slotID.IsSome || player == null) return;
        ItemSlot slot = slotID.Value < player.itemSlots.Length ? player.itemSlots[slotID.Value]
            : slotID.Value == 250 ? player.tempFullSlot : null;
        if (slot == null || slot.IsEmpty()) return;
        GameObject go = UnityEngine.Object.Instantiate(slot.prefab.gameObject, character.transform.position + Vector3.up, character.transform.rotation);
        go.transform.SetParent(character.transform, true);
        Item held = go.GetComponent<Item>();
        held.data = slot.data;
        held.itemState = ItemState.Held;
        held.holderCharacter = character;
        held.trueHolderCharacter = character;
        if (held.rig != null) held.rig.isKinematic = true;
        character.data.currentItem = held;
    }

    void Unequip()
    {
        Item held = character != null && character.data != null ? character.data.currentItem : null;
        if (held != null) UnityEngine.Object.Destroy(held.gameObject);
        if (character != null && character.data != null) character.data.currentItem = null;
        currentSelectedSlot = Optionable<byte>.None;
    }

    // Drops the item of a main slot on the ground in front of the character.
    public Item DropItemFromSlot(byte slotID)
    {
        Player player = character != null ? character.player : null;
        if (player == null || slotID >= player.itemSlots.Length || player.itemSlots[slotID].IsEmpty()) return null;
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) Unequip();
        ItemSlot slot = player.itemSlots[slotID];
        Item dropped = ItemDatabase.StandInSpawnItem(slot.prefab.itemID, character.transform.position + character.transform.forward, Quaternion.identity);
        if (dropped != null) { dropped.data = slot.data; dropped.itemState = ItemState.Ground; }
        slot.EmptyOut();
        return dropped;
    }
}

// A player's body in the level. Owned (PhotonView) by that player; the local one is Character.localCharacter.
public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public CharacterRefs refs = new CharacterRefs();
    public Player player;
    public bool warping;
    public Transform head;

    public Vector3 Center => refs != null && refs.hip != null ? refs.hip.transform.position : transform.position;
    public bool IsLocal => photonView != null && photonView.IsMine;
    public string characterName => photonView != null && photonView.Owner != null ? photonView.Owner.NickName : gameObject.name;

    void Awake()
    {
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public float GetMaxStamina() => Mathf.Max(0f, 1f - (refs.afflictions != null ? refs.afflictions.statusSum : 0f));
    public void SetExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(amount);
    public Bodypart GetBodypart(BodypartType type) => refs.bodyparts.FirstOrDefault(b => b != null && b.partType == type);

    void RecalculateLookDirections()
    {
        Quaternion q = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f);
        data.lookDirection = q * Vector3.forward;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        data.avarageVelocity = Vector3.zero;
        data.avarageLastFrameVelocity = Vector3.zero;
        if (refs.hip != null && refs.hip.Rig != null) refs.hip.Rig.linearVelocity = Vector3.zero;
        warping = false;
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentIndex)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.deathTimer = 0f;
        if (applyStatus && refs.afflictions != null) refs.afflictions.ClearAllStatus(false, true);
        data.currentStamina = GetMaxStamina();
        WarpPlayerRPC(position, true);
    }

    [PunRPC]
    public void RPCA_UnPassOut()
    {
        data.passedOut = false;
        data.fullyPassedOut = false;
    }

    [PunRPC]
    public void RPC_SyncPetrify(int amount) => data.SetPetrify(amount);

    public override string ToString() => "Character '" + characterName + "'";
}

// A character's scout report: where it went over the run (sent to others with the reconnect data).
public class CharacterStats : MonoBehaviour
{
    public List<EndScreen.TimelineInfo> timelineInfo = new List<EndScreen.TimelineInfo>();

    public class SyncData
    {
        public List<EndScreen.TimelineInfo> timelineInfo;
        public SyncData(List<EndScreen.TimelineInfo> timelineInfo) { this.timelineInfo = timelineInfo ?? new List<EndScreen.TimelineInfo>(); }
    }
}

// Keeps the remote copies of characters in step with their owners (offline every copy is the owner's own).
public static class CharacterSyncer
{
    public static int snapCount;
    public static void SnapToRemoteValues()
    {
        snapCount++;
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.data != null) c.data.avarageLastFrameVelocity = c.data.avarageVelocity;
    }
}

// Spawns the characters: the level builder calls SpawnMyPlayerCharacter (or StandInSpawn); players who join the room get one too.
// A remote player's character appears once that player's own game has loaded the level: RemoteSpawnDelay seconds later.
public class CharacterSpawner : MonoBehaviourPunCallbacks
{
    public static CharacterSpawner instance;
    public const float RemoteSpawnDelay = 2f;

    void Awake() => instance = this;

    // Players already in the room whose characters were not spawned with the local one get theirs too.
    void Start()
    {
        Vector3 near = Character.localCharacter != null ? Character.localCharacter.transform.position : transform.position;
        int i = 1;
        foreach (PhotonPlayer other in PhotonNetwork.PlayerListOthers)
            if (FindCharacter(other) == null) StartCoroutine(SpawnRemote(other, near + new Vector3(2f * i++, 0f, 0f)));
    }

    System.Collections.IEnumerator SpawnRemote(PhotonPlayer owner, Vector3 position)
    {
        yield return new WaitForSecondsRealtime(RemoteSpawnDelay);
        if (FindCharacter(owner) == null && PhotonNetwork.PlayerList.Contains(owner)) StandInSpawn(owner, position);
    }

    // The game's spawn of the local player's character at the spawn point (or spawnOverride + spawnOffset);
    // the stand-in also spawns the characters of the other players already in the room, beside it, once their games have loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMyPlayerCharacter(Transform spawnOverride = null, Vector3 spawnOffset = default(Vector3))
    {
        Vector3 position = (spawnOverride != null ? spawnOverride.position : transform.position) + spawnOffset;
        StandInSpawn(PhotonNetwork.LocalPlayer, position);
        int i = 1;
        foreach (PhotonPlayer other in PhotonNetwork.PlayerListOthers)
            if (FindCharacter(other) == null) StartCoroutine(SpawnRemote(other, position + new Vector3(2f * i++, 0f, 0f)));
    }

    public override void OnPlayerEnteredRoom(PhotonPlayer newPlayer)
    {
        if (FindCharacter(newPlayer) != null) return;
        Vector3 near = Character.localCharacter != null ? Character.localCharacter.transform.position : transform.position;
        StartCoroutine(SpawnRemote(newPlayer, near + new Vector3(2f, 0f, 2f)));
    }

    public override void OnPlayerLeftRoom(PhotonPlayer otherPlayer)
    {
        Character c = FindCharacter(otherPlayer);
        if (c != null) { if (c.player != null) Destroy(c.player.gameObject); Destroy(c.gameObject); }
    }

    public static Character FindCharacter(PhotonPlayer owner) =>
        Character.AllCharacters.FirstOrDefault(c => c != null && c.photonView != null && c.photonView.OwnerActorNr == owner.ActorNumber);

    // Creates a Player (inventory: 3 slots, a temp slot and a backpack slot) and its Character for the given
    // Photon player, both owned by it, at the position. With quicksave data installed, the player's saved
    // reconnect data places it.
    public static Character StandInSpawn(PhotonPlayer owner, Vector3 position)
    {
        ItemDatabase.Ensure();
        if (instance == null) new GameObject("CharacterSpawner").AddComponent<CharacterSpawner>();

        var playerGo = new GameObject("Player " + owner.NickName);
        PhotonView playerView = playerGo.AddComponent<PhotonView>();
        playerView.OwnerActorNr = owner.ActorNumber;
        Player player = playerGo.AddComponent<Player>();

        var charGo = new GameObject("Character [" + owner.NickName + "]");
        charGo.transform.position = position;
        PhotonView charView = charGo.AddComponent<PhotonView>();
        charView.OwnerActorNr = owner.ActorNumber;
        CharacterData data = charGo.AddComponent<CharacterData>();
        CharacterAfflictions afflictions = charGo.AddComponent<CharacterAfflictions>();
        CharacterItems items = charGo.AddComponent<CharacterItems>();
        Character character = charGo.AddComponent<Character>();
        character.data = data;
        character.refs.data = data;
        character.refs.afflictions = afflictions;
        character.refs.items = items;
        character.refs.view = charView;
        afflictions.character = character;
        items.character = character;
        character.refs.hip = AddBodypart(charGo, BodypartType.Hip, new Vector3(0f, 0f, 0f), true);
        character.refs.head = AddBodypart(charGo, BodypartType.Head, new Vector3(0f, 0.8f, 0f), false);
        character.refs.bodyparts.Add(character.refs.hip);
        character.refs.bodyparts.Add(character.refs.head);
        character.head = character.refs.head.transform;
        character.player = player;
        player.character = character;

        if (owner.IsLocal)
        {
            Character.localCharacter = character;
            Player.localPlayer = player;
        }

        // Default inventory: some food and a flare.
        if (ItemDatabase.TryGetItem(ItemDatabase.AirlineFood, out Item food)) player.itemSlots[0].SetItem(food, NewData(food));
        if (ItemDatabase.TryGetItem(ItemDatabase.Flare, out Item flare)) player.itemSlots[1].SetItem(flare, NewData(flare));

        if (Quicksave.ShouldUseSaveData && Quicksave.TryGetReconnectData(owner.UserId, out ReconnectData saved) && saved.isValid)
            saved.ApplyTo(character);

        Debug.Log("[CharacterSpawner] Spawned '" + owner.NickName + "' (actor " + owner.ActorNumber + ") at " + character.transform.position + ".");
        return character;
    }

    static ItemInstanceData NewData(Item prefab)
    {
        ItemInstanceData d = ItemInstanceDataHandler.CreateNew();
        prefab.InitData(d);
        return d;
    }

    static Bodypart AddBodypart(GameObject character, BodypartType type, Vector3 localPosition, bool rigidbody)
    {
        var go = new GameObject(type.ToString());
        go.transform.SetParent(character.transform, false);
        go.transform.localPosition = localPosition;
        if (rigidbody) go.AddComponent<Rigidbody>();
        Bodypart part = go.AddComponent<Bodypart>();
        part.partType = type;
        return part;
    }

    // Prefabs the game instantiates over the network besides items.
    internal static void RegisterPrefabs()
    {
        GameObject zombie = StandInHost.NewPrefab("MushroomZombie_Player", typeof(PhotonView), typeof(MushroomZombie));
        if (PhotonNetwork.PrefabPool is DefaultPool pool) pool.ResourceCache["MushroomZombie_Player"] = zombie;
        StandInHost.Resources["MushroomZombie_Player"] = zombie;
    }
}
