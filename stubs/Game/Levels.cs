// Stand-in for the game's scenes: builds the Airport and the Level_N scenes by name when the scene manager loads them (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

// Levels.Install() (called once by the host) lets the scene manager build "Airport" and "Level_0".."Level_13":
// - both: the UI with the pause menu (Escape);
// - Airport: the check-in kiosk;
// - Level_N: the map (segments Beach, Tropics/Roots, Alpine/Mesa, Caldera, Kiln/Peak and the Void, each with ground,
//   a campfire and a reconnect spawn), the run (RunManager, DayNightManager, orb fog, lava or gloom), luggage,
//   item spawners, loose items, world objects (cannon, temple, ropes, piton, vine, fungi, shelf shroom), spawn points
//   and, on the first frame, the local character (with its player and inventory) through CharacterSpawner.
public static class Levels
{
    public const int LevelCount = 14;
    const float SegmentRise = 100f, SegmentLength = 200f;

    public static void Install()
    {
        StandInHost.SceneBuilder = Build;
        var scenes = new List<string> { "Airport" };
        for (int i = 0; i < LevelCount; i++) scenes.Add("Level_" + i);
        StandInHost.LoadableScenes = scenes;
        RegisterWorldPrefabs();
    }

    public static void Build(string sceneName)
    {
        if (string.Equals(sceneName, "Airport", StringComparison.OrdinalIgnoreCase)) BuildAirport();
        else if (sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase) && int.TryParse(sceneName.Substring(6), out int n)) BuildLevel(n);
        // In play the cursor is locked until a menu frees it.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    static void BuildAirport()
    {
        BuildUi();
        GameObject kiosk = New("AirportCheckInKiosk", null, new Vector3(0f, 0f, 10f), typeof(PhotonView), typeof(AirportCheckInKiosk));
        kiosk.AddComponent<BoxCollider>();
        Ground(null, "AirportFloor", Vector3.zero);
    }

    static void BuildLevel(int n)
    {
        string id = MapBaker.LevelIds[((n % MapBaker.LevelIds.Length) + MapBaker.LevelIds.Length) % MapBaker.LevelIds.Length];
        List<Biome.BiomeType> types = MapBaker.TypesOf(id);
        GameHandler.GetService<NextLevelService>().NextLevelIndex = n;
        BuildUi();
        New("LevelGeneration", null, Vector3.zero, typeof(LevelGeneration)).GetComponent<LevelGeneration>().seed = 1000 + n * 37;

        // The map: five climbing segments under one group, and the Void beside it.
        GameObject mapGo = New("Map", null, Vector3.zero);
        GameObject biomes = New("Biomes", mapGo.transform, Vector3.zero);
        var segments = new List<MapHandler.MapSegment>();
        Biome.BiomeType[] segmentBiomes = { types[0], types[1], types[2], types[3], Biome.BiomeType.Peak };
        string[] names = { "Beach", types[1].ToString(), types[2].ToString(), types[3] == Biome.BiomeType.Swamp ? "Caldera_Swamp" : "Caldera", "Peak" };
        for (int i = 0; i < 5; i++)
        {
            Vector3 start = SegmentStart(i);
            GameObject parent = New(names[i], biomes.transform, start, typeof(Biome));
            parent.GetComponent<Biome>().biomeType = segmentBiomes[i];
            Ground(parent.transform, "Terrain", start);
            var segment = new MapHandler.MapSegment
            {
                biome = segmentBiomes[i],
                segmentParent = parent,
                reconnectSpawnPos = New("ReconnectSpawn", parent.transform, start + new Vector3(0f, 1f, 5f)).transform
            };
            if (i < 4) segment.segmentCampfire = BuildCampfire(parent.transform, start + new Vector3(0f, 0f, SegmentLength - 20f), (Segment)(i + 1)).gameObject;
            segments.Add(segment);
        }
        GameObject voidGo = New("VoidBiome", mapGo.transform, new Vector3(0f, 600f, 1500f), typeof(Peak.VoidBiome));
        GameObject voidSegment = New("Void", voidGo.transform, voidGo.transform.position);
        Ground(voidSegment.transform, "Terrain", voidGo.transform.position);
        voidSegment.SetActive(false);
        var voidBiome = voidGo.GetComponent<Peak.VoidBiome>();
        voidBiome.segmentParent = voidSegment;
        voidBiome.spawnPositions = new[] { New("VoidSpawn_0", voidSegment.transform, voidGo.transform.position + Vector3.up).transform, New("VoidSpawn_1", voidSegment.transform, voidGo.transform.position + new Vector3(2f, 1f, 0f)).transform };
        segments.Add(new MapHandler.MapSegment { biome = Biome.BiomeType.Peak, segmentParent = voidSegment, reconnectSpawnPos = voidBiome.spawnPositions[0] });
        MapHandler map = mapGo.AddComponent<MapHandler>();
        map.segments = segments.ToArray();
        map.biomes = types;

        BuildVariants(segments[0].segmentParent.transform, n);
        BuildRun(segments);
        BuildBeach(segments[0].segmentParent.transform, SegmentStart(0));
        BuildSegmentObjects(segments, types);
        BuildSpawn();
    }

    static Vector3 SegmentStart(int i) => new Vector3(0f, i * SegmentRise, i * SegmentLength);

    // The run's managers: timer, day and night, the orb fog with one origin per segment.
    static void BuildRun(List<MapHandler.MapSegment> segments)
    {
        New("RunManager", null, Vector3.zero, typeof(PhotonView), typeof(RunManager));
        New("DayNightManager", null, Vector3.zero, typeof(PhotonView), typeof(DayNightManager));
        GameObject fogGo = New("OrbFogHandler", null, Vector3.zero, typeof(PhotonView), typeof(OrbFogHandler));
        var origins = new List<FogSphereOrigin>();
        for (int i = 0; i < 5; i++)
        {
            FogSphereOrigin origin = New("FogOrigin_" + i, segments[i].segmentParent.transform, SegmentStart(i), typeof(FogSphereOrigin)).GetComponent<FogSphereOrigin>();
            origin.size = 330f - i * 20f;
            origins.Add(origin);
        }
        OrbFogHandler fog = fogGo.GetComponent<OrbFogHandler>();
        fog.sphere = New("FogSphere", fogGo.transform, Vector3.zero, typeof(FogSphere)).GetComponent<FogSphere>();
        fog.StandInSetOrigins(origins.ToArray());
    }

    // The beach: the crash site's luggage, a respawn chest, item spawners, loose items, a scout cannon and a bounce shroom.
    static void BuildBeach(Transform beach, Vector3 start)
    {
        New("Luggage", beach, start + new Vector3(10f, 0f, 30f), typeof(PhotonView), typeof(Luggage), typeof(BoxCollider));
        New("Luggage (1)", beach, start + new Vector3(-10f, 0f, 40f), typeof(PhotonView), typeof(Luggage), typeof(BoxCollider));
        New("LuggageCursed", beach, start + new Vector3(20f, 0f, 90f), typeof(PhotonView), typeof(LuggageCursed), typeof(BoxCollider));
        New("RespawnChest", beach, start + new Vector3(4f, 0f, SegmentLength - 22f), typeof(PhotonView), typeof(RespawnChest), typeof(BoxCollider));
        ItemSpawner(beach, start + new Vector3(5f, 0f, 20f), ItemDatabase.Marshmallow);
        ItemSpawner(beach, start + new Vector3(-5f, 0f, 25f), ItemDatabase.AirlineFood);
        var spawner = New("ItemSpawner", beach, start + new Vector3(0f, 0f, 50f), typeof(Spawner)).GetComponent<Spawner>();
        spawner.spawnSpots.Add(New("Spot", spawner.transform, start + new Vector3(1f, 0f, 50f)).transform);
        spawner.weightedSpawnSpots.Add(new Spawner.WeightedSpawnSpots { spawnSpots = { New("WeightedSpot", spawner.transform, start + new Vector3(-1f, 0f, 52f)).transform } });
        ItemDatabase.StandInSpawnItem(ItemDatabase.RopeSpool, start + new Vector3(-6f, 0.5f, 15f), Quaternion.identity);
        ItemDatabase.StandInSpawnItem(ItemDatabase.ChainShooter, start + new Vector3(-8f, 0.5f, 28f), Quaternion.identity);
        New("ScoutCannon", beach, start + new Vector3(15f, 0f, 60f), typeof(PhotonView), typeof(ScoutCannon));
        New("BounceShroom", beach, start + new Vector3(-15f, 0f, 80f), typeof(WobbleSpinBounce));
    }

    // The other segments' objects: a temple and a shelf shroom (segment 1), climbing gear, a vine and fungi (2),
    // the lava or the gloom (3).
    static void BuildSegmentObjects(List<MapHandler.MapSegment> segments, List<Biome.BiomeType> types)
    {
        Transform s1 = segments[1].segmentParent.transform, s2 = segments[2].segmentParent.transform, s3 = segments[3].segmentParent.transform;
        Vector3 p1 = SegmentStart(1), p2 = SegmentStart(2), p3 = SegmentStart(3);

        TempleConfig temple = New("Temple", s1, p1 + new Vector3(30f, 0f, 100f), typeof(PhotonView), typeof(TempleConfig)).GetComponent<TempleConfig>();
        for (int i = 0; i < 4; i++) temple.columns.Add(New("Column_" + i, temple.transform, temple.transform.position + new Vector3(i * 3f, 0f, 0f)));
        temple.arrowShooters = new[] { New("ArrowShooter_0", temple.transform, temple.transform.position + new Vector3(0f, 2f, 5f), typeof(ArrowShooter)), New("ArrowShooter_1", temple.transform, temple.transform.position + new Vector3(6f, 2f, 5f), typeof(ArrowShooter)) };
        New("ShelfShroom", s1, p1 + new Vector3(-20f, 3f, 60f), typeof(PhotonView), typeof(ShelfShroom));

        RopeAnchorWithRope anchor = New("RopeAnchorWithRope", s2, p2 + new Vector3(0f, 10f, 40f), typeof(PhotonView), typeof(RopeAnchorWithRope)).GetComponent<RopeAnchorWithRope>();
        anchor.SpawnRope();
        New("RopeAnchor", s2, p2 + new Vector3(5f, 12f, 45f), typeof(PhotonView), typeof(RopeAnchor));
        New("ShittyPiton", s2, p2 + new Vector3(-5f, 8f, 50f), typeof(PhotonView), typeof(ShittyPiton));
        New("MagicBeanVine", s2, p2 + new Vector3(-10f, 0f, 70f), typeof(PhotonView), typeof(MagicBeanVine));
        New("CloudFungus", s2, p2 + new Vector3(12f, 15f, 90f), typeof(PhotonView), typeof(CloudFungus));
        New("CheckpointConstructable", s2, p2 + new Vector3(0f, 0f, 120f), typeof(CheckpointConstructable));
        if (types[2] == Biome.BiomeType.Mesa)
        {
            GameObject mirage = New("MirageLuggage", s2, p2 + new Vector3(25f, 0f, 100f));
            New("Model", mirage.transform, mirage.transform.position, typeof(MeshRenderer));
            mirage.AddComponent<MirageLuggage>();
        }

        LavaRising rising = New(types[3] == Biome.BiomeType.Swamp ? "GloomRising" : "LavaRising", s3, p3 + new Vector3(0f, -20f, 100f), typeof(PhotonView), typeof(LavaRising)).GetComponent<LavaRising>();
        rising.topTransform = New("LavaTop", s3, p3 + new Vector3(0f, 60f, 100f)).transform;
        if (types[3] == Biome.BiomeType.Swamp)
        {
            rising.risingFieldType = LavaRising.RisingFieldType.Gloom;
            Fog fog = New("Fog", s3, p3, typeof(PhotonView), typeof(Fog)).GetComponent<Fog>();
            fog.fogHeight = p3.y - 10f;
            fog.stopHeights = new[] { p3.y + 10f, p3.y + 30f, p3.y + 60f };
            New("StatusFieldGloom", s3, p3 + new Vector3(0f, 0f, 100f), typeof(StatusFieldGloom)).GetComponent<StatusFieldGloom>().size = 80f;
            New("GloomSafeZone_Campfire", s3, p3 + new Vector3(0f, 0f, SegmentLength - 20f), typeof(GloomSafeZone));
            New("GloomSafeZone_Candle", s3, p3 + new Vector3(10f, 0f, 60f), typeof(GloomSafeZone)).GetComponent<GloomSafeZone>().isCandle = true;
        }
    }

    // The beach's variant objects: one of three sands is on (as MapBaker's table says).
    static void BuildVariants(Transform beach, int n)
    {
        GameObject selector = New("BeachVariantSelector", beach, beach.position, typeof(VariantObjectSelector));
        string[] sands = { "NoVariant", "RedSand_Variant", "BlueSand_Variant" };
        for (int i = 0; i < sands.Length; i++)
        {
            GameObject v = New(sands[i], selector.transform, beach.position, typeof(VariantObject));
            v.SetActive(i == n % 3);
        }
    }

    static Campfire BuildCampfire(Transform parent, Vector3 position, Segment advanceTo)
    {
        GameObject go = New("Campfire", parent, position, typeof(PhotonView), typeof(Campfire));
        Campfire fire = go.GetComponent<Campfire>();
        fire.advanceToSegment = advanceTo;
        fire.fireParticles = New("Fire", go.transform, position, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        fire.smokeParticlesLit = New("SmokeLit", go.transform, position, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        fire.smokeParticlesOff = New("SmokeOff", go.transform, position, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        fire.logRoot = New("Logs", go.transform, position);
        return fire;
    }

    static void ItemSpawner(Transform parent, Vector3 position, ushort itemId)
    {
        ItemDatabase.TryGetItem(itemId, out Item prefab);
        GameObject go = New("SingleItemSpawner_" + (prefab != null ? prefab.gameObject.name : itemId.ToString()), parent, position, typeof(Peak.SpawnedItemTracker), typeof(SingleItemSpawner));
        go.GetComponent<SingleItemSpawner>().prefab = prefab != null ? prefab.gameObject : null;
    }

    // Spawn points at the crash site, the character spawner, and the first-frame spawn of the characters.
    static void BuildSpawn()
    {
        for (int i = 0; i < 4; i++)
            New("SpawnPoint_" + i, null, new Vector3(i * 2f - 3f, 1f, 5f), typeof(SpawnPoint)).GetComponent<SpawnPoint>().index = i;
        New("CharacterSpawner", null, SpawnPoint.LocalSpawnPoint.transform.position, typeof(CharacterSpawner));
        New("LevelStart", null, Vector3.zero, typeof(LevelStart));
    }

    // Spawns the local character (and the room's other players) once the level is up.
    public class LevelStart : MonoBehaviour
    {
        private void Start()
        {
            if (CharacterSpawner.instance != null) CharacterSpawner.instance.SpawnMyPlayerCharacter();
        }
    }

    // The scene's UI: a canvas with the pause menu (window > page handler > main page with its buttons and confirm window).
    static void BuildUi()
    {
        GameObject guiGo = New("GUIManager", null, Vector3.zero, typeof(GUIManager));
        GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(guiGo.transform, false);

        GameObject menuGo = new GameObject("PauseMainMenu", typeof(RectTransform));
        menuGo.transform.SetParent(canvas.transform, false);
        menuGo.SetActive(false);
        PauseMainMenu menu = menuGo.AddComponent<PauseMainMenu>();
        GameObject handlerGo = new GameObject("PageHandler", typeof(RectTransform));
        handlerGo.transform.SetParent(menuGo.transform, false);
        menu.pageHandler = handlerGo.AddComponent<UIPageHandler>();
        GameObject pageGo = new GameObject("MainPage", typeof(RectTransform));
        pageGo.transform.SetParent(handlerGo.transform, false);
        PauseMenuMainPage page = pageGo.AddComponent<PauseMenuMainPage>();
        menu.mainPage = page;

        GameObject buttons = new GameObject("Buttons", typeof(RectTransform));
        buttons.transform.SetParent(pageGo.transform, false);
        Button resume = MakeButton(buttons.transform, "ResumeButton", "RESUME", new Vector2(0f, 150f));
        Button invite = MakeButton(buttons.transform, "InviteButton", "INVITE FRIENDS", new Vector2(0f, 50f));
        Button settings = MakeButton(buttons.transform, "SettingsButton", "SETTINGS", new Vector2(0f, -50f));
        Button quit = MakeButton(buttons.transform, "QuitButton", "QUIT", new Vector2(0f, -150f));

        GameObject confirmGo = new GameObject("ConfirmWindow", typeof(RectTransform), typeof(Image));
        confirmGo.transform.SetParent(pageGo.transform, false);
        confirmGo.SetActive(false);
        MenuWindow confirm = confirmGo.AddComponent<MenuWindow>();
        GameObject textGo = new GameObject("ConfirmText", typeof(RectTransform), typeof(TextMeshProUGUI));
        textGo.transform.SetParent(confirmGo.transform, false);
        LocalizedText confirmText = textGo.AddComponent<LocalizedText>();
        Button ok = MakeButton(confirmGo.transform, "OkButton", "OK", new Vector2(-100f, -60f));
        Button cancel = MakeButton(confirmGo.transform, "CancelButton", "CANCEL", new Vector2(100f, -60f));
        page.StandInSetup(resume, settings, invite, quit, confirm, ok, cancel, confirmText);

        guiGo.GetComponent<GUIManager>().pauseMenu = menu;
    }

    static Button MakeButton(Transform parent, string name, string label, Vector2 position)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(300f, 60f);
        rect.anchoredPosition = position;
        Button button = go.GetComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        GameObject text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizedText));
        text.transform.SetParent(go.transform, false);
        text.GetComponent<TextMeshProUGUI>().text = label;
        return button;
    }

    // A flat slab of terrain whose top is at the given point (SegmentLength long, ahead of it).
    static void Ground(Transform parent, string name, Vector3 top)
    {
        GameObject go = New(name, parent, top + new Vector3(0f, -1f, SegmentLength / 2f), typeof(BoxCollider));
        go.layer = HelperFunctions.TerrainLayer;
        go.GetComponent<BoxCollider>().size = new Vector3(SegmentLength, 2f, SegmentLength);
    }

    static GameObject New(string name, Transform parent, Vector3 position, params Type[] components)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    // Prefabs of the objects players place (spawned by name when a load finds none in the scene).
    static void RegisterWorldPrefabs()
    {
        var prefabs = new (string name, Type type)[]
        {
            ("ShittyPiton", typeof(ShittyPiton)), ("ClimbingSpike", typeof(ClimbingSpikeComponent)), ("RopeAnchor", typeof(RopeAnchor)),
            ("RopeAnchorWithRope", typeof(RopeAnchorWithRope)), ("MagicBeanVine", typeof(MagicBeanVine)), ("CloudFungus", typeof(CloudFungus)),
            ("CheckpointFlag", typeof(CheckpointFlag)), ("PortableStove", typeof(Campfire)), ("ShelfShroom", typeof(ShelfShroom)),
        };
        foreach (var (name, type) in prefabs)
        {
            GameObject prefab = StandInHost.NewPrefab(name, typeof(PhotonView), type);
            // Photon's DefaultPool looks a prefab id up in ResourceCache before it tries
            // Resources.Load, so putting each prefab in the cache under its name lets
            // PhotonNetwork.Instantiate find these prefabs, which are built in code. This only
            // happens when the pool in use is a DefaultPool.
            if (PhotonNetwork.PrefabPool is DefaultPool pool) pool.ResourceCache[name] = prefab;
            StandInHost.Resources[name] = prefab;
        }
    }
}
