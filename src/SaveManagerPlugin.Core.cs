/*
 * Sets up the save manager plugin: it declares the settings, runtime state and cached UI handles
 * that the other parts of this partial class share, and it wires everything up when Unity calls
 * Awake. Awake sets the static Instance first so the static log helpers work, then binds every
 * config entry and copies a few of them into plain fields. It then picks the save folder, starts
 * the update check, applies the Harmony patches and fills the save list, each step wrapped so that
 * one failure doesn't stop the others. Update runs the per-frame ticks and the timed autosave, and
 * OnDestroy and OnApplicationQuit end any Timeout and undo the Photon and Harmony hooks. The
 * remaining helpers build the "Players:" lines from a static name cache and keep a queue of
 * on-screen toasts.
 */
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using UnityEngine.SceneManagement;
using System.Security.Cryptography;
using HarmonyLib;
using TMPro;
using Peak.Afflictions;

namespace GarreLor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.CptPICHU.peak.truefinalascent", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id, so UnpatchAll(Id) in OnDestroy removes
        /// only the patches registered under this id.
        /// </summary>
        public const string PluginGuid = "com.renrevel.peakexpeditionsavemanager";
        public const string PluginName = "Expedition Save Manager";
        public const string PluginVersion = "2.4.14";
        public const string PluginBuild = "4.0-tfa & variants merged";
        /// <summary>
        /// Writes only while enableLogs is on, so UI messages routed here are silent under the
        /// default Logs setting.
        /// </summary>
        public void UiLogInfo(string message)
        {
            if (enableLogs)
                Logger.LogInfo(message);
        }

        private const string SaveFilePattern = "*.peaksave.json";
        private const int UiWindowId = 129193;
        private const string PauseMenuButtonObjectName = "PeakSaveManagerButton";
        /// <summary>
        /// Assigned at the start of Awake and null before then. The static helpers below check it,
        /// so calls made before Awake do nothing instead of throwing.
        /// </summary>
        public static SaveManagerPlugin Instance;
        private bool nativeBridgeLoadAborted;
        private bool runMetadataRestoredThisLoad;


        /// <summary>
        /// Stays false until Awake has set Instance and copied the Logs setting.
        /// </summary>
        public static bool LogsEnabled => Instance != null && Instance.enableLogs;

        /// <summary>
        /// Like LogInfoIfEnabled, this lets static code with no plugin reference log through the
        /// instance's logger, and only when logging is switched on.
        /// </summary>
        public static void LogWarningIfEnabled(string message)
        {
            if (Instance != null && Instance.enableLogs)
            {
                Instance.Logger.LogWarning(message);
            }
        }

        public static void LogInfoIfEnabled(string message)
        {
            if (Instance != null && Instance.enableLogs)
            {
                Instance.Logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Starts as true, but Awake replaces it early with the Logs config value, whose default is
        /// false. After that, only the Logger calls in Awake that skip this check are always
        /// written.
        /// </summary>
        public bool enableLogs = true;
        private Harmony harmony;

        private ConfigEntry<bool> autoSaveEnabled;
        private ConfigEntry<bool> logsEnabled;
        private ConfigEntry<bool> quickLoadEnabled;
        private ConfigEntry<bool> correctionEnabled;
        // GamePause setup configurations
        // When ON, and a Timeout is active, loose (not yet collected) items that are near the Timeout spot can't be picked up.
        private ConfigEntry<bool> blockTimeoutPickupsEnabled;

        private ConfigEntry<bool> timeoutFlareRingEnabled;
        private ConfigEntry<int> timeoutFlareCount;
        private ConfigEntry<bool> timeoutFlareSoundEnabled;
        private ConfigEntry<bool> timeoutFlareContinuous;
        private ConfigEntry<float> timeoutFlareRadius;
        private ConfigEntry<string> timeoutFlareColor;
        private ConfigEntry<string> expeditionNoteColor;
        private ConfigEntry<int> timeoutFlareRefreshSeconds;


        private ConfigEntry<bool> checkForUpdatesEnabled; // check GitHub for a newer version on startup (read-only, no downloads)

        private ConfigEntry<int> autoSaveIntervalSeconds;
        private ConfigEntry<int> autoSaveMaxSlots;
        private string currentExpeditionPrefix;
        private bool expeditionRunIdSyncPending;

        private ConfigEntry<string> saveDirectoryPathConfig;
        /// <summary>
        /// Copied once from quickLoadEnabled in Awake, so this field keeps the value the config had
        /// at startup.
        /// </summary>
        private bool enableQuickLoad = false;
        private Guid lastExpeditionRunId = Guid.Empty;
        /// <summary>
        /// Awake points this at preferredSaveDirectory. fallbackSaveDirectory is kept as a second
        /// location under Application.persistentDataPath.
        /// </summary>
        private string saveDirectory;
        private string preferredSaveDirectory;
        private string fallbackSaveDirectory;
        private bool showUi;
        private bool isLoading;
        private string lastLoadedSaveFullPath;
        private bool isSaving;
        private bool lastSceneLoadSucceeded = true;
        /// <summary>
        /// Starts at 0, so the first autosave check in Update fires once Time.time passes the
        /// interval (300 s by default, never less than 15 s).
        /// </summary>
        private float lastAutoSaveTime;
        private string newSaveName = "";
        private Vector2 fileScroll = Vector2.zero;
        private Rect windowRect = new Rect(34f, 34f, 820f, 620f);
        private readonly List<SaveListEntry> saveEntries = new List<SaveListEntry>();
        /// <summary>
        /// Each cached entry also stores the file's last write time and length, so it can be
        /// checked against the file on disk before the parsed entry and its player names are reused.
        /// </summary>
        private readonly Dictionary<string, (DateTime lastWriteUtc, long length, SaveListEntry entry, List<string> players)> saveListEntryCache =
            new Dictionary<string, (DateTime, long, SaveListEntry, List<string>)>();
        /// <summary>
        /// The notes dictionary is paired with its own lock object, so reads and writes of the
        /// notes should take expeditionNotesLock.
        /// </summary>
        private Dictionary<string, string> expeditionNotes; readonly object expeditionNotesLock = new object();
        private string statusMessage = "";
        private Color statusColor = Color.white;
        private float statusMessageUntil;
        private bool hasConfirmationPending;
        private string confirmationTitle = "";
        private string confirmationMessage = "";
        /// <summary>
        /// Action to run when the pending confirmation is accepted; hasConfirmationPending marks
        /// whether one is waiting.
        /// </summary>
        private Action confirmationAction;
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

        // Native UI state handles
        private SaveManagerPausePage pauseMenuPage;
        private Zorro.UI.UIPageHandler pauseMenuPageHandler;
        private Zorro.UI.UIPage pauseMenuMainPage;
        private UnityEngine.UI.Button pauseMenuButtonTemplate;
        private bool quitPendingSaveDecision;
        private PauseMenuMainPage quitPendingPage;
        private bool allowVanillaQuitClick;

        // Overlay toasts.
        private readonly List<ToastEntry> toasts = new List<ToastEntry>();
        private GUIStyle toastStyle;
        private Texture2D toastBackground;
        /// <summary>
        /// DrawToastBackground caps this at half the box height, so short toasts get fully rounded
        /// ends rather than corners that overlap.
        /// </summary>
        private const float ToastCornerRadius = 14f;

        private string updateNotice = string.Empty;
        private bool _groundItemGeometryCorrectionNeeded = true;
        private string _pendingReplacementScene;
        private ConfigEntry<bool> askReplacementLevel;
        private readonly Dictionary<Character, float> _lastLeashWarpTime = new Dictionary<Character, float>();
        private int _timeoutTimerShownSeconds = -1; // last elapsed whole second shown (-1 = none yet)
        private float _timeoutOrphanedSince = -1f; // -1 = not tracked
        private readonly List<string> _syntheticPlayerNames = new List<string>();
        /// <summary>
        /// These name sets compare ordinally, so names that differ only in case count as different
        /// players here. The expedition player line, by contrast, merges them without regard to
        /// case.
        /// </summary>
        private readonly HashSet<string> _placeAtHostNames = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _placedNextToHostNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Unity's Time.time starts at 0, so a start value of -100 means any cooldown shorter than
        /// 100 s lets the first notice or log through at once.
        /// </summary>
        private float _lastMissingPlayersNoticeAt = -100f;
        private string _waitingNoticeText = string.Empty;
        private List<string> _waitingNoticeNames = new List<string>();

        /// <summary>
        /// Set to -100 for the same reason as _lastMissingPlayersNoticeAt: the first ignored-key
        /// log is never held back by its cooldown.
        /// </summary>
        private float _timeoutKeyIgnoredLogged = -100f;
        private float _manualSaveIgnoredLogged = -100f;

        private readonly List<Item> _timeoutFlares = new List<Item>();
        private float _lastPickupBlockedLogTime = -100f;
        private readonly Dictionary<ArrowShooter, int> _pausedArrowAmmo = new Dictionary<ArrowShooter, int>();
        /// <summary>
        /// Static, so code holding no plugin reference can read the pause state.
        /// </summary>
        internal static bool IsGamePaused;
        private float _pausedAtRunTime;
        private string _activePauseFilePath;
        private const float PauseLeashRadius = 12f;
        private const float PauseLeashGraceSeconds = 1.5f;
        private Vector3 _pauseSafeSpot;
        private bool _pauseStartedDuringLoad;
        private const string ApocNameSuffix = "-Apoc";
        private bool tfaView;
        private string tfaNormalSaveDirectory;
        private string pendingApocalypsePath;
        private bool pendingApocalypseWith;
        private const string UpdateApiBase = "https://api.github.com/repos/example-owner/ExpeditionSaveManager";
        private const string UpdatePageUrl = "github.com/example-owner/ExpeditionSaveManager/releases";
        private bool _pauseResumeSkipsRestore;
        /// <summary>
        /// The found method is cached together with a searched flag. This keeps "not looked up yet"
        /// apart from "looked up and not found", so a failed reflection search is done only once.
        /// </summary>
        private static MethodInfo cachedSha256HashMethod;
        private static bool sha256HashMethodSearched;
        /// <summary>
        /// Custom Photon event codes have to stay below 200 because PUN reserves 200 to 255. These
        /// two codes sit just under that range.
        /// </summary>
        private const byte SetOrientationEventCode = 198;
        private const byte LoadSceneEventCode = 199;
        private Coroutine _pauseLeashCoroutine;
        private GameObject _pauseBanner;
        private TextMeshProUGUI _pauseBannerText;
        private TextMeshProUGUI _pauseTimerText;
        private RectTransform _pauseBannerPanelRect;
        private RectTransform _pauseTimerRect;
        // Timeout timer + setup
        private float _timeoutTimerStart;
        private List<Spawner> _genericSpawnerCache;
        private const float SpawnPointMaxDistance = 2f;
        private const float PlayerFootprintCheckRadius = 0.35f;
        private const float PlayerFootprintMaxHeightVariance = 0.6f;
        /// <summary>
        /// This is the lowest allowed Y of a surface normal. With 0.5, slopes up to about 60
        /// degrees (acos 0.5) still count as walkable.
        /// </summary>
        private const float MinWalkableNormalY = 0.5f;
        private const float PlayerSupportedProbeDistance = 6f;
        private static string _templeDiagScene;
        private GloomFogSnapshot _lastRestoredFogState;
        private List<LavaRisingSnapshot> _lastRestoredLavaSnapshots;
        private List<SingleItemSpawner> _spawnerCache;
        /// <summary>
        /// Horizontal distance in meters within which a spawner counts as the anchor for a saved
        /// item.
        /// </summary>
        private const float SpawnerAnchorMaxHorizontalDistance = 2f;
        private bool _proxySnapScheduled;
        private static bool _mapBakerTableExported;
        private static bool _levelTableLogged;
        private static bool _lastResolvedSceneWasLiteral;
        private Vector3? _hostWarpTarget;
        private bool _campfireFallbackToastShown;
        private const string LevelCacheFileName = "renrevel.GarreLor.levelbiomes.json";
        private static Dictionary<string, string> _levelBiomeCache;
        private static string _lastRecordedLevelScene;
        private float _nextLevelRecordCheck;
        private const string LevelCacheGameVersionKey = "_gameVersion";
        private static Dictionary<string, string> _embeddedLevelTable;
        private bool lastEnsureSceneOk;
        private bool _loadUsedFallbackScene;
        private bool _placeOthersAtHost;
        private int _loadGeneration;
        private int _lateHostPlacements;
        private ConfigEntry<bool> transportNonSavedPlayers;

        // Keys and waiting notice
        private bool _waitingNoticeActive;
        private bool _waitingContinueRequested;
        private ConfigEntry<string> waitingContinueKey;
        private ConfigEntry<string> manualSaveKey;
        private ConfigEntry<string> timeoutKey;
        private ConfigEntry<bool> manualSaveIsQuick;
        private ConfigEntry<bool> showRunTimer;
        private ConfigEntry<string> runTimerColor;
        private ConfigEntry<int> runTimerSizePercent;
        private Action<string> _keyCaptureCallback;
        /// <summary>
        /// The input reflection handles are static and filled once. This flag marks that the lookup
        /// has been tried, even when some of the handles stayed null.
        /// </summary>
        private static bool _inputReflectionChecked;
        private static PropertyInfo _isKeyboardCurrent;
        private static MethodInfo _isKeyboardIndexer;
        private static PropertyInfo _isKeyboardAllKeys;
        private static Type _isKeyEnumType;
        private static MethodInfo _legacyGetKeyDown;

        // Timeout flares and fanfare
        private const string TimeoutFlarePrefabName = "Flare";
        private Coroutine _timeoutFlareRoutine;
        private bool _timeoutFlareSpawnFailedLogged;
        private ConfigEntry<bool> timeoutFanfareEnabled;
        private Item _timeoutBugle;
        private Coroutine _timeoutFanfareRoutine;
        private bool _timeoutBugleSpawnFailedLogged;
        private const string TimeoutBuglePrefabName = "Bugle";
        /// <summary>
        /// Longest wait, in seconds, for everyone to reach the Timeout spot before the fanfare
        /// step.
        /// </summary>
        private const float FanfareArrivalTimeoutSeconds = 15f;
        private ConfigEntry<bool> timeoutTextEnabled;
        private ConfigEntry<string> timeoutTextColor;
        private ConfigEntry<bool> timeoutTimerEnabled;

        // Stats
        private ConfigEntry<int> statOpened;
        private ConfigEntry<int> statSaved;
        private ConfigEntry<int> statAutosaved;
        private ConfigEntry<int> statManualSaved;
        private ConfigEntry<int> statLoaded;
        private ConfigEntry<int> statTimeout;
        private ConfigEntry<int> statAirport;
        private ConfigEntry<int> statApocalypseOpened;
        private ConfigEntry<int> statApocalypseSaved;
        private ConfigEntry<int> statTfaOpened;
        private ConfigEntry<int> statTfaSaved;
        private ConfigEntry<int> timeoutBannerSizePercent;

        /// <summary>
        /// Radius in meters around the Timeout spot inside which the pickup block applies, used
        /// when Block Item Pickups In Timeout is on.
        /// </summary>
        private const float TimeoutPickupBlockRadius = 25f;
        private static Campfire _pauseRelitCampfire;
        /// <summary>
        /// Fog size applied while the orb fog is cleared. The saved size and moving flags below
        /// keep the earlier state so it can be put back.
        /// </summary>
        private const float OrbFogClearedSize = 800f;
        private bool _orbFogStateSaved;
        private float _orbFogSavedSize;
        private bool _orbFogSavedMoving;
        private const float PauseFogResyncInterval = 5f;
        private int _expeditionSettleToken;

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
        #region play
        /// <summary>
        /// Looks up the save's full path in the static saveEntryPlayerNames cache. It returns an
        /// empty string for a null entry, an entry with no path, a path not in the cache or an
        /// empty name list. For example, names [P1, P2] give "Players: P1, P2".
        /// </summary>
        internal static string FormatPlayerNamesLine(SaveListEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.fullPath)) return string.Empty;
            if (!saveEntryPlayerNames.TryGetValue(entry.fullPath, out var names)) return string.Empty;
            return names.Count > 0 ? "Players: " + string.Join(", ", names) : string.Empty;
        }

        /// <summary>
        /// Merges the player names of every save in an expedition into one line. Names keep their
        /// first-seen order, blanks are skipped and later case variants are dropped. For example,
        /// [P1, p2] and [P2, P3] give "Players: P1, p2, P3", keeping the first spelling.
        /// </summary>
        internal static string FormatPlayerNamesLineForExpedition(List<SaveListEntry> entries)
        {
            if (entries == null || entries.Count == 0) return string.Empty;

            var ordered = new List<string>();
            foreach (var entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.fullPath)) continue;
                if (!saveEntryPlayerNames.TryGetValue(entry.fullPath, out var names)) continue;

                foreach (string name in names)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Checks the list with a case-insensitive comparer, so the spelling from the
                    // earliest save wins.
                    if (!ordered.Contains(name, StringComparer.OrdinalIgnoreCase))
                        ordered.Add(name);
                }
            }

            return ordered.Count > 0 ? "Players: " + string.Join(", ", ordered) : string.Empty;
        }
        private void Awake()
        {
            // Set before anything else, so the static log helpers and any code that reads Instance
            // during the rest of Awake find this object.
            Instance = this;
            Logger.LogInfo($"Expedition Save Manager 2.4.14: Awake initialized.");

            // Registers this object with PUN so its IOnEventCallback handler gets room events.
            // OnDestroy removes the registration again.
            PhotonNetwork.AddCallbackTarget(this);

            // Config.Bind writes the default value and description to the config file when the key
            // is missing, and otherwise returns the stored value.
            autoSaveEnabled = Config.Bind("AutoSave", "Enable AutoSave", true, "Automatically create rolling autosaves");
            autoSaveIntervalSeconds = Config.Bind("AutoSave", "Interval Seconds", 300, "Seconds between autosaves");
            autoSaveMaxSlots = Config.Bind("AutoSave", "Max Autosave Slots", 10, "Number of rotating autosave files to keep. The oldest slot is overwritten first.");
            logsEnabled = Config.Bind("Logs", "Enable Logs", false, "Enable Logging");
            // Copied straight after its entry is bound, so every log call in Awake that checks
            // enableLogs already follows the user's choice.
            enableLogs = logsEnabled.Value;
            quickLoadEnabled = Config.Bind("Loading", "Enable Quick Load", true, "True, save loading uses the fast in-place restore (not Kiosk). False, every load forces a full scene reload through the game's own native reconnect (Airport Kiosk)");
            correctionEnabled = Config.Bind("Loading", "Enable Ground Item Position Correction", true,
                "True (default), ground items on loads from a different game build than they were saved on get repositioned via spawner/spawn-point/terrain matching, or by preserving an already-matched live object's current position, to compensate for level-geometry changes between game versions. False, correction never runs regardless of save/game version - the raw saved position is always used as-is.");
            blockTimeoutPickupsEnabled = Config.Bind("GamePause", "Block Item Pickups In Timeout", true,
                "While a Timeout is active, nobody can pick up loose items lying near the Timeout spot (the entry campfire everyone is parked at), so items left there stay where they are until the Timeout ends. Items elsewhere and items already in inventories are not affected.");
            timeoutFlareRingEnabled = Config.Bind("GamePause", "Timeout Flare Ring", true,
                "While a Timeout is active, spawn a ring of lit flares around the Timeout spot so every player (modded or not) can see at a glance that the game is in Timeout. "
                + "The flares can't be picked up, are never saved, and are removed when the Timeout ends. Host only.");
            timeoutFlareCount = Config.Bind("GamePause", "Timeout Flare Count", 12,
                "How many flares make up the Timeout ring (4 - 40).");
            timeoutFlareRadius = Config.Bind("GamePause", "Timeout Flare Radius", 7f,
                "Radius in meters of the Timeout flare ring around the Timeout spot (3 - 25).");
            timeoutFlareColor = Config.Bind("GamePause", "Timeout Flare Color", "cycle",
                "Color of the Timeout flares' smoke/light. Use a color name (red, green, blue, yellow, orange, purple, cyan, white, magenta, lime, teal, navy, maroon, olive, silver, brown) or a hex code such as #FF8800. "
                + "Use Cycle to color the ring red, orange, yellow, green, cyan, blue, purple, pink, white and then repeat that order around the ring.");
            expeditionNoteColor = Config.Bind("Notes", "Crayon Color", "Pink",
                "Color of the crayon icon and the expedition note text in the save list. Use Red, Orange, Yellow, Lime, Green, Cyan, Blue, Purple, Pink (default) or White, or a hex code such as #FF8800.");
            timeoutFlareRefreshSeconds = Config.Bind("GamePause", "Timeout Flare Refresh Seconds", 60,
                "A flare's smoke and light only last about 90 seconds, so during a long Timeout the ring is renewed this often: fresh lit flares are spawned first, then the old ones are removed (so there is no gap). Keep it comfortably under 90. Range 20 - 600.");
            timeoutFlareContinuous = Config.Bind("GamePause", "Timeout Flare Continuous", true,
                "True (default), the Timeout flares keep running for the whole Timeout: they are re-lit when they burn out and the ring is renewed every Timeout Flare Refresh Seconds. False, each flare is lit once and then simply burns out (about 90 seconds); nothing is restarted. Host only.");
            timeoutTextColor = Config.Bind("GamePause", "Timeout Text Color", "Orange",
                "Color of the big \"TIMEOUT ENGAGED!\" text and the Timeout counter below it. Use Red, Orange (default, the original color), Yellow, Lime, Green, Cyan, Blue, Purple, Pink or White, or a hex code such as #FF8800.");
            timeoutFlareSoundEnabled = Config.Bind("GamePause", "Timeout Flare Sound", false,
                "False (default), the Timeout flares are muted on the host's own machine. True leaves the flares' normal burning sound.");
            timeoutFanfareEnabled = Config.Bind("GamePause", "Timeout Fanfare", true,
                "Once everyone has arrived at the Timeout spot, play a short bugle fanfare for all players (spawns a temporary bugle that is removed afterwards).");
            timeoutTextEnabled = Config.Bind("GamePause", "Timeout Text", true,
                "True (default), the big \"TIMEOUT ENGAGED!\" text is shown on the host's screen during a Timeout. False hides the text (the Timeout timer is controlled separately).");
            timeoutTimerEnabled = Config.Bind("GamePause", "Timeout Timer", true,
                "True (default), an elapsed-time clock is shown on the host's screen during a Timeout. False hides the clock (the Timeout text is controlled separately).");
            timeoutBannerSizePercent = Config.Bind("GamePause", "Timeout Banner Size Percent", 100,
                "Size of the Timeout text and timer as a percentage of the default size (50 - 200). 100 = default.");
            // The stored value keeps its meaning: true means the host chooses. Only the settings
            // panel shows it flipped.
            askReplacementLevel = Config.Bind("Loading", "Ask Which Replacement Level To Use", false,
                "True: when a save needs a replacement level, the host picks one from a list of the levels with the same biomes. False (default): the best match is picked automatically. (In the settings panel this is shown inverted: ON = picked automatically.)");
            transportNonSavedPlayers = Config.Bind("Loading", "Transport Non Saved Players To Host", true,
                "ON: players who are in the room but not in the loaded save get a fresh record and are moved next to the host. OFF: Peak handles them on its own.");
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
            waitingContinueKey = Config.Bind("GamePause", "Waiting Continue Key", "C",
                "Key the host presses to dismiss the \"Waiting for players\" notice and stop waiting for slow players during a load (a UnityEngine.KeyCode name such as C, Space or F9).");
            // This key and Manual Save Is Quicksave are bound under "Autosave", while the autosave
            // timing uses "AutoSave". The config file keeps the two spellings as separate
            // sections.
            manualSaveKey = Config.Bind("Autosave", "Manual Save Key", "G",
                "Key the host presses during a run to make a manual save (a UnityEngine.KeyCode name such as F, G or F6). It opens a small popup with the normal save name, cursor at the end; Enter saves, Escape cancels.");
            timeoutKey = Config.Bind("GamePause", "Timeout Key", "T",
                "Key the host presses during a run to start or end a Timeout, the same as the TIMEOUT button (a UnityEngine.KeyCode name such as T, Y or F7).");
            manualSaveIsQuick = Config.Bind("Autosave", "Manual Save Is Quicksave", false,
                "When on, the Manual Save Key makes a Quick Save at once, without asking for a save name.");
            showRunTimer = Config.Bind("Misc", "Show Run Timer", false,
                "Shows a small clock with the run time at the top of the screen in any run (the game's own run timer, which saves and loads keep). Not shown in a True Final Ascent daily run, which has its own clock.");
            runTimerColor = Config.Bind("Misc", "Run Timer Color", "White",
                "Color of the on-screen run clock. Use Red, Orange, Yellow, Lime, Green, Cyan, Blue, Purple, Pink or White (default), or a hex code such as #FF8800.");
            runTimerSizePercent = Config.Bind("Misc", "Run Timer Size Percent", 100,
                "Size of the on-screen run clock as a percentage of the default size (50 - 500). 100 = default.");
            checkForUpdatesEnabled = Config.Bind("Updates", "Check For Updates", true,
                "On startup, look at the mod's GitHub page to see whether a newer version has been published and show a notice if so. It only reads the latest version number - nothing is ever downloaded or installed. Set to false to never contact GitHub.");



            enableQuickLoad = quickLoadEnabled.Value;


            string defaultFolderName = "PeakTSaves";
            saveDirectoryPathConfig = Config.Bind(
                "General",
                "Save Directory Path",
                defaultFolderName,
                "Folder name (relative to the game's install folder) or a full absolute path where save files are stored.");

            // Parse BepInEx Configuration Path Correctly
            string configuredPath = string.IsNullOrWhiteSpace(saveDirectoryPathConfig.Value) ? defaultFolderName : saveDirectoryPathConfig.Value;
            Logger.LogInfo($"Save directory configured as: {configuredPath}");

            // A rooted path is used as it is. A relative one is joined to the game root, so
            // "PeakTSaves" becomes a folder of that name next to the game's executable files.
            if (Path.IsPathRooted(configuredPath))
            {
                preferredSaveDirectory = configuredPath;
            }
            else
            {
                // Uses BepInEx.Paths to find the game's root folder
                preferredSaveDirectory = Path.Combine(Paths.GameRootPath, configuredPath);
            }

            // The fallback always uses the default folder name under Unity's persistent data path,
            // whatever folder was configured.
            fallbackSaveDirectory = Path.Combine(Application.persistentDataPath, defaultFolderName);
            saveDirectory = preferredSaveDirectory;

            // Ensure directory structure
            try
            {
                // Called with showStatus false, so startup sets no status line. Any
                // exception is caught so the plugin still finishes loading.
                EnsureSaveDirectoryReady(showStatus: false);
            }
            catch (Exception e)
            {
                if (enableLogs) Logger.LogError($"EnsureSaveDirectoryReady failed: {e.Message}");
            }

            if (checkForUpdatesEnabled == null || checkForUpdatesEnabled.Value)
            {
                // Runs as a coroutine, so Awake doesn't wait for the network request.
                StartCoroutine(CheckForUpdateRoutine());
            }

            try
            {
                if (enableLogs) Logger.LogInfo($"Expedition Save Manager: Attempting to apply Harmony Patches...");
                // PatchAll applies every Harmony patch class in this assembly. If it throws, the
                // error is logged (only when logs are on) and the plugin carries on unpatched.
                harmony = new Harmony(PluginGuid);
                harmony.PatchAll();
                if (enableLogs) Logger.LogInfo($"Expedition Save Manager: Harmony Patches applied successfully!");
            }
            catch (Exception e)
            {
                if (enableLogs) Logger.LogError($"{PluginName}: PATCHING FAILED! Error: {e}");
            }

            try
            {
                // The save list is filled after patching, and a failure here is logged whether or
                // not logs are enabled.
                RefreshSaveFileList();
                SetStatus("Expedition Save Manager ready.", Color.cyan, 2f);
            }
            catch (Exception e)
            {
                Logger.LogError($"Post-patch setup methods failed: {e.Message}");
            }

            Logger.LogInfo("Expedition Save Manager 2.4.14 has completely finished loading!");
        }

        private void OnApplicationQuit()
        {
            // Ends any active Timeout without restoring the saved state, so nothing is left
            // running while the game shuts down.
            EndTimeoutWithoutRestore("application quit");
        }

        /// <summary>
        /// Teardown runs in this order: end the Timeout, remove the Photon callback (ignoring
        /// errors), undo this plugin's Harmony patches, then free the UI textures and styles.
        /// </summary>
        private void OnDestroy()
        {
            EndTimeoutWithoutRestore("plugin destroyed");
            try { PhotonNetwork.RemoveCallbackTarget(this); } catch { }

            try
            {
                harmony?.UnpatchAll(harmony.Id);
            }
            catch (Exception e)
            {
                if (enableLogs) Logger.LogWarning($"Failed to unpatch Harmony cleanly: {e}");
            }

            DestroyUiResources();
        }
        #endregion
        #region level
        private void Update()
        {
            // The cursor is shown and unlocked again on every frame while the panel is open, so
            // the pointer stays usable even if other code changes it between frames.
            if (showUi)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            // These ticks run every frame whether or not the UI is open, so the hotkeys, Timeout
            // timer and level recorder keep working in the background.
            CheckTimeoutOrphaned();
            TickTimeoutTimer();
            TickLevelCacheRecorder();
            TickWaitingKeys();
            TickManualSaveKey();
            TickTimeoutKey();
            ManualSavePrompt.Tick();
            // Autosave hook
            if (!showUi && !isLoading && autoSaveEnabled.Value && (Time.time - lastAutoSaveTime) > Mathf.Max(15f, autoSaveIntervalSeconds.Value))
            {
                // Only autosave when the run can actually be saved - not in the Airport, loading screen, etc.
                if (CanAutoSaveNow())
                {
                    TrySaveGame("Autosave", true);
                }
                // The timer restarts even when CanAutoSaveNow refuses. A refused check therefore
                // waits a full interval before trying again instead of retrying every frame.
                lastAutoSaveTime = Time.time;
            }
        }

        /// <summary>
        /// Adds autosave-only conditions on top of CanSaveNow(false): the active scene's name must
        /// start with "Level_" (in any case) and no loading screen may be showing.
        /// </summary>
        private bool CanAutoSaveNow()
        {
            if (!CanSaveNow(false)) return false;
            var scene = SceneManager.GetActiveScene();
            if (string.IsNullOrWhiteSpace(scene.name)
                || !scene.name.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
                return false;
            if (LoadingScreenHandler.loading) return false;
            return true;
        }


        /// <summary>
        /// Blank text is ignored, and every toast is written to the log even when logs are off.
        /// Each toast lasts at least 2 s, and unscaledTime is used so a changed time scale doesn't
        /// stretch it.
        /// </summary>
        private void ShowToast(string text, Color color, float seconds = 8f)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Logger.LogInfo("[Toast] " + text);
            toasts.Add(new ToastEntry { text = text, color = color, until = Time.unscaledTime + Mathf.Max(2f, seconds) });
            while (toasts.Count > 5) toasts.RemoveAt(0);
        }

        /// <summary>
        /// Builds the toast resources on first use. GUI.skin can only be read inside OnGUI, so this
        /// must be called from drawing code.
        /// </summary>
        private void EnsureToastResources()
        {
            if (toastBackground == null)
                toastBackground = MakeTexture(new Color(0f, 0f, 0f, 0.78f));
            if (toastStyle == null)
                toastStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                    richText = true
                };
        }

        /// <summary>
        /// The corner radius is min(14, height / 2). A 20-pixel toast gets a radius of 10 (fully
        /// round ends), and a 60-pixel one keeps 14. The border width of 0 fills the whole rounded
        /// box.
        /// </summary>
        private void DrawToastBackground(Rect box)
        {
            float radius = Mathf.Min(ToastCornerRadius, box.height * 0.5f);
            GUI.DrawTexture(box, toastBackground, ScaleMode.StretchToFill, true, 0f, GUI.color, 0f, radius);
        }
        #endregion

    }
}
