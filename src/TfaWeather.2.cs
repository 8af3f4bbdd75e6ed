/*
 * Reads and writes the other mod's private static weather cycle state through reflection members
 * that Resolve looks up once. Capture turns that state into a snapshot whose times are relative to
 * the cycle clock, and Apply rebuilds absolute times from the current clock. BeginTimeout records
 * the clock and patches Tick, so the cycle stops advancing while the game is paused, and patches
 * Spares to answer "spared". EndTimeout then moves every deadline forward by the time held. After
 * a load, ScheduleRestore keeps a snapshot keyed by path, and OnLoadSucceeded starts a coroutine
 * that waits for the cycle to run before applying it. All of this acts only on the Photon master
 * client in a room.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GarreLor;

/// <summary>
/// TFA's weather cycle during a pause.
/// </summary>
internal static class TfaWeather
{
	private const string Tag = "[TFA Weather] ";
	/// <summary>
	/// The cycle's members are static and may be private, so lookups need both visibilities.
	/// </summary>
	private const BindingFlags StaticAny = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

	// Resolution

	private static bool resolved;
	private static bool ready;

	// Cycle members (FinalAscentWeatherCycle)

	private static Type? tPhase;
	private static FieldInfo? fPhase;
	private static FieldInfo? fUntil;
	private static FieldInfo? fRunning;
	private static FieldInfo? fLastKey;
	private static FieldInfo? fLastEnd;
	private static FieldInfo? fDarkEnd;
	private static FieldInfo? fRestFactor;
	private static MethodInfo? mNow;
	private static MethodInfo? mEnter;
	private static MethodInfo? mTick;
	private static MethodInfo? mWeatherStart;
	private static MethodInfo? mWeatherStop;
	private static MethodInfo? mSpares;     // FinalAscentRestPause.Spares()
	/// <summary>
	/// Counts the Spares answers turned from false to true during the current Timeout. BeginTimeout
	/// resets it and EndTimeout reports it.
	/// </summary>
	private static int sparedChecks;
	/// <summary>
	/// Indexed by the integer phase value and used only in log text.
	/// </summary>
	private static readonly string[] PhaseNames =
		{ "Idle", "Warmup", "Rest", "Warning", "Running", "Aftermath", "Frozen" };

	private static void Log(string message) => SaveManagerPlugin.LogInfoIfEnabled(Tag + message);
	private static void Warn(string message) => SaveManagerPlugin.LogWarningIfEnabled(Tag + message);

	/// <summary>
	/// A value outside the table is logged as its number.
	/// </summary>
	private static string PhaseName(int phase) =>
		phase >= 0 && phase < PhaseNames.Length ? PhaseNames[phase] : phase.ToString(CultureInfo.InvariantCulture);

	private static string Fmt(double value) => value.ToString("F1", CultureInfo.InvariantCulture);

	private static void Resolve()
	{
		if (resolved) return;
		resolved = true;

		try
		{
			Assembly? asm = TfaBridge.TfaAssembly;
			Type? cycleT = asm?.GetType("TrueFinalAscent.FinalAscentWeatherCycle", throwOnError: false);
			Type? weatherT = asm?.GetType("TrueFinalAscent.FinalAscentWeather", throwOnError: false);
			if (cycleT == null || weatherT == null)
			{
				Warn("TFA's weather cycle was not found - weather timing is not tracked.");
				return;
			}

			tPhase = cycleT.GetNestedType("Phase", BindingFlags.NonPublic | BindingFlags.Public);
			fPhase = cycleT.GetField("_phase", StaticAny);
			fUntil = cycleT.GetField("_until", StaticAny);
			fRunning = cycleT.GetField("_running", StaticAny);
			fLastKey = cycleT.GetField("_lastKey", StaticAny);
			fLastEnd = cycleT.GetField("_lastEnd", StaticAny);
			fDarkEnd = cycleT.GetField("_darkEnd", StaticAny);
			fRestFactor = cycleT.GetField("_restFactor", StaticAny);
			// Type.EmptyTypes selects the parameterless overload.
			mNow = cycleT.GetMethod("Now", StaticAny, null, Type.EmptyTypes, null);
			mTick = cycleT.GetMethod("Tick", StaticAny, null, Type.EmptyTypes, null);

			// Enter's signature needs the Phase type, so it stays null when Phase was not found.
			mEnter = tPhase == null ? null : cycleT.GetMethod("Enter", StaticAny, null,
				new[] { tPhase, typeof(double) }, null);

			mWeatherStart = weatherT.GetMethod("Start", StaticAny, null,
				new[] { typeof(string), typeof(float) }, null);
			mWeatherStop = weatherT.GetMethod("Stop", StaticAny, null, Type.EmptyTypes, null);

			Type? restPauseT = asm?.GetType("TrueFinalAscent.FinalAscentRestPause", throwOnError: false);
			mSpares = restPauseT == null ? null : AccessTools.Method(restPauseT, "Spares");

			// Tick, Stop and Spares are not required. Without them the hold, the weather stop on
			// restore and the harm shield are simply skipped.
			ready = tPhase != null && fPhase != null && fUntil != null && fRunning != null &&
			        fLastKey != null && fLastEnd != null && fDarkEnd != null && fRestFactor != null &&
			        mNow != null && mEnter != null && mWeatherStart != null;

			Log(ready
				? "TFA's weather cycle found - weather timing is tracked."
				: "Part of TFA's weather cycle is missing (TFA changed?) - weather timing is not tracked.");
		}
		catch (Exception ex)
		{
			ready = false;
			Warn($"Could not inspect TFA's weather cycle: {ex.Message}");
		}
	}

	/// <summary>
	/// Only in an Apocalypse standard run, with the cycle resolved, on the master client of a room.
	/// </summary>
	private static bool Applicable
	{
		get
		{
			// Checked before Resolve, so no reflection happens outside such a run.
			if (!TfaBridge.IsApocalypseStandardRun) return false;
			Resolve();
			// Only the master client writes room properties, and the hooks act only there.
			return ready && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
		}
	}

	/// <summary>
	/// The null-forgiving operators here and below rely on callers checking Applicable first, which
	/// implies ready.
	/// </summary>
	private static double CycleNow() =>
		Convert.ToDouble(mNow!.Invoke(null, null), CultureInfo.InvariantCulture);

	private static int CurrentPhase() =>
		Convert.ToInt32(fPhase!.GetValue(null), CultureInfo.InvariantCulture);

	/// <summary>
	/// Returns a value only when the property holds a boxed double. Any other type, a missing key
	/// or an exception gives null.
	/// </summary>
	private static double? RoomDouble(string key)
	{
		try
		{
			if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
			    PhotonNetwork.CurrentRoom.CustomProperties != null &&
			    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object? v) &&
			    v is double d)
				return d;
		}
		catch (Exception) { }
		return null;
	}

	/// <summary>
	/// Off the master client nothing is written. Only this one key is sent in the hashtable.
	/// </summary>
	private static void WriteRoomDouble(string key, double value)
	{
		if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
		var props = new ExitGames.Client.Photon.Hashtable { [key] = value };
		PhotonNetwork.CurrentRoom.SetCustomProperties(props);
	}

	/// <summary>
	/// Enum.ToObject boxes the integer as the Phase enum so that Invoke matches Enter's parameter
	/// type.
	/// </summary>
	private static void EnterPhase(int phase, double until) =>
		mEnter!.Invoke(null, new object?[] { Enum.ToObject(tPhase!, phase), until });

	// Capture

	/// <summary>
	/// The weather cycle as a snapshot. Null when the weather cycle does not apply.
	/// </summary>
	internal static TfaWeatherSnapshot? Capture()
	{
		try
		{
			if (!Applicable) return null;
			double now = CycleNow();
			var s = new TfaWeatherSnapshot { phase = CurrentPhase() };

			double until = Convert.ToDouble(fUntil!.GetValue(null), CultureInfo.InvariantCulture);
			// A deadline above 1e12 means no end, and Apply writes double.MaxValue for that case.
			// Otherwise, with until 130 and now 100, untilLeft is 30, and a deadline already past
			// gives 0.
			s.untilLeft = until > 1e12 ? -1d : Math.Max(0d, until - now);

			s.running = fRunning!.GetValue(null) as string ?? string.Empty;
			s.lastKey = fLastKey!.GetValue(null) as string ?? string.Empty;

			double lastEnd = Convert.ToDouble(fLastEnd!.GetValue(null), CultureInfo.InvariantCulture);
			// A negative last end means none, matching the -1 that Apply writes.
			s.lastEndAgo = lastEnd >= 0d ? now - lastEnd : null;

			double darkEnd = Convert.ToDouble(fDarkEnd!.GetValue(null), CultureInfo.InvariantCulture);
			// Values at or below this threshold count as no dark end. The double.MinValue that
			// Apply writes for none falls below it.
			s.darkLeft = darkEnd > -8.988465674311579e+307 ? darkEnd - now : null;

			s.restFactor = Convert.ToSingle(fRestFactor!.GetValue(null), CultureInfo.InvariantCulture);

			// The APOT0 room property is read as the run's start on the cycle clock. With now 500
			// and APOT0 200, runElapsed is 300.
			double? start = RoomDouble("APOT0");
			s.runElapsed = start.HasValue ? now - start.Value : null;

			Log($"Cycle captured: {PhaseName(s.phase)}, {(s.untilLeft < 0 ? "no end" : Fmt(s.untilLeft) + " s left")}, " +
			    $"weather '{s.running}', last '{s.lastKey}', run {(s.runElapsed.HasValue ? Fmt(s.runElapsed.Value) + " s" : "n/a")}.");

			return s;
		}
		catch (Exception ex)
		{
			Warn($"Could not capture the weather cycle: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Puts a captured cycle back: the weather that was on, its end, the last pick, the
	/// phase. A weather is started directly and the phase is entered by the cycle's own Enter.
	/// </summary>
	internal static bool Apply(TfaWeatherSnapshot s, string why)
	{
		try
		{
			if (s == null || !Applicable) return false;
			// Only phases 1 to 5 are restored. Idle, Frozen and unknown values return false.
			if (s.phase is not (1 or 2 or 3 or 4 or 5))
			{
				Log($"Snapshot phase {PhaseName(s.phase)} is not restored ({why}).");
				return false;
			}

			double now = CycleNow();
			int phase = CurrentPhase();

			// Relative times become absolute against the current clock. With lastEndAgo 20 at now
			// 1000, lastEnd becomes 980. A missing value writes the same sentinels that Capture
			// reads as unset.
			fLastKey!.SetValue(null, s.lastKey ?? string.Empty);
			fLastEnd!.SetValue(null, s.lastEndAgo.HasValue ? now - s.lastEndAgo.Value : -1d);
			fDarkEnd!.SetValue(null, s.darkLeft.HasValue ? now + s.darkLeft.Value : double.MinValue);
			// A restFactor of zero or below is replaced by the normal 1.
			fRestFactor!.SetValue(null, s.restFactor > 0 ? s.restFactor : 1f);

			// A Running snapshot with a weather key restarts that weather for its remaining
			// seconds. With no end, it passes 0 and sets the deadline to double.MaxValue, which
			// Capture reads back as no end.
			if (s.phase == 4 && !string.IsNullOrEmpty(s.running))
			{
				float remaining = s.untilLeft < 0 ? 0f : (float)s.untilLeft;
				mWeatherStart!.Invoke(null, new object?[] { s.running, remaining });
				fRunning!.SetValue(null, s.running);
				EnterPhase(4, s.untilLeft < 0 ? double.MaxValue : now + s.untilLeft);
			}
			else
			{
				// Stops a weather that is live now only when Stop was found. A Running snapshot
				// without a key also lands in this branch and enters phase 4 with nothing started.
				if (phase == 4 && mWeatherStop != null) mWeatherStop.Invoke(null, null);
				fRunning!.SetValue(null, string.Empty);
				// Warning is restored as Rest with at most 10 s left. An untilLeft of 25 becomes
				// 10, and a negative value becomes 0 in every phase.
				int p = s.phase == 3 ? 2 : s.phase;
				double until = s.phase == 3 ? Math.Min(Math.Max(s.untilLeft, 0), 10.0) : Math.Max(s.untilLeft, 0);
				EnterPhase(p, now + until);
			}

			// The room clock APOT0 is put back so the run's elapsed time is kept.
			if (s.runElapsed.HasValue)
				WriteRoomDouble("APOT0", now - s.runElapsed.Value);

			Log($"Cycle restored ({why}): {PhaseName(s.phase)}, {(s.untilLeft < 0 ? "no end" : Fmt(s.untilLeft) + " s left")}, weather '{s.running}'.");
			return true;
		}
		catch (Exception ex)
		{
			Warn($"Could not restore the weather cycle ({why}): {ex.Message}");
			return false;
		}
	}

	// Restore after a load

	private static string? pendingPath;
	private static TfaWeatherSnapshot? pendingSnapshot;

	/// <summary>
	/// Only one restore is pending at a time, so a new schedule replaces the older one.
	/// </summary>
	internal static void ScheduleRestore(string fullPath, TfaWeatherSnapshot snapshot)
	{
		pendingPath = fullPath;
		pendingSnapshot = snapshot;
	}

	internal static void CancelRestore()
	{
		pendingPath = null;
		pendingSnapshot = null;
	}

	/// <summary>
	/// A load finished: wait for the weather cycle to run, then apply the scheduled snapshot.
	/// </summary>
	internal static void OnLoadSucceeded(string fullPath)
	{
		try
		{
			// Paths compare without regard to case. A plugin instance is needed to run the
			// coroutine.
			if (pendingSnapshot == null ||
			    !string.Equals(pendingPath, fullPath, StringComparison.OrdinalIgnoreCase) || SaveManagerPlugin.Instance == null)
				return;

			var snapshot = pendingSnapshot;
			// Clearing the pending snapshot first means a repeated load event cannot start a
			// second coroutine.
			CancelRestore();
			SaveManagerPlugin.Instance.StartCoroutine(WaitAndApply(snapshot));
		}
		catch (Exception ex)
		{
			Warn($"Could not schedule the weather restore: {ex.Message}");
		}
	}

	/// <summary>
	/// Polls every 0.5 s of unscaled real time, so it still advances when Unity's time scale is
	/// zero. It polls at most 360 times over 180 s. It waits until the cycle applies and leaves
	/// phase 0, then allows 1.5 s more before applying.
	/// </summary>
	private static IEnumerator WaitAndApply(TfaWeatherSnapshot snapshot)
	{
		float waited = 0f;
		bool running = false;
		while (waited < 180f)
		{
			yield return new WaitForSecondsRealtime(0.5f);
			waited += 0.5f;
			if (!Applicable) continue;

			int phase = -1;
			// A failed phase read counts as -1, and polling goes on.
			try { phase = CurrentPhase(); } catch (Exception) { }
			if (phase > 0)
			{
				running = true;
				break;
			}
		}

		if (!running)
		{
			Warn("The weather cycle did not start within 3 minutes - the saved weather was not restored.");
			yield break;
		}

		yield return new WaitForSecondsRealtime(1.5f);
		Apply(snapshot, "after load");
	}

	// The Timeout

	internal static bool TimeoutOpen => !double.IsNaN(timeoutNow);
	/// <summary>
	/// NaN means no Timeout is open. Any other value is the cycle clock when the hold began.
	/// </summary>
	private static double timeoutNow = double.NaN;

	/// <summary>
	/// The Timeout opened: the cycle's Tick is held and the cycle clock is recorded.
	/// </summary>
	internal static TfaWeatherSnapshot? BeginTimeout()
	{
		try
		{
			if (!Applicable)
			{
				// Clearing the value keeps a stale hold from lasting when the cycle does not
				// apply.
				timeoutNow = double.NaN;
				return null;
			}
			InstallFreeze();
			sparedChecks = 0;
			// From this point Tick is skipped whenever the game is paused. The hold stays open
			// even if Capture then returns null.
			timeoutNow = CycleNow();
			Log($"Timeout begins - the weather cycle is held at {Fmt(timeoutNow)}.");
			return Capture();
		}
		catch (Exception ex)
		{
			timeoutNow = double.NaN;
			Warn($"Could not hold the weather for the Timeout: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// The Timeout closed: every cycle deadline and the room's weather clock APOWT move
	/// forward by the time held. Without an open Timeout, the saved snapshot is applied.
	/// </summary>
	internal static void EndTimeout(TfaWeatherSnapshot? snapshot)
	{
		try
		{
			if (!Applicable)
			{
				timeoutNow = double.NaN;
				return;
			}

			if (!double.IsNaN(timeoutNow))
			{
				// The time the cycle clock moved while held. A hold opened at 1000 and closed at
				// 1045 moves every deadline forward by 45. A non-positive delta shifts nothing.
				double delta = CycleNow() - timeoutNow;
				timeoutNow = double.NaN;
				if (delta > 0) ShiftDeadlines(delta);
				Log(
					$"Harm shield during the Timeout: {sparedChecks} weather harm check(s) answered 'spared'" +
					(sparedChecks == 0
						? " - the weather in this Timeout did not ask TFA's rest pause (its harm code may need its own hold)."
						: "."));
			}
			else if (snapshot != null)
			{
				Apply(snapshot, "Timeout rewind");
			}
		}
		catch (Exception ex)
		{
			timeoutNow = double.NaN;
			Warn($"Could not release the weather after the Timeout: {ex.Message}");
		}
	}

	/// <summary>Every cycle deadline moved forward by <paramref name="delta"/> seconds.</summary>
	private static void ShiftDeadlines(double delta)
	{
		int phase = CurrentPhase();
		double until = Convert.ToDouble(fUntil!.GetValue(null), CultureInfo.InvariantCulture);
		double lastEnd = Convert.ToDouble(fLastEnd!.GetValue(null), CultureInfo.InvariantCulture);
		double darkEnd = Convert.ToDouble(fDarkEnd!.GetValue(null), CultureInfo.InvariantCulture);

		// Each deadline moves only when it is set. The phase is re-entered only for a non-Idle
		// phase with a finite deadline, so an until of 1060 with delta 45 becomes Enter(phase,
		// 1105) and "no end" stays as it was.
		if (lastEnd >= 0) fLastEnd.SetValue(null, lastEnd + delta);
		if (darkEnd > -8.988465674311579e+307) fDarkEnd.SetValue(null, darkEnd + delta);
		if (phase > 0 && until > 0 && until < 1e12)
			EnterPhase(phase, until + delta);

		double? roomStart = RoomDouble("APOWT");
		// APOWT is moved only when it holds a positive double.
		if (roomStart.HasValue && roomStart.Value > 0)
			WriteRoomDouble("APOWT", roomStart.Value + delta);

		Log($"Timeout over: weather deadlines moved forward by {Fmt(delta)} s (phase {PhaseName(phase)}).");
	}

	private static Harmony? harmony;
	private static bool tickPatched;

	private static void InstallFreeze()
	{
		// Set before patching, so a failed patch is not retried. Without Tick there is no hold,
		// and the flag stays false.
		if (tickPatched || mTick == null) return;
		tickPatched = true;
		try
		{
			harmony = new Harmony("com.renrevel.expeditionsavemanager.tfaweather");
			harmony.Patch(mTick, prefix: new HarmonyMethod(typeof(TfaWeather), nameof(TickPrefix)));
			if (mSpares != null)
				harmony.Patch(mSpares, postfix: new HarmonyMethod(typeof(TfaWeather), nameof(SparesPostfix)));
			Log($"Installed: the cycle is held during a Timeout, harm shield {(mSpares != null ? "ok" : "MISSING")}.");
		}
		catch (Exception ex)
		{
			Warn($"Could not install the weather hold: {ex.Message}");
		}
	}

	/// <summary>
	/// While a Timeout is open and the game is paused, every Spares check answers "spared".
	/// </summary>
	private static void SparesPostfix(ref bool __result)
	{
		if (!double.IsNaN(timeoutNow) && SaveManagerPlugin.IsGamePaused)
		{
			// Only answers changed from false to true are counted.
			if (!__result) sparedChecks++;
			__result = true;
		}
	}

	/// <summary>
	/// Tick runs unless the game is paused while a Timeout is open.
	/// </summary>
	private static bool TickPrefix()
	{
		// Tick is skipped only while the game is paused during an open Timeout.
		return !SaveManagerPlugin.IsGamePaused || double.IsNaN(timeoutNow);
	}
}
