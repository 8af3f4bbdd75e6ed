/*
 * Restores ground items and player positions from a save, and runs the on-screen Timeout banner
 * and its timer. TrySpawnGroundItem looks up the item's prefab and corrects the saved position
 * through up to three fallbacks. It then spawns the item through Photon or as a local instance,
 * and ApplyGroundItemSnapshot sets its pose, kinematic state, velocities and usage data.
 * UpdatePauseBanner builds a persistent overlay canvas once, ApplyPauseBannerSettings lays it out,
 * and TickTimeoutTimer refreshes the elapsed time. CheckTimeoutOrphaned watches for a Timeout with
 * nothing behind it and ends it through EndTimeoutWithoutRestore. Spawner lists are cached on
 * first use and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Zorro.Core;
using TMPro;
using Zorro.UI;
using Debug = UnityEngine.Debug;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Puts an existing item at the snapshot's pose, or at positionOverride when one is given,
        /// then restores its kinematic flag, velocities and usage data in that order; a null item
        /// or snapshot makes it return without changing anything.
        /// </summary>
        private static void ApplyGroundItemSnapshot(Item item, GroundItemSnapshot snapshot, Vector3? positionOverride = null)
        {
            if (item == null || snapshot == null)
            {
                return;
            }

            // The override replaces only the position; the rotation always comes from the
            // snapshot, which stores it as Euler angles.
            var pos = positionOverride ?? snapshot.position.ToUnity();
            var rot = Quaternion.Euler(snapshot.rotation.ToUnity());
            var t = item.transform;
            t.position = pos;
            t.rotation = rot;

            // The networked kinematic call is tried first; if it throws, only the local
            // rigidbody's flag is set, and only when a rigidbody exists.
            try
            {
                item.SetKinematicNetworked(snapshot.isKinematic, pos, rot);
            }
            catch
            {
                if (item.rig != null)
                {
                    item.rig.isKinematic = snapshot.isKinematic;
                }
            }

            // A missing velocity entry becomes zero, so the item starts at rest instead of keeping
            // any motion it had after spawning; errors here are swallowed so usage data is still
            // applied below.
            if (item.rig != null)
            {
                try
                {
                    item.rig.linearVelocity = snapshot.velocity != null ? snapshot.velocity.ToUnity() : Vector3.zero;
                    item.rig.angularVelocity = snapshot.angularVelocity != null ? snapshot.angularVelocity.ToUnity() : Vector3.zero;
                }
                catch
                {
                }
            }

            ApplyItemUsageData(item, snapshot);
        }

        /// <summary>
        /// Runs three independent steps, each skipped when its source is missing: generic data
        /// entries, the remaining-use percentage, and the total-use count; errors in the last two
        /// are swallowed so one failure does not stop the others.
        /// </summary>
        private static void ApplyItemUsageData(Item item, GroundItemSnapshot snapshot)
        {
            if (item == null || snapshot == null)
            {
                return;
            }

            var data = EnsureItemInstanceData(item);
            if (data != null)
            {
                ApplyGenericItemData(data, snapshot.dataEntries);
            }

            if (snapshot.useRemainingPercentage.HasValue)
            {
                try
                {
                    item.SetUseRemainingPercentage(snapshot.useRemainingPercentage.Value);
                }
                catch
                {
                }
            }

            if (snapshot.itemUses.HasValue && ItemTotalUsesField != null)
            {
                try
                {
                    // Negative saved counts are clamped, e.g. a stored -3 is written as 0.
                    ItemTotalUsesField.SetValue(item, Mathf.Max(0, snapshot.itemUses.Value));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the item's data object through ItemDataField; returns false when the item or field
        /// is null, when the stored value is null or not an ItemInstanceData, or when the read
        /// throws.
        /// </summary>
        private static bool TryGetItemInstanceData(Item item, out ItemInstanceData data)
        {
            data = null;
            if (item == null || ItemDataField == null)
            {
                return false;
            }

            try
            {
                var current = ItemDataField.GetValue(item);
                data = current as ItemInstanceData;
                return data != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the item's existing data, or creates a new object and tries to attach it. If
        /// ItemDataField is null or SetValue throws, the new object is still returned but is not
        /// stored on the item.
        /// </summary>
        private static ItemInstanceData EnsureItemInstanceData(Item item)
        {
            if (item == null)
            {
                return null;
            }

            if (TryGetItemInstanceData(item, out var data))
            {
                return data;
            }

            data = CreateItemInstanceData();
            if (ItemDataField != null)
            {
                try
                {
                    ItemDataField.SetValue(item, data);
                }
                catch
                {
                }
            }
            return data;
        }

        /// <summary>
        /// Spawns the world item for a ground snapshot: through Photon when in a room
        /// (trying the "0_Items/" resource path first), otherwise as a local instance.
        /// </summary>
        private Item TrySpawnGroundItem(GroundItemSnapshot snapshot)
        {
            // Any exception during lookup, position correction or spawning is logged (when logs
            // are on) and turns into a null result.
            try
            {
                Item itemPrefab = null;
                // An unknown itemId or a null prefab means nothing is spawned.
                if (!ItemDatabase.TryGetItem(snapshot.itemId, out itemPrefab) || itemPrefab == null)
                {
                    return null;
                }

                var position = snapshot.position.ToUnity();
                // Without this flag the saved position is used exactly as stored.
                if (_groundItemGeometryCorrectionNeeded)
                {
                    // The level's geometry may differ from the one the save was made on, so the
                    // saved position is corrected by the first tier that succeeds:
                    // 1. a live SingleItemSpawner of this prefab within 2m of the saved position
                    // 2. any Spawner spawn point within 2m
                    // 3. a downward terrain raycast from the saved position
                    // 4. the saved position unchanged
                    if (TryFindMatchingSpawnerPosition(snapshot, itemPrefab.name, out var matched))
                    {
                        if (enableLogs) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: using nearby matching SingleItemSpawner's live position instead of saved ({position:F2} -> {matched:F2}).");
                        position = matched;
                    }
                    else if (TryFindNearestSpawnPointPosition(position, snapshot.itemId, out var spawnPoint))
                    {
                        if (enableLogs) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: using nearby Spawner spawn-point position instead of saved ({position:F2} -> {spawnPoint:F2}).");
                        position = spawnPoint;
                    }
                    else if (TryRaycastToTerrain(position, out var grounded))
                    {
                        if (enableLogs) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: no matching spawner/spawn-point nearby, snapping to terrain via raycast instead of saved Y ({position:F2} -> {grounded:F2}).");
                        position = grounded;
                    }
                    else
                    {
                        if (enableLogs) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: no spawner, spawn-point, or terrain hit found - using stale saved position as last resort ({position:F2}).");
                    }
                }

                // The correction tiers change only the position; the saved rotation is always
                // kept.
                var rotation = Quaternion.Euler(snapshot.rotation.ToUnity());
                GameObject clone = null;

                // In a room, the path "0_Items/<name>" is tried before the bare prefab name, and
                // the first one that returns an object wins. A path that throws is skipped; if
                // both fail, or when not in a room, a plain local Unity instance is made below.
                if (PhotonNetwork.InRoom)
                {
                    string[] prefabPaths = { $"0_Items/{itemPrefab.name}", itemPrefab.name };
                    for (int i = 0; i < prefabPaths.Length && clone == null; i++)
                    {
                        try
                        {
                            clone = PhotonNetwork.Instantiate(prefabPaths[i], position, rotation);
                        }
                        catch
                        {
                        }
                    }
                }

                if (clone == null)
                {
                    clone = UnityEngine.Object.Instantiate(itemPrefab.gameObject, position, rotation);
                }

                // Null when the spawned object has no Item component.
                return clone != null ? clone.GetComponent<Item>() : null;
            }
            catch (Exception ex)
            {
                if (enableLogs) LogWarningIfEnabled($"Failed to spawn ground item {snapshot?.itemId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// First tier of the position correction. The spawner list is built on the first call and
        /// kept, so spawners created later are not considered unless _spawnerCache is set back to
        /// null.
        /// </summary>
        private bool TryFindMatchingSpawnerPosition(GroundItemSnapshot snapshot, string itemPrefabName, out Vector3 position)
        {
            position = Vector3.zero;
            if (_spawnerCache == null)
            {
                _spawnerCache = new List<SingleItemSpawner>(UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None));
            }

            // An empty cache, a missing saved position or an empty prefab name all give false.
            if (_spawnerCache.Count == 0 || snapshot?.position == null || string.IsNullOrEmpty(itemPrefabName))
            {
                return false;
            }

            var savedPosition = snapshot.position.ToUnity();
            SingleItemSpawner best = null;
            var bestSqrDist = float.MaxValue;
            foreach (var spawner in _spawnerCache)
            {
                if (spawner == null || spawner.prefab == null)
                {
                    continue;
                }

                // Prefab names are matched case-insensitively.
                if (!string.Equals(spawner.prefab.name, itemPrefabName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var delta = spawner.transform.position - savedPosition;
                // Only horizontal distance (X and Z) counts, so a spawner far above or below the
                // saved point can still match; squared values avoid a square root.
                var sqrDist = delta.x * delta.x + delta.z * delta.z;
                if (sqrDist < bestSqrDist)
                {
                    bestSqrDist = sqrDist;
                    best = spawner;
                }
            }

            // 4 is 2m squared: a spawner at dx 1.5, dz 1.2 gives 2.25 + 1.44 = 3.69 and is used,
            // while dx 2, dz 0.5 gives 4.25 and is rejected. The chosen position is lifted 0.1
            // above the spawner.
            if (best != null && bestSqrDist <= 4f)
            {
                position = best.transform.position + Vector3.up * 0.1f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses unscaled time so the timer keeps counting while the game's time scale is changed,
        /// and does nothing unless a Timeout is active, the banner exists and the timer is enabled.
        /// </summary>
        private void TickTimeoutTimer()
        {
            if (!IsGamePaused || _pauseBanner == null || _pauseTimerText == null || !UiGetTimeoutTimerEnabled())
            {
                return;
            }

            // Clamped so a start time later than now shows 0 instead of a negative count.
            var elapsed = Mathf.Max(0, (int)(Time.unscaledTime - _timeoutTimerStart));
            // The text is rebuilt only when the whole-second count changes, not every frame.
            if (elapsed == _timeoutTimerShownSeconds)
            {
                return;
            }
            _timeoutTimerShownSeconds = elapsed;

            // Example: 3725 seconds gives 1 hour, 2 minutes, 5 seconds, shown as "1:02:05"; 125
            // seconds has no hours and shows "2:05".
            var hours = elapsed / 3600;
            var minutes = (elapsed % 3600) / 60;
            var seconds = elapsed % 60;
            _pauseTimerText.text = hours > 0
                ? $"{hours}:{minutes:00}:{seconds:00}"
                : $"{minutes}:{seconds:00}";
        }

        /// <summary>
        /// Detects a Timeout with no save loading behind it (left the room, or back in the
        /// Airport) and, once that has lasted a second, ends the Timeout without restoring.
        /// </summary>
        private void CheckTimeoutOrphaned()
        {
            // -1 in _timeoutOrphanedSince means no orphaned period is being timed.
            if (!IsGamePaused)
            {
                _timeoutOrphanedSince = -1f;
                return;
            }

            // A save that is still loading never counts as orphaned, even outside a room or in the
            // Airport.
            var orphaned = !isLoading && (!PhotonNetwork.InRoom || IsInAirportScene());
            if (!orphaned)
            {
                _timeoutOrphanedSince = -1f;
                return;
            }

            // The first orphaned frame records the time, and any non-orphaned frame resets it. So
            // the condition must hold without a break, e.g. orphaned at 10.0s and still orphaned
            // at 11.0s ends the Timeout.
            if (_timeoutOrphanedSince < 0f)
            {
                _timeoutOrphanedSince = Time.unscaledTime;
            }
            else if (Time.unscaledTime - _timeoutOrphanedSince >= 1f)
            {
                // Reset before ending, so a later Timeout starts timing from scratch.
                _timeoutOrphanedSince = -1f;
                EndTimeoutWithoutRestore("left the room or returned to the Airport during a Timeout");
            }
        }

        /// <summary>
        /// Ends the local Timeout (leash, flare ring, fanfare and banner) without restoring
        /// a save; the pause file is left on disk.
        /// </summary>
        private void EndTimeoutWithoutRestore(string reason)
        {
            // A second call, or a call when no Timeout is active, does nothing.
            if (!IsGamePaused)
            {
                return;
            }

            // The flag is cleared before cleanup, so even if cleanup throws, the Timeout counts as
            // over and CheckTimeoutOrphaned and TickTimeoutTimer stop acting on it.
            IsGamePaused = false;
            try
            {
                if (_pauseLeashCoroutine != null)
                {
                    StopCoroutine(_pauseLeashCoroutine);
                    _pauseLeashCoroutine = null;
                }

                StopTimeoutFlareRing();
                StopTimeoutFanfare();
                // This hides the banner but keeps it for the next Timeout.
                UpdatePauseBanner(false);
                // Only the reference to the pause file is dropped; the file itself is not touched.
                _activePauseFilePath = null;
                LogInfoIfEnabled("[GamePause] Timeout ended without restoring (" + reason + "). Pause file left on disk.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Failed to clean up the Timeout after exit: " + ex.Message);
            }
        }

        /// <summary>
        /// Lays out the banner in anchor units, where 0 to 1 spans the canvas. The size setting is
        /// a percentage, so 100 gives scale 1 and 50 gives 0.5. Nothing happens until
        /// UpdatePauseBanner has created every piece.
        /// </summary>
        private void ApplyPauseBannerSettings()
        {
            if (_pauseBanner == null || _pauseBannerText == null || _pauseTimerText == null ||
                _pauseBannerPanelRect == null || _pauseTimerRect == null)
            {
                return;
            }

            var scale = UiGetTimeoutBannerSize() / 100f;
            var textEnabled = UiGetTimeoutTextEnabled();
            var timerEnabled = UiGetTimeoutTimerEnabled();

            // The text and timer toggles hide each part on its own; the layout below is still
            // computed for both.
            _pauseBannerPanelRect.gameObject.SetActive(textEnabled);
            _pauseTimerText.gameObject.SetActive(timerEnabled);

            // Auto-size ranges scale linearly, e.g. at scale 0.5 the text ranges 18–100 and the
            // timer 12–45.
            _pauseBannerText.fontSizeMin = 36f * scale;
            _pauseBannerText.fontSizeMax = 200f * scale;
            _pauseTimerText.fontSizeMin = 24f * scale;
            _pauseTimerText.fontSizeMax = 90f * scale;

            // The text panel's full height is 0.6 × scale of the screen, centred on panelCenterY.
            var textHalfHeightNormalized = 0.6f * scale;
            var panelCenterY = 0.5f;

            // The timer box spans from timerTopY down by timerGap; at scale 1 that is 0.275 to
            // 0.16, just below the text panel.
            var timerGap = 0.115f * scale;
            var timerTopY = 0.5f - 0.225f * scale;
            if (textEnabled && timerEnabled)
            {
                // Lift text and timer together so the timer's lower edge stays above the
                // screen margin, without pushing the text past the top margin.
                var currentTopMargin = timerTopY - timerGap;
                // Example at scale 1.5: the timer top is 0.1625 and its bottom is -0.01, so it
                // needs a push of 0.03. The text reaches 0.5 + 0.45 = 0.95, so the most it can
                // move is 0.98 - 0.95 = 0.03, and both are lifted by 0.03.
                var neededPush = Mathf.Max(0f, 0.02f - currentTopMargin);
                var maxPush = Mathf.Max(0f, 0.98f - (0.5f + textHalfHeightNormalized * 0.5f));
                neededPush = Mathf.Min(neededPush, maxPush);
                panelCenterY += neededPush;
                timerTopY += neededPush;
            }
            else if (timerEnabled)
            {
                // Timer only: center it on screen.
                timerTopY = 0.5f + timerGap * 0.5f;
            }

            // These anchors span 2% to 98% across and replace the 5% to 95% set when the banner is
            // created.
            _pauseBannerPanelRect.anchorMin = new Vector2(0.02f, panelCenterY - textHalfHeightNormalized * 0.5f);
            _pauseBannerPanelRect.anchorMax = new Vector2(0.98f, panelCenterY + textHalfHeightNormalized * 0.5f);
            _pauseTimerRect.anchorMin = new Vector2(0.02f, timerTopY - timerGap);
            _pauseTimerRect.anchorMax = new Vector2(0.98f, timerTopY);

            // Forces the timer text to refresh on the next tick.
            _timeoutTimerShownSeconds = -1;
        }

        /// <summary>
        /// Live-apply hook for the in-game settings tab's text/timer toggles and banner size
        /// slider - safe to call every frame they change; cheap and a no-op while no banner
        /// exists at all (i.e. not actually mid-Timeout).
        /// </summary>
        internal void UiRefreshTimeoutBanner()
        {
            // Does nothing outside a Timeout or before the banner exists.
            if (!IsGamePaused || _pauseBanner == null)
            {
                return;
            }

            ApplyPauseBannerSettings();
        }

        /// <summary>
        /// The overlay is created on the first show; a hide request before then does nothing. After
        /// that it is kept across scene loads and only switched on or off.
        /// </summary>
        private void UpdatePauseBanner(bool paused)
        {
            try
            {
                if (_pauseBanner == null)
                {
                    if (!paused)
                    {
                        return;
                    }

                    var bannerGo = new GameObject("PeakSaveManagerPauseBanner", typeof(Canvas), typeof(CanvasScaler));
                    UnityEngine.Object.DontDestroyOnLoad(bannerGo);

                    var canvas = bannerGo.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // The high sorting order draws the overlay above screen-space canvases with
                    // lower orders.
                    canvas.sortingOrder = 30000;

                    var scaler = bannerGo.GetComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    // The canvas scales from a 1920×1080 reference, so sizes stay proportional at
                    // other resolutions.
                    scaler.referenceResolution = new Vector2(1920, 1080);

                    var panel = new GameObject("Panel", typeof(RectTransform));
                    panel.transform.SetParent(bannerGo.transform, false);
                    var panelRect = panel.GetComponent<RectTransform>();
                    // These starting anchors are replaced by ApplyPauseBannerSettings every time
                    // the banner is shown.
                    panelRect.anchorMin = new Vector2(0.05f, 0.2f);
                    panelRect.anchorMax = new Vector2(0.95f, 0.8f);
                    panelRect.offsetMin = Vector2.zero;
                    panelRect.offsetMax = Vector2.zero;

                    var textGo = new GameObject("Text", typeof(TextMeshProUGUI));
                    textGo.transform.SetParent(panel.transform, false);
                    var textRect = textGo.GetComponent<RectTransform>();
                    textRect.anchorMin = Vector2.zero;
                    textRect.anchorMax = Vector2.one;
                    textRect.offsetMin = Vector2.zero;
                    textRect.offsetMax = Vector2.zero;
                    _pauseBannerText = textGo.GetComponent<TextMeshProUGUI>();
                    _pauseBannerText.alignment = TextAlignmentOptions.Center;
                    _pauseBannerText.enableAutoSizing = true;
                    _pauseBannerText.fontSizeMin = 36;
                    _pauseBannerText.fontSizeMax = 200;
                    _pauseBannerText.fontStyle = FontStyles.Bold;
                    _pauseBannerText.color = new Color(1.0f, 0.65f, 0.15f, 0.7f);
                    _pauseBannerText.outlineWidth = 0.2f;
                    _pauseBannerText.outlineColor = new Color32(0, 0, 0, 255);
                    // Turning off raycast targets keeps the banner text from catching clicks meant
                    // for the UI beneath it.
                    _pauseBannerText.raycastTarget = false;
                    _pauseBannerText.text = "TIMEOUT\nENGAGED!";
                    _pauseBannerPanelRect = panelRect;

                    var timerGo = new GameObject("Timer", typeof(TextMeshProUGUI));
                    // The timer is attached to the canvas, not the panel, so its anchors do not
                    // depend on the panel's rect.
                    timerGo.transform.SetParent(bannerGo.transform, false);
                    var timerRect = timerGo.GetComponent<RectTransform>();
                    timerRect.anchorMin = new Vector2(0.05f, 0.16f);
                    timerRect.anchorMax = new Vector2(0.95f, 0.275f);
                    timerRect.offsetMin = Vector2.zero;
                    timerRect.offsetMax = Vector2.zero;
                    _pauseTimerText = timerGo.GetComponent<TextMeshProUGUI>();
                    _pauseTimerText.alignment = TextAlignmentOptions.Center;
                    _pauseTimerText.enableAutoSizing = true;
                    _pauseTimerText.fontSizeMin = 24;
                    _pauseTimerText.fontSizeMax = 90;
                    _pauseTimerText.fontStyle = FontStyles.Bold;
                    _pauseTimerText.color = new Color(1.0f, 0.65f, 0.15f, 0.7f);
                    _pauseTimerText.outlineWidth = 0.2f;
                    _pauseTimerText.outlineColor = new Color32(0, 0, 0, 255);
                    _pauseTimerText.raycastTarget = false;
                    _pauseTimerText.text = "0:00";
                    _pauseTimerRect = timerRect;

                    // Assigned only after every piece is built; if creation throws part-way, the
                    // field stays null and the next show tries again.
                    _pauseBanner = bannerGo;
                }

                // Each show restarts the count at zero and forces TickTimeoutTimer to redraw.
                if (paused)
                {
                    // Restart the timer from zero each time the banner is shown.
                    _timeoutTimerStart = Time.unscaledTime;
                    _timeoutTimerShownSeconds = -1;
                    if (_pauseTimerText != null)
                    {
                        _pauseTimerText.text = "0:00";
                    }
                    ApplyPauseBannerSettings();
                }

                // Shown or hidden only after the layout has been applied.
                _pauseBanner.SetActive(paused);
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Failed to update pause banner: " + ex.Message);
            }
        }

        /// <summary>
        /// Second tier of the position correction. It finds the nearest transform among every
        /// Spawner's plain and weighted spawn spots, using full 3D distance unlike the first tier.
        /// itemId is used only in the log, and the spawner list is cached on the first call just
        /// like _spawnerCache.
        /// </summary>
        private bool TryFindNearestSpawnPointPosition(Vector3 savedPosition, int itemId, out Vector3 position)
        {
            position = Vector3.zero;
            if (_genericSpawnerCache == null)
            {
                _genericSpawnerCache = new List<Spawner>(UnityEngine.Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None));
            }

            Transform best = null;
            var bestSqrDist = float.MaxValue;
            foreach (var spawner in _genericSpawnerCache)
            {
                if (spawner == null)
                {
                    continue;
                }

                // This local function updates best and bestSqrDist, which are shared across all
                // spawners, so the winner is the nearest spot overall.
                void Consider(Transform t)
                {
                    if (t == null)
                    {
                        return;
                    }
                    var sqrDist = (t.position - savedPosition).sqrMagnitude;
                    if (sqrDist < bestSqrDist)
                    {
                        bestSqrDist = sqrDist;
                        best = t;
                    }
                }

                if (spawner.spawnSpots != null)
                {
                    foreach (var t in spawner.spawnSpots)
                    {
                        Consider(t);
                    }
                }

                if (spawner.weightedSpawnSpots != null)
                {
                    foreach (var w in spawner.weightedSpawnSpots)
                    {
                        // Null weighted entries and entries with no spot list are skipped.
                        if (w?.spawnSpots == null)
                        {
                            continue;
                        }

                        foreach (var t in w.spawnSpots)
                        {
                            Consider(t);
                        }
                    }
                }
            }

            // The same 2m limit (4 squared) applies, and the spot's position is returned with no
            // lift.
            if (best != null && bestSqrDist <= 4f)
            {
                position = best.position;
                return true;
            }

            // When a spot was found but was too far away, its distance is logged before moving to
            // the next tier.
            if (best != null && LogsEnabled)
            {
                var dist = Mathf.Sqrt(bestSqrDist);
                LogInfoIfEnabled($"[GroundItemPlacement] itemId {itemId}: nearest Spawner spawn-point was {dist:F2}m away " +
                                 $"(current threshold {2f:F1}m) - too far to use, falling through to the next tier.");
            }

            return false;
        }

        /// <summary>
        /// Third tier: a line from 20m above to 400m below the point, tested first against the
        /// terrain layer and then against all physical layers except characters. It returns the
        /// exact hit point, or false if nothing is hit or the check throws.
        /// </summary>
        private static bool TryRaycastToTerrain(Vector3 referencePosition, out Vector3 groundedPosition)
        {
            groundedPosition = Vector3.zero;
            try
            {
                // Syncs transforms so the line checks see objects moved earlier in the same frame.
                Physics.SyncTransforms();
                var hit = HelperFunctions.LineCheck(
                    referencePosition + Vector3.up * 20f,
                    referencePosition - Vector3.up * 400f,
                    HelperFunctions.LayerType.TerrainMap);
                if (!hit.transform)
                {
                    hit = HelperFunctions.LineCheck(
                        referencePosition + Vector3.up * 20f,
                        referencePosition - Vector3.up * 400f,
                        HelperFunctions.LayerType.AllPhysicalExceptCharacter);
                    if (hit.transform)
                    {
                        if (LogsEnabled) LogInfoIfEnabled($"[GroundItemPlacement] Terrain hit only found via broader AllPhysicalExceptCharacter mask (TerrainMap missed) at {referencePosition:F2}.");
                    }
                }

                if (hit.transform)
                {
                    groundedPosition = hit.point;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Whether a small ring of downward raycasts around <paramref name="candidatePoint"/>
        /// find at least four walkable (normal.y &gt; 0.5) surfaces whose height stays within
        /// <see cref="PlayerFootprintMaxHeightVariance"/> of the candidate - i.e. a flat pad
        /// big enough to stand on, not a narrow slit or a bare edge. Used by
        /// <see cref="TryFindSafePlayerPosition"/>.
        /// </summary>
        private static bool HasSufficientFootprint(Vector3 candidatePoint)
        {
            // Samples six points 60 degrees apart on a circle of PlayerFootprintCheckRadius. Each
            // point is tested with a 4m line from 2m above to 2m below, and at least 4 of the 6
            // must pass.
            var walkable = 0;
            for (var i = 0; i < 6; i++)
            {
                var angle = i / 6f * Mathf.PI * 2f;
                var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * PlayerFootprintCheckRadius;
                var from = candidatePoint + offset + Vector3.up * 2f;
                var edgeHit = HelperFunctions.LineCheck(
                    from,
                    from - Vector3.up * 4f,
                    HelperFunctions.LayerType.TerrainMap);
                // A normal with y above 0.5 means the slope is under 60 degrees, since cos 60° is
                // 0.5.
                if (edgeHit.transform && edgeHit.normal.y > 0.5f &&
                    Mathf.Abs(edgeHit.point.y - candidatePoint.y) <= PlayerFootprintMaxHeightVariance)
                {
                    walkable++;
                }
            }
            return walkable >= 4;
        }

        /// <summary>
        /// Returns <paramref name="savedPosition"/> unchanged when it already has solid
        /// ground beneath it (the common case - nothing is wrong). Otherwise searches in
        /// expanding rings around the saved position for the nearest point that has both a
        /// valid walkable surface under it AND a small neighborhood of its own around it
        /// that's level with it (see <see cref="HasSufficientFootprint"/>).
        /// </summary>
        private bool TryFindSafePlayerPosition(Vector3 savedPosition, string playerName, out Vector3 safePosition)
        {
            // safePosition keeps the saved value unless the method returns true.
            safePosition = savedPosition;
            try
            {
                Physics.SyncTransforms();
                // The direct check runs from 1m above to 6m below the saved point; if it passes,
                // false is returned because no relocation is needed.
                var directHit = HelperFunctions.LineCheck(
                    savedPosition + Vector3.up * 1f,
                    savedPosition - Vector3.up * 6f,
                    HelperFunctions.LayerType.TerrainMap);
                if (directHit.transform && directHit.normal.y > 0.5f &&
                    HasSufficientFootprint(directHit.point))
                {
                    return false;
                }

                var bestSqrDist = float.MaxValue;
                var bestCandidate = Vector3.zero;
                var foundAnyCandidate = false;
                for (var i = 0; i < PlayerSearchRingRadii.Length; i++)
                {
                    var radius = PlayerSearchRingRadii[i];
                    // A ring with radius near zero is one sample at the saved point; other rings
                    // use 12 samples 30 degrees apart.
                    var samples = radius <= 0.01f ? 1 : 12;
                    for (var j = 0; j < samples; j++)
                    {
                        var angle = samples <= 1 ? 0f : (j / (float)samples) * Mathf.PI * 2f;
                        var offset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                        var from = savedPosition + offset;
                        // Ring samples search much deeper than the direct check, from 10m above to
                        // 120m below.
                        var hit = HelperFunctions.LineCheck(
                            from + Vector3.up * 10f,
                            from - Vector3.up * 120f,
                            HelperFunctions.LayerType.TerrainMap);
                        if (!hit.transform || hit.normal.y <= 0.5f)
                        {
                            continue;
                        }

                        if (!HasSufficientFootprint(hit.point))
                        {
                            continue;
                        }

                        var sqrDist = (hit.point - savedPosition).sqrMagnitude;
                        if (sqrDist < bestSqrDist)
                        {
                            bestSqrDist = sqrDist;
                            bestCandidate = hit.point;
                            foundAnyCandidate = true;
                        }
                    }

                    // The search stops after the first ring with any valid candidate, so the order
                    // of PlayerSearchRingRadii sets the priority; within that ring the closest hit
                    // wins.
                    if (foundAnyCandidate)
                    {
                        break;
                    }
                }

                if (!foundAnyCandidate)
                {
                    LogInfoIfEnabled($"[PlayerWarpCorrection] '{playerName}': saved position {savedPosition:F2} has no ground beneath it, " +
                                     $"and no walkable surface found within {PlayerSearchRingRadii[PlayerSearchRingRadii.Length - 1]}m. Leaving the saved position " +
                                     "unchanged rather than relocating them somewhere they never were.");
                    return false;
                }

                // The chosen surface point is raised 0.5m.
                safePosition = bestCandidate + Vector3.up * 0.5f;
                LogInfoIfEnabled($"[PlayerWarpCorrection] '{playerName}': saved position {savedPosition:F2} had no ground beneath it " +
                                 $"(likely level geometry moved since this save). Relocated to nearest walkable surface " +
                                 $"{safePosition:F2} ({Mathf.Sqrt(bestSqrDist):F2}m away).");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception leaves the saved position in place and reports no relocation.
                LogWarningIfEnabled($"[PlayerWarpCorrection] '{playerName}': safe-position search failed, using saved position unchanged: {ex.Message}");
                safePosition = savedPosition;
                return false;
            }
        }
    }
}
