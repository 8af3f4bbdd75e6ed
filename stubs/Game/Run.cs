// Stand-in for the game's run: the run timer, ascents, run settings, game services, statuses and the loading screen (see README.md, "Stand-ins").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

// The run of a level: its id and timer.
public class RunManager : MonoBehaviourPun
{
    public static RunManager Instance;
    public Guid RunId = Guid.NewGuid();
    public float timeSinceRunStarted;
    private bool timerActive = true;

    public float TimeSinceRunStarted => timeSinceRunStarted;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update()
    {
        if (timerActive) timeSinceRunStarted += Time.deltaTime;
    }

    // The host sends its timer to everyone.
    public void SyncTimeMaster()
    {
        if (PhotonNetwork.IsMasterClient && photonView != null) photonView.RPC("RPC_SyncTime", RpcTarget.All, timeSinceRunStarted, timerActive);
    }

    [PunRPC]
    public void RPC_SyncTime(float time, bool active)
    {
        timeSinceRunStarted = time;
        timerActive = active;
    }
}

// The difficulty of the run (0 is the base ascent); fog is on from the first.
public static class Ascents
{
    public static int currentAscent;
    public static bool fogEnabled => currentAscent >= 0;
}

// The host's run settings, sent to everyone when a level loads.
public static class RunSettings
{
    public static readonly Dictionary<string, int> settings = new Dictionary<string, int> { { "Ascent", 0 }, { "ItemSpawns", 1 }, { "Fog", 1 } };

    public static byte[] GetSerializedRunSettings()
    {
        settings["Ascent"] = Ascents.currentAscent;
        return Encoding.UTF8.GetBytes(string.Join(";", settings.Select(kv => kv.Key + "=" + kv.Value)));
    }
}

public static class GameUtils
{
    public static void ApplySerializedRunSettings(byte[] data)
    {
        if (data == null) return;
        foreach (string pair in Encoding.UTF8.GetString(data).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = pair.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int value)) RunSettings.settings[kv[0]] = value;
        }
    }
}

// The game's services (found by type) and statuses (flags such as "switching scene").
public abstract class GameService { }
public abstract class GameStatus { }
public class SceneSwitchingStatus : GameStatus { }

public class GameHandler : MonoBehaviour
{
    static readonly Dictionary<Type, GameService> services = new Dictionary<Type, GameService>();
    static readonly List<GameStatus> statuses = new List<GameStatus>();

    public static T GetService<T>() where T : GameService, new()
    {
        if (!services.TryGetValue(typeof(T), out GameService service)) services[typeof(T)] = service = new T();
        return (T)service;
    }

    public static void AddStatus(GameStatus status) { if (status != null) statuses.Add(status); }
    public static void ClearStatus<T>() where T : GameStatus => statuses.RemoveAll(s => s is T);
    public static bool TryGetStatus<T>(out T status) where T : GameStatus
    {
        status = statuses.OfType<T>().FirstOrDefault();
        return status != null;
    }
}

// The level of the day (the one the airport's kiosk sends the expedition to); it follows the last level loaded.
public class NextLevelService : GameService
{
    public static int debugLevelIndexOffset;
    public bool HasReceivedLevelIndex = true;
    public int NextLevelIndex;
    public int NextLevelIndexOrFallback => NextLevelIndex;
}

// Levels that are not in the build come in asset bundles; the stand-in has none.
public class MapBundleService : GameService
{
    public class MapBundleData
    {
        public bool Loading;
    }

    public MapBundleData LoadBundlesNearestIndex(int levelIndex, bool loadScenes) => null;
}

public class LoadingScreen : MonoBehaviour
{
    public enum LoadingScreenType { Basic, Plane }
}

// Runs scene loads behind a loading screen; "loading" is true from Load until every process has finished.
public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;

    public void Load(LoadingScreen.LoadingScreenType type, Action onLoadingScreenShown, params IEnumerator[] processes)
    {
        loading = true;
        StartCoroutine(LoadRoutine(onLoadingScreenShown, processes));
    }

    IEnumerator LoadRoutine(Action onLoadingScreenShown, IEnumerator[] processes)
    {
        yield return null;
        onLoadingScreenShown?.Invoke();
        foreach (IEnumerator process in processes ?? new IEnumerator[0])
            if (process != null) yield return StartCoroutine(process);
        GameHandler.ClearStatus<SceneSwitchingStatus>();
        loading = false;
    }

    // Loads the scene, then (when asked) waits for the local character to spawn, then waits the extra time.
    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        Debug.Log("[LoadingScreenHandler] Loading scene '" + sceneName + "'.");
        AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
        while (operation != null && !operation.isDone) yield return null;
        if (yieldForCharacterSpawn && sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
        {
            float waited = 0f;
            while (Character.localCharacter == null && waited < 10f) { waited += Time.unscaledDeltaTime; yield return null; }
        }
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSecondsRealtime(extraYieldTimeOnEnd);
    }
}

// The airport's check-in kiosk: it sends the whole room to a level.
public class AirportCheckInKiosk : MonoBehaviourPun
{
    [PunRPC]
    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] runSettings)
    {
        MenuWindow.CloseAllWindows();
        GameHandler.AddStatus(new SceneSwitchingStatus());
        Ascents.currentAscent = ascent;
        GameUtils.ApplySerializedRunSettings(runSettings);
        LoadingScreenHandler handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        handler.Load(LoadingScreen.LoadingScreenType.Plane, null, handler.LoadSceneProcess(sceneName, true, true, 0f));
    }
}

// The end-of-run screen; its timeline lists each scout's path.
public class EndScreen : MonoBehaviour
{
    public struct TimelineInfo
    {
        public float time;
        public Vector3 position;
        public bool died;
        public bool revived;
    }
}
