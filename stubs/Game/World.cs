// Stand-in for the game's world: map segments and biomes, level baking, fog, lava, gloom, day/night, spawn points and spawners (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

// The map segments in climbing order; the Kiln and the Peak share the last map segment, the Void has its own.
public enum Segment : byte { Beach, Tropics, Alpine, Caldera, TheKiln, Peak, Void }

// A biome's root object in a level.
public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Roots, Mesa, Swamp }
    public BiomeType biomeType;
}

// The level's map: its segments (each with a parent object, a campfire and a reconnect spawn) and the segment reached.
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
        public GameObject segmentCampfire;
        public Transform reconnectSpawnPos;
    }

    public MapSegment[] segments = new MapSegment[0];
    public List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
    private int currentSegment;
    private Segment segmentReached;
    private bool initialized;

    public static bool Exists => Instance != null;
    public static bool ExistsAndInitialized => Exists && Instance.initialized;
    public static MapSegment CurrentMapSegment => Exists ? Instance.SegmentAt(Instance.currentSegment) : null;
    public static Campfire CurrentCampfire => CampfireOf(CurrentMapSegment);
    public static Campfire PreviousCampfire
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Exists && Instance.currentSegment > 0 ? CampfireOf(Instance.SegmentAt(Instance.currentSegment - 1)) : null;
    }
    // Where a player (re)joining this segment starts: the previous segment's campfire area, else the segment's spawn.
    public static Transform CurrentBaseCampSpawnPoint
    {
        get
        {
            MapSegment seg = CurrentMapSegment;
            if (seg == null) return null;
            Campfire previous = Instance.currentSegment > 0 ? CampfireOf(Instance.SegmentAt(Instance.currentSegment - 1)) : null;
            return previous != null ? previous.transform : seg.reconnectSpawnPos;
        }
    }

    private void Start() => initialized = true;

    MapSegment SegmentAt(int index) => index >= 0 && index < segments.Length ? segments[index] : null;
    static Campfire CampfireOf(MapSegment seg) => seg != null && seg.segmentCampfire != null ? seg.segmentCampfire.GetComponentInChildren<Campfire>(true) : null;

    public static int IndexOf(Segment segment) => (int)segment >= 5 ? (int)segment - 1 : (int)segment;

    public Segment GetCurrentSegment() => segmentReached;
    public Biome.BiomeType GetCurrentBiome() { MapSegment seg = SegmentAt(currentSegment); return seg != null ? seg.biome : Biome.BiomeType.Shore; }

    // Moves the run to a segment: its parent object comes on, the Void comes on or off, and the segment is the current one.
    public static void JumpToSegment(Segment segment)
    {
        if (!Exists) return;
        MapHandler map = Instance;
        map.currentSegment = Mathf.Clamp(IndexOf(segment), 0, Math.Max(0, map.segments.Length - 1));
        map.segmentReached = segment;
        MapSegment seg = map.SegmentAt(map.currentSegment);
        if (seg != null && seg.segmentParent != null) seg.segmentParent.SetActive(true);
        if (segment == Segment.Void) { if (Peak.VoidBiome.instance != null) Peak.VoidBiome.instance.Activate(); }
        else if (Peak.VoidBiome.VoidBiomeActive && Peak.VoidBiome.instance != null) Peak.VoidBiome.instance.Deactivate();
        Debug.Log("[MapHandler] Jumped to segment " + segment + " (index " + map.currentSegment + ").");
    }

    // The run reaches the next segment (a campfire was lit).
    public void AdvanceTo(Segment segment)
    {
        if ((int)segment > (int)segmentReached) JumpToSegment(segment);
    }
}

// The baked level pool: scene paths, each level's biome id and its selected biome types and variants.
public class MapBaker : SingletonAsset<MapBaker>
{
    [Serializable]
    public class BiomeResult
    {
        public List<Biome.BiomeType> biomeTypes = new List<Biome.BiomeType>();
        public List<string> variantNames = new List<string>();
    }

    // Biome letters per level: S Shore, T Tropics, R Roots, A Alpine, M Mesa, V Volcano, S (4th) Swamp.
    internal static readonly string[] LevelIds = { "STAV", "SRMS", "STMV", "SRAS", "SRMV", "STAS", "SRAV", "STMS", "STAV", "SRMS", "STAV", "SRMS", "SRAV", "STMS" };

    public string[] ScenePaths;
    public List<string> BiomeIDs;
    public List<BiomeResult> selectedBiomes;

    public MapBaker()
    {
        ScenePaths = LevelIds.Select((id, i) => "Assets/10_Scenes/Levels/Level_" + i + ".unity").ToArray();
        BiomeIDs = LevelIds.ToList();
        selectedBiomes = LevelIds.Select((id, i) => new BiomeResult
        {
            biomeTypes = TypesOf(id),
            variantNames = new List<string> { new[] { "None", "RedSand", "BlueSand" }[i % 3], "None", "None", "None" }
        }).ToList();
    }

    internal static List<Biome.BiomeType> TypesOf(string id)
    {
        var types = new List<Biome.BiomeType> { Biome.BiomeType.Shore };
        types.Add(id[1] == 'R' ? Biome.BiomeType.Roots : Biome.BiomeType.Tropics);
        types.Add(id[2] == 'M' ? Biome.BiomeType.Mesa : Biome.BiomeType.Alpine);
        types.Add(id[3] == 'S' ? Biome.BiomeType.Swamp : Biome.BiomeType.Volcano);
        return types;
    }

    static int Wrap(int index, int count) => count == 0 ? 0 : ((index % count) + count) % count;
    public string GetLevel(int levelIndex) => ScenePaths.Length == 0 ? "" : System.IO.Path.GetFileNameWithoutExtension(ScenePaths[Wrap(levelIndex, ScenePaths.Length)]);
    public string GetBiomeID(int levelIndex) => BiomeIDs.Count == 0 ? "" : BiomeIDs[Wrap(levelIndex, BiomeIDs.Count)];
}

// The level's seed.
public class LevelGeneration : MonoBehaviour
{
    public int seed;
}

// An object that exists in several variants; the level rolls which one of a group is on.
public class VariantObject : MonoBehaviour
{
    public enum Group { A, B, C, D }
    public Group group;
    public float spawnChance = 1f;
}

public class VariantObjectSelector : MonoBehaviour { }

// Swaps whole areas between variations (the chosen variation's parent is on).
public class VariationSwapper : MonoBehaviour
{
    [Serializable]
    public class Variation
    {
        public GameObject parent;
    }
    public Variation[] Variations = new Variation[0];
}

public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap, AllPhysicalExceptCharacter, Map, Terrain }
    public const int TerrainLayer = 20;
    public static LayerMask terrainMapMask = 1 << TerrainLayer;

    public static int GetMask(LayerType layerType) =>
        layerType == LayerType.TerrainMap || layerType == LayerType.Terrain || layerType == LayerType.Map ? (int)terrainMapMask : Physics.AllLayers;

    // The first hit on the line from one point to another (an empty hit when nothing is there).
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 delta = to - from;
        RaycastHit[] hits = Physics.RaycastAll(from, delta.normalized, delta.magnitude, GetMask(layerType), triggerInteraction);
        foreach (RaycastHit hit in hits)
        {
            if (layerType == LayerType.AllPhysicalExceptCharacter && hit.transform.GetComponentInParent<Character>() != null) continue;
            return hit;
        }
        return default(RaycastHit);
    }
}

// A fog origin of the orb fog: the fog sphere starts at its size around it.
public class FogSphereOrigin : MonoBehaviour
{
    public float size = 330f;
    public float moveOnHeight;
    public float moveOnForward;
}

// The fog sphere's visual.
public class FogSphere : MonoBehaviour
{
    public float currentSize;
    public float ENABLE = 1f;
    public Vector3 fogPoint;
}

// The closing fog sphere: waits at an origin, then shrinks towards 30; when it arrives the next origin starts.
public class OrbFogHandler : Singleton<OrbFogHandler>
{
    private FogSphereOrigin[] origins = new FogSphereOrigin[0];
    public FogSphere sphere;
    public int currentID;
    public float currentSize = 330f;
    public bool hasArrived;
    public bool isMoving;
    public float currentWaitTime;
    public float maxWaitTime = 120f;
    public float speed = 0.3f;
    public bool PlayersAreResting => Character.AllCharacters.Count > 0 && MapHandler.CurrentCampfire != null && MapHandler.CurrentCampfire.Lit;

    internal void StandInSetOrigins(FogSphereOrigin[] fogOrigins)
    {
        origins = fogOrigins;
        if (origins.Length > 0) currentSize = origins[0].size;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (origins.Length == 0 || hasArrived) return;
        if (!isMoving)
        {
            currentWaitTime += Time.deltaTime;
            if (currentWaitTime >= maxWaitTime) isMoving = true;
        }
        else
        {
            currentSize = Mathf.MoveTowards(currentSize, 30f, speed * Time.deltaTime);
            if (currentSize <= 30f) hasArrived = true;
        }
        if (sphere != null) sphere.currentSize = currentSize;
    }

    public void SetFogOrigin(int id)
    {
        currentID = Mathf.Clamp(id, 0, Math.Max(0, origins.Length - 1));
        currentSize = origins.Length > 0 ? origins[currentID].size : currentSize;
        hasArrived = false;
        isMoving = false;
        currentWaitTime = 0f;
    }

    [PunRPC]
    public void RPC_InitFog(int originId, float size, bool arrived, bool moving)
    {
        currentID = originId;
        currentSize = size;
        hasArrived = arrived;
        isMoving = moving;
    }
}

// The gloom fog: it rises in steps; at each stop it waits waitTime seconds, then rises to the next stop height.
public class Fog : MonoBehaviour
{
    public float fogHeight;
    public float speed = 0.5f;
    public float waitTime = 60f;
    public float[] stopHeights = new float[0];
    private int currentStop;
    private bool waiting = true;
    private float sinceStop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (currentStop >= stopHeights.Length) return;
        if (waiting)
        {
            sinceStop += Time.deltaTime;
            if (sinceStop >= waitTime) { waiting = false; sinceStop = 0f; }
            return;
        }
        fogHeight = Mathf.MoveTowards(fogHeight, stopHeights[currentStop], speed * Time.deltaTime);
        if (fogHeight >= stopHeights[currentStop]) { currentStop++; waiting = true; }
    }

    [PunRPC]
    public void RPCA_SyncFog(float height) => fogHeight = height;
}

// A gloom status field: characters inside it slowly get the status.
public class StatusFieldGloom : MonoBehaviour
{
    public float size = 20f;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Poison;
    public float statusAmountPerSecond = 0.01f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        TickStatus();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TickStatus()
    {
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || Vector3.Distance(character.transform.position, transform.position) > size) continue;
            if (GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Any(z => z != null && z.isLit && Vector3.Distance(character.transform.position, z.transform.position) <= z.statusProtectionRadius)) continue;
            character.refs.afflictions.AddStatus(statusType, statusAmountPerSecond * Time.deltaTime);
        }
    }
}

// A lit spot in the gloom where the gloom does not reach.
public class GloomSafeZone : MonoBehaviour
{
    public static readonly List<GloomSafeZone> ALL_GLOOM_SAFE_ZONES = new List<GloomSafeZone>();
    public bool isLit = true;
    public bool isCandle;
    public float statusProtectionRadius = 5f;
    private void OnEnable() => ALL_GLOOM_SAFE_ZONES.Add(this);
    private void OnDisable() => ALL_GLOOM_SAFE_ZONES.Remove(this);
}

// A rising field (the Caldera's lava, or the gloom): once the run is in its segment it waits, then rises to its top.
public class LavaRising : MonoBehaviourPun
{
    public enum RisingFieldType { Lava, Gloom }
    public RisingFieldType risingFieldType;
    public Segment segment = Segment.Caldera;
    public Transform lava;
    public Transform topTransform;
    public bool started;
    public bool ended;
    public float timeTraveled;
    public float travelTime = 600f;
    public float secondsWaitedToStart;
    public float initialWaitTime = 60f;
    private bool shownLavaRisingMessage;
    private float gloomAmount;
    private float startHeight;

    private void Awake()
    {
        if (lava == null) lava = transform;
        startHeight = lava.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ended || !MapHandler.Exists || MapHandler.IndexOf(MapHandler.Instance.GetCurrentSegment()) < MapHandler.IndexOf(segment)) return;
        if (!started)
        {
            secondsWaitedToStart += Time.deltaTime;
            if (secondsWaitedToStart >= initialWaitTime) started = true;
            return;
        }
        if (!shownLavaRisingMessage) { shownLavaRisingMessage = true; Debug.Log("[LavaRising] The " + (risingFieldType == RisingFieldType.Gloom ? "gloom" : "lava") + " is rising."); }
        if (risingFieldType == RisingFieldType.Gloom) gloomAmount = 1f;
        timeTraveled += Time.deltaTime;
        float t = Mathf.Clamp01(timeTraveled / travelTime);
        float top = topTransform != null ? topTransform.position.y : startHeight + 100f;
        Vector3 p = lava.position;
        lava.position = new Vector3(p.x, Mathf.Lerp(startHeight, top, t), p.z);
        if (t >= 1f) ended = true;
    }

    public void RecieveLavaData(bool started, bool ended, float timeTraveled, float secondsWaitedToStart)
    {
        this.started = started;
        this.ended = ended;
        this.timeTraveled = timeTraveled;
        this.secondsWaitedToStart = secondsWaitedToStart;
    }

    [PunRPC]
    public void RPC_SyncLava(bool started, bool ended, float timeTraveled, float secondsWaitedToStart) => RecieveLavaData(started, ended, timeTraveled, secondsWaitedToStart);
}

// The time of day and the day count; a day lasts dayLength seconds.
public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public float timeOfDay = 9f;
    public int dayCount = 1;
    public float dayLength = 1200f;
    public bool isDay => timeOfDay >= 5.5f && timeOfDay < 21f;
    public string timeString { get; private set; } = "09:00";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        timeOfDay += 24f * Time.deltaTime / dayLength;
        if (timeOfDay >= 24f) { timeOfDay -= 24f; dayCount++; }
        UpdateCycle();
    }

    public void setTimeOfDay(float time) => timeOfDay = ((time % 24f) + 24f) % 24f;

    public void UpdateCycle() => timeString = FloatToTimeString(timeOfDay);

    public string FloatToTimeString(float time)
    {
        int minutes = Mathf.FloorToInt((((time % 24f) + 24f) % 24f) * 60f);
        return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
    }

    [PunRPC]
    public void RPCA_SyncTime(int day, float time)
    {
        dayCount = day;
        setTimeOfDay(time);
        UpdateCycle();
    }
}

// Where characters spawn; each player's spot is picked by actor number.
public class SpawnPoint : MonoBehaviour
{
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();
    public int index;

    public static SpawnPoint LocalSpawnPoint => GetSpawnPoint(PhotonNetwork.LocalPlayer.ActorNumber);

    private void Awake() => allSpawnPoints.Add(this);
    private void OnDestroy() => allSpawnPoints.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SpawnPoint GetSpawnPoint(int actorNumber) => allSpawnPoints[actorNumber % allSpawnPoints.Count];
}

// Spawns items at its spawn spots.
public class Spawner : MonoBehaviour
{
    [Serializable]
    public class WeightedSpawnSpots
    {
        public float weight = 1f;
        public List<Transform> spawnSpots = new List<Transform>();
    }

    public List<Transform> spawnSpots = new List<Transform>();
    public List<WeightedSpawnSpots> weightedSpawnSpots = new List<WeightedSpawnSpots>();

    public List<Transform> GetSpawnSpots() => spawnSpots.Count > 0 ? spawnSpots : new List<Transform> { transform };
}

// A spawner of one item at its own spot, once.
public class SingleItemSpawner : Spawner
{
    public GameObject prefab;
    public bool spawned;

    private void Start() => TrySpawnItems();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySpawnItems()
    {
        if (spawned || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)) return;
        spawned = true;
        Item prefabItem = prefab != null ? prefab.GetComponent<Item>() : null;
        if (prefabItem == null) return;
        Item item = ItemDatabase.StandInSpawnItem(prefabItem.itemID, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        Peak.SpawnedItemTracker tracker = GetComponent<Peak.SpawnedItemTracker>();
        if (tracker != null && item != null) tracker.Track(item);
    }
}

// A temple built from a seed (over the network for everyone).
// A temple: its seed turns its columns by quarter turns and picks which arrow shooters are on.
public class TempleConfig : MonoBehaviourPun
{
    public List<GameObject> columns = new List<GameObject>();
    public GameObject[] arrowShooters = new GameObject[0];

    private void Start()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) photonView.RPC("CreateTemple_RPC", RpcTarget.AllBuffered, UnityEngine.Random.Range(1, 100000));
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTemple_RPC(int seed)
    {
        var random = new System.Random(seed);
        foreach (GameObject column in columns)
            if (column != null) column.transform.localRotation = Quaternion.Euler(0f, 0f, random.Next(4) * 90f);
        foreach (GameObject shooter in arrowShooters)
            if (shooter != null) shooter.SetActive(random.Next(2) == 1);
    }
}

namespace Peak
{
    // The Void: a biome reached past the Peak; while active, characters spawn at its seats.
    public class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;
        public static bool VoidBiomeActive { get; private set; }
        public GameObject segmentParent;
        public Transform[] spawnPositions = new Transform[0];

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) { instance = null; VoidBiomeActive = false; } }

        public void Activate()
        {
            gameObject.SetActive(true);
            if (segmentParent != null) segmentParent.SetActive(true);
            VoidBiomeActive = true;
        }

        public void Deactivate()
        {
            VoidBiomeActive = false;
            if (segmentParent != null) segmentParent.SetActive(false);
        }

        public Vector3 GetSpawnPosition(int seatNumber) =>
            spawnPositions.Length == 0 ? transform.position : spawnPositions[Math.Abs(seatNumber) % spawnPositions.Length].position;
    }
}
