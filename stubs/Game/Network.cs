// Stand-in for the game's network-facing parts: the session, inventory sync data, run-based achievement data, the reconnect lookup (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core.Serizalization;

namespace Peak.Network.NetCode
{
    // The current network session (the stand-in room of Photon).
    public static class Session
    {
        public static AuthenticationValues AuthValues => PhotonNetwork.AuthValues;
        public static bool IsOffline => PhotonNetwork.OfflineMode;
        public static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
        public static int SeatNumber => Math.Max(0, Array.FindIndex(PhotonNetwork.PlayerList, p => p.IsLocal));
    }
}

public static class Utilities
{
    // Lowercase hex SHA-256 of the text (how the game keys quicksave records by user id).
    public static string GetSha256Hash(string text)
    {
        using (SHA256 sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
    }
}

// A player's inventory as sent over the network: item ids with the guid of each slot's instance data.
public struct InventorySyncData : IBinarySerializable
{
    public struct SlotData
    {
        public ushort ItemID;
        public Guid InstanceID;

        public SlotData(ItemSlot slot)
        {
            ItemID = slot == null || slot.IsEmpty() ? ushort.MaxValue : slot.prefab.itemID;
            InstanceID = slot?.data != null ? slot.data.guid : Guid.Empty;
        }

        public void ApplyTo(ItemSlot slot)
        {
            if (slot == null) return;
            if (ItemID == ushort.MaxValue || !ItemDatabase.TryGetItem(ItemID, out Item prefab)) { slot.EmptyOut(); return; }
            ItemInstanceData data = slot.data != null && slot.data.guid == InstanceID ? slot.data
                : ItemInstanceDataHandler.TryGetInstanceData(InstanceID, out ItemInstanceData known) ? known : null;
            slot.SetItem(prefab, data);
        }

        internal void Write(BinarySerializer s) { s.WriteUshort(ItemID); s.WriteBytes(InstanceID.ToByteArray()); }
        internal static SlotData Read(BinaryDeserializer d) => new SlotData { ItemID = d.ReadUShort(), InstanceID = new Guid(d.ReadBytes()) };
    }

    public byte slotCount;
    public SlotData[] slots;
    public SlotData tempSlot;
    public SlotData backpackSlot;
    public BackpackSlot.BackpackType backpackType;
    public ItemInstanceData backpackInstanceData;

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpack, ItemSlot temp)
    {
        slotCount = (byte)(itemSlots?.Length ?? 0);
        slots = (itemSlots ?? new ItemSlot[0]).Select(s => new SlotData(s)).ToArray();
        tempSlot = new SlotData(temp);
        backpackSlot = new SlotData(backpack);
        backpackType = backpack != null ? backpack.backpackType : BackpackSlot.BackpackType.None;
        backpackInstanceData = backpack?.data;
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteByte(slotCount);
        for (int i = 0; i < slotCount; i++) (slots != null && i < slots.Length ? slots[i] : new SlotData { ItemID = ushort.MaxValue }).Write(serializer);
        tempSlot.Write(serializer);
        backpackSlot.Write(serializer);
        serializer.WriteByte((byte)backpackType);
        serializer.WriteBytes((backpackInstanceData != null ? backpackInstanceData.guid : Guid.Empty).ToByteArray());
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        slotCount = deserializer.ReadByte();
        slots = new SlotData[slotCount];
        for (int i = 0; i < slotCount; i++) slots[i] = SlotData.Read(deserializer);
        tempSlot = SlotData.Read(deserializer);
        backpackSlot = SlotData.Read(deserializer);
        backpackType = (BackpackSlot.BackpackType)deserializer.ReadByte();
        Guid guid = new Guid(deserializer.ReadBytes());
        backpackInstanceData = guid != Guid.Empty && ItemInstanceDataHandler.TryGetInstanceData(guid, out ItemInstanceData d) ? d : null;
    }
}

// Run-based achievement progress carried with a player's quicksave record.
public class SerializableRunBasedValues
{
    public Dictionary<string, int> values = new Dictionary<string, int>();
    public static SerializableRunBasedValues ConstructNew() => new SerializableRunBasedValues();
}

public static class CustomTypeRPCSerialization
{
    public static byte[] SerializeAchievementProgress(SerializableRunBasedValues progress)
    {
        var s = new BinarySerializer();
        s.WriteInt(progress?.values.Count ?? 0);
        if (progress != null) foreach (var kv in progress.values) { s.WriteString(kv.Key); s.WriteInt(kv.Value); }
        return s.ToArray();
    }

    public static SerializableRunBasedValues DeserializeAchievementProgress(byte[] data)
    {
        var result = new SerializableRunBasedValues();
        if (data == null || data.Length == 0) return result;
        var d = new BinaryDeserializer(data);
        int n = d.ReadInt();
        for (int i = 0; i < n; i++) result.values[d.ReadString()] = d.ReadInt();
        return result;
    }
}

// Reconnect data held by the game for players of the loaded quicksave (read by user id).
public static class ReconnectHandler
{
    public static bool TryGetReconnectData(string userId, out ReconnectData data, out SerializableRunBasedValues runBasedValues)
    {
        runBasedValues = null;
        if (Peak.Quicksave.TryGetPlayerRecord(userId, out byte[] reconnect, out byte[] achievements))
        {
            data = ReconnectData.Deserialize(reconnect);
            runBasedValues = CustomTypeRPCSerialization.DeserializeAchievementProgress(achievements);
            return data.isValid;
        }
        data = default(ReconnectData);
        return false;
    }
}
