// Stand-in for the game's Player (a player's inventory, networked) and PlayerHandler (see README.md, "Stand-ins").
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

public class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public ItemSlot[] itemSlots;
    public ItemSlot tempFullSlot;
    public BackpackSlot backpackSlot;
    public Character character;

    void Awake()
    {
        if (itemSlots == null || itemSlots.Length == 0)
        {
            itemSlots = new ItemSlot[3];
            for (int i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot((byte)i);
        }
        if (tempFullSlot == null) tempFullSlot = new ItemSlot(250);
        if (backpackSlot == null) backpackSlot = new BackpackSlot(3);
        PlayerHandler.Register(this);
    }

    void OnDestroy()
    {
        PlayerHandler.Unregister(this);
        if (localPlayer == this) localPlayer = null;
    }

    // The whole inventory as the owner sent it: item ids with the guid of each slot's instance data.
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        InventorySyncData sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
        for (int i = 0; i < itemSlots.Length && sync.slots != null && i < sync.slots.Length; i++) sync.slots[i].ApplyTo(itemSlots[i]);
        sync.tempSlot.ApplyTo(tempFullSlot);
        sync.backpackSlot.ApplyTo(backpackSlot);
        backpackSlot.backpackType = sync.backpackType;
        if (sync.backpackInstanceData != null && !backpackSlot.IsEmpty()) backpackSlot.data = sync.backpackInstanceData;
    }

    public override string ToString() => "Player '" + (photonView != null && photonView.Owner != null ? photonView.Owner.NickName : name) + "'";
}

public static class PlayerHandler
{
    static readonly List<Player> players = new List<Player>();
    internal static void Register(Player player) { if (!players.Contains(player)) players.Add(player); }
    internal static void Unregister(Player player) => players.Remove(player);

    public static List<Player> GetAllPlayers() => players.Where(p => p != null).ToList();
}
