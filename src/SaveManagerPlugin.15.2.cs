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
	private static void SetMagicBeanVineCurrentLength(MagicBeanVine vine, float value)
	{
		SetFloatFieldValue(vine, MagicBeanVineCurrentLengthField, UnityEngine.Mathf.Max(0f, value));
	}
	private static bool GetCloudFungusAlreadyBroke(CloudFungus fungus)
	{
		return GetBoolFieldValue(fungus, CloudFungusAlreadyBrokeField, false);
	}
	private static float GetCloudFungusTimeAlive(CloudFungus fungus)
	{
		return GetFloatFieldValue(fungus, CloudFungusTimeAliveField, 0f);
	}
	private static void SetCloudFungusAlreadyBroke(CloudFungus fungus, bool value)
	{
		SetBoolFieldValue(fungus, CloudFungusAlreadyBrokeField, value);
	}
	private static void SetCloudFungusTimeAlive(CloudFungus fungus, float value)
	{
		SetFloatFieldValue(fungus, CloudFungusTimeAliveField, UnityEngine.Mathf.Max(0f, value));
	}
	private static float[] GetCheckpointStatuses(CheckpointFlag flag)
	{
		if (flag == null)
		{
			return Array.Empty<float>();
		}
		if (CheckpointFlagStatusesField != null)
		{
			try
			{
				object value = CheckpointFlagStatusesField.GetValue(flag);
				if (value is float[] floatArray && floatArray != null)
				{
					return floatArray;
				}
			}
			catch
			{
			}
		}
		return Array.Empty<float>();
	}
	private static void SetCheckpointStatuses(CheckpointFlag flag, float[] statuses)
	{
		if (flag == null || CheckpointFlagStatusesField == null || statuses == null)
		{
			return;
		}
		try
		{
			CheckpointFlagStatusesField.SetValue(flag, statuses);
		}
		catch
		{
		}
	}
	private static Character? GetCheckpointPlanter(CheckpointFlag flag)
	{
		if (flag == null)
		{
			return null;
		}
		if (CheckpointFlagPlanterField != null)
		{
			try
			{
				object? value = CheckpointFlagPlanterField.GetValue(flag);
				return value is Character ch ? ch : null;
			}
			catch
			{
				return null;
			}
		}
		return null;
	}
	private static void SetCheckpointPlanter(CheckpointFlag flag, Character? planter)
	{
		if (flag == null || CheckpointFlagPlanterField == null)
		{
			return;
		}
		try
		{
			CheckpointFlagPlanterField.SetValue(flag, planter);
		}
		catch
		{
		}
	}
	private static int GetMirageLuggageVisualState(MirageLuggage mirage)
	{
		if (mirage == null)
		{
			return 0;
		}
		Renderer[]? renderers = null;
		if (MirageLuggageRenderersField != null)
		{
			try
			{
				renderers = MirageLuggageRenderersField.GetValue(mirage) as Renderer[];
			}
			catch
			{
			}
		}
		if (renderers == null || renderers.Length == 0)
		{
			return ((Component)mirage).gameObject.activeSelf ? 1 : 0;
		}
		foreach (Renderer renderer in renderers)
		{
			if (!((Object)renderer == (Object)null) && renderer.enabled)
			{
				return 1;
			}
		}
		return 0;
	}
	private static float GetFloatFieldValue(object? target, FieldInfo? field, float fallback)
	{
		if (target == null || field == null)
		{
			return fallback;
		}
		try
		{
			object raw = field.GetValue(target);
			if (raw is float value)
			{
				return value;
			}
			if (raw is int value4)
			{
				return (float)value4;
			}
		}
		catch
		{
		}
		return fallback;
	}
	private static bool GetBoolFieldValue(object? target, FieldInfo? field, bool fallback)
	{
		if (target == null || field == null)
		{
			return fallback;
		}
		try
		{
			object raw = field.GetValue(target);
			if (raw is bool value)
			{
				return value;
			}
		}
		catch
		{
		}
		return fallback;
	}
	private static void SetFloatFieldValue(object? target, FieldInfo? field, float value)
	{
		if (target == null || field == null)
		{
			return;
		}
		try
		{
			field.SetValue(target, value);
		}
		catch
		{
		}
	}
	private static void SetBoolFieldValue(object? target, FieldInfo? field, bool value)
	{
		if (target == null || field == null)
		{
			return;
		}
		try
		{
			field.SetValue(target, value);
		}
		catch
		{
		}
	}
	private static bool IsGroundRopeShooterCandidate(RopeShooter? ropeShooter)
	{
		if (ropeShooter == null)
		{
			return false;
		}
		if (!((Component)ropeShooter).gameObject.activeInHierarchy)
		{
			return false;
		}
		if ((Object)((ItemComponent)ropeShooter).item != (Object)null)
		{
			return IsGroundItemCandidate(((ItemComponent)ropeShooter).item);
		}
		Transform transform = ((Component)ropeShooter).transform;
		if ((Object)transform == (Object)null)
		{
			return false;
		}
		if ((Object)((Component)transform).GetComponentInParent<Player>() != (Object)null || (Object)((Component)transform).GetComponentInParent<global::Character>() != (Object)null)
		{
			return false;
		}
		Scene scene = ((Component)transform).gameObject.scene;
		Scene val = scene;
		return val.IsValid();
	}
	private static Campfire[] FindNonSegmentCampfires(List<Campfire>? prescannedCampfires)
	{
		Campfire[] allCampfires = prescannedCampfires?.ToArray() ?? Object.FindObjectsByType<Campfire>((FindObjectsSortMode)0);
		if (allCampfires.Length == 0)
		{
			return Array.Empty<Campfire>();
		}
		HashSet<Campfire> segmentCampfires = GetSegmentCampfires();
        return [.. allCampfires.Where(campfire => (Object)campfire != (Object)null && !segmentCampfires.Contains(campfire))];
    }
	private static HashSet<Campfire> GetSegmentCampfires()
	{
		HashSet<Campfire> campfires = new HashSet<Campfire>();
		MapHandler? mapHandler = Object.FindFirstObjectByType<MapHandler>();
		if ((Object)mapHandler == (Object)null || mapHandler.segments == null)
		{
			return campfires;
		}
		for (int i = 0; i < mapHandler.segments.Length; i++)
		{
			MapHandler.MapSegment? segment = mapHandler.segments[i];
			if (segment != null && !((Object)segment.segmentCampfire == (Object)null))
			{
				Campfire? campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(true);
				if ((Object)campfire != (Object)null)
				{
					campfires.Add(campfire);
				}
			}
		}
		return campfires;
	}
	private static WobbleSpinBounce[] FindBounceFungusObjects(List<WobbleSpinBounce>? prescannedWobbleSpinBounces)
	{
		WobbleSpinBounce[] allBounceObjects = prescannedWobbleSpinBounces?.ToArray() ?? Object.FindObjectsByType<WobbleSpinBounce>((FindObjectsSortMode)0);
		if (allBounceObjects.Length == 0)
		{
			return Array.Empty<WobbleSpinBounce>();
		}
        return [.. allBounceObjects.Where(IsBounceFungusCandidate)];
    }
	private static bool IsBounceFungusCandidate(WobbleSpinBounce? component)
	{
		if (component == null || !((Component)component).gameObject.activeInHierarchy)
		{
			return false;
		}
		Transform transform = ((Component)component).transform;
		if ((Object)transform == (Object)null)
		{
			return false;
		}
		Scene scene = ((Component)transform).gameObject.scene;
		Scene val = scene;
		if (!val.IsValid())
		{
			return false;
		}
		if ((Object)((Component)transform).GetComponentInParent<Player>() != (Object)null || (Object)((Component)transform).GetComponentInParent<global::Character>() != (Object)null)
		{
			return false;
		}
		string name = NormalizeObjectName(((Object)component).name);
		if (!string.IsNullOrWhiteSpace(name) && (name.IndexOf("fung", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("bounce", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0))
		{
			return true;
		}
		return (Object)((Component)component).GetComponent<PhotonView>() != (Object)null;
	}
	private static int GetChainLauncherAmmo(RopeShooter? ropeShooter)
	{
		if ((Object)ropeShooter == (Object)null)
		{
			return 0;
		}
		try
		{
			object raw;
			if (RopeShooterAmmoProperty != null)
			{
				raw = RopeShooterAmmoProperty.GetValue(ropeShooter, null);
				if (raw is int ammo)
				{
					return Mathf.Max(0, ammo);
				}
			}
		}
		catch
		{
		}
		if ((Object)((ItemComponent)ropeShooter).item != (Object)null && ItemTotalUsesField != null)
		{
			try
			{
				object raw2 = ItemTotalUsesField.GetValue(((ItemComponent)ropeShooter).item);
				if (raw2 is int props)
				{
					return Mathf.Max(0, props);
				}
			}
			catch
			{
			}
		}
		return 0;
	}
	private static void SetChainLauncherAmmo(RopeShooter? ropeShooter, int ammo)
	{
		if ((Object)ropeShooter == (Object)null)
		{
			return;
		}
		int clampedAmmo = Mathf.Max(0, ammo);
		bool itemDataWritten = false;
		try
		{
			if (RopeShooterAmmoProperty != null && RopeShooterAmmoProperty.CanWrite)
			{
				RopeShooterAmmoProperty.SetValue(ropeShooter, clampedAmmo, null);
				itemDataWritten = true;
			}
		}
		catch
		{
		}
		if (!itemDataWritten && (Object)((ItemComponent)ropeShooter).item != (Object)null && ItemTotalUsesField != null)
		{
			try
			{
				ItemTotalUsesField.SetValue(((ItemComponent)ropeShooter).item, clampedAmmo);
			}
			catch
			{
			}
		}
	}

	private static string NormalizeSaveDisplayName(string? value)
	{
		string normalized = string.IsNullOrWhiteSpace(value) ? "Save" : value!.Trim();
		if (normalized.Length > 64)
		{
			normalized = normalized.Substring(0, 64).Trim();
		}
		if (!string.IsNullOrWhiteSpace(normalized))
		{
			return normalized;
		}
		return "Save";
	}

	private string BuildUniqueSavePath(string saveName)
	{
		string baseFileName = SanitizeFileName(saveName);
		if (string.IsNullOrWhiteSpace(baseFileName))
		{
			baseFileName = "save";
		}
		string candidatePath = Path.Combine(saveDirectory, baseFileName + ".peaksave.json");
		int suffix = 2;
		while (File.Exists(candidatePath) && suffix < 10000)
		{
			candidatePath = Path.Combine(saveDirectory, $"{baseFileName}_{suffix}.peaksave.json");
			suffix++;
		}
		return candidatePath;
	}

	private string GetOrCreateCurrentExpeditionPrefix()
	{
		Guid currentRunId = Guid.Empty;
		try
		{
			RunManager? runManager = RunManager.Instance;
			if ((Object)runManager != (Object)null)
			{
				currentRunId = runManager.RunId;
			}
		}
		catch
		{

		}

		if (expeditionRunIdSyncPending)
		{
			if (currentRunId != Guid.Empty)
			{
				lastExpeditionRunId = currentRunId;
				expeditionRunIdSyncPending = false;
				if (enableLogs) Logger.LogInfo($"[Expedition] Synced run id after load: {currentRunId}");
			}
			return currentExpeditionPrefix;
		}

		bool expeditionChanged = currentRunId != Guid.Empty && currentRunId != lastExpeditionRunId;
		if (string.IsNullOrEmpty(currentExpeditionPrefix) || expeditionChanged)
		{
			currentExpeditionPrefix = GenerateExpeditionPrefix();
			lastExpeditionRunId = currentRunId;
			if (enableLogs) Logger.LogInfo($"[Expedition] New expedition started: {currentExpeditionPrefix}");
		}
		return currentExpeditionPrefix;
	}

	internal string UiPeekCurrentExpeditionPrefix() => currentExpeditionPrefix;

	internal string? UiPeekLastLoadedSavePath() => lastLoadedSaveFullPath;

	private string ExpeditionNotesPath => Path.Combine(saveDirectory, "ExpeditionNotes.json");

	private void EnsureExpeditionNotesLoaded()
	{
		lock (expeditionNotesLock)
		{
			if (expeditionNotes != null)
			{
				return;
			}
			expeditionNotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				if (!string.IsNullOrEmpty(saveDirectory) && File.Exists(ExpeditionNotesPath))
				{
					string json = File.ReadAllText(ExpeditionNotesPath);
					Dictionary<string, string>? loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
					if (loaded != null)
					{
						foreach (KeyValuePair<string, string> kvp in loaded)
						{
							if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
							{
								expeditionNotes[kvp.Key] = kvp.Value;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogWarningIfEnabled("[ExpeditionNotes] Failed to load " + ExpeditionNotesPath + ": " + ex.Message);
			}
		}
	}

	internal string? UiGetExpeditionNote(string? prefix)
	{
		if (string.IsNullOrEmpty(prefix))
		{
			return null;
		}
		EnsureExpeditionNotesLoaded();
		lock (expeditionNotesLock)
		{
			return expeditionNotes.TryGetValue(prefix, out string? note) ? note : null;
		}
	}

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
			snapshot = new Dictionary<string, string>(expeditionNotes, StringComparer.OrdinalIgnoreCase);
		}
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
			LogWarningIfEnabled("[ExpeditionNotes] Failed to save " + ExpeditionNotesPath + ": " + ex.Message);
		}
	}

	private void PruneExpeditionNotesForLiveEntries()
	{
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
		return autoSaveMaxSlots != null ? autoSaveMaxSlots.Value : 10;
	}

	internal void UiSetMaxAutosaveSlots(int value)
	{
		if (autoSaveMaxSlots != null) autoSaveMaxSlots.Value = Mathf.Clamp(value, 1, 100);
	}

	internal int UiGetAutosaveInterval()
	{
		return autoSaveIntervalSeconds != null ? autoSaveIntervalSeconds.Value : 300;
	}

	internal void UiSetAutosaveInterval(int value)
	{
		if (autoSaveIntervalSeconds != null) autoSaveIntervalSeconds.Value = Mathf.Clamp(value, 100, 1000);
	}

	internal bool UiGetAutosaveEnabled()
	{
		return autoSaveEnabled != null ? autoSaveEnabled.Value : true;
	}

	internal void UiSetAutosaveEnabled(int value)
	{
		if (autoSaveEnabled != null) autoSaveEnabled.Value = (value == 1);
	}

	internal bool UiGetCorrectionEnabled()
	{
		return correctionEnabled == null || correctionEnabled.Value;
	}

	internal void UiSetCorrectionEnabled(bool value)
	{
		if (correctionEnabled != null) correctionEnabled.Value = value;
	}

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
		return timeoutFlareSoundEnabled != null && timeoutFlareSoundEnabled.Value;
	}

	internal void UiSetTimeoutFlareSoundEnabled(bool value)
	{
		if (timeoutFlareSoundEnabled != null) timeoutFlareSoundEnabled.Value = value;
	}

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
        LogInfoIfEnabled($"[GamePause] Timeout flare ring: " +
            $"muted {muted.Count} flare audio source(s) near {((Object?)item != (Object)null ? ((Component)item).transform.position : Vector3.zero):F1}.");
    }

	internal int UiGetTimeoutFlareCount()
	{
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
		return (Object)item != (Object)null && (Object)_timeoutBugle != (Object)null && (Object)item == (Object)_timeoutBugle;
	}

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
		return Mathf.Clamp(timeoutBannerSizePercent != null ? timeoutBannerSizePercent.Value : 100, 50, 200);
	}

	internal void UiSetTimeoutBannerSize(int value)
	{
		if (timeoutBannerSizePercent != null) timeoutBannerSizePercent.Value = Mathf.Clamp(value, 50, 200);
	}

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

	private void StopTimeoutFanfare()
	{
		if (_timeoutFanfareRoutine != null)
		{
			StopCoroutine(_timeoutFanfareRoutine);
			_timeoutFanfareRoutine = null;
		}
		DestroyTimeoutBugle();
	}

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

	private bool FanfareStillValid()
	{
		return IsGamePaused && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && UiIsRunActive();
	}
}
