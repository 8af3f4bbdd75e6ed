/*
 * Draws the game's run clock in a small rounded box at the top centre of the screen during an
 * IMGUI pass. It draws nothing unless the plugin exists, its timer option is on, a run is active,
 * the run is not a daily run and a RunManager exists. Size follows the configured scale, and
 * colour is read from the plugin every call.
 */
using UnityEngine;

namespace GarreLor;

/// <summary>
/// A small on-screen run timer. Reads <see cref="RunManager.TimeSinceRunStarted"/>, so it
/// follows the game's own run clock and needs no work of its own. It is drawn with IMGUI.
/// </summary>
internal static class RunTimerDisplay
{
    private static bool stylesReady;
    private static GUIStyle labelStyle;
    private static Texture2D boxTexture;

    private static void EnsureStyles()
    {
        if (stylesReady) return;
        stylesReady = true;

        boxTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        boxTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
        boxTexture.Apply();
        boxTexture.hideFlags = HideFlags.HideAndDontSave;

        labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        labelStyle.normal.textColor = Color.white;
    }

    /// <summary>Formats elapsed run seconds as M:SS, or H:MM:SS past an hour.</summary>
    internal static string Format(float seconds)
    {
        // Negative values become 0 and fractions are dropped. Example: 3725.9 gives 3725, which is
        // 1 h, 2 min and 5 s, shown as "1:02:05"; 65 gives "1:05", with minutes left unpadded
        // below an hour.
        int total = Mathf.Max(0, Mathf.FloorToInt(seconds));
        int hours = total / 3600;
        int minutes = (total % 3600) / 60;
        int secs = total % 60;
        return hours > 0 ? hours + ":" + minutes.ToString("00") + ":" + secs.ToString("00") : minutes + ":" + secs.ToString("00");
    }

    internal static void Draw()
    {
        SaveManagerPlugin plugin = SaveManagerPlugin.Instance;
        if (plugin == null || !plugin.UiGetRunTimer() || !plugin.UiIsRunActive()) return;
        // Daily runs never show the timer.
        if (TfaBridge.IsDailyRun) return;
        RunManager runManager = RunManager.Instance;
        if (runManager == null) return;

        EnsureStyles();

        float scale = plugin.UiGetRunTimerScale();
        // The shared style is rewritten on each call. Example: a scale of 0.3 gives 6.6, which
        // rounds to 7 and is raised to the minimum of 8.
        labelStyle.fontSize = Mathf.Max(8, Mathf.RoundToInt(22f * scale));
        labelStyle.normal.textColor = plugin.ResolveRunTimerColor();

        string text = Format(runManager.TimeSinceRunStarted);

        // Top-centre of the screen.
        float width = 150f * scale;
        float height = 36f * scale;
        // The box is 150 by 36 times the scale, centred horizontally and 10 pixels from the top.
        Rect rect = new Rect((Screen.width - width) / 2f, 10f, width, height);

        if (Event.current.type == EventType.Repaint)
            GUI.DrawTexture(rect, boxTexture, ScaleMode.StretchToFill, true, 0f, Color.white, 0f, 12f * scale);

        GUI.Label(rect, text, labelStyle);
    }
}
