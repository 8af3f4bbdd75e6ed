using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using HarmonyLib;
using UnityEngine.EventSystems;
using Zorro.UI;
using Zorro.UI.Modal;
using TMPro;
using Photon.Pun;
using Photon.Realtime;

namespace GarreLor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.CptPICHU.peak.truefinalascent", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        public const string PluginGuid = "com.examplemodder.peakexpeditionsavemanager";
        public const string PluginName = "Expedition Save Manager";
        public const string PluginVersion = "2.2.0";
        public const string PluginBuild = "3.0";
        private const string SaveFilePattern = "*.peaksave.json";
        private const int UiWindowId = 129193;
        private const string PauseMenuButtonObjectName = "PeakSaveManagerButton";
        public static SaveManagerPlugin Instance;
        public void UiLogInfo(string message) { if (enableLogs) Logger.LogInfo(message); }
        public static bool LogsEnabled => Instance != null && Instance.enableLogs;
        public static void LogWarningIfEnabled(string message)
        {
            if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning(message);
        }

        public static void LogInfoIfEnabled(string message)
        {
            if (Instance != null && Instance.enableLogs) Instance.Logger.LogInfo(message);
        }
        public bool enableLogs = true;
        private bool nativeBridgeLoadAborted = false;
        
        private bool enableQuickLoad = false;
        private bool runMetadataRestoredThisLoad = false;

        Harmony harmony;
        private ConfigEntry<bool> autoSaveEnabled;
        private ConfigEntry<bool> logsEnabled;
        private ConfigEntry<bool> quickLoadEnabled;
        private ConfigEntry<bool> correctionEnabled;
        private ConfigEntry<bool> blockTimeoutPickupsEnabled;
        private ConfigEntry<bool> timeoutFlareRingEnabled;
        private ConfigEntry<int> timeoutFlareCount;
        private ConfigEntry<bool> timeoutFlareSoundEnabled;
        private ConfigEntry<float> timeoutFlareRadius;
        private ConfigEntry<string> timeoutFlareColor;
        private ConfigEntry<string> expeditionNoteColor;
        private ConfigEntry<int> timeoutFlareRefreshSeconds;
        private ConfigEntry<bool> checkForUpdatesEnabled;
        private ConfigEntry<int> autoSaveIntervalSeconds;
        private ConfigEntry<int> autoSaveMaxSlots;
        private Guid lastExpeditionRunId = Guid.Empty;
        private string currentExpeditionPrefix = null;
        private bool expeditionRunIdSyncPending = false;
        private bool lastSceneLoadSucceeded = true;
        private ConfigEntry<string> saveDirectoryPathConfig;
        private string saveDirectory;
        private string preferredSaveDirectory;
        private string fallbackSaveDirectory;

        private Rect windowRect = new Rect(34f, 34f, 820f, 620f);
        private bool showUi;
        private bool isLoading;
        private bool hasConfirmationPending;

        private string newSaveName = "";
        private string lastLoadedSaveFullPath;
        private string statusMessage = "";
        private Color statusColor = Color.white;
        private float statusMessageUntil;
        private string confirmationTitle = "";
        private string confirmationMessage = "";
        private Action confirmationAction;

        private readonly List<SaveListEntry> saveEntries = new List<SaveListEntry>();
        private readonly Dictionary<string, (DateTime modifiedUtc, long sizeBytes, SaveListEntry entry, List<string> players)> saveListEntryCache
            = new Dictionary<string, (DateTime, long, SaveListEntry, List<string>)>();
        private Vector2 fileScroll = Vector2.zero;
        private float lastAutoSaveTime;
        private bool isSaving;

        private readonly object expeditionNotesLock = new object();
        private Dictionary<string, string> expeditionNotes;

        private bool stylesBuilt;
        private GUIStyle windowStyle;
        private GUIStyle sectionStyle;
        private GUIStyle titleStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle normalLabelStyle;
        private GUIStyle errorLabelStyle;
        private GUIStyle softButtonStyle;
        private GUIStyle dangerButtonStyle;
        private GUIStyle textFieldStyle;
        private GUIStyle cardStyle;
        private GUIStyle cardWarningStyle;

        private Texture2D overlayTexture;
        private Texture2D windowTexture;
        private Texture2D sectionTexture;
        private Texture2D cardTexture;
        private Texture2D warningCardTexture;
        private Texture2D buttonTexture;
        private Texture2D buttonHoverTexture;
        private Texture2D dangerButtonTexture;
        private Texture2D textFieldTexture;

        private SaveManagerPausePage pauseMenuPage;
        private UIPageHandler pauseMenuPageHandler;
        private UIPage pauseMenuMainPage;
        private UnityEngine.UI.Button pauseMenuButtonTemplate;
        private bool quitPendingSaveDecision = false;
        private PauseMenuMainPage quitPendingPage;
        private bool allowVanillaQuitClick = false;

        public SaveManagerPlugin()
        {
#if DEBUG
            try
            {
                File.WriteAllText("SaveManager_BootTest.txt", "The DLL constructor is firing successfully!");
            }
            catch (Exception)
            {
            }
#endif
        }

        internal static string FormatPlayerNamesLine(SaveListEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.fullPath)) return string.Empty;
            if (saveEntryPlayerNames.TryGetValue(entry.fullPath, out List<string> players) && players.Count > 0)
                return "Players: " + string.Join(", ", players);
            return string.Empty;
        }
        internal static string FormatPlayerNamesLineForExpedition(List<SaveListEntry> entries)
        {
            if (entries == null || entries.Count == 0) return string.Empty;
            List<string> allPlayers = new List<string>();
            foreach (var entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.fullPath)) continue;
                if (!saveEntryPlayerNames.TryGetValue(entry.fullPath, out List<string> players)) continue;
                foreach (string player in players)
                {
                    if (!string.IsNullOrWhiteSpace(player) &&
                        !allPlayers.Contains(player, StringComparer.OrdinalIgnoreCase))
                        allPlayers.Add(player);
                }
            }
            return allPlayers.Count > 0 ? "Players: " + string.Join(", ", allPlayers) : string.Empty;
        }

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo(PluginName + " " + PluginVersion + ": Awake initialized.");
            PhotonNetwork.AddCallbackTarget(this);

            autoSaveEnabled = Config.Bind("AutoSave", "Enable AutoSave", true, "Automatically create rolling autosaves");
            autoSaveIntervalSeconds = Config.Bind("AutoSave", "Interval Seconds", 300, "Seconds between autosaves");
            autoSaveMaxSlots = Config.Bind("AutoSave", "Max Autosave Slots", 10, "Number of rotating autosave files to keep. The oldest slot is overwritten first.");
            logsEnabled = Config.Bind("Logs", "Enable Logs", false, "Enable Logging");
            enableLogs = logsEnabled.Value;
            quickLoadEnabled = Config.Bind("Loading", "Enable Quick Load", true, "True, save loading uses the fast in-place restore (not Kiosk). False, every load forces a full scene reload through the game's own native reconnect (Airport Kiosk)");
            correctionEnabled = Config.Bind("Loading", "Enable Ground Item Position Correction", true, "True (default), ground items on loads from a different game build than they were saved on get repositioned via spawner/spawn-point/terrain matching, or by preserving an already-matched live object's current position, to compensate for level-geometry changes between game versions. False, correction never runs regardless of save/game version - the raw saved position is always used as-is.");
            blockTimeoutPickupsEnabled = Config.Bind("GamePause", "Block Item Pickups In Timeout", true, "While a Timeout is active, nobody can pick up loose items lying near the Timeout spot (the entry campfire everyone is parked at), so items left there stay where they are until the Timeout ends. Items elsewhere and items already in inventories are not affected.");
            timeoutFlareRingEnabled = Config.Bind("GamePause", "Timeout Flare Ring", true, "While a Timeout is active, spawn a ring of lit flares around the Timeout spot so every player (modded or not) can see at a glance that the game is in Timeout. The flares can't be picked up, are never saved, and are removed when the Timeout ends. Host only.");
            timeoutFlareCount = Config.Bind("GamePause", "Timeout Flare Count", 12, "How many flares make up the Timeout ring (4 - 40).");
            timeoutFlareRadius = Config.Bind("GamePause", "Timeout Flare Radius", 7f, "Radius in meters of the Timeout flare ring around the Timeout spot (3 - 25).");
            timeoutFlareColor = Config.Bind("GamePause", "Timeout Flare Color", "cycle", "Color of the Timeout flares' smoke/light. Use a color name (red, green, blue, yellow, orange, purple, cyan, white, magenta, lime, teal, navy, maroon, olive, silver, brown) or a hex code such as #FF8800. Use Cycle to color the ring red, orange, yellow, green, cyan, blue, purple, pink, white and then repeat that order around the ring.");
            expeditionNoteColor = Config.Bind("Notes", "Crayon Color", "Pink", "Color of the crayon icon and the expedition note text in the save list. Use Red, Orange, Yellow, Lime, Green, Cyan, Blue, Purple, Pink (default) or White, or a hex code such as #FF8800.");
            timeoutFlareRefreshSeconds = Config.Bind("GamePause", "Timeout Flare Refresh Seconds", 60, "A flare's smoke and light only last about 90 seconds, so during a long Timeout the ring is renewed this often: fresh lit flares are spawned first, then the old ones are removed (so there is no gap). Keep it comfortably under 90. Range 20 - 600.");
            timeoutFlareSoundEnabled = Config.Bind("GamePause", "Timeout Flare Sound", false, "False (default), the Timeout flares are muted on the host's own machine. True leaves the flares' normal burning sound.");
            timeoutFanfareEnabled = Config.Bind("GamePause", "Timeout Fanfare", true, "Once everyone has arrived at the Timeout spot, play a short bugle fanfare for all players (spawns a temporary bugle that is removed afterwards).");
            timeoutTextEnabled = Config.Bind("GamePause", "Timeout Text", true, "True (default), the big \"TIMEOUT ENGAGED!\" text is shown on the host's screen during a Timeout. False hides the text (the Timeout timer is controlled separately).");
            timeoutTimerEnabled = Config.Bind("GamePause", "Timeout Timer", true, "True (default), an elapsed-time clock is shown on the host's screen during a Timeout. False hides the clock (the Timeout text is controlled separately).");
            timeoutBannerSizePercent = Config.Bind("GamePause", "Timeout Banner Size Percent", 100, "Size of the Timeout text and timer as a percentage of the default size (50 - 200). 100 = default.");
            askReplacementLevel = Config.Bind("Loading", "Ask Which Replacement Level To Use", false, "True: when a save needs a replacement level, the host picks one from a list of the levels with the same biomes. False (default): the best match is picked automatically. (In the settings panel this is shown inverted: ON = picked automatically.)");
            transportNonSavedPlayers = Config.Bind("Loading", "Transport Non Saved Players To Host", true, "ON: players who are in the room but not in the loaded save get a fresh record and are moved next to the host. OFF: Peak handles them on its own.");
            statOpened = Config.Bind("Stats", "Opened", 0, "How many times the mod's page has been opened (shown under Stats in Settings).");
            statAutosaved = Config.Bind("Stats", "Autosaved", 0, "How many autosaves have been made (shown under Stats in Settings).");
            statManualSaved = Config.Bind("Stats", "Manual Saved", 0, "How many manual saves have been made: quick saves, named saves and overwrites (shown under Stats in Settings).");
            statSaved = Config.Bind("Stats", "Total Saved", 0, "How many saves have been made in total, autosaves plus manual saves (shown under Stats in Settings).");
            statLoaded = Config.Bind("Stats", "Loaded", 0, "How many saves have been loaded (shown under Stats in Settings).");
            statTimeout = Config.Bind("Stats", "Timeout", 0, "How many times a Timeout has been started (shown under Stats in Settings).");
            statAirport = Config.Bind("Stats", "Airport", 0, "How many times Return to Airport has been used (shown under Stats in Settings).");
            statApocalypseOpened = Config.Bind("Stats", "Apocalypse Opened", 0, "How many saves made with the True Final Ascent Apocalypse weather have been loaded (shown under Stats in Settings).");
            statApocalypseSaved = Config.Bind("Stats", "Apocalypse Saved", 0, "How many saves have been made with the True Final Ascent Apocalypse weather on (shown under Stats in Settings).");
            statTfaOpened = Config.Bind("Stats", "TFA Opened", 0, "How many True Final Ascent expedition saves have been loaded (shown under Stats in Settings).");
            statTfaSaved = Config.Bind("Stats", "TFA Saved", 0, "How many True Final Ascent expedition saves have been made (shown under Stats in Settings).");
            waitingContinueKey = Config.Bind("GamePause", "Waiting Continue Key", "C", "Key the host presses to dismiss the \"Waiting for players\" notice and stop waiting for slow players during a load (a UnityEngine.KeyCode name such as C, Space or F9).");
            checkForUpdatesEnabled = Config.Bind("Updates", "Check For Updates", true, "On startup, look at the mod's GitHub page to see whether a newer version has been published and show a notice if so. It only reads the latest version number - nothing is ever downloaded or installed. Set to false to never contact GitHub.");
            enableQuickLoad = quickLoadEnabled.Value;

            string defaultFolderName = "PeakTSaves";
            saveDirectoryPathConfig = Config.Bind("General", "Save Directory Path", defaultFolderName, "Folder name (relative to the game's install folder) or a full absolute path where save files are stored.");
            string configuredPath = string.IsNullOrWhiteSpace(saveDirectoryPathConfig.Value) ? defaultFolderName : saveDirectoryPathConfig.Value;
            Logger.LogInfo("Save directory configured as: " + configuredPath);
            preferredSaveDirectory = Path.IsPathRooted(configuredPath)
                ? configuredPath
                : Path.Combine(Paths.GameRootPath, configuredPath);
            fallbackSaveDirectory = Path.Combine(Application.persistentDataPath, defaultFolderName);
            saveDirectory = preferredSaveDirectory;

            try
            {
                EnsureSaveDirectoryReady(false);
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogError("EnsureSaveDirectoryReady failed: " + ex.Message);
            }

            if (checkForUpdatesEnabled == null || checkForUpdatesEnabled.Value)
                StartCoroutine(CheckForUpdateRoutine());

            try
            {
                if (enableLogs) Logger.LogInfo(PluginName + ": Attempting to apply Harmony Patches...");
                harmony = new Harmony(PluginGuid);
                harmony.PatchAll();
                if (enableLogs) Logger.LogInfo(PluginName + ": Harmony Patches applied successfully!");
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogError($"{PluginName}: PATCHING FAILED! Error: {ex}");
            }

            try
            {
                RefreshSaveFileList();
                SetStatus(PluginName + " ready.", Color.cyan, 2f);
            }
            catch (Exception ex)
            {
                Logger.LogError("Post-patch setup methods failed: " + ex.Message);
            }

            Logger.LogInfo(PluginName + " " + PluginVersion + " has completely finished loading!");
        }

        private void OnApplicationQuit()
        {
            EndTimeoutWithoutRestore("application quit");
        }

        private void OnDestroy()
        {
            EndTimeoutWithoutRestore("plugin destroyed");
            try
            {
                PhotonNetwork.RemoveCallbackTarget(this);
            }
            catch
            {
            }
            try
            {
                harmony?.UnpatchSelf();
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogWarning($"Failed to unpatch Harmony cleanly: {ex}");
            }
            DestroyUiResources();
        }

        private void Update()
        {
            if (showUi)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }

            CheckTimeoutOrphaned();
            TickTimeoutTimer();
            TickLevelCacheRecorder();
            TickWaitingKeys();

            if (!showUi && !isLoading && autoSaveEnabled.Value &&
                Time.time - lastAutoSaveTime > Mathf.Max(15f, (float)autoSaveIntervalSeconds.Value))
            {
                if (CanAutoSaveNow())
                    TrySaveGame("Autosave", true);
                lastAutoSaveTime = Time.time;
            }
        }

        private bool CanAutoSaveNow()
        {
            if (!CanSaveNow(false)) return false;
            string sceneName = SceneManager.GetActiveScene().name;
            if (string.IsNullOrWhiteSpace(sceneName) || !sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
                return false;
            if (LoadingScreenHandler.loading) return false;
            return true;
        }

        private void ShowToast(string text, Color color, float seconds = 8f)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Logger.LogInfo("[Toast] " + text);
            toasts.Add(new ToastEntry { text = text, color = color, until = Time.unscaledTime + Mathf.Max(2f, seconds) });
            while (toasts.Count > 5)
                toasts.RemoveAt(0);
        }

        private void EnsureToastResources()
        {
            if (toastBackground == null)
                toastBackground = MakeTexture(new Color(0f, 0f, 0f, 0.78f));
            if (toastStyle == null)
            {
                toastStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                    richText = true
                };
            }
        }

        private void DrawToastBackground(Rect box)
        {
            float radius = Mathf.Min(ToastCornerRadius, box.height * 0.5f);
            GUI.DrawTexture(box, toastBackground, ScaleMode.StretchToFill, true, 0f, GUI.color, 0f, radius);
        }

        private void DrawWaitingNotice()
        {
            if (!_waitingNoticeActive || Event.current == null || Event.current.type != EventType.Repaint) return;
            EnsureToastResources();
            GUI.depth = -2001;
            float width = Mathf.Min(Screen.width * 0.7f, 900f);
            float height = toastStyle.CalcHeight(new GUIContent(_waitingNoticeText), width - 24f) + 16f;
            Rect box = new Rect((Screen.width - width) / 2f, Screen.height * 0.03f, width, height);
            Color previousColor = GUI.color;
            GUI.color = Color.white;
            DrawToastBackground(box);
            toastStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            GUI.Label(new Rect(box.x + 12f, box.y + 8f, box.width - 24f, box.height - 16f), _waitingNoticeText, toastStyle);
            GUI.color = previousColor;
        }

        private void DrawToasts()
        {
            if (toasts.Count == 0) return;
            float now = Time.unscaledTime;
            toasts.RemoveAll(t => now > t.until);
            if (toasts.Count == 0 || Event.current == null || Event.current.type != EventType.Repaint) return;

            EnsureToastResources();
            GUI.depth = -2000;
            float width = Mathf.Min(Screen.width * 0.7f, 900f);
            float y = Screen.height * 0.1f;
            Color previousColor = GUI.color;
            foreach (ToastEntry toast in toasts)
            {
                float height = toastStyle.CalcHeight(new GUIContent(toast.text), width - 24f) + 16f;
                Rect box = new Rect((Screen.width - width) / 2f, y, width, height);
                float alpha = Mathf.Clamp01(toast.until - now);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                DrawToastBackground(box);
                toastStyle.normal.textColor = toast.color;
                GUI.Label(new Rect(box.x + 12f, box.y + 8f, box.width - 24f, box.height - 16f), toast.text, toastStyle);
                y += height + 6f;
            }
            GUI.color = previousColor;
        }

        private void OnGUI()
        {
            DrawWaitingNotice();
            DrawToasts();
            if (!showUi) return;
            EnsureStyles();
            DrawOverlay();
            GUI.depth = -1000;
            windowRect = GUI.Window(UiWindowId, windowRect, DrawMainWindow, "PEAK Expedition Save Manager", windowStyle);
        }

        private readonly List<ToastEntry> toasts = new List<ToastEntry>();
        private string updateNotice = string.Empty;

        private GUIStyle toastStyle;
        private Texture2D toastBackground;

        const float ToastCornerRadius = 14f;
        private string _pendingReplacementScene;
        private ConfigEntry<bool> askReplacementLevel;

        private bool _groundItemGeometryCorrectionNeeded = true;

        private bool tfaView = false;
        private string tfaNormalSaveDirectory = null;
        private string pendingApocalypsePath = null;
        private bool pendingApocalypseWith = false;

        private const string UpdateApiBase = "https://api.github.com/repos/fendavio/ExpeditionSaveManager";
        private const string UpdatePageUrl = "github.com/fendavio/ExpeditionSaveManager/releases";

        private readonly Dictionary<Character, float> _lastLeashWarpTime = new Dictionary<Character, float>();
        private bool _pauseResumeSkipsRestore = false;
        private static MethodInfo cachedSha256HashMethod;
        private static bool sha256HashMethodSearched;

        private const byte SetOrientationEventCode = 198;
        private const byte LoadSceneEventCode = 199;

        private GloomFogSnapshot _lastRestoredFogState;

        private List<SingleItemSpawner> _spawnerCache;
        private const float SpawnerAnchorMaxHorizontalDistance = 2f;

        internal static bool IsGamePaused;
        private float _pausedAtRunTime;

        private string _activePauseFilePath;

        private const float PauseLeashRadius = 12f;
        private const float PauseLeashGraceSeconds = 1.5f;
        private Vector3 _pauseSafeSpot = Vector3.zero;
        private bool _pauseStartedDuringLoad;
        private Coroutine _pauseLeashCoroutine;

        private GameObject _pauseBanner;
        private TextMeshProUGUI _pauseBannerText;
        private TextMeshProUGUI _pauseTimerText;

        private RectTransform _pauseBannerPanelRect;
        private RectTransform _pauseTimerRect;

        private float _timeoutTimerStart;
        private readonly List<string> _syntheticPlayerNames = new List<string>();
        private List<Spawner> _genericSpawnerCache;
        private const float SpawnPointMaxDistance = 2f;
        private const float PlayerFootprintCheckRadius = 0.35f;
        private const float PlayerFootprintMaxHeightVariance = 0.6f;
        private const float MinWalkableNormalY = 0.5f;
        private const float PlayerSupportedProbeDistance = 6f;

        private static string _templeDiagScene;

        private List<LavaRisingSnapshot> _lastRestoredLavaSnapshots;

        private bool _proxySnapScheduled;

        private bool lastEnsureSceneOk;
        private bool _loadUsedFallbackScene;

        private bool _placeOthersAtHost = false;
        private readonly HashSet<string> _placeAtHostNames = new HashSet<string>(StringComparer.Ordinal);
        private int _loadGeneration = 0;
        private int _lateHostPlacements = 0;
        private readonly HashSet<string> _placedNextToHostNames = new HashSet<string>(StringComparer.Ordinal);
        private ConfigEntry<bool> transportNonSavedPlayers;

        private static bool _levelTableLogged;
        private static bool _lastResolvedSceneWasLiteral;

        private Vector3? _hostWarpTarget = null;

        private bool _campfireFallbackToastShown;

        private const string LevelCacheFileName = "examplemodder.GarreLor.levelbiomes.json";
        private static Dictionary<string, string> _levelBiomeCache;
        private static string _lastRecordedLevelScene;
        private float _nextLevelRecordCheck;
        private const string LevelCacheGameVersionKey = "_gameVersion";
        private static Dictionary<string, string> _embeddedLevelTable;
        private bool _waitingNoticeActive;
        private string _waitingNoticeText = string.Empty;
        private bool _waitingContinueRequested;
        private ConfigEntry<string> waitingContinueKey;
        private List<string> _waitingNoticeNames = new List<string>();
        private Action<string> _keyCaptureCallback;
        private static bool _inputReflectionChecked;
        private static PropertyInfo _isKeyboardCurrent;
        private static MethodInfo _isKeyboardIndexer;
        private static PropertyInfo _isKeyboardAllKeys;
        private static Type _isKeyEnumType;
        private static MethodInfo _legacyGetKeyDown;

        private const string TimeoutFlarePrefabName = "Flare";
        private readonly List<Item> _timeoutFlares = new List<Item>();
        private Coroutine _timeoutFlareRoutine;
        private bool _timeoutFlareSpawnFailedLogged;
        private ConfigEntry<bool> timeoutFanfareEnabled;
        private Item _timeoutBugle;
        private Coroutine _timeoutFanfareRoutine;
        private bool _timeoutBugleSpawnFailedLogged;
        private const string TimeoutBuglePrefabName = "Bugle";
        private const float FanfareArrivalTimeoutSeconds = 15f;

        private ConfigEntry<bool> timeoutTextEnabled;
        private ConfigEntry<bool> timeoutTimerEnabled;
        private ConfigEntry<int> statOpened, statSaved, statAutosaved, statManualSaved, statLoaded,
            statTimeout, statAirport, statApocalypseOpened, statApocalypseSaved, statTfaOpened, statTfaSaved;
        private ConfigEntry<int> timeoutBannerSizePercent;

        private const float TimeoutPickupBlockRadius = 25f;
        private float _lastPickupBlockedLogTime = -100f;

        private static Campfire _pauseRelitCampfire;

        private const float OrbFogClearedSize = 800f;
        private bool _orbFogStateSaved;
        private float _orbFogSavedSize;
        private bool _orbFogSavedMoving;

        private float _lastMissingPlayersNoticeAt = -100f;

        private int _timeoutTimerShownSeconds = -1;
        private const float PauseFogResyncInterval = 5f;

        private int _expeditionSettleToken = 0;

        private float _timeoutOrphanedSince = -1f;

        private readonly Dictionary<ArrowShooter, int> _pausedArrowAmmo = new Dictionary<ArrowShooter, int>();
    }
}
