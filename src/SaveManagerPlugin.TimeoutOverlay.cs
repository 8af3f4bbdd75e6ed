/*
 * Runs the Timeout overlay and puts the world back into a saved state. The overlay is built once,
 * on the first Timeout, as a canvas that survives scene loads and holds a banner text and a timer
 * text. ApplyPauseBannerSettings places and styles both texts whenever a Timeout starts or its
 * settings change, and EndTimeoutWithoutRestore hides the overlay again without loading anything.
 * The placement helpers find a nearby spawn spot, a terrain hit, or a ring-searched walkable point
 * for a player. RestoreWorldObjects scans the scene once, sorts components into per-type lists,
 * applies each type's snapshots through RestoreWorldObjectType, and restores player zombies last.
 * Temple seeds are stored per TempleConfig instance for later lookup.
 */
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin
    {
        // ================= RESTORE =================

        private void EndTimeoutWithoutRestore(string reason)
        {
            // This guard makes a second call a no-op, so the cleanup and the log run once per
            // Timeout. The flag is cleared before cleanup so the Timeout counts as ended even if a
            // cleanup step throws.
            if (IsGamePaused == false) return;
            IsGamePaused = false;
            try
            {
                // The field is nulled after stopping so a later Timeout can start a fresh
                // coroutine and this block never stops the same one twice.
                if (_pauseLeashCoroutine != null) { StopCoroutine(_pauseLeashCoroutine); _pauseLeashCoroutine = null; }
                StopTimeoutFlareRing();
                StopTimeoutFanfare();
                // If no banner was ever built, passing false returns without creating one.
                UpdatePauseBanner(false);
                // Only the remembered path is dropped here; the file itself is not touched.
                _activePauseFilePath = null;
                LogInfoIfEnabled("[GamePause] Timeout ended without restoring (" + reason + "). Pause file left on disk.");
            }
            catch (Exception ex) { LogWarningIfEnabled("[GamePause] Failed to clean up the Timeout after exit: " + ex.Message); }
        }

        // Applies the Timeout banner settings: the size setting scales both the text and the anchor heights, each text
        // can be hidden on its own, and when both are shown they are shifted up together if the timer would fall below
        // the bottom screen margin.
        private void ApplyPauseBannerSettings()
        {
            // Returns silently until UpdatePauseBanner has created all five objects, so an early
            // call from a settings change does nothing.
            if (_pauseBanner == null || _pauseBannerText == null || _pauseTimerText == null || _pauseBannerPanelRect == null || _pauseTimerRect == null) return;
            const float BaseBannerFill = 0.6f;           // banner text's default vertical fill (0.8f - 0.2f)
            const float BaseTimerFill = 0.115f;          // timer's default vertical fill (0.275f - 0.16f)
            const float ScreenMargin = 0.02f;            // keep the texts at least this far off each screen edge
            // The setting is a percentage: 100 gives a multiplier of 1 (the default layout), 150
            // gives 1.5, and every size and height below scales linearly with it.
            float sizeMultiplier = UiGetTimeoutBannerSize() / 100f;
            bool bannerTextEnabled = UiGetTimeoutTextEnabled(), timerTextEnabled = UiGetTimeoutTimerEnabled();
            _pauseBannerPanelRect.gameObject.SetActive(bannerTextEnabled);
            _pauseTimerText.gameObject.SetActive(timerTextEnabled);
            Color baseColor = ResolveTimeoutTextColor();
            _pauseBannerText.color = baseColor;
            _pauseTimerText.color = baseColor;
            _pauseBannerText.fontSizeMin = 36f * sizeMultiplier;
            _pauseBannerText.fontSizeMax = 200f * sizeMultiplier;
            _pauseTimerText.fontSizeMin = 24f * sizeMultiplier;
            _pauseTimerText.fontSizeMax = 90f * sizeMultiplier;
            float bannerFill = BaseBannerFill * sizeMultiplier;
            float timerFill = BaseTimerFill * sizeMultiplier;
            float bannerCenter = 0.5f;
            // The timer's top edge sits 0.225 × multiplier below the screen centre. At multiplier
            // 1 the timer spans 0.16 to 0.275 and the banner spans 0.2 to 0.8, which are the
            // heights UpdatePauseBanner gives them when it creates them.
            float timerTop = 0.5f - 0.225f * sizeMultiplier;
            if (bannerTextEnabled & timerTextEnabled)
            {
                // Both shown: lift both texts just enough to keep the timer above the bottom margin, but never so far
                // that the banner would pass the top margin.
                float timerBottom = timerTop - timerFill;
                // Example at multiplier 1.5: timerTop = 0.1625, timerFill = 0.1725, so timerBottom
                // = -0.01 and shiftUp = 0.03. roomAbove = 0.98 - 0.95 = 0.03, so the full 0.03
                // lift is applied and the timer bottom lands exactly on the 0.02 margin.
                float shiftUp = Mathf.Max(0f, ScreenMargin - timerBottom);
                // The room above is measured from the banner top, 0.5 + 0.3 × multiplier. At
                // multiplier 2 this gives roomAbove = 0, so no lift is applied even though the
                // timer would need 0.2.
                float roomAbove = Mathf.Max(0f, (1f - ScreenMargin) - (bannerCenter + bannerFill * 0.5f));
                shiftUp = Mathf.Min(shiftUp, roomAbove);
                bannerCenter += shiftUp;
                timerTop += shiftUp;
            }
            else if (timerTextEnabled)
            {
                // Timer alone: center it vertically.
                timerTop = 0.5f + timerFill * 0.5f;
            }
            // When only the banner is shown, or neither text is, bannerCenter stays at 0.5, so the
            // banner is centred vertically. Both texts always span 0.02 to 0.98 horizontally,
            // replacing the 0.05 to 0.95 anchors set at creation.
            _pauseBannerPanelRect.anchorMin = new Vector2(0.02f, bannerCenter - bannerFill * 0.5f);
            _pauseBannerPanelRect.anchorMax = new Vector2(0.98f, bannerCenter + bannerFill * 0.5f);
            _pauseTimerRect.anchorMin = new Vector2(0.02f, timerTop - timerFill);
            _pauseTimerRect.anchorMax = new Vector2(0.98f, timerTop);
            _timeoutTimerShownSeconds = -1; // force an immediate refresh of the timer text
        }

        // Re-applies the banner settings when the Timeout config changes while a Timeout is running. No-op outside a
        // Timeout (the next UpdatePauseBanner(true) applies the current config anyway).
        internal void UiRefreshTimeoutBanner()
        {
            if (IsGamePaused == false || _pauseBanner == null) return;
            ApplyPauseBannerSettings();
        }

        /// <summary>
        /// Builds the overlay lazily on the first request to show it, and afterwards only toggles
        /// it. Any exception is logged and swallowed, so a UI failure never interrupts the pause or
        /// resume flow that called it.
        /// </summary>
        private void UpdatePauseBanner(bool paused)
        {
            try
            {
                if (_pauseBanner == null)
                {
                    // A hide request before anything was built has nothing to hide, so no objects
                    // are created for it.
                    if (paused == false) return;
                    var go = new GameObject("PeakSaveManagerPauseBanner", typeof(Canvas), typeof(CanvasScaler));
                    // The canvas survives scene loads, so the cached text and rect fields stay
                    // valid across level changes and the overlay is built only once.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    var canvas = go.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // A very high sorting order draws this overlay above screen-space canvases
                    // that use lower orders.
                    canvas.sortingOrder = 30000;
                    var scaler = go.GetComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    // Scaling against a 1920×1080 reference keeps the auto-size font limits
                    // proportional on other resolutions.
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                    var panel = new GameObject("Panel", typeof(RectTransform));
                    panel.transform.SetParent(go.transform, false);
                    var panelRect = panel.GetComponent<RectTransform>();
                    // These anchors are only starting values; ApplyPauseBannerSettings replaces
                    // them every time a Timeout starts.
                    panelRect.anchorMin = new Vector2(0.05f, 0.2f);
                    panelRect.anchorMax = new Vector2(0.95f, 0.8f);
                    panelRect.offsetMin = Vector2.zero;
                    panelRect.offsetMax = Vector2.zero;
                    var textGo = new GameObject("Text", typeof(TMPro.TextMeshProUGUI));
                    textGo.transform.SetParent(panel.transform, false);
                    var textRect = textGo.GetComponent<RectTransform>();
                    textRect.anchorMin = Vector2.zero;
                    textRect.anchorMax = Vector2.one;
                    textRect.offsetMin = Vector2.zero;
                    textRect.offsetMax = Vector2.zero;
                    _pauseBannerText = textGo.GetComponent<TMPro.TextMeshProUGUI>();
                    _pauseBannerText.alignment = TMPro.TextAlignmentOptions.Center;
                    _pauseBannerText.enableAutoSizing = true;
                    _pauseBannerText.fontSizeMin = 36f;
                    _pauseBannerText.fontSizeMax = 200f;
                    _pauseBannerText.fontStyle = TMPro.FontStyles.Bold;
                    _pauseBannerText.color = new Color(1f, 0.65f, 0.15f, 0.7f);
                    _pauseBannerText.outlineWidth = 0.2f;
                    _pauseBannerText.outlineColor = new Color32(0, 0, 0, 255);
                    // With raycasting off, the text never blocks pointer input to UI underneath
                    // it.
                    _pauseBannerText.raycastTarget = false;
                    _pauseBannerText.text = "TIMEOUT\nENGAGED!";
                    _pauseBannerPanelRect = panelRect;
                    // Second text: live-updating timer below the banner text.
                    var timerGo = new GameObject("Timer", typeof(TMPro.TextMeshProUGUI));
                    // The timer is parented to the canvas, not the panel, so it keeps showing when
                    // ApplyPauseBannerSettings hides the banner panel, and the two can be anchored
                    // independently.
                    timerGo.transform.SetParent(go.transform, false);
                    var timerRect = timerGo.GetComponent<RectTransform>();
                    timerRect.anchorMin = new Vector2(0.05f, 0.16f);
                    timerRect.anchorMax = new Vector2(0.95f, 0.275f);
                    timerRect.offsetMin = Vector2.zero;
                    timerRect.offsetMax = Vector2.zero;
                    _pauseTimerText = timerGo.GetComponent<TMPro.TextMeshProUGUI>();
                    _pauseTimerText.alignment = TMPro.TextAlignmentOptions.Center;
                    _pauseTimerText.enableAutoSizing = true;
                    _pauseTimerText.fontSizeMin = 24f;
                    _pauseTimerText.fontSizeMax = 90f;
                    _pauseTimerText.fontStyle = TMPro.FontStyles.Bold;
                    _pauseTimerText.color = new Color(1f, 0.65f, 0.15f, 0.7f);
                    _pauseTimerText.outlineWidth = 0.2f;
                    _pauseTimerText.outlineColor = new Color32(0, 0, 0, 255);
                    _pauseTimerText.raycastTarget = false;
                    _pauseTimerText.text = "0:00";
                    _pauseTimerRect = timerRect;
                    // The root is stored last, so if any step above throws, _pauseBanner stays
                    // null and the next show request runs the build again.
                    _pauseBanner = go;
                }
                if (paused)
                {
                    // Unscaled time keeps the timer counting even if the game's time scale is
                    // changed or set to zero during the Timeout.
                    _timeoutTimerStart = Time.unscaledTime;
                    _timeoutTimerShownSeconds = -1;
                    // The reset happens only when a Timeout starts; hiding leaves the last timer
                    // text in place.
                    if (_pauseTimerText != null) _pauseTimerText.text = "0:00"; // reset to 0:00 immediately rather than showing a stale value from the last pause (or uninitialized text) for up to a second before the first tick refreshes it
                    ApplyPauseBannerSettings(); // re-reads the Timeout settings fresh every time the Timeout starts
                }
                // The same object is reused across Timeouts, so showing or hiding is just an
                // activation toggle.
                _pauseBanner.SetActive(paused);
            }
            catch (Exception ex) { LogWarningIfEnabled("[GamePause] Failed to update pause banner: " + ex.Message); }
        }

        // Finds the Spawner spawn spot (plain or weighted) closest to the saved position; only accepted within
        // MaxSpawnPointDistance of it.
        private bool TryFindNearestSpawnPointPosition(Vector3 savedPosition, int itemId, out Vector3 position)
        {
            // Distances are compared squared, so the 2 m limit becomes 4 in the check below.
            const float MaxSpawnPointDistance = 2f;
            position = Vector3.zero;
            if (_genericSpawnerCache == null)
            {
                // The spawner list is filled on the first call and reused afterwards. Spawners
                // destroyed since then compare equal to null and are skipped below.
                _genericSpawnerCache = new List<Spawner>(UnityEngine.Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None));
            }
            Transform closestSpot = null;
            float closestSqrDist = float.MaxValue;
            foreach (var s in _genericSpawnerCache)
            {
                if (s == null) continue;
                if (s.spawnSpots != null)
                {
                    foreach (var spot in s.spawnSpots)
                    {
                        if (spot == null) continue;
                        float sqr = (spot.position - savedPosition).sqrMagnitude;
                        // The strict less-than means that when two spots are equally close, the
                        // first one found wins. Plain spots and weighted spots compete in the same
                        // search.
                        if (sqr < closestSqrDist) { closestSqrDist = sqr; closestSpot = spot; }
                    }
                }
                if (s.weightedSpawnSpots != null)
                {
                    foreach (var ws in s.weightedSpawnSpots)
                    {
                        if (ws == null || ws.spawnSpots == null) continue;
                        foreach (var spot in ws.spawnSpots)
                        {
                            if (spot == null) continue;
                            float sqr = (spot.position - savedPosition).sqrMagnitude;
                            if (sqr < closestSqrDist) { closestSqrDist = sqr; closestSpot = spot; }
                        }
                    }
                }
            }
            // Example: a spot 1.5 m away gives sqr 2.25 ≤ 4 and is used; a spot 2.5 m away gives
            // 6.25 and is rejected, leaving position at Vector3.zero.
            if (closestSpot != null && closestSqrDist <= MaxSpawnPointDistance * MaxSpawnPointDistance)
            {
                position = closestSpot.position;
                return true;
            }
            // Checking LogsEnabled first skips the square root and the string formatting when
            // logging is off.
            if (closestSpot != null && LogsEnabled)
            {
                float dist = Mathf.Sqrt(closestSqrDist);
                LogInfoIfEnabled($"[GroundItemPlacement] itemId {itemId}: nearest Spawner spawn-point was {dist:F2}m away (current threshold {MaxSpawnPointDistance:F1}m) - too far to use, falling through to the next tier.");
            }
            return false;
        }

        // Casts down from above the reference position onto the terrain map, falling back to every physical layer
        // except characters when the terrain map has nothing there.
        private static bool TryRaycastToTerrain(Vector3 referencePosition, out Vector3 groundedPosition)
        {
            groundedPosition = Vector3.zero;
            try
            {
                // Syncing first lets the raycasts see transforms that were moved earlier in the
                // same frame, such as objects just restored.
                Physics.SyncTransforms();
                // The segment runs from 20 m above to 400 m below the reference point, so ground
                // up to 20 m above it can still be hit.
                RaycastHit hit = HelperFunctions.LineCheck(referencePosition + Vector3.up * 20f, referencePosition - Vector3.up * 400f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                // An empty RaycastHit has no transform, which is how a miss shows up here.
                if (!hit.transform)
                {
                    hit = HelperFunctions.LineCheck(referencePosition + Vector3.up * 20f, referencePosition - Vector3.up * 400f, HelperFunctions.LayerType.AllPhysicalExceptCharacter, 0f, QueryTriggerInteraction.Ignore);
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
            // Reached on a miss on both layer masks, or when any exception in the casts was
            // swallowed by the empty catch.
            return false;
        }

        // A point counts as standable when at least four of six probes around it hit walkable ground at about the same height.
        private static bool HasSufficientFootprint(Vector3 candidatePoint)
        {
            int supportedProbes = 0;
            for (int i = 0; i < 6; i++)
            {
                // Six probes sit 60° apart on a circle of radius PlayerFootprintCheckRadius around
                // the candidate.
                float angle = i / 6f * Mathf.PI * 2f;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * PlayerFootprintCheckRadius;
                // Each probe is cast from 2 m above to 2 m below the candidate's height, so hits
                // outside that band are never seen; the variance limit then narrows the band
                // further.
                Vector3 probeStart = candidatePoint + offset + Vector3.up * 2f;
                RaycastHit hit = HelperFunctions.LineCheck(probeStart, probeStart - Vector3.up * 4f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                // A normal.y above 0.5 means the surface is tilted less than 60° from horizontal.
                // Steeper hits and hits too far above or below the candidate don't count.
                if (hit.transform && hit.normal.y > 0.5f && Mathf.Abs(hit.point.y - candidatePoint.y) <= PlayerFootprintMaxHeightVariance)
                {
                    supportedProbes++;
                }
            }
            // Requiring 4 of 6 tolerates a ledge or gap under up to two probes.
            return supportedProbes >= 4;
        }

        // Returns true only when the saved position has no walkable ground beneath it and a nearby walkable surface was
        // found instead; rings of increasing radius are searched and the closest hit of the first successful ring wins.
        private bool TryFindSafePlayerPosition(Vector3 savedPosition, string playerName, out Vector3 safePosition)
        {
            // safePosition starts as the saved position, so callers can use it whatever the method
            // returns.
            safePosition = savedPosition;
            try
            {
                Physics.SyncTransforms();
                // This is a short cast from 1 m above to 6 m below; ground further down counts as
                // no ground beneath the saved position.
                RaycastHit directHit = HelperFunctions.LineCheck(savedPosition + Vector3.up * 1f, savedPosition - Vector3.up * 6f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                if (directHit.transform && directHit.normal.y > 0.5f && HasSufficientFootprint(directHit.point))
                {
                    // Returning false here means the player stands on usable ground and no
                    // relocation is needed.
                    return false;
                }
                Vector3 bestPoint = Vector3.zero;
                float bestSqrDist = float.MaxValue;
                bool found = false;
                for (int ring = 0; ring < PlayerSearchRingRadii.Length; ring++)
                {
                    float radius = PlayerSearchRingRadii[ring];
                    // A ring of radius 0 (or up to 0.01) is sampled once at the centre; every
                    // other ring is sampled 12 times, 30° apart.
                    int samples = radius <= 0.01f ? 1 : 12;
                    for (int i = 0; i < samples; i++)
                    {
                        float angle = samples <= 1 ? 0f : (float)i / samples * Mathf.PI * 2f;
                        Vector3 probe = savedPosition + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                        // Ring probes use a longer segment than the direct check, from 10 m above
                        // to 120 m below, so lower ledges around the player can be found.
                        RaycastHit hit = HelperFunctions.LineCheck(probe + Vector3.up * 10f, probe - Vector3.up * 120f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                        if (!hit.transform || hit.normal.y <= 0.5f) continue;
                        if (!HasSufficientFootprint(hit.point)) continue;
                        float sqr = (hit.point - savedPosition).sqrMagnitude;
                        if (sqr < bestSqrDist)
                        {
                            bestSqrDist = sqr;
                            bestPoint = hit.point;
                            found = true;
                        }
                    }
                    // The search stops at the first ring that produced any valid hit. The closest
                    // hit within that ring wins, even if a later ring holds a point nearer in 3D.
                    if (found) break;
                }
                if (!found)
                {
                    // The message reports the last ring's radius as the furthest distance
                    // searched.
                    LogInfoIfEnabled($"[PlayerWarpCorrection] '{playerName}': saved position {savedPosition:F2} has no ground beneath it, and no walkable surface found within {PlayerSearchRingRadii[PlayerSearchRingRadii.Length - 1]}m. Leaving the saved position unchanged rather than relocating them somewhere they never were.");
                    return false;
                }
                // The 0.5 m lift places the player just above the found surface instead of on it.
                safePosition = bestPoint + Vector3.up * 0.5f;
                LogInfoIfEnabled($"[PlayerWarpCorrection] '{playerName}': saved position {savedPosition:F2} had no ground beneath it (likely level geometry moved since this save). Relocated to nearest walkable surface {safePosition:F2} ({Mathf.Sqrt(bestSqrDist):F2}m away).");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during the search leaves the player at the saved position, and
                // false is returned.
                LogWarningIfEnabled("[PlayerWarpCorrection] '" + playerName + "': safe-position search failed, using saved position unchanged: " + ex.Message);
                safePosition = savedPosition;
                return false;
            }
        }

        /// <summary>
        /// Scans the scene once and sorts components into per-type lists, so each type's restore
        /// works from its own list instead of searching the scene again. There is no else chain, so
        /// a component that matches several types is added to every matching list.
        /// </summary>
        private void RestoreWorldObjects(List<WorldObjectSnapshot> snapshots, int formatVersion, List<PlayerSnapshot> players)
        {
            // With no snapshots there is nothing to apply, and this also skips the player-zombie
            // step at the end.
            if (snapshots == null || snapshots.Count == 0) return;

            WorldScanResult world = new WorldScanResult();
            var allMonoBehaviours = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var mb in allMonoBehaviours)
            {
                if (mb == null) continue;
                if (mb is ShittyPiton pi) world.pitons.Add(pi);
                if (mb is ClimbingSpikeComponent pl) world.pitonLegacies.Add(pl);
                if (mb is RopeAnchor ra) world.ropeAnchors.Add(ra);
                if (mb is Rope ro) world.ropes.Add(ro);
                if (mb is RopeAnchorWithRope rw) world.ropeAnchorWithRopes.Add(rw);
                if (mb is ScoutCannon sc) world.scoutCannons.Add(sc);
                if (mb is Campfire cf) world.campfires.Add(cf);
                if (mb is MagicBeanVine vine) world.magicBeanVines.Add(vine);
                if (mb is CloudFungus cloud) world.cloudFunguses.Add(cloud);
                if (mb is CheckpointFlag flag) world.checkpointFlags.Add(flag);
                if (mb is CheckpointConstructable checkpoint) world.checkpointConstructables.Add(checkpoint);
                if (mb is WobbleSpinBounce bounce) world.wobbleSpinBounces.Add(bounce);
                if (mb is ShelfShroom shelfShroom) world.shelfShrooms.Add(shelfShroom);
                if (mb is RopeShooter grr) world.ropeShooters.Add(grr);
                // Only zombies that were spawned from a player character, never NPC zombies.
                if (mb is MushroomZombie rgr && !rgr.isNPCZombie && GetZombieSpawnedFromCharacter(rgr) != null) world.playerZombies.Add(rgr);
            }

            RestoreWorldObjectType<ShittyPiton>(snapshots, "Piton",
                world.pitons.ToArray(),
                (component, snapshot) => ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation), true);
            RestoreWorldObjectType<ClimbingSpikeComponent>(snapshots, "PitonLegacy",
                world.pitonLegacies.ToArray(),
                (component, snapshot) => ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation), true);
            RestoreWorldObjectType<RopeAnchor>(snapshots, "RopeAnchor",
                world.ropeAnchors.ToArray(),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
                    // For rope anchors, boolA carries the Ghost flag; each type gives its own
                    // meaning to boolA, floatA and floatB.
                    component.Ghost = snapshot.boolA;
                }, true);
            RestoreWorldObjectType<Rope>(snapshots, "Rope",
                world.ropes.ToArray(),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
                    component.antigrav = snapshot.boolA;
                    // A floatA of zero or less leaves the current segment count unchanged.
                    if (snapshot.floatA > 0f) component.Segments = snapshot.floatA;
                }, true);
            RestoreWorldObjectType<RopeAnchorWithRope>(snapshots, "RopeAnchorWithRope",
                world.ropeAnchorWithRopes.ToArray(),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
                    if (snapshot.floatA > 0f) component.ropeSegmentLength = snapshot.floatA;
                    // A rope is spawned only when the snapshot says one existed and none is there
                    // now; an existing rope is never removed.
                    if (snapshot.boolA && component.ropeInstance == null) component.SpawnRope();
                }, true);
            RestoreWorldObjectType<ScoutCannon>(snapshots, "ScoutCannon",
                world.scoutCannons.ToArray(),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
                    // A cannon is only ever lit here; one that is already lit stays lit even if
                    // the snapshot says unlit.
                    if (snapshot.boolA && component.lit == false) component.RPCA_Light();
                }, false);
            // Campfires that belong to level segments are left out here (see FindNonSegmentCampfires).
            RestoreWorldObjectType<Campfire>(snapshots, "PortableStove",
                FindNonSegmentCampfires(world.campfires),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);

                    // The saved state is rounded and clamped into 0 to 2 before the cast: 1.4
                    // becomes 1 and 7 becomes 2, so a bad value still maps to one of the three
                    // states.
                    int stateIndex = Mathf.Clamp(Mathf.RoundToInt(snapshot.floatA), 0, 2);
                    Campfire.FireState targetState = (Campfire.FireState)stateIndex;
                    component.state = targetState;
                    // Negative burn times are raised to zero.
                    component.beenBurningFor = Mathf.Max(0f, snapshot.floatB);

                    switch (targetState)
                    {
                        case Campfire.FireState.Cold:
                            if (component.fireParticles != null) component.fireParticles.Stop();
                            if (component.smokeParticlesLit != null) component.smokeParticlesLit.Stop();
                            if (component.smokeParticlesOff != null) component.smokeParticlesOff.Play();
                            break;
                        case Campfire.FireState.Lit:
                            if (component.fireParticles != null) component.fireParticles.Play();
                            if (component.smokeParticlesOff != null) component.smokeParticlesOff.Stop();
                            if (component.smokeParticlesLit != null) component.smokeParticlesLit.Play();
                            break;
                        case Campfire.FireState.Extinguished:
                            if (component.fireParticles != null) component.fireParticles.Stop();
                            if (component.smokeParticlesOff != null) component.smokeParticlesOff.Stop();
                            if (component.smokeParticlesLit != null) component.smokeParticlesLit.Stop();
                            // The method handles are invoked with ?., so if either one is null
                            // that call is skipped and the rest of the restore still runs.
                            CampfireHideLogsMethod?.Invoke(component, null);
                            break;
                    }

                    // Called after every branch, so the lit state is refreshed for all three fire
                    // states.
                    CampfireUpdateLitMethod?.Invoke(component, null);
                }, true);
            RestoreWorldObjectType<MagicBeanVine>(snapshots, "MagicBeanVine",
                world.magicBeanVines.ToArray(),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);

                    if (snapshot.floatA > 0f)
                    {
                        // The negative-clamped initial length serves as the lower bound and the
                        // max length as the upper bound.
                        float initialLength = Mathf.Max(0f, GetMagicBeanVineInitialLength(component));
                        float maxLength = GetMagicBeanVineMaxLength(component);
                        // A missing max length (zero or less) falls back to the saved length, so
                        // the clamp can only raise the value to the initial length.
                        if (maxLength <= 0f) maxLength = snapshot.floatA;
                        // Example: initial 2, max 10, saved 12 restores 10; saved 1 restores 2. A
                        // floatA of zero or less skips the length change entirely.
                        float restoredLength = Mathf.Clamp(snapshot.floatA, initialLength, maxLength);
                        SetMagicBeanVineCurrentLength(component, restoredLength);
                    }
                }, true);
            RestoreWorldObjectType<CloudFungus>(snapshots, "CloudFungus",
                world.cloudFunguses.ToArray(),
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
                    // Both fungus fields go through setter helpers, and the saved time alive is
                    // floored at zero.
                    SetCloudFungusAlreadyBroke(component, snapshot.boolA);
                    SetCloudFungusTimeAlive(component, Mathf.Max(0f, snapshot.floatA));
                }, true);
            RestoreWorldObjectType<CheckpointFlag>(snapshots, "CheckpointFlag",
                world.checkpointFlags.ToArray(),
                (component, snapshot) => ApplyCheckpointFlagSnapshot(component, snapshot), true);
            RestoreWorldObjectType<CheckpointConstructable>(snapshots, "CheckpointConstructable",
                world.checkpointConstructables.ToArray(),
                (component, snapshot) => ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation), true);
            RestoreWorldObjectType<WobbleSpinBounce>(snapshots, "BounceFungus",
                FindBounceFungusObjects(world.wobbleSpinBounces),
                (component, snapshot) => ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation), true);

            // Shelf fungi are only restored from format version 5 on.
            if (formatVersion >= 5) RestoreWorldObjectType<ShelfShroom>(snapshots, "ShelfShroom",
                world.shelfShrooms.ToArray(), (component, snapshot) => ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation), true);

            // Only launchers lying in the world count here (see IsGroundRopeShooterCandidate).
            var groundedLaunchers = world.ropeShooters.Where(IsGroundRopeShooterCandidate).ToArray();
            RestoreWorldObjectType<RopeShooter>(snapshots, "ChainLauncher",
                groundedLaunchers,
                (component, snapshot) =>
                {
                    ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
                    // floatA holds the saved ammo; without it, boolA decides between one shot and none.
                    int targetAmmo = snapshot.floatA > 0f
                        ? Math.Max(0, Mathf.RoundToInt(snapshot.floatA))
                        : snapshot.boolA ? 1 : 0;
                    // Example: floatA 2.6 gives 3 rounds; floatA 0 with boolA true gives 1; floatA
                    // 0 with boolA false gives 0.
                    SetChainLauncherAmmo(component, targetAmmo);
                }, true);

            // Zombies are restored after every world object, and this step also receives the saved
            // player list.
            RestorePlayerZombies(snapshots, players, world.playerZombies);
        }

        /// <summary>
        /// A null temple is ignored; a second call for the same temple overwrites its stored seed.
        /// </summary>
        internal static void RecordTempleSeed(TempleConfig temple, int seed)
        {
            if (temple == null) return;
            // Creates the per-temple entry on first use, then sets its seed.
            TempleSeeds.GetOrCreateValue(temple).seed = seed;
        }

        /// <summary>
        /// seed is 0 when nothing is stored, so only the return value tells a stored zero from a
        /// missing entry.
        /// </summary>
        private static bool TryGetTempleSeed(TempleConfig temple, out int seed)
        {
            seed = 0;
            if (temple != null && TempleSeeds.TryGetValue(temple, out var box))
            {
                seed = box.seed;
                return true;
            }
            return false;
        }

        private static int GetTempleColumnQuarterTurns(GameObject column)
        {
            // Repeat folds negative or oversized angles into 0 to 360, so -90° is read as 270°.
            float zAngle = Mathf.Repeat(column.transform.localEulerAngles.z, 360f);
            // The angle is rounded to whole quarter turns, and & 3 folds 4 back to 0. For example,
            // 270° gives 3 and 359° rounds to 4, which becomes 0.
            return (Mathf.RoundToInt(zAngle / 90f)) & 3;
        }
    }
}
