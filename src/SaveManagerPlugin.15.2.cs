/*
 * Part of the plugin class that backs its settings UI and some timeout-pause effects. Expedition
 * notes live in a dictionary guarded by expeditionNotesLock. Each edit copies the dictionary while
 * holding the lock, then writes the copy to ExpeditionNotesPath as indented JSON after the lock is
 * released. The Ui getters read BepInEx config entries and return a fixed default when an entry is
 * null, and the setters do nothing in that case. The file also mutes timeout flares, bumps stat
 * counters, and starts or stops the timeout bugle fanfare, which only the master client can start.
 */
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{

	/// <summary>
	/// A null or empty prefix does nothing. A blank or whitespace note deletes the entry, and any
	/// other note is stored trimmed. The file is rewritten even when the call changed nothing, for
	/// example when removing a key that is not present.
	/// </summary>
	internal void UiSetExpeditionNote(string? prefix, string? note)
	{
		if (string.IsNullOrEmpty(prefix))
		{
			return;
		}
		EnsureExpeditionNotesLoaded();
		Dictionary<string, string> snapshot;
		lock (expeditionNotesLock)
		{
			if (string.IsNullOrWhiteSpace(note))
			{
				expeditionNotes.Remove(prefix);
			}
			else
			{
				expeditionNotes[prefix] = note!.Trim();
			}
			// Taking the copy inside the lock lets serialization and disk I/O run without holding
			// it, while other edits cannot change the dictionary mid-copy.
			snapshot = new Dictionary<string, string>(expeditionNotes, StringComparer.OrdinalIgnoreCase);
		}
		// When the directory is unavailable, the in-memory change stays but nothing is written.
		if (!EnsureSaveDirectoryReady(logFailures: false))
		{
			return;
		}
		try
		{
			string json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
			File.WriteAllText(ExpeditionNotesPath, json);
		}
		catch (Exception ex)
		{
			// On a write failure only a warning is logged, so memory and file can differ until the
			// next successful write.
			LogWarningIfEnabled("[ExpeditionNotes] Failed to save " + ExpeditionNotesPath + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Drops notes whose key matches the group key of no current save entry. It returns early when
	/// there are no notes or no save entries, so an empty save list never wipes the notes.
	/// </summary>
	private void PruneExpeditionNotesForLiveEntries()
	{
		// This first lock only checks for emptiness and is released before the live-key set is
		// built.
		lock (expeditionNotesLock)
		{
			if (expeditionNotes == null || expeditionNotes.Count == 0)
			{
				return;
			}
		}
		if (saveEntries.Count == 0)
		{
			return;
		}
		// Matching ignores case. For example, two saves mapping to the same group key yield one
		// live key, and a note under a key with no save is removed.
		HashSet<string> livePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (SaveListEntry entry in saveEntries)
		{
			livePrefixes.Add(GetExpeditionGroupKey(entry.fileName));
		}
		Dictionary<string, string>? snapshot = null;
		bool changedSnapshot = false;
		lock (expeditionNotesLock)
		{
			List<string> staleKeys = expeditionNotes.Keys.Where(key => !livePrefixes.Contains(key)).ToList();
			if (staleKeys.Count == 0)
			{
				return;
			}
			foreach (string key in staleKeys)
			{
				expeditionNotes.Remove(key);
			}
			changedSnapshot = true;
			snapshot = new Dictionary<string, string>(expeditionNotes, StringComparer.OrdinalIgnoreCase);
		}
		if (!changedSnapshot || !EnsureSaveDirectoryReady(logFailures: false))
		{
			return;
		}
		try
		{
			string json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
			File.WriteAllText(ExpeditionNotesPath, json);
		}
		catch (Exception ex)
		{
			LogWarningIfEnabled("[ExpeditionNotes] Failed to prune " + ExpeditionNotesPath + ": " + ex.Message);
		}
	}

	internal int UiGetMaxAutosaveSlots()
	{
		// Falls back to 10 slots when the config entry is missing.
		return autoSaveMaxSlots != null ? autoSaveMaxSlots.Value : 10;
	}

	internal void UiSetMaxAutosaveSlots(int value)
	{
		// Values outside 1–100 are pinned to the nearest bound, so 0 becomes 1 and 250 becomes
		// 100.
		if (autoSaveMaxSlots != null) autoSaveMaxSlots.Value = Mathf.Clamp(value, 1, 100);
	}

	internal int UiGetAutosaveInterval()
	{
		return autoSaveIntervalSeconds != null ? autoSaveIntervalSeconds.Value : 300;
	}

	internal void UiSetAutosaveInterval(int value)
	{
		// Values outside 100–1000 are pinned to the nearest bound, so 60 becomes 100; the getter's
		// fallback is 300.
		if (autoSaveIntervalSeconds != null) autoSaveIntervalSeconds.Value = Mathf.Clamp(value, 100, 1000);
	}

	internal bool UiGetAutosaveEnabled()
	{
		return autoSaveEnabled != null ? autoSaveEnabled.Value : true;
	}

	internal void UiSetAutosaveEnabled(int value)
	{
		// Only exactly 1 enables autosave; 0, 2 or -1 all disable it.
		if (autoSaveEnabled != null) autoSaveEnabled.Value = (value == 1);
	}

	internal bool UiGetCorrectionEnabled()
	{
		// A missing entry reads as enabled.
		return correctionEnabled == null || correctionEnabled.Value;
	}

	internal void UiSetCorrectionEnabled(bool value)
	{
		if (correctionEnabled != null) correctionEnabled.Value = value;
	}

	/// <summary>
	/// Returns the state after toggling; with no entry it changes nothing and reports true.
	/// </summary>
	internal bool UiToggleCorrectionEnabled()
	{
		if (correctionEnabled != null)
		{
			correctionEnabled.Value = !correctionEnabled.Value;
		}
		return UiGetCorrectionEnabled();
	}

	internal bool UiGetTimeoutFlareRingEnabled()
	{
		return timeoutFlareRingEnabled == null || timeoutFlareRingEnabled.Value;
	}

	internal void UiSetTimeoutFlareRingEnabled(bool value)
	{
		if (timeoutFlareRingEnabled != null) timeoutFlareRingEnabled.Value = value;
	}

	internal string UiGetExpeditionNoteColor()
	{
		return (expeditionNoteColor != null && !string.IsNullOrWhiteSpace(expeditionNoteColor.Value)) ? expeditionNoteColor.Value : "Pink";
	}

	internal void UiSetExpeditionNoteColor(string value)
	{
		if (expeditionNoteColor != null && !string.IsNullOrWhiteSpace(value)) expeditionNoteColor.Value = value;
	}

	internal string UiGetTimeoutFlareColor()
	{
		return (timeoutFlareColor != null && !string.IsNullOrWhiteSpace(timeoutFlareColor.Value)) ? timeoutFlareColor.Value : "red";
	}

	internal void UiSetTimeoutFlareColor(string value)
	{
		if (timeoutFlareColor != null && !string.IsNullOrWhiteSpace(value)) timeoutFlareColor.Value = value;
	}

	internal bool UiGetTimeoutFlareSoundEnabled()
	{
		// Unlike most toggles here, a missing entry reads as off.
		return timeoutFlareSoundEnabled != null && timeoutFlareSoundEnabled.Value;
	}

	internal void UiSetTimeoutFlareSoundEnabled(bool value)
	{
		if (timeoutFlareSoundEnabled != null) timeoutFlareSoundEnabled.Value = value;
	}

    /// <summary>
    /// Returns at once when the item is null or flare sound is enabled. Otherwise it mutes every
    /// AudioSource under the item, including inactive ones. Any exception is logged rather than
    /// thrown.
    /// </summary>
    private void ApplyTimeoutFlareSoundSetting(Item? item)
	{
		try
		{
			if ((Object)item == (Object)null || (timeoutFlareSoundEnabled != null && timeoutFlareSoundEnabled.Value))
			{
				return;
			}
			foreach (AudioSource? source in ((Component)item).GetComponentsInChildren<AudioSource>(true))
			{
				if ((Object)source != (Object)null)
				{
					source.mute = true;
				}
			}
		}
		catch (Exception ex)
		{
			LogWarningIfEnabled("[GamePause] Timeout flare ring: could not mute a flare: " + ex.Message);
		}
	}

    /// <summary>
    /// Runs for about 3 seconds of unscaled time and checks every 0.3 real seconds, so it keeps
    /// working while game time is paused. It mutes nearby sources that are not children of the
    /// flare and records instance IDs so each is counted once. If the item is destroyed the routine
    /// ends early without logging.
    /// </summary>
    private IEnumerator MuteTimeoutFlareVfxRoutine(Item? item)
    {
        var muted = new HashSet<int>();
        float end = Time.unscaledTime + 3f;
        while (Time.unscaledTime < end)
        {
            yield return new WaitForSecondsRealtime(0.3f);
            if ((Object?)item == (Object)null)
            {
                yield break;
            }
            Vector3 flarePosition = ((Component)item).transform.position;
            AudioSource[] sources = Object
                .FindObjectsByType<AudioSource>((FindObjectsSortMode)0);
            foreach (AudioSource? source in sources)
            {
                if ((Object?)source == (Object)null || ((Component)source).transform.IsChildOf(((Component)item).transform))
                {
                    continue;
                }
                // The threshold of 4 is a squared distance, giving a 2-unit radius. A source 1.5
                // away (2.25) is muted, while one 2.5 away (6.25) is skipped.
                if ((((Component)source).transform.position - flarePosition).sqrMagnitude > 4f)
                {
                    continue;
                }
                if (muted.Add(((Object)source).GetInstanceID()))
                {
                    source.mute = true;
                }
            }
        }
        // Reached only when the 3-second window runs out.
        LogInfoIfEnabled($"[GamePause] Timeout flare ring: " +
            $"muted {muted.Count} flare audio source(s) near {((Object?)item != (Object)null ? ((Component)item).transform.position : Vector3.zero):F1}.");
    }

	internal int UiGetTimeoutFlareCount()
	{
		// Clamping on read as well as on write keeps an out-of-range stored value within 4–40; the
		// default is 12.
		return Mathf.Clamp(timeoutFlareCount != null ? timeoutFlareCount.Value : 12, 4, 40);
	}

	internal void UiSetTimeoutFlareCount(int value)
	{
		if (timeoutFlareCount != null) timeoutFlareCount.Value = Mathf.Clamp(value, 4, 40);
	}

	internal bool UiGetTimeoutPickupBlock()
	{
		return blockTimeoutPickupsEnabled == null || blockTimeoutPickupsEnabled.Value;
	}

	internal void UiSetTimeoutPickupBlock(bool value)
	{
		if (blockTimeoutPickupsEnabled != null) blockTimeoutPickupsEnabled.Value = value;
	}

	internal bool IsTimeoutBugle(Item? item)
	{
		// Unity object equality treats destroyed objects as null, so a destroyed bugle never
		// matches.
		return (Object)item != (Object)null && (Object)_timeoutBugle != (Object)null && (Object)item == (Object)_timeoutBugle;
	}

	/// <summary>
	/// Static, so it works through Instance. It compares GameObjects, so any BugleSFX on the
	/// timeout bugle's object counts.
	/// </summary>
	internal static bool IsTimeoutBugleSfx(BugleSFX? sfx)
	{
		var inst = Instance;
		return (Object)inst != (Object)null && (Object)sfx != (Object)null && (Object)inst._timeoutBugle != (Object)null
			&& (Object)((Component)sfx).gameObject == (Object)((Component)inst._timeoutBugle).gameObject;
	}
	internal bool UiGetTimeoutFanfareEnabled()
	{
		return timeoutFanfareEnabled != null && timeoutFanfareEnabled.Value;
	}

	internal void UiSetTimeoutFanfareEnabled(bool value)
	{
		if (timeoutFanfareEnabled != null) timeoutFanfareEnabled.Value = value;
	}

    /// <summary>
    /// Stops at int.MaxValue so the counter cannot overflow. Exceptions are swallowed so a stat
    /// bump never breaks its caller.
    /// </summary>
    private static void BumpStat(ConfigEntry<int>? entry)
	{
		try
		{
			if (entry != null && entry.Value < int.MaxValue)
			{
				entry.Value = entry.Value + 1;
			}
		}
		catch
		{
		}
	}

	internal int UiGetStatOpened() { return statOpened != null ? statOpened.Value : 0; }
	internal int UiGetStatSaved() { return statSaved != null ? statSaved.Value : 0; }
	internal int UiGetStatAutosaved() { return statAutosaved != null ? statAutosaved.Value : 0; }
	internal int UiGetStatManualSaved() { return statManualSaved != null ? statManualSaved.Value : 0; }
	internal int UiGetStatLoaded() { return statLoaded != null ? statLoaded.Value : 0; }
	internal int UiGetStatTimeout() { return statTimeout != null ? statTimeout.Value : 0; }
	internal int UiGetStatAirport() { return statAirport != null ? statAirport.Value : 0; }
	internal int UiGetStatApocalypseOpened() { return statApocalypseOpened != null ? statApocalypseOpened.Value : 0; }
	internal int UiGetStatApocalypseSaved() { return statApocalypseSaved != null ? statApocalypseSaved.Value : 0; }
	internal int UiGetStatTfaOpened() { return statTfaOpened != null ? statTfaOpened.Value : 0; }
	internal int UiGetStatTfaSaved() { return statTfaSaved != null ? statTfaSaved.Value : 0; }
    /// <summary>
    /// The two checks are independent, so one load can raise both the TFA and the apocalypse opened
    /// counts.
    /// </summary>
    private void BumpLoadedTfaStats(string? fullPath)
	{
		try
		{
			if (tfaView && TfaBridge.IsInstalled)
			{
				BumpStat(statTfaOpened);
			}
			if (!string.IsNullOrWhiteSpace(fullPath) && TfaApocalypse.Has(fullPath!))
			{
				BumpStat(statApocalypseOpened);
			}
		}
		catch
		{
		}
	}

	internal bool UiGetTimeoutTextEnabled()
	{
		return timeoutTextEnabled == null || timeoutTextEnabled.Value;
	}

	internal void UiSetTimeoutTextEnabled(bool value)
	{
		if (timeoutTextEnabled != null) timeoutTextEnabled.Value = value;
	}

	internal bool UiGetTimeoutTimerEnabled()
	{
		return timeoutTimerEnabled == null || timeoutTimerEnabled.Value;
	}

	internal void UiSetTimeoutTimerEnabled(bool value)
	{
		if (timeoutTimerEnabled != null) timeoutTimerEnabled.Value = value;
	}

	internal int UiGetTimeoutBannerSize()
	{
		// Percent, clamped to 50–200 on read, with a default of 100.
		return Mathf.Clamp(timeoutBannerSizePercent != null ? timeoutBannerSizePercent.Value : 100, 50, 200);
	}

	internal void UiSetTimeoutBannerSize(int value)
	{
		if (timeoutBannerSizePercent != null) timeoutBannerSizePercent.Value = Mathf.Clamp(value, 50, 200);
	}

    /// <summary>
    /// A safe spot with squared length under 1 is treated as unset, so a spot within 1 unit of the
    /// origin also blocks the fanfare. Any running fanfare is stopped first, so at most one routine
    /// runs. The spawn-failure log flag is reset so the new run can log again.
    /// </summary>
    private void StartTimeoutFanfare()
	{
		if (timeoutFanfareEnabled == null || !timeoutFanfareEnabled.Value)
		{
			return;
		}
		if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || _pauseSafeSpot.sqrMagnitude < 1f)
		{
			return;
		}
		StopTimeoutFanfare();
		_timeoutBugleSpawnFailedLogged = false;
		_timeoutFanfareRoutine = StartCoroutine(TimeoutFanfareRoutine());
	}

	/// <summary>
	/// The bugle is destroyed even when no routine was running.
	/// </summary>
	private void StopTimeoutFanfare()
	{
		if (_timeoutFanfareRoutine != null)
		{
			StopCoroutine(_timeoutFanfareRoutine);
			_timeoutFanfareRoutine = null;
		}
		DestroyTimeoutBugle();
	}

    /// <summary>
    /// Dead players and players without a character are skipped, so with none left it returns true.
    /// The radius is 12 units compared squared (144): a player 10 units away (100) passes, while
    /// one 13 away (169) fails.
    /// </summary>
    private bool AllPlayersAtTimeoutSpot()
	{
		Player[] players = Object.FindObjectsByType<Player>((FindObjectsSortMode)0);
		foreach (Player? p in players)
		{
			global::Character? ch = (Object)p != (Object)null ? p.character : null;
			if ((Object)ch == (Object)null || (Object)ch.data == (Object)null || ch.data.dead)
			{
				continue;
			}
			if ((GetCharacterPosition(ch) - _pauseSafeSpot).sqrMagnitude > 12f * 12f)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// All four conditions must hold, so losing the pause, the room, master status or the active
	/// run makes it false.
	/// </summary>
	private bool FanfareStillValid()
	{
		return IsGamePaused && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && UiIsRunActive();
	}
}
