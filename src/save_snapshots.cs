/*
 * Plain data classes that make up a saved run: campfires, containers, luggage, fog, lava, temples,
 * world objects, spawn history and each player's position, character state and inventory. All
 * fields are public, and every class except SaveListEntry is marked Serializable. Most nested
 * snapshots and lists are created by their initializers, so a newly constructed snapshot can be
 * filled in without null checks. The vector classes copy Unity vectors in component by component
 * and turn them back into Unity values with ToUnity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class CampfireSnapshot
{
    public int segmentIndex;
    public string campfireName;
    public int state;
    public float beenBurningFor;
    public int advanceToSegment;
    /// <summary>
    /// Unlike most snapshot positions, this one has no initializer and stays null until it is
    /// assigned.
    /// </summary>
    public Vector3Snapshot position;
}

[Serializable]
public sealed class CharacterSnapshot
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isGrounded;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isSprinting;
    public float currentStamina;
    public float extraStamina;
    public float sinceGrounded;
    public Vector2Snapshot lookValues = new Vector2Snapshot();
    /// <summary>
    /// Created empty, so a character with no flags or statuses keeps empty lists rather than nulls.
    /// </summary>
    public List<string> checkpointFlagPaths = new List<string>();
    public List<CharacterStatusSnapshot> statuses = new List<CharacterStatusSnapshot>();
}

[Serializable]
public sealed class CharacterStatusSnapshot
{
    public string statusType;
    public float amount;
}

[Serializable]
public sealed class ContainerSnapshot
{
    public string containerType;
    public string objectName;
    public string objectPath;
    public int state;
    public bool boolA;
    public bool boolB;
    public float floatA;
    public Vector3Snapshot position = new Vector3Snapshot();
}

[Serializable]
public sealed class GloomFogSnapshot
{
    public float fogHeight;
    public int currentStop;
    public bool waiting;
    public float sinceStop;
}

[Serializable]
public sealed class GroundItemSnapshot
{
    /// <summary>
    /// 65535 (ushort.MaxValue) means no item; the ground restore skips such entries.
    /// </summary>
    public ushort itemId = 65535;
    public string objectName;
    public string objectPath;
    public Vector3Snapshot position = new Vector3Snapshot();
    public Vector3Snapshot rotation = new Vector3Snapshot();
    public Vector3Snapshot velocity = new Vector3Snapshot();
    public Vector3Snapshot angularVelocity = new Vector3Snapshot();
    public bool isKinematic;
    /// <summary>
    /// Nullable, so a usage value the item does not carry stays null.
    /// </summary>
    public int? itemUses;
    public int? petterItemUses;
    public float? useRemainingPercentage;
    public bool? used;
    public float? fuel;
    public int? cookedAmount;
    public bool? flareActive;
    public float? screamTime;
    public bool? spawnedBees;
    public List<ItemDataEntrySnapshot> dataEntries = new List<ItemDataEntrySnapshot>();
}

[Serializable]
public sealed class InventorySnapshot
{
    public List<ItemSlotSnapshot> mainSlots = new List<ItemSlotSnapshot>();
    public List<ItemSlotSnapshot> backpackSlots = new List<ItemSlotSnapshot>();
    public ItemSlotSnapshot tempSlot = ItemSlotSnapshot.Empty();
    public ItemSlotSnapshot backpackItemSlot = ItemSlotSnapshot.Empty();
    public bool hasBackpack;
    /// <summary>
    /// 65535 (ushort.MaxValue) when nothing is held.
    /// </summary>
    public ushort heldItemId = 65535;
    public int? selectedSlotId;
    public int? equippedMainSlotIndex;
    public bool equippedTempSlot;
    public int? equippedBackpackSlotIndex;
}

[Serializable]
public sealed class ItemDataEntrySnapshot
{
    public int keyValue;
    public string keyName;
    public string valueType;
    public bool hasValue;
    /// <summary>
    /// Nullable, so an entry can leave the value kinds it does not use as null.
    /// </summary>
    public int? intValue;
    public float? floatValue;
    public bool? boolValue;
    public string stringValue;
    public bool hasColorValue;
    public string serializedJson;
    /// <summary>
    /// Created by the initializer, so the entry holds a zero vector when no colour was stored.
    /// </summary>
    public Vector4Snapshot colorValue = new Vector4Snapshot();
    public List<ItemSlotSnapshot> backpackSlots = new List<ItemSlotSnapshot>();
}

[Serializable]
public sealed class ItemSlotSnapshot
{
    /// <summary>
    /// 65535 (ushort.MaxValue) marks an empty slot.
    /// </summary>
    public ushort itemId = 65535;
    public int? itemUses;
    public int? petterItemUses;
    public float? useRemainingPercentage;
    public bool? used;
    public float? fuel;
    public int? cookedAmount;
    public bool? flareActive;
    public float? screamTime;
    public bool? spawnedBees;
    public List<ItemDataEntrySnapshot> dataEntries = new List<ItemDataEntrySnapshot>();

    public static ItemSlotSnapshot Empty()
    {
        return new ItemSlotSnapshot();
    }

    public bool HasItem()
    {
        return itemId != 65535;
    }
}

[Serializable]
public sealed class LavaRisingSnapshot
{
    public string objectPath;
    public bool started;
    public bool ended;
    public float timeTraveled;
    public float secondsWaitedToStart;
}

[Serializable]
public sealed class LuggageSnapshot
{
    public string objectName;
    public string objectPath;
    public int state;
    public bool isRespawnChest;
    public bool respawnChestSpent;
    public bool respawnChestRevivedPlayers;
    public Vector3Snapshot position = new Vector3Snapshot();
}

[Serializable]
public sealed class PlayerSnapshot
{
    public string playerName;
    public int actorNumber;
    public string userId;
    /// <summary>
    /// True when the host (the room's master client) captured the snapshot, as it does for every
    /// save; a record made up later leaves it false.
    /// </summary>
    public bool wasHost;
    public bool skeletonStateSaved;
    public bool isSkeleton;
    public bool hazardStateSaved;
    public int petrifyAmount;
    public Vector3Snapshot position = new Vector3Snapshot();
    public Vector3Snapshot rotation = new Vector3Snapshot();
    public Vector3Snapshot velocity = new Vector3Snapshot();
    public Vector3Snapshot angularVelocity = new Vector3Snapshot();
    public CharacterSnapshot character = new CharacterSnapshot();
    public InventorySnapshot inventory = new InventorySnapshot();
    /// <summary>
    /// Created empty, so a player with no stored indices has an empty list.
    /// </summary>
    public List<ushort> stuckThornIndices = new List<ushort>();

    /// <summary>
    /// True when the room player has this snapshot's (positive) actor number.
    /// </summary>
    public bool MatchesActor(Photon.Realtime.Player player)
    {
        return player != null && actorNumber > 0 && player.ActorNumber == actorNumber;
    }
}

/// <summary>
/// The root of a save file. pluginName marks the file as this plug-in's, and formatVersion 7 is
/// the newest layout the restore code checks for.
/// </summary>
[Serializable]
public sealed class SaveEnvelope
{
    public string pluginName = GarreLor.SaveManagerPlugin.PluginName;
    public int formatVersion = 7;
    public SaveMetadata metadata = new SaveMetadata();
    public List<PlayerSnapshot> players = new List<PlayerSnapshot>();
    public List<CampfireSnapshot> campfires = new List<CampfireSnapshot>();
    public List<LuggageSnapshot> luggageStates = new List<LuggageSnapshot>();
    public List<ContainerSnapshot> containerStates = new List<ContainerSnapshot>();
    public List<GroundItemSnapshot> groundItems = new List<GroundItemSnapshot>();
    public List<WorldObjectSnapshot> worldObjects = new List<WorldObjectSnapshot>();
    public List<TempleSnapshot> temples = new List<TempleSnapshot>();
    public List<LavaRisingSnapshot> lavaRising = new List<LavaRisingSnapshot>();
    public List<SpawnHistorySnapshot> spawnHistory = new List<SpawnHistorySnapshot>();
    /// <summary>
    /// Stays null until CaptureGloomFogState finds the gloom fog.
    /// </summary>
    public GloomFogSnapshot gloomFog;
}

/// <summary>
/// Not marked Serializable; it pairs a save file's path, time and size with its metadata and with
/// whether the file can be loaded, and if not, why.
/// </summary>
public sealed class SaveListEntry
{
    public string fileName;
    public string fullPath;
    public bool isCompatible;
    public string incompatibilityReason;
    public SaveMetadata metadata;
    public DateTime fileTime;
    public long fileSize;
}

[Serializable]
public sealed class SaveMetadata
{
    public string saveName;
    public DateTime savedAtUtc;
    public string sceneName;
    public string levelName;
    public int? levelNumber;
    public int? dailyLevelIndex;
    public string biomeId;
    public int levelSeed;
    public int currentSegment;
    public string currentSegmentName;
    public int ascent;
    public int playerCount;
    /// <summary>
    /// Run values are nullable, so a value that could not be read at save time stays null and is
    /// not restored.
    /// </summary>
    public int? runDay;
    public float? runTimeSeconds;
    public bool? runTimerActive;
    public float? timeOfDay;
    public string inGameTime;
    public float? fogProgressPercent;
    public int? fogCurrentID;
    public float? fogCurrentSize;
    public bool? fogHasArrived;
    public bool? fogIsMoving;
    public float? fogCurrentWaitTime;
    public float? gloomFogHeight;
    public string expeditionName;
    public string gameBuildVersion;
    public Dictionary<string, List<string>> biomeVariants = new Dictionary<string, List<string>>();
    public string currentVariant;
}

[Serializable]
public sealed class SpawnRecordSnapshot
{
    public ushort itemId;
    public Vector3Snapshot position = new Vector3Snapshot();
    public Vector3Snapshot rotationEuler = new Vector3Snapshot();
}

[Serializable]
public sealed class SpawnHistorySnapshot
{
    public string spawnerId;
    /// <summary>
    /// Created empty, so a spawner with no recorded items keeps an empty list.
    /// </summary>
    public List<SpawnRecordSnapshot> items = new List<SpawnRecordSnapshot>();
}

[Serializable]
public sealed class TempleSnapshot
{
    public string objectPath;
    public bool hasSeed;
    public int seed;
    public List<Vector3Snapshot> columnPositions = new List<Vector3Snapshot>();
    public List<int> columnQuarterTurns = new List<int>();
    public List<bool> arrowShooterActive = new List<bool>();
}

[Serializable]
public sealed class Vector2Snapshot
{
    public float x;
    public float y;

    /// <summary>
    /// Leaves both components at zero; the field initializers elsewhere rely on this constructor.
    /// </summary>
    public Vector2Snapshot()
    {
    }

    /// <summary>
    /// Copies the components, so later changes to the Unity vector do not affect the snapshot.
    /// </summary>
    public Vector2Snapshot(Vector2 source)
    {
        x = source.x;
        y = source.y;
    }

    /// <summary>
    /// Returns a new Unity value built from the stored components.
    /// </summary>
    public Vector2 ToUnity()
    {
        return new Vector2(x, y);
    }
}

[Serializable]
public sealed class Vector3Snapshot
{
    public float x;
    public float y;
    public float z;

    /// <summary>
    /// Leaves all three components at zero, which is the value every initialized position, rotation
    /// and velocity starts with.
    /// </summary>
    public Vector3Snapshot()
    {
    }

    public Vector3Snapshot(Vector3 source)
    {
        x = source.x;
        y = source.y;
        z = source.z;
    }

    public Vector3 ToUnity()
    {
        return new Vector3(x, y, z);
    }
}

[Serializable]
public sealed class Vector4Snapshot
{
    public float x;
    public float y;
    public float z;
    public float w;

    /// <summary>
    /// Leaves all four components at zero.
    /// </summary>
    public Vector4Snapshot()
    {
    }

    public Vector4Snapshot(Vector4 source)
    {
        x = source.x;
        y = source.y;
        z = source.z;
        w = source.w;
    }

    public Vector4 ToUnity()
    {
        return new Vector4(x, y, z, w);
    }
}

[Serializable]
public sealed class WorldObjectSnapshot
{
    public string kind;
    public string objectName;
    public string objectPath;
    public bool boolA;
    public float floatA;
    public float floatB;
    public int intA;
    public string stringA;
    public string stringB;
    /// <summary>
    /// Position and rotation are created by their initializers, so both read as zero vectors until
    /// they are set.
    /// </summary>
    public Vector3Snapshot position = new Vector3Snapshot();
    public Vector3Snapshot rotation = new Vector3Snapshot();
    public List<float> floatListA = new List<float>();
}
