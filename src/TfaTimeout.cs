/*
 * Adds a one-line JSON entry holding the daily clock and a weather snapshot to the pause file
 * text, and reads it back later to restore both. Install patches two rest pause methods with
 * Harmony, so that while the game is paused Decide reports true whenever someone is alive and Slay
 * is skipped with a result of 0. AddEntry calls Install first and opens the weather hold through
 * TfaWeather.BeginTimeout. ApplyEntry closes the hold through TfaWeather.EndTimeout. The two calls
 * bracket one Timeout, and the static installed flag limits hook installation to one attempt per
 * process.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;

namespace GarreLor;

/// <summary>
/// Serialized with Newtonsoft, so each public field name becomes a JSON key. The null fields are
/// written as null.
/// </summary>
internal sealed class TfaTimeoutEntry
{
	public int format = 1;
	public string? capturedUtc;
	public string? tfaVersion;

	// The daily clock (written only while a run is active)
	public bool daily;
	/// <summary>
	/// Has a value only when a run was active at capture. The daily flag above is set from this
	/// same check.
	/// </summary>
	public double? dailyElapsedSeconds;

	// The weather cycle

	public TfaWeatherSnapshot? weather;
}

internal static class TfaTimeout
{
	private const string EntryName = "tfaTimeout";
	private const string Tag = "[TFA Timeout] ";

	/// <summary>
	/// Set before the lookup, so the hooks are tried at most once even when the type is missing or
	/// patching throws.
	/// </summary>
	private static bool installed;
	private static Harmony? harmony;

	private static void Log(string message) => SaveManagerPlugin.LogInfoIfEnabled(Tag + message);
	private static void Warn(string message) => SaveManagerPlugin.LogWarningIfEnabled(Tag + message);

	// Installation

	internal static void Install()
	{
		// When TfaBridge.IsInstalled is false, installed stays false, so a later call may still
		// try.
		if (installed || !TfaBridge.IsInstalled) return;
		installed = true;

		try
		{
			Assembly? asm = TfaBridge.TfaAssembly;
			Type? restPauseT = asm?.GetType("TrueFinalAscent.FinalAscentRestPause", throwOnError: false);
			if (restPauseT == null)
			{
				Warn("TFA's rest pause was not found - the weather clock will not be held during a Timeout.");
				return;
			}

			harmony = new Harmony("com.renrevel.expeditionsavemanager.tfatimeout");

			// Decide(living, total) - answers true while the game is paused and someone is alive.
			MethodInfo? decide = AccessTools.Method(restPauseT, "Decide", new[] { typeof(int), typeof(int) });

			// Slay() - the zombie trigger, skipped while the game is paused.
			MethodInfo? slay = AccessTools.Method(restPauseT, "Slay");

			if (decide != null)
				harmony.Patch(decide, postfix: new HarmonyMethod(typeof(TfaTimeout), nameof(DecidePostfix)));
			if (slay != null)
				harmony.Patch(slay, prefix: new HarmonyMethod(typeof(TfaTimeout), nameof(SlayPrefix)));

			Log($"Installed: rest pause hook {(decide != null ? "ok" : "MISSING")}, zombie guard {(slay != null ? "ok" : "MISSING")}.");
		}
		catch (Exception ex)
		{
			Warn($"Could not install the TFA Timeout hooks: {ex.Message}");
		}
	}

	/// <summary>
	/// Harmony binds living and __result by name, so living must keep the original parameter's
	/// name. The postfix only raises the result to true and never lowers it.
	/// </summary>
	private static void DecidePostfix(int living, ref bool __result)
	{
		if (SaveManagerPlugin.IsGamePaused && living > 0)
			__result = true;
	}

	/// <summary>
	/// Returning false skips the original Slay, and the 0 set here becomes its return value.
	/// </summary>
	private static bool SlayPrefix(ref int __result)
	{
		if (SaveManagerPlugin.IsGamePaused)
		{
			__result = 0;
			return false;
		}
		return true;
	}

	// Writing and restoring the entry in the pause file

	/// <summary>
	/// Writes the daily clock and the weather cycle into the pause file.
	/// </summary>
	internal static string AddEntry(string pauseFileContents)
	{
		try
		{
			Install();
			// A null or empty text is returned as it is.
			if (string.IsNullOrEmpty(pauseFileContents)) return pauseFileContents;

			double? daily = TfaBridge.IsRunActive ? TfaBridge.DailyElapsedSeconds() : null;
			// Runs before the text is checked for a closing brace, so the weather hold opens
			// whenever the cycle applies, even if no entry is then written.
			TfaWeatherSnapshot? weather = TfaWeather.BeginTimeout();
			if (daily == null && weather == null) return pauseFileContents;

			var entry = new TfaTimeoutEntry
			{
				capturedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
				tfaVersion = TfaBridge.InstalledVersion,
				daily = daily != null,
				dailyElapsedSeconds = daily,
				weather = weather
			};

			// The entry is spliced in before the last '}', which is taken as the end of the
			// top-level object. For "{\r\n  \"a\": 1\r\n}", head is "{\r\n  \"a\": 1", so a comma
			// is added and the entry follows on a new line.
			int closing = pauseFileContents.LastIndexOf('}');
			if (closing < 0) return pauseFileContents;

			string head = pauseFileContents[..closing].TrimEnd();
			// An empty object "{}" leaves head as "{", so no comma is written.
			string separator = head.EndsWith("{", StringComparison.Ordinal) ? "\r\n  " : ",\r\n  ";

			Log("TFA timing saved in the pause file:" +
			    (daily != null ? $" daily clock {daily.Value.ToString("F1", CultureInfo.InvariantCulture)} s" : "") +
			    (weather != null ? " weather cycle" : "") + ".");

			string tail = "\"" + EntryName + "\": " + JsonConvert.SerializeObject(entry, Formatting.None) + "\r\n}";
			return head + separator + tail;
		}
		catch (Exception ex)
		{
			Warn($"Could not add the TFA entry to the pause file: {ex.Message}");
			// On any failure the save goes ahead with the unchanged text.
			return pauseFileContents;
		}
	}

	/// <summary>
	/// Restores the daily clock and the weather cycle captured with this pause.
	/// </summary>
	internal static void ApplyEntry(string pauseFileContents)
	{
		try
		{
			// A substring check on the quoted key avoids parsing the whole file when there is no
			// entry.
			if (string.IsNullOrEmpty(pauseFileContents) || pauseFileContents.IndexOf("\"" + EntryName + "\"", StringComparison.Ordinal) < 0)
				return;

			// JObject.Parse throws when the top level is not an object, and the catch below logs
			// it.
			JToken? token = JObject.Parse(pauseFileContents)[EntryName];
			TfaTimeoutEntry? entry = token?.ToObject<TfaTimeoutEntry>();
			if (entry == null) return;

			if (entry.daily && entry.dailyElapsedSeconds.HasValue &&
			    !TfaBridge.RestoreDailyElapsed(entry.dailyElapsedSeconds.Value))
				Warn("The daily clock could not be put back (no daily run is running any more).");

			// A Timeout still open in this session is closed even without a snapshot. EndTimeout
			// then shifts the deadlines and ignores the snapshot.
			if (entry.weather != null || TfaWeather.TimeoutOpen)
				TfaWeather.EndTimeout(entry.weather);
		}
		catch (Exception ex)
		{
			Warn($"Could not apply the TFA entry of the pause file: {ex.Message}");
		}
	}
}
