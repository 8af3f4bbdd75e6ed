/*
 * Gathers the plugin's reflection handles, lookup tables and small data-holder types, and two
 * coroutines. Each handle is resolved once, when the class is first initialized, through
 * HarmonyLib's AccessTools, so other code can read, write or call non-public game members by name.
 * The update check waits, asks the GitHub API for the latest release, falls back to scanning tags,
 * and then only logs or sets the update notice. The post-load routine waits for character warps to
 * settle and unpauses the game if it is still paused. It then re-warps living players to their
 * saved positions and reports success.
 */
using BepInEx;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using Zorro.Core;
using Zorro.UI;

namespace GarreLor {
/// <summary>
/// Save Manager plugin. Handles saving/loading player and world state.
/// </summary>
public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{

    /// <summary>
    /// These handles are static readonly, so each lookup runs a single time at class
    /// initialization. AccessTools returns null when no member with that name (and parameter list)
    /// exists, so a renamed game member shows up here as a null handle, not as an exception.
    /// </summary>
    static readonly MethodInfo RecalculateLookDirectionsMethod =
        AccessTools.Method(typeof(Character), "RecalculateLookDirections");

    static readonly MethodInfo CampfireUpdateLitMethod =
        AccessTools.Method(typeof(Campfire), "UpdateLit");

    static readonly MethodInfo CampfireHideLogsMethod =
        AccessTools.Method(typeof(Campfire), "HideLogs");

    static readonly FieldInfo LuggageStateField =
        AccessTools.Field(typeof(Luggage), "state");

    static readonly MethodInfo LuggageOpenRpcMethod =
        AccessTools.Method(typeof(Luggage), "OpenLuggageRPC");

    static readonly MethodInfo MenuWindowOpenMethod =
        AccessTools.Method(typeof(MenuWindow), "Open");

    static readonly MethodInfo MenuWindowCloseMethod =
        AccessTools.Method(typeof(MenuWindow), "Close");

    static readonly FieldInfo RunManagerTimerActiveField =
        AccessTools.Field(typeof(RunManager), "timerActive");

    static readonly FieldInfo OrbFogHandlerOriginsField =
        AccessTools.Field(typeof(OrbFogHandler), "origins");

    static readonly PropertyInfo RopeShooterAmmoProperty =
        AccessTools.Property(typeof(RopeShooter), "Ammo");

    static readonly FieldInfo ItemTotalUsesField =
        AccessTools.Field(typeof(Item), "totalUses");

    static readonly FieldInfo ItemDataField =
        AccessTools.Field(typeof(Item), "data");

    static readonly FieldInfo MagicBeanVineCurrentLengthField =
        AccessTools.Field(typeof(MagicBeanVine), "currentLength");
    static readonly FieldInfo MagicBeanVineInitialLengthField =
        AccessTools.Field(typeof(MagicBeanVine), "initialLength");
    static readonly FieldInfo MagicBeanVineMaxLengthField =
        AccessTools.Field(typeof(MagicBeanVine), "maxLength");

    static readonly FieldInfo CloudFungusAlreadyBrokeField   =
        AccessTools.Field(typeof(CloudFungus), "alreadyBroke");
    static readonly FieldInfo CloudFungusTimeAliveField      =
        AccessTools.Field(typeof(CloudFungus), "timeAlive");

    static readonly FieldInfo OptionableIntHasDataField =
        AccessTools.Field(typeof(OptionableIntItemData), "HasData");

    static readonly FieldInfo OptionableIntValueField =
        AccessTools.Field(typeof(OptionableIntItemData), "Value");

    static readonly FieldInfo OptionableBoolHasDataField =
        AccessTools.Field(typeof(OptionableBoolItemData), "HasData");

    static readonly FieldInfo OptionableBoolValueField =
        AccessTools.Field(typeof(OptionableBoolItemData), "Value");

    static readonly FieldInfo CharacterDataCheckpointFlagsField =
        AccessTools.Field(typeof(CharacterData), "checkpointFlags");

    static readonly FieldInfo CheckpointFlagStatusesField =
        AccessTools.Field(typeof(CheckpointFlag), "currentStatuses");

    static readonly FieldInfo CheckpointFlagPlanterField =
        AccessTools.Field(typeof(CheckpointFlag), "planterCharacter");

    static readonly FieldInfo CharacterItemsCurrentSelectedSlotField =
        AccessTools.Field(typeof(CharacterItems), "currentSelectedSlot");

    /// <summary>
    /// The parameter array picks the EquipSlot overload that takes an Optionable&lt;byte&gt;. The
    /// constructor handle below builds such a value from two byte arguments, so it can be passed
    /// through reflection.
    /// </summary>
    static readonly MethodInfo CharacterItemsEquipSlotMethod =
        AccessTools.Method(typeof(CharacterItems), "EquipSlot", new[] { typeof(Optionable<byte>) });

    static readonly ConstructorInfo OptionableByteConstructor =
        AccessTools.Constructor(typeof(Optionable<byte>), new[] { typeof(byte), typeof(byte) });

    static readonly FieldInfo OptionableByteHasValueField =
        AccessTools.Field(typeof(Optionable<byte>), "hasValue");

    static readonly FieldInfo OptionableByteValueField =
        AccessTools.Field(typeof(Optionable<byte>), "value");

    static readonly MethodInfo MirageLuggageSetStateMethod =
        AccessTools.Method(typeof(MirageLuggage), "setMirageState", new[] { typeof(float) });

    static readonly FieldInfo MirageLuggageRenderersField =
        AccessTools.Field(typeof(MirageLuggage), "renderers");

    // DayNightManager.timeString Reflection Accessors
    static readonly MethodInfo DayNightTimeStringGetterMethod =
        AccessTools.PropertyGetter(typeof(DayNightManager), "timeString");
    /// <summary>
    /// A C# type cannot declare a property and a field with the same name. So either the
    /// getter/setter pair or this field handle can find a member, but not both.
    /// </summary>
    static readonly MethodInfo DayNightTimeStringSetterMethod =
        AccessTools.PropertySetter(typeof(DayNightManager), "timeString");
    static readonly FieldInfo DayNightTimeStringField =
        AccessTools.Field(typeof(DayNightManager), "timeString");
    // Statuses we deliberately don't write back on load.
    static readonly HashSet<CharacterAfflictions.STATUSTYPE> SkippedSavedStatuses =
        new HashSet<CharacterAfflictions.STATUSTYPE>
    {
        CharacterAfflictions.STATUSTYPE.Weight,
    };

    /// <summary>
    /// Static, so this map from a string key to a list of player names is shared by every plugin
    /// instance and lasts for the whole process.
    /// </summary>
    private static readonly Dictionary<string, List<string>> saveEntryPlayerNames
        = new Dictionary<string, List<string>>();

    static readonly FieldInfo MushroomZombieSpawnedFromCharacterField =
        AccessTools.Field(typeof(MushroomZombie), "spawnedFromCharacter");

    static readonly FieldInfo FogCurrentStopField =
        AccessTools.Field(typeof(Fog), "currentStop");
    static readonly FieldInfo FogWaitingField =
        AccessTools.Field(typeof(Fog), "waiting");
    static readonly FieldInfo FogSinceStopField =
        AccessTools.Field(typeof(Fog), "sinceStop");

    static readonly float[] PlayerSearchRingRadii = { 0f, 1.5f, 3f, 5f, 8f, 12f, 16f };

    /// <summary>
    /// ConditionalWeakTable attaches a seed to each TempleConfig without keeping the config alive.
    /// An entry disappears once its key is garbage collected.
    /// </summary>
    static readonly ConditionalWeakTable<TempleConfig, TempleSeedBox> TempleSeeds =
        new ConditionalWeakTable<TempleConfig, TempleSeedBox>();

    /// <summary>
    /// Every keyword is lowercase.
    /// </summary>
    static readonly string[] GloomHazardTypeKeywords =
    {
        "gloom", "fog", "mist", "haze", "miasma", "toxic", "poison", "swamp", "rising", "rise"
    };

    static readonly FieldInfo LavaShownMessageField =
        AccessTools.Field(typeof(LavaRising), "shownLavaRisingMessage");
    static readonly FieldInfo LavaGloomAmountField =
        AccessTools.Field(typeof(LavaRising), "gloomAmount");
    static readonly FieldInfo LavaStartHeightField =
        AccessTools.Field(typeof(LavaRising), "startHeight");

    static readonly FieldInfo MapHandlerCurrentSegmentField =
        AccessTools.Field(typeof(MapHandler), "currentSegment");

    /// <summary>
    /// Twelve rows, each exactly three floats.
    /// </summary>
    static readonly float[][] TimeoutFanfareNotes =
    {
        new[] { 0.083f, 0.4f, 0.15f },
        new[] { 0.083f, 0.4f, 0.15f },
        new[] { 0.083f, 0.4f, 0.15f },
        new[] { 0.408f, 1.2f, 0.7f },
        new[] { 0.408f, 0.4f, 0.15f },
        new[] { 0.408f, 0.4f, 0.15f },
        new[] { 0.408f, 0.4f, 0.15f },
        new[] { 0.708f, 1.2f, 0.7f },
        new[] { 0.708f, 0.4f, 0.15f },
        new[] { 0.708f, 0.4f, 0.15f },
        new[] { 0.708f, 0.4f, 0.15f },
        new[] { 0.917f, 1.8f, 0.1f },
    };

    /// <summary>
    /// Nine color names in a fixed order.
    /// </summary>
    static readonly string[] FlareCycleColors =
    {
        "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "White"
    };

    /// <summary>
    /// Appends a candidate at most once and keeps first-seen order. Blank or whitespace-only names
    /// and "Airport" in any casing are dropped. HashSet.Add returns false for a repeat, so
    /// duplicates are skipped. Because seen.Add is the last check, rejected names are never
    /// recorded in seen. Whether "Forest" and "forest" count as one name depends on the comparer
    /// the caller gave seen. Example: feeding "A", "airport", "A", "B" leaves orderedCandidates as
    /// A, B.
    /// </summary>
    private static void AddReplacementCandidate(string candidate, HashSet<string> seen, List<string> orderedCandidates)
    {
        if (!string.IsNullOrWhiteSpace(candidate)
            && !candidate.Equals("Airport", StringComparison.OrdinalIgnoreCase)
            && seen.Add(candidate))
        {
            orderedCandidates.Add(candidate);
        }
    }

    /// <summary>
    /// A message to show, with its color and the time value it stays up until.
    /// </summary>
    private sealed class ToastEntry
    {
        public string text;
        public Color color;
        public float until;
    }

    /// <summary>
    /// Plain data record for one replacement-level choice; it holds no logic.
    /// </summary>
    internal sealed class ReplacementLevelOption
    {
        public string scene;
        public string biomes;
        public bool loaded;
        public bool isDefault;
        public bool isCurrent;
        public bool variantsMatch;
        public int score;
    }

    /// <summary>
    /// Buckets for one pass over the scene, one list per component kind. The lists are readonly
    /// fields, so each instance creates them once and only their contents change.
    /// </summary>
    private sealed class WorldScanResult
    {
        public readonly List<Player> players = new List<Player>();
        public readonly List<Luggage> luggages = new List<Luggage>();
        public readonly List<MirageLuggage> mirageLuggages = new List<MirageLuggage>();
        public readonly List<Item> items = new List<Item>();
        public readonly List<Campfire> campfires = new List<Campfire>();
        public readonly List<WobbleSpinBounce> wobbleSpinBounces = new List<WobbleSpinBounce>();
        public readonly List<ShittyPiton> pitons = new List<ShittyPiton>();
        public readonly List<ClimbingSpikeComponent> pitonLegacies = new List<ClimbingSpikeComponent>();
        public readonly List<RopeAnchor> ropeAnchors = new List<RopeAnchor>();
        public readonly List<Rope> ropes = new List<Rope>();
        public readonly List<RopeAnchorWithRope> ropeAnchorWithRopes = new List<RopeAnchorWithRope>();
        public readonly List<ScoutCannon> scoutCannons = new List<ScoutCannon>();
        public readonly List<MagicBeanVine> magicBeanVines = new List<MagicBeanVine>();
        public readonly List<CloudFungus> cloudFunguses = new List<CloudFungus>();
        public readonly List<CheckpointFlag> checkpointFlags = new List<CheckpointFlag>();
        public readonly List<CheckpointConstructable> checkpointConstructables = new List<CheckpointConstructable>();
        public readonly List<ShelfShroom> shelfShrooms = new List<ShelfShroom>();
        public readonly List<RopeShooter> ropeShooters = new List<RopeShooter>();
        public readonly List<MushroomZombie> playerZombies = new List<MushroomZombie>();
        public readonly List<TempleConfig> templeConfigs = new List<TempleConfig>();
    }

    /// <summary>
    /// The int is wrapped in a class because ConditionalWeakTable only accepts reference-type
    /// values.
    /// </summary>
    private sealed class TempleSeedBox
    {
        public int seed;
    }

    private sealed class FallbackLevelCandidate
    {
        public string level;
        public int score;
        public bool certain;
        public bool streamable;
        public bool isCurrent;
        public int distance;
        public string typesText;
    }

    private sealed class LevelGroup
    {
        public bool certain;
        /// <summary>
        /// Always starts with four slots, each null until filled.
        /// </summary>
        public string[] types = new string[4];
    }

    private IEnumerator UpdateCheckRoutine()
    {
        // Realtime waits still elapse while Time.timeScale is zero, so the delay holds even if the
        // game is paused.
        yield return new WaitForSecondsRealtime(10f);

        Version installed = ParseVersionTag(PluginVersion);
        Version latest = null;
        string latestTag = null;
        string json = null;

        // FetchTextRoutine hands the body to this callback. json stays null if nothing is
        // delivered, and the null check below relies on that.
        yield return StartCoroutine(FetchTextRoutine(
            "https://api.github.com/repos/fendavio/ExpeditionSaveManager/releases/latest",
            body => json = body));

        if (json != null)
        {
            try
            {
                // Malformed JSON, or a tag_name that is not a string value, throws into the catch.
                // That leaves latest null, which triggers the tag scan.
                latestTag = (string)JObject.Parse(json)["tag_name"];
                latest = ParseVersionTag(latestTag);
            }
            catch (Exception)
            {
                latest = null;
            }
        }

        if (latest == null)
        {
            // json is reset so that a failed second fetch is not mistaken for the first response
            // body.
            json = null;
            yield return StartCoroutine(FetchTextRoutine(
                "https://api.github.com/repos/fendavio/ExpeditionSaveManager/tags?per_page=100",
                body => json = body));

            if (json != null)
            {
                try
                {
                    // Only the first page of up to 100 tags is read. The highest parsable version
                    // wins, compared numerically: tags v1.2.0 and v1.10.0 give 1.10.0, because
                    // System.Version compares each component as a number.
                    foreach (JToken tag in JArray.Parse(json))
                    {
                        string tagName = (string)tag["name"];
                        Version tagVersion = ParseVersionTag(tagName);
                        if (tagVersion != null && (latest == null || tagVersion > latest))
                        {
                            latest = tagVersion;
                            latestTag = tagName;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception inside the loop abandons the whole scan and clears latest,
                    // including a version already found.
                    latest = null;
                }
            }
        }

        // If either side is unknown, no comparison is made; the routine only logs and ends.
        if (installed == null || latest == null)
        {
            Logger.LogInfo("[UpdateCheck] Could not determine the latest published version (offline, no Release/tag published, or GitHub unavailable). Skipped.");
            yield break;
        }

        // Only a strictly newer published version sets updateNotice. Equal or older versions take
        // the up-to-date branch.
        if (latest > installed)
        {
            updateNotice = "Update available: v" + latest;
            Logger.LogInfo("[UpdateCheck] A newer version is available: " + latestTag + " (installed " + PluginVersion + "). Get it at https://github.com/fendavio/ExpeditionSaveManager/releases");
        }
        else
        {
            Logger.LogInfo("[UpdateCheck] Up to date (installed " + PluginVersion + ", latest published " + latestTag + ").");
        }
    }

    /// <summary>
    /// Takes the envelope that was just applied. A null envelope, or one without players, skips the
    /// re-warp step but still ends the pause.
    /// </summary>
    private IEnumerator ReleasePauseAfterLoadRoutine(SaveEnvelope envelope)
    {
        float waited = 0f;
        // The first 1.5 s always pass. After that the loop polls every 0.25 s and stops as soon as
        // no character is warping, or once waited reaches 10. That is at most 34 checks, at waited
        // = 1.5, 1.75 … 9.75, and the routine moves on even if a warp is still running.
        yield return new WaitForSecondsRealtime(1.5f);
        waited += 1.5f;

        while (waited < 10f)
        {
            bool anyWarping = false;
            foreach (Character character in Character.AllCharacters)
            {
                if (character != null && character.warping)
                {
                    anyWarping = true;
                    break;
                }
            }
            if (!anyWarping) break;

            yield return new WaitForSecondsRealtime(0.25f);
            waited += 0.25f;
        }

        // If the game was already unpaused by something else, the routine ends here, with no
        // re-warp and no success status.
        if (!IsGamePaused) yield break;

        // The flag is raised only around this single toggle. Because it is cleared in finally, it
        // goes back to false even if UiToggleGamePause throws.
        _pauseResumeSkipsRestore = true;
        try
        {
            UiToggleGamePause();
        }
        finally
        {
            _pauseResumeSkipsRestore = false;
        }

        // Half a second after unpausing, each snapshot's player is looked up again. Missing,
        // data-less or dead characters are skipped. Each living one is warped to its saved
        // position, and a proxy snap is scheduled after each warp.
        yield return new WaitForSecondsRealtime(0.5f);

        if (envelope != null && envelope.players != null)
        {
            foreach (PlayerSnapshot snapshot in envelope.players)
            {
                Player player = FindPlayer(snapshot);
                Character character = player != null ? player.character : null;
                if (character == null || character.data == null || character.data.dead) continue;

                WarpCharacterTo(character, snapshot.position.ToUnity(), snapshot.playerName);
                SchedulePostWarpProxySnap();
            }
        }

        // Reached only on the unpause path; the status stays up for five seconds.
        SetStatus("Loaded save successfully - Timeout ended because the load finished.", Color.green, 5f);
    }
}
}
