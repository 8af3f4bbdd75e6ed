// Stand-in for the game's quicksave bridge (Peak.Quicksave) and per-player reconnect data (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core.Serizalization;

// A player's state as the game keeps it to put a (re)joining player back: position, life, statuses, inventory.
public struct ReconnectData
{
    public bool isValid;
    public Vector3 position;
    public bool dead;
    public bool fullyPassedOut;
    public bool isSkeleton;
    public float deathTimer;
    public Segment mapSegment;
    public Segment lastRevivedSegment;
    public float[] currentStatuses;
    public float extraStamina;
    public int petrify;
    public ThornSyncData thornState;
    public byte equippedSlot;
    public InventorySyncData inventorySyncData;
    public CharacterStats.SyncData scoutReport;

    public byte[] Serialize()
    {
        var s = new BinarySerializer();
        s.WriteBool(isValid);
        s.WriteVector3(position);
        s.WriteBool(dead);
        s.WriteBool(fullyPassedOut);
        s.WriteBool(isSkeleton);
        s.WriteFloat(deathTimer);
        s.WriteByte((byte)mapSegment);
        s.WriteByte((byte)lastRevivedSegment);
        float[] statuses = currentStatuses ?? new float[0];
        s.WriteInt(statuses.Length);
        foreach (float f in statuses) s.WriteFloat(f);
        s.WriteFloat(extraStamina);
        s.WriteInt(petrify);
        List<ushort> thorns = thornState?.stuckThornIndices ?? new List<ushort>();
        s.WriteInt(thorns.Count);
        foreach (ushort t in thorns) s.WriteUshort(t);
        s.WriteByte(equippedSlot);
        s.WriteBytes(IBinarySerializable.ToManagedArray(inventorySyncData));
        List<EndScreen.TimelineInfo> timeline = scoutReport?.timelineInfo ?? new List<EndScreen.TimelineInfo>();
        s.WriteInt(timeline.Count);
        foreach (EndScreen.TimelineInfo t in timeline) { s.WriteFloat(t.time); s.WriteVector3(t.position); s.WriteBool(t.died); s.WriteBool(t.revived); }
        return s.ToArray();
    }

    public static ReconnectData Deserialize(byte[] bytes)
    {
        var d = new BinaryDeserializer(bytes);
        var r = new ReconnectData();
        r.isValid = d.ReadBool();
        r.position = d.ReadVector3();
        r.dead = d.ReadBool();
        r.fullyPassedOut = d.ReadBool();
        r.isSkeleton = d.ReadBool();
        r.deathTimer = d.ReadFloat();
        r.mapSegment = (Segment)d.ReadByte();
        r.lastRevivedSegment = (Segment)d.ReadByte();
        r.currentStatuses = new float[d.ReadInt()];
        for (int i = 0; i < r.currentStatuses.Length; i++) r.currentStatuses[i] = d.ReadFloat();
        r.extraStamina = d.ReadFloat();
        r.petrify = d.ReadInt();
        r.thornState = new ThornSyncData();
        int n = d.ReadInt();
        for (int i = 0; i < n; i++) r.thornState.stuckThornIndices.Add(d.ReadUShort());
        r.equippedSlot = d.ReadByte();
        r.inventorySyncData = IBinarySerializable.GetFromManagedArray<InventorySyncData>(d.ReadBytes());
        var timeline = new List<EndScreen.TimelineInfo>();
        int count = d.ReadInt();
        for (int i = 0; i < count; i++) timeline.Add(new EndScreen.TimelineInfo { time = d.ReadFloat(), position = d.ReadVector3(), died = d.ReadBool(), revived = d.ReadBool() });
        r.scoutReport = new CharacterStats.SyncData(timeline);
        return r;
    }

    // Puts a freshly spawned character into this saved state.
    public void ApplyTo(Character character)
    {
        character.WarpPlayerRPC(position, false);
        character.data.dead = dead;
        character.data.fullyPassedOut = fullyPassedOut;
        character.data.passedOut = fullyPassedOut;
        character.data.deathTimer = deathTimer;
        character.data.SetSkeleton(isSkeleton);
        character.data.SetPetrify(petrify);
        character.SetExtraStamina(extraStamina);
        CharacterAfflictions afflictions = character.refs.afflictions;
        if (currentStatuses != null)
            for (int i = 0; i < currentStatuses.Length && i < afflictions.currentStatuses.Length; i++) afflictions.currentStatuses[i] = Mathf.Clamp01(currentStatuses[i]);
        afflictions.thornData.stuckThornIndices = new List<ushort>(thornState?.stuckThornIndices ?? new List<ushort>());
        Player player = character.player;
        if (player != null && inventorySyncData.slots != null)
        {
            for (int i = 0; i < player.itemSlots.Length && i < inventorySyncData.slots.Length; i++) inventorySyncData.slots[i].ApplyTo(player.itemSlots[i]);
            inventorySyncData.tempSlot.ApplyTo(player.tempFullSlot);
            inventorySyncData.backpackSlot.ApplyTo(player.backpackSlot);
            player.backpackSlot.backpackType = inventorySyncData.backpackType;
        }
        if (equippedSlot != 255) character.refs.items.EquipSlot(Optionable<byte>.Some(equippedSlot));
    }
}

namespace Peak
{
    // The game's own quicksave: a pending SaveData (run progress plus one record per player, keyed by hashed user id)
    // that the next level load uses when ShouldUseSaveData is set.
    public static class Quicksave
    {
        public enum LobbyMode { NormalLobby = 0, OfflineLobby = 1 }

        public struct RunProgress
        {
            internal class SpawnHistory
            {
                public Hash128 spawnerId;
                public SpawnedItemTracker.SpawnRecord[] spawnedItems;
            }

            public string runId;
            public float runTimer;
            public float timeOfDay;
            public string levelName;
            public Segment biomeReached;
            public int ascent;
            internal List<SpawnHistory> spawnHistory;
            public List<int> openLuggageViewIds;
            public List<SpawnedItemTracker.SpawnRecord> looseItems;
            public LobbyMode LobbyType { get; set; }
        }

        struct SaveData
        {
            public const int k_CurrentVersion = 4;
            public int version;
            public string rawAppVersion;
            public RunProgress run;
            public byte[] runSettings;
            public List<PlayerRunData> playerSaves;
        }

        class PlayerRunData
        {
            public string HashedUserId { get; set; }
            public byte[] reconnectData;
            public byte[] achievementData;
        }

        static SaveData _loadedData;
        static bool _hasLoadedData;

        public static bool ShouldUseSaveData { get; set; }

        public static void DestroySaveData()
        {
            _loadedData = default(SaveData);
            _hasLoadedData = false;
            ShouldUseSaveData = false;
        }

        // Loads the level of the pending save data (its players are placed by their records as they spawn).
        public static void LoadSavedGameScene()
        {
            if (!_hasLoadedData || string.IsNullOrEmpty(_loadedData.run.levelName))
            {
                Debug.LogError("[Quicksave] No save data to load.");
                return;
            }
            ShouldUseSaveData = true;
            Debug.Log("[Quicksave] Loading saved game scene '" + _loadedData.run.levelName + "'.");
            SceneManager.LoadScene(_loadedData.run.levelName);
        }

        internal static bool TryGetPlayerRecord(string userId, out byte[] reconnectData, out byte[] achievementData)
        {
            reconnectData = achievementData = null;
            if (!_hasLoadedData || _loadedData.playerSaves == null || string.IsNullOrEmpty(userId)) return false;
            string hash = userId.Length == 64 ? userId : Utilities.GetSha256Hash(userId);
            PlayerRunData record = _loadedData.playerSaves.FirstOrDefault(p => p != null && p.HashedUserId == hash);
            if (record == null || record.reconnectData == null) return false;
            reconnectData = record.reconnectData;
            achievementData = record.achievementData;
            return true;
        }

        // The items a spawner produced in the saved run (a spawner with history respawns these instead of new ones).
        public static bool TryGetSpawnHistory(Hash128 spawnerId, out SpawnedItemTracker.SpawnRecord[] records)
        {
            records = null;
            if (!ShouldUseSaveData || !_hasLoadedData || _loadedData.run.spawnHistory == null) return false;
            RunProgress.SpawnHistory history = _loadedData.run.spawnHistory.FirstOrDefault(h => h != null && h.spawnerId == spawnerId);
            records = history?.spawnedItems;
            return records != null;
        }

        internal static bool TryGetReconnectData(string userId, out ReconnectData data)
        {
            data = default(ReconnectData);
            if (!TryGetPlayerRecord(userId, out byte[] bytes, out _)) return false;
            data = ReconnectData.Deserialize(bytes);
            return true;
        }
    }

    // Remembers which items a spawner produced so that a loaded run does not spawn them again.
    public class SpawnedItemTracker : MonoBehaviour
    {
        public struct SpawnRecord
        {
            public ushort itemId;
            public Vector3 position;
            public Quaternion rotation;
        }

        readonly List<Item> spawnedItems = new List<Item>();
        Hash128 spawnerId;

        // Stable per spawner across loads of the same level: from the scene and the spawner's transform path.
        public Hash128 SpawnerId
        {
            get
            {
                if (!spawnerId.isValid)
                {
                    string path = gameObject.name;
                    for (Transform t = transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                    spawnerId = Hash128.Compute(gameObject.scene.name + ":" + path);
                }
                return spawnerId;
            }
        }

        public bool HasSpawnHistory => spawnedItems.Count > 0;
        public IEnumerable<Item> SpawnedItems => spawnedItems.Where(i => i != null);

        public void Track(Item item) { if (item != null && !spawnedItems.Contains(item)) spawnedItems.Add(item); }

        // Respawns the recorded items (instead of rolling new ones) and tracks them.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<PhotonView> SpawnAndTrackFromItemHistory(SpawnRecord[] history)
        {
            var views = new List<PhotonView>();
            foreach (SpawnRecord record in history ?? new SpawnRecord[0])
            {
                Item item = ItemDatabase.StandInSpawnItem(record.itemId, record.position, record.rotation);
                if (item == null) continue;
                Track(item);
                if (item.photonView != null) views.Add(item.photonView);
            }
            return views;
        }
    }
}
