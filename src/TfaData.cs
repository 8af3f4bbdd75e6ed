/*
 * Plain data classes serialised with Newtonsoft.Json. TfaRecipe is the run-recipe sidecar: it
 * holds a TfaMapInfo for the map and lists of TfaRoomValue key, type and value triples.
 * TfaVaultMap describes one map kept in the vault. Public fields are serialised by default, except
 * members marked JsonIgnore.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarreLor
{
    // The host's run-recipe sidecar written next to a save.
    internal sealed class TfaRecipe
    {
        // Format 2 = recipe (seed/variants/map); format 3 adds the Apocalypse state, weather
        // and event values.
        public int format = 3;
        public string capturedUtc;
        public string tfaVersion;
        public string gameVersion;
        public int ascent;
        /// <summary>
        /// TfaAutoStart.TryPrepare reads zero here as no recorded run and leaves the save to TFA.
        /// </summary>
        public int seed;
        public string variants;                 // "" when none in play
        public int stage = -1;                  // resume stage at save time (-1 unknown)
        public TfaMapInfo map;                  // the map that was playing; null when TFA had none
        // Apocalypse, at save time: the wanted state, the room values and the weather.
        public bool apocalypse;
        /// <summary>
        /// The list starts empty, so a newly built recipe never holds a null list.
        /// </summary>
        public List<TfaRoomValue> roomValues = new List<TfaRoomValue>();
        public TfaWeatherSnapshot weather;
        // Ascent-finish events (format 3): per-player thinning counts + the weather's prop budget.
        public List<TfaRoomValue> thinningCounts = new List<TfaRoomValue>();
        public TfaWeatherProps props;
        // Daily runs (format 3): the day of the run and the seconds that were left on the
        // shared clock at save time.
        public bool daily;
        public string dailyDay;
        /// <summary>
        /// Null when no clock was recorded, in which case ApplyForTfaLoad cancels the daily clock
        /// instead of scheduling one.
        /// </summary>
        public double? dailySeconds;
    }

    internal sealed class TfaRoomValue
    {
        public string k;                        // RoomValue.Key (stable string key)
        public string t;                        // the value's type name
        public string v;                        // invariant-culture serialised value
    }

    // TFA's own block from the map file's sidecar
    internal sealed class TfaMapInfo
    {
        /// <summary>
        /// Newtonsoft skips this field on both write and read, so it is null in any recipe loaded
        /// from disk.
        /// </summary>
        [JsonIgnore]
        public string sourcePath;               // live copy only - not persisted in the recipe
        public string file;
        public string print;
        public int seed;
        public string variants;
        public string lava;
        public string custom;
        public string mod;
        public string game;
        public string layout;
        public string biomes;
        public string title;
        public long bytes;
        /// <summary>
        /// ApplyForTfaLoad does not read this flag; TfaAutoStart instead checks for the file in the
        /// vault folder directly.
        /// </summary>
        public bool vaulted;                    // a copy was stashed at save time (this machine)
    }

    // One vaulted map.
    internal sealed class TfaVaultMap
    {
        public string file;
        public string fullPath;                 // vault-folder path (runtime only)
        public string title;
        public string print;
        public string variants;
        public int seed;
        public long bytes;
        public System.DateTime written;
        public bool daily;
        public int usedBy;
    }
}
