/*
 * Plain data classes with public fields for Newtonsoft.Json to serialize; TfaRecipe nests a
 * TfaMapInfo and lists of TfaRoomValue, while TfaVaultMap holds per-map listing data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarreLor;

internal sealed class TfaRoomValue
{
    public string k;
    public string t;
    public string v;
}

internal sealed class TfaMapInfo
{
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
    public bool vaulted;
    /// <summary>
    /// JsonIgnore keeps sourcePath out of the JSON, so it is never written, and deserialized
    /// instances leave it null.
    /// </summary>
    [JsonIgnore]
    public string sourcePath;
}

// ─────────────────────────────────────────────────────────────────────────────
// .tfa expedition recipe: the inputs that regenerate an expedition layout.
internal sealed class TfaRecipe
{
    public int format = 2;
    public string capturedUtc;
    public string tfaVersion;
    public string gameVersion;
    /// <summary>
    /// A recipe read from JSON without a stage key keeps this -1 rather than 0.
    /// </summary>
    public int stage = -1;
    public int ascent;
    public int seed;
    public string variants;
    public TfaMapInfo map;
    public List<TfaRoomValue> roomValues = new List<TfaRoomValue>();
    public List<TfaRoomValue> thinningCounts = new List<TfaRoomValue>();
    public bool daily;
    public string dailyDay;
    /// <summary>
    /// Nullable, so an absent value stays null and is not confused with zero seconds.
    /// </summary>
    public double? dailySeconds;
}

internal sealed class TfaVaultMap
{
    public string file;
    public string fullPath;
    public string title;
    public string print;
    public string variants;
    public int seed;
    public long bytes;
    public DateTime written;
    public bool daily;
    public int usedBy;
}
