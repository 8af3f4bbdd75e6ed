/*
 * Runs the host side of a Timeout, which is a game pause. UiToggleGamePause flips IsGamePaused,
 * broadcasts the frozen timer, fog and day/night state over Photon RPCs, and then starts or stops
 * the Timeout extras. The extras are a ring of lit flares around _pauseSafeSpot, kept up by a
 * coroutine that respawns, relights and periodically renews them, and a bugle fanfare that plays
 * once every player has gathered there. The spawned objects are tracked in _timeoutFlares and
 * _timeoutBugle, so the stop and destroy paths and the pickup-blocking check can find them.
 * Routine handles and once-only failure flags keep a single ring routine running and warnings from
 * repeating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using Zorro.Core;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine.UI;
using TMPro;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Coroutine that first waits for the group to gather, then spawns a networked bugle and
        /// plays TimeoutFanfareNotes through it. Each note is read as pitch, hold seconds and gap
        /// seconds. Whenever FanfareStillValid turns false, it stops without cleanup of its own.
        /// </summary>
        private IEnumerator TimeoutFanfareRoutine()
        {
            // Wait for every active player to stand in the tight group.
            float waitStart = Time.unscaledTime;
            // Negative means "not everyone is here right now". Any miss resets it, so the half
            // second must be continuous. For example, all players arrive at t=3.0, one steps out
            // at 3.3 and is back at 3.4, so the wait breaks at about 3.9.
            float allHereSince = -1f;
            while (FanfareStillValid())
            {
                if (isLoading || !AllPlayersAtTimeoutSpot())
                {
                    allHereSince = -1f;
                }
                else if (allHereSince < 0f)
                {
                    allHereSince = Time.unscaledTime;
                }
                else if (Time.unscaledTime - allHereSince >= 0.5f)
                {
                    break; // held for half a second: everyone has arrived, don't wait out the cap
                }
                // Checked every frame whatever the gather state, so the cap counts from the
                // routine's start and not from a partial gathering.
                if (Time.unscaledTime - waitStart >= FanfareArrivalTimeoutSeconds)
                {
                    LogInfoIfEnabled("[GamePause] Timeout fanfare: not everyone arrived in time - playing anyway.");
                    break;
                }
                yield return null;
            }
            // The loop ends by gathering, by timeout or by invalidation, and only invalidation
            // aborts the fanfare.
            if (!FanfareStillValid()) yield break;

            // Spawn the bugle 2m beside the Timeout spot, resting on the ground.
            var spot = _pauseSafeSpot + new Vector3(2f, 0f, 0f);
            Vector3 ground;
            // Probes from the Timeout spot's own height. If no flat ground is found, it falls back
            // to 0.3m above the Timeout spot itself rather than the offset point.
            if (!TryFindFlareGroundPoint(spot, _pauseSafeSpot.y, out ground))
            {
                ground = _pauseSafeSpot + Vector3.up * 0.3f;
            }
            var bugle = SpawnTimeoutBugle(ground);
            // A null result covers both a missing prefab and a prefab lacking Item or BugleSFX,
            // and no tune is played in either case.
            if (bugle == null || bugle.photonView == null) yield break;
            var view = bugle.photonView;
            yield return null; // one frame for the spawned bugle to settle
            yield return new WaitForSecondsRealtime(0.25f);

            foreach (var note in TimeoutFanfareNotes)
            {
                // Rechecking _timeoutBugle before each note means removing the bugle elsewhere
                // ends the tune at the next note boundary.
                if (!FanfareStillValid() || _timeoutBugle == null) break;
                SendBugleToot(view, true, note[0]);
                yield return new WaitForSecondsRealtime(note[1]);
                SendBugleToot(view, false, 0f);
                yield return new WaitForSecondsRealtime(note[2]);
            }
            // Tail: the final note's sound clip plays out after the last hold.
            SendBugleToot(view, false, 0f);
            // Waits out the last clip before the bugle is removed, so the final note is not cut
            // off.
            yield return new WaitForSecondsRealtime(0.6f);

            // The handle is cleared before removal because the routine is finishing on its own and
            // should no longer count as running.
            _timeoutFanfareRoutine = null;
            DestroyTimeoutBugle();
        }

        /// <summary>
        /// Sends a start or end toot to every client, the caller included. A start carries a 0 and
        /// the pitch. RPC exceptions are logged rather than thrown, so the fanfare coroutine keeps
        /// going.
        /// </summary>
        private void SendBugleToot(PhotonView view, bool start, float pitch)
        {
            try
            {
                if (view == null) return;
                if (start)
                {
                    view.RPC("RPC_StartToot", RpcTarget.All, 0, pitch);
                }
                else
                {
                    view.RPC("RPC_EndToot", RpcTarget.All);
                }
            }
            catch (Exception e)
            {
                LogWarningIfEnabled("[GamePause] Timeout fanfare: toot RPC failed: " + e.Message);
            }
        }

        /// <summary>
        /// Tries the fixed bugle path first and then TimeoutBuglePrefabName, keeping the first that
        /// instantiates. The spawned object must carry both Item and BugleSFX, or it is
        /// network-destroyed and null is returned. On success the item is stored in _timeoutBugle
        /// for later cleanup and pickup blocking.
        /// </summary>
        private Item SpawnTimeoutBugle(Vector3 position)
        {
            try
            {
                // Only the yaw is randomised, so the bugle stays upright.
                var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                GameObject go = null;
                var paths = new[] { "0_Items/Bugle", TimeoutBuglePrefabName };
                // The go == null condition stops the loop at the first path that works, and a
                // throwing path simply moves on to the next.
                for (int i = 0; i < paths.Length && go == null; i++)
                {
                    try
                    {
                        go = PhotonNetwork.Instantiate(paths[i], position, rot, 0);
                    }
                    catch (Exception)
                    {
                        go = null;
                    }
                }
                if (go == null)
                {
                    // This warning is logged only while the flag is false, and the flag is then
                    // set so repeated failures stay quiet.
                    if (!_timeoutBugleSpawnFailedLogged)
                    {
                        _timeoutBugleSpawnFailedLogged = true;
                        LogWarningIfEnabled("[GamePause] Timeout fanfare: could not spawn the bugle prefab ('0_Items/Bugle'). Fanfare skipped.");
                    }
                    return null;
                }
                var item = go.GetComponent<Item>();
                if (item == null || go.GetComponent<BugleSFX>() == null)
                {
                    PhotonNetwork.Destroy(go);
                    LogWarningIfEnabled("[GamePause] Timeout fanfare: spawned prefab has no Item/BugleSFX component. Fanfare skipped.");
                    return null;
                }
                _timeoutBugle = item;
                // Lock it in place so it doesn't roll away.
                if (item.photonView != null)
                {
                    // Pins the bugle kinematic at the chosen pose on every client.
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.All, true, position, rot);
                }
                return item;
            }
            catch (Exception e)
            {
                LogWarningIfEnabled("[GamePause] Timeout fanfare: bugle spawn failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Clears _timeoutBugle before touching the object, so a repeat call or an exception still
        /// leaves the field null. The host in a room ends any toot and removes the object
        /// network-wide; any other caller only destroys its local copy.
        /// </summary>
        private void DestroyTimeoutBugle()
        {
            var bugle = _timeoutBugle;
            _timeoutBugle = null;
            if (bugle == null) return;
            try
            {
                if (bugle.photonView != null && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    SendBugleToot(bugle.photonView, false, 0f);
                    PhotonNetwork.Destroy(bugle.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(bugle.gameObject);
                }
            }
            catch (Exception e)
            {
                LogWarningIfEnabled("[GamePause] Timeout fanfare: could not remove the bugle: " + e.Message);
            }
        }

        // True for the Timeout flares this mod spawned as a ring.
        internal bool IsTimeoutFlare(Item item)
        {
            // Reference scan of the tracked ring flares. The empty-list check skips the loop
            // outside a Timeout.
            if (item == null || _timeoutFlares.Count == 0) return false;
            for (int i = 0; i < _timeoutFlares.Count; i++)
            {
                if (_timeoutFlares[i] == item) return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the ring only for the host in a room. A missing config entry counts as enabled. A
        /// spot within 1m of the world origin is treated as unset; for example, (0.5, 0, 0.5) has
        /// sqrMagnitude 0.5 and is skipped.
        /// </summary>
        private void StartTimeoutFlareRing()
        {
            if (timeoutFlareRingEnabled != null && !timeoutFlareRingEnabled.Value)
            {
                return;
            }
            if (!(PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) || _pauseSafeSpot.sqrMagnitude < 1f)
            {
                return;
            }

            // Stopping first guarantees a single ring routine and a fresh flare set. Resetting the
            // flag lets this Timeout log its own spawn failure.
            StopTimeoutFlareRing();
            _timeoutFlareSpawnFailedLogged = false;
            _timeoutFlareRoutine = base.StartCoroutine(TimeoutFlareRingRoutine());
        }

        private void StopTimeoutFlareRing()
        {
            // The coroutine is stopped before the flares are destroyed, so it cannot respawn any
            // while they are being removed.
            if (_timeoutFlareRoutine != null)
            {
                base.StopCoroutine(_timeoutFlareRoutine);
                _timeoutFlareRoutine = null;
            }
            DestroyTimeoutFlares();
        }

        private void DestroyTimeoutFlares()
        {
            if (_timeoutFlares.Count == 0)
            {
                return;
            }
            // Evaluated once for the whole batch. The host with a PhotonView removes each flare
            // network-wide, and anyone else destroys it locally.
            var isHost = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            foreach (var flare in _timeoutFlares)
            {
                if (flare == null) continue;
                try
                {
                    // Exceptions are swallowed per flare, so one bad flare does not stop the rest
                    // from being removed.
                    if (isHost && flare.photonView != null)
                    {
                        PhotonNetwork.Destroy(flare.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(flare.gameObject);
                    }
                }
                catch (Exception)
                {
                }
            }
            // The list is emptied even when some destroys threw, which drops all tracking.
            _timeoutFlares.Clear();
            LogInfoIfEnabled("[GamePause] Removed the Timeout flare ring.");
        }

        /// <summary>
        /// Removes a single flare the same way as the batch and untracks it. A null argument
        /// returns before the list is touched.
        /// </summary>
        private void RemoveTimeoutFlare(Item flare)
        {
            if (flare == null) return;
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && flare.photonView != null)
                {
                    PhotonNetwork.Destroy(flare.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(flare.gameObject);
                }
            }
            catch (Exception)
            {
            }
            _timeoutFlares.Remove(flare);
        }

        /// <summary>
        /// Host-only coroutine that owns the ring for one Timeout. It probes the ground points
        /// once, then polls about every 3s to fill empty slots and relight dark ones. Every
        /// refreshSeconds it swaps in fresh flares, and when the pause ends or host status is lost
        /// it tears the ring down.
        /// </summary>
        private IEnumerator TimeoutFlareRingRoutine()
        {
            // Let the player movement teleport settle before flares appear around the pause position.
            yield return new WaitForSecondsRealtime(1.0f);

            // Defaults are 12 flares at 7m when a config entry is missing. For example, a
            // configured count of 50 becomes 40 and a radius of 2 becomes 3. The radius is capped
            // at TimeoutPickupBlockRadius.
            int count = Mathf.Clamp(timeoutFlareCount?.Value ?? 12, 4, 40);
            float radius = Mathf.Clamp(timeoutFlareRadius?.Value ?? 7f, 3f, TimeoutPickupBlockRadius);
            Vector3 center = _pauseSafeSpot;

            // Precompute the ring points once: a probed ground point per position, or skipped when
            // no suitable ground is found there.
            var spots = new Vector3[count];
            var spotValid = new bool[count];
            int validCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Spaces the flares evenly. With 12 flares, i=3 gives π/2, which is the point
                // radius metres along +z from the centre.
                float angle = (Mathf.PI * 2f) * i / count;
                var around = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Vector3 ground;
                // Uses the centre's height as the reference, so a point counts only if flat ground
                // lies between 4m above and 8m below the Timeout spot.
                if (TryFindFlareGroundPoint(around, center.y, out ground))
                {
                    spots[i] = ground;
                    spotValid[i] = true;
                    validCount++;
                }
            }

            if (validCount == 0)
            {
                LogWarningIfEnabled("[GamePause] Timeout flare ring skipped: no solid ground found around the Timeout spot at that radius.");
                yield break;
            }
            LogInfoIfEnabled($"[GamePause] Timeout flare ring: {validCount} of {count} flares, radius {radius:F1}m around {center:F1}.");

            // Slot i holds the live flare for spots[i]. Slots whose spot is invalid stay null
            // forever.
            var slots = new Item[count];

            bool diagnosticsLogged = false;
            // Defaults to 60s, clamped to 20 to 600s.
            float refreshSeconds = Mathf.Clamp(timeoutFlareRefreshSeconds?.Value ?? 60, 20, 600);
            float nextRefreshTime = Time.unscaledTime + refreshSeconds;
            // Each condition is rechecked once per pass. When one fails, the loop exits to the
            // cleanup at its end.
            while (IsGamePaused && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && UiIsRunActive())
            {
                // Respawn missing flares and relight any that have gone out.
                for (int i = 0; i < count; i++)
                {
                    if (!spotValid[i]) continue;
                    // Unity's equality also reports destroyed flares as null, so a removed flare
                    // is respawned here. If the spawn fails with the failure flag set, the whole
                    // ring is dropped. A prefab without Item returns null without setting the flag
                    // and is simply retried on the next pass.
                    if (slots[i] == null)
                    {
                        slots[i] = SpawnTimeoutFlare(spots[i], i);
                        if (slots[i] == null && _timeoutFlareSpawnFailedLogged)
                        {
                            DestroyTimeoutFlares();
                            _timeoutFlareRoutine = null;
                            yield break;
                        }
                        // A freshly spawned flare was already lit by SpawnTimeoutFlare.
                        continue;
                    }
                    bool lit;
                    // Relights when the flag can't be read as well as when it reads false.
                    if (!(TryReadItemUsageBool(slots[i].data, DataEntryKey.FlareActive, out lit) && lit))
                        LightTimeoutFlare(slots[i], i);
                }

                // Refresh: spawn the replacement 2s before taking each old flare down.
                if (Time.unscaledTime >= nextRefreshTime)
                {
                    nextRefreshTime = Time.unscaledTime + refreshSeconds;
                    // Purges destroyed entries so the tracking list doesn't grow across renewals.
                    _timeoutFlares.RemoveAll(f => f == null);
                    // Indexed by slot. Slots whose replacement failed keep their old flare and
                    // leave a null here, which RemoveTimeoutFlare ignores.
                    var oldFlares = new Item[count];
                    for (int i = 0; i < count; i++)
                    {
                        if (!spotValid[i]) continue;
                        var fresh = SpawnTimeoutFlare(spots[i], i);
                        if (fresh == null) continue;
                        oldFlares[i] = slots[i];
                        slots[i] = fresh;
                    }
                    LogInfoIfEnabled("[GamePause] Timeout flare ring renewed.");
                    // The 2s overlap keeps the ring lit during the swap. The loop conditions are
                    // not rechecked while this wait runs.
                    yield return new WaitForSecondsRealtime(2.0f);
                    foreach (var oldFlare in oldFlares)
                    {
                        RemoveTimeoutFlare(oldFlare);
                    }
                }

                // One-shot diagnostics dump a moment into a fresh ring.
                if (!diagnosticsLogged)
                {
                    diagnosticsLogged = true;
                    yield return new WaitForSecondsRealtime(1.5f);
                    LogTimeoutFlareDiagnostics(slots);
                }

                // Refresh is only checked between these waits, so it fires late by up to one pass.
                // With 60s, a pass that started at 59s fires the refresh at about 62s.
                yield return new WaitForSecondsRealtime(3f);
            }

            // Clears the handle before the cleanup that follows the natural end of the loop.
            _timeoutFlareRoutine = null;
            DestroyTimeoutFlares();
        }

        // Straight down (ignoring triggers) from 4m above the reference height, up to 12m;
        // only fairly flat ground counts. False = no ground found.
        private static bool TryFindFlareGroundPoint(Vector3 around, float referenceY, out Vector3 ground)
        {
            // The out value is assigned first so callers get a defined point on failure.
            ground = around;
            // With referenceY = 100, the ray runs from y=104 down to y=92.
            var origin = new Vector3(around.x, referenceY + 4f, around.z);
            RaycastHit hit;
            // Mask -1 hits every layer. A normal with y ≥ 0.5 means the slope is at most 60°, so
            // steeper hits are rejected.
            if (Physics.Raycast(origin, Vector3.down, out hit, 12f, -1, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.5f)
            {
                // Lifts the point 0.15m so the item is not placed at the surface itself.
                ground = hit.point + Vector3.up * 0.15f;
                return true;
            }
            return false;
        }

        // Spawns one ring flare (which comes out unlit) at the given ground point and lights it
        // straight away. Returns null when the prefab can't be spawned at all.
        private Item SpawnTimeoutFlare(Vector3 position, int slotIndex)
        {
            // Same two-path fallback as the bugle: the fixed flare path first, then
            // TimeoutFlarePrefabName.
            try
            {
                var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                GameObject flareGo = null;
                var paths = new[] { "0_Items/Flare", TimeoutFlarePrefabName };
                for (int i = 0; i < paths.Length && flareGo == null; i++)
                {
                    try
                    {
                        flareGo = PhotonNetwork.Instantiate(paths[i], position, rot, 0);
                    }
                    catch (Exception)
                    {
                        flareGo = null;
                    }
                }
                if (flareGo == null)
                {
                    if (!_timeoutFlareSpawnFailedLogged)
                    {
                        _timeoutFlareSpawnFailedLogged = true;
                        LogWarningIfEnabled("[GamePause] Timeout flare ring: could not spawn the flare prefab ('0_Items/Flare'). Ring disabled for this Timeout.");
                    }
                    return null;
                }
                var item = flareGo.GetComponent<Item>();
                // A spawned object without Item is removed but does not set the failure flag, so
                // the ring loop retries that slot instead of giving up.
                if (item == null)
                {
                    PhotonNetwork.Destroy(flareGo);
                    return null;
                }
                // Tracked before pinning and lighting, so a later failure still leaves it findable
                // for cleanup.
                _timeoutFlares.Add(item);
                // Lock it in place so it stays on its ring point.
                if (item.photonView != null)
                {
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.All, true, position, rot);
                }
                LightTimeoutFlare(item, slotIndex);
                return item;
            }
            catch (Exception e)
            {
                if (!_timeoutFlareSpawnFailedLogged)
                {
                    _timeoutFlareSpawnFailedLogged = true;
                    LogWarningIfEnabled("[GamePause] Timeout flare ring: spawn failed: " + e.Message);
                }
                return null;
            }
        }

        // Lights one ring flare: writes its colour and lit flag into the item data and syncs that
        // data to everyone.
        private void LightTimeoutFlare(Item item, int slotIndex)
        {
            try
            {
                if (item == null || item.data == null) return;
                // Resolved per slot, so "Cycle" gives neighbouring flares different colours.
                var color = GetTimeoutFlareColorForSlot(slotIndex);

                var flareComponent = item.GetComponent<Flare>();
                // Sets the component's colour directly as well as writing it into the item data.
                if (flareComponent != null) flareComponent.flareColor = color;

                SetItemColorData(item.data, DataEntryKey.Color, color);
                SetItemBoolData(item.data, DataEntryKey.FlareActive, true);
                if (item.photonView != null)
                {
                    // Pushes the whole item data, colour and lit flag included, to every client.
                    item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
                }

                ApplyTimeoutFlareSoundSetting(item);
                // The mute routine starts on every light call whenever the sound setting is
                // missing or off.
                if (timeoutFlareSoundEnabled == null || !timeoutFlareSoundEnabled.Value) StartCoroutine(MuteTimeoutFlareVfxRoutine(item));
            }
            catch (Exception e)
            {
                LogWarningIfEnabled("[GamePause] Timeout flare ring: could not light a flare: " + e.Message);
            }
        }

        // Slot colour: the configured flare colour. "Cycle" hands out the preset list in order,
        // wrapping around when the flare count is higher than the number of colours.
        // Preset names for the flare ring colour setting; "Cycle" round-robins through them instead.
        internal static bool TryGetFlarePresetColor(string name, out Color color)
        {
            // Matching ignores case and surrounding spaces, so " Blue " finds blue. Null or
            // unknown names give red and return false.
            switch ((name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "red": color = new Color(1f, 0.05f, 0.05f, 1f); return true;
                case "orange": color = new Color(1f, 0.5f, 0f, 1f); return true;
                case "yellow": color = new Color(1f, 0.92f, 0.1f, 1f); return true;
                case "green": color = new Color(0.1f, 1f, 0.1f, 1f); return true;
                case "cyan": color = new Color(0f, 1f, 1f, 1f); return true;
                case "blue": color = new Color(0.1f, 0.3f, 1f, 1f); return true;
                case "purple": color = new Color(0.6f, 0.2f, 1f, 1f); return true;
                case "pink": color = new Color(1f, 0.4f, 0.75f, 1f); return true;
                case "white": color = Color.white; return true;
            }
            color = Color.red;
            return false;
        }

        /// <summary>
        /// "Cycle" takes FlareCycleColors in slot order, wrapping by modulo; with five names, slot
        /// 7 gets index 2. If that name is not a preset, the configured value is parsed instead.
        /// </summary>
        private Color GetTimeoutFlareColorForSlot(int slotIndex)
        {
            string configured = timeoutFlareColor?.Value ?? "red";
            if (string.Equals((configured ?? string.Empty).Trim(), "cycle", StringComparison.OrdinalIgnoreCase))
            {
                int cycleIndex = slotIndex % FlareCycleColors.Length;
                if (cycleIndex < 0) cycleIndex += FlareCycleColors.Length;
                Color cycleColor;
                if (TryGetFlarePresetColor(FlareCycleColors[cycleIndex], out cycleColor)) return cycleColor;
            }

            return ParseTimeoutFlareColor();
        }

        // Resolves the configured flare colour to a usable RGBA, falling back to red.
        private Color ParseTimeoutFlareColor()
        {
            // Tries the preset names first, then an HTML colour string, and otherwise uses red.
            // Alpha is forced to 1, so "#00FF0080" yields opaque green.
            string raw = timeoutFlareColor?.Value ?? "red";
            Color color;
            if (!TryGetFlarePresetColor(raw, out color) &&
                (string.IsNullOrWhiteSpace(raw) || !ColorUtility.TryParseHtmlString(raw.Trim(), out color)))
            {
                color = Color.red;
            }
            color.a = 1f;
            return color;
        }

        // Writes a ColorItemData entry, registering it when missing.
        private static void SetItemColorData(ItemInstanceData data, DataEntryKey key, Color color)
        {
            // An existing ColorItemData entry is updated in place, and otherwise a new entry is
            // registered under the key.
            if (data == null) return;
            DataEntryValue raw;
            if (TryGetRawDataEntry(data, key, out raw) && raw != null)
            {
                var colorData = raw as ColorItemData;
                if (colorData != null)
                {
                    colorData.Value = color;
                    return;
                }
            }
            var newColor = data.RegisterNewEntry<ColorItemData>(key);
            if (newColor != null) newColor.Value = color;
        }

        // One-shot dump early in a fresh ring: the DataEntryKey names/values, one ring flare, and up
        // to three other flares in the world for comparison.
        private void LogTimeoutFlareDiagnostics(Item[] ringFlares)
        {
            try
            {
                // Logs each DataEntryKey as number=name, so the numeric keys in later lines can be
                // matched up.
                LogInfoIfEnabled("[FlareDiag] DataEntryKey values: " + string.Join(", ", Enum.GetValues(typeof(DataEntryKey)).Cast<DataEntryKey>().Select(k => ((int)k) + "=" + k.ToString())));

                var ringFlare = ringFlares.FirstOrDefault(f => f != null);
                if (ringFlare != null)
                {
                    DumpFlareItem("RING flare", ringFlare);
                }

                int otherCount = 0;
                // Compares at most three non-ring items whose name contains
                // TimeoutFlarePrefabName.
                foreach (var other in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                {
                    if (other == null || IsTimeoutFlare(other)) continue;
                    if (other.name.IndexOf(TimeoutFlarePrefabName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    DumpFlareItem("OTHER flare (" + other.itemState.ToString() + ")", other);
                    otherCount++;
                    if (otherCount >= 3) break;
                }
                if (otherCount == 0)
                {
                    LogInfoIfEnabled("[FlareDiag] No other flares in the world to compare with. Light one by hand, drop it, then start a Timeout to get a comparison.");
                }
            }
            catch (Exception e)
            {
                LogWarningIfEnabled("[FlareDiag] Diagnostics failed: " + e.Message);
            }
        }

        // Lists every component (grouped by name) and every readable data entry as key/type/value,
        // through the snapshot extractor the save path already uses.
        private void DumpFlareItem(string label, Item item)
        {
            // Includes inactive children. Repeated component types are collapsed to forms such as
            // "Transformx3".
            var componentNames = ((UnityEngine.Component)item).GetComponentsInChildren<UnityEngine.Component>(true)
                .Where(c => c != null)
                .Select(c => c.GetType().Name)
                .GroupBy(n => n)
                .Select(g => g.Count() > 1 ? g.Key + "x" + g.Count() : g.Key);
            LogInfoIfEnabled("[FlareDiag] " + label + " '" + item.name + "' components: " + string.Join(", ", componentNames));

            if (item.data == null || item.data.data == null)
            {
                LogInfoIfEnabled("[FlareDiag] " + label + ": no item data.");
                return;
            }
            foreach (var kvp in item.data.data)
            {
                ItemDataEntrySnapshot snap;
                if (!TryCreateItemDataEntrySnapshot(kvp.Key, kvp.Value, out snap)) continue;
                var valueType = snap.valueType ?? "?";
                var typeShort = valueType.Split(',')[0]; // drop the assembly qualifier
                var colorText = snap.colorValue != null ? snap.colorValue.ToUnity().ToString() : "-";
                LogInfoIfEnabled("[FlareDiag]   " + label + ": " + snap.keyName + "(" + snap.keyValue + ") " + typeShort + " int=" + snap.intValue + " float=" + snap.floatValue + " bool=" + snap.boolValue + " color=" + colorText);
            }
        }

        // Writes a BoolItemData/OptionableBoolItemData inside an ItemInstanceData (Flare reads FlareActive).
        private static void SetItemBoolData(ItemInstanceData data, DataEntryKey key, bool value)
        {
            // An OptionableBoolItemData gets its has-data flag and value set through the reflected
            // fields. If a field was not found, that write is skipped. A plain BoolItemData is set
            // directly.
            if (data == null) return;
            DataEntryValue existing;
            if (TryGetRawDataEntry(data, key, out existing) && existing != null)
            {
                var optionalBool = existing as OptionableBoolItemData;
                if (optionalBool != null)
                {
                    OptionableBoolHasDataField?.SetValue(optionalBool, true);
                    OptionableBoolValueField?.SetValue(optionalBool, value);
                    return;
                }
                var boolData = existing as BoolItemData;
                if (boolData != null)
                {
                    boolData.Value = value;
                    return;
                }
            }
            // Reached when the entry is missing or of another type, in which case a plain
            // BoolItemData is registered.
            var simpleBool = data.RegisterNewEntry<BoolItemData>(key);
            if (simpleBool != null) simpleBool.Value = value;
        }

        /// <summary>
        /// Decides whether a pickup is refused during a Timeout. Ring flares and the bugle are
        /// always refused, even when the pickup-blocking setting is off. Other items are refused
        /// only if they lie on the ground within TimeoutPickupBlockRadius of the spot, measured in
        /// 3D. With a radius of 10, a ground item 5m away is blocked and one 11m away is not.
        /// </summary>
        internal static bool ShouldBlockPickupDuringTimeout(Item item)
        {
            var plugin = Instance;
            if (plugin == null || item == null || !IsGamePaused) return false;
            // Own ring flares and the fanfare bugle are always blocked.
            if (plugin.IsTimeoutFlare(item))
            {
                return true;
            }
            if (plugin.IsTimeoutBugle(item))
            {
                return true;
            }
            if (plugin.blockTimeoutPickupsEnabled != null && !plugin.blockTimeoutPickupsEnabled.Value) return false;
            // Compares the state's enum name, so any state other than "Ground", such as one held
            // in a hand, is never blocked.
            if (!string.Equals(item.itemState.ToString(), "Ground", StringComparison.Ordinal)) return false;
            return Vector3.Distance(item.transform.position, plugin._pauseSafeSpot) <= TimeoutPickupBlockRadius;
        }

        internal static void NotifyPickupBlocked(Item item, Character requester)
        {
            var plugin = Instance;
            if (plugin == null) return;
            // The log is throttled to one line per 3s, while the status message goes to the local
            // requester on every block.
            if (Time.unscaledTime - plugin._lastPickupBlockedLogTime > 3f)
            {
                plugin._lastPickupBlockedLogTime = Time.unscaledTime;
                LogInfoIfEnabled("[GamePause] Blocked a pickup of '" + (item != null ? item.name : "?") + "' by '" + (requester != null ? requester.characterName : "?") + "' near the Timeout spot.");
            }
            if (requester != null && requester.IsLocal)
            {
                plugin.SetStatus("Items near the Timeout spot can't be picked up until the Timeout ends.", Color.yellow, 2.5f);
            }
        }

        // === UI hook wrappers ===
        internal bool UiGetGamePaused() {
            return IsGamePaused;
        }

        /// <summary>
        /// Pausing is refused until a run is active, but resuming always goes through. The method
        /// returns the resulting state; if a step throws after IsGamePaused was set, the new state
        /// is still returned.
        /// </summary>
        internal bool UiToggleGamePause() {
            bool newPauseState = !IsGamePaused;
            if (newPauseState && !UiIsRunActive())
            {
                SetStatus("Timeout is only available once a game has started.", Color.yellow, 3f);
                return IsGamePaused;
            }
            if (newPauseState)
            {
                // Recorded before the flag flips, so later code can tell whether the pause began
                // during a load.
                _pauseStartedDuringLoad = isLoading;
                TfaTimeout.Install();
            }

            try
            {
                if (newPauseState)
                {
                    // Captured only when pausing. On resume the stored run time is resent with the
                    // running flag true.
                    _pausedAtRunTime = (RunManager.Instance != null) ? RunManager.Instance.TimeSinceRunStarted : 0f;
                }
                IsGamePaused = newPauseState;

                // Sync the frozen/unfrozen run timer, fog and day/night state to everyone.
                var runManager = RunManager.Instance;
                if (runManager != null && runManager.photonView != null)
                {
                    // The second argument is false while paused, which freezes the timer on every
                    // client.
                    runManager.photonView.RPC("RPC_SyncTime", RpcTarget.All, _pausedAtRunTime, !newPauseState);
                }
                var fogHandler = Singleton<OrbFogHandler>.Instance;
                if (fogHandler != null)
                {
                    var fogView = fogHandler.GetComponent<PhotonView>();
                    if (fogView != null)
                    {
                        fogView.RPC("RPC_InitFog", RpcTarget.All, fogHandler.currentID, fogHandler.currentSize, fogHandler.hasArrived, !newPauseState);
                    }
                }

                var fogObject = UnityEngine.Object.FindFirstObjectByType<Fog>();
                if (fogObject != null)
                {
                    var fogView = fogObject.GetComponent<PhotonView>();
                    if (fogView != null)
                    {
                        fogView.RPC("RPCA_SyncFog", RpcTarget.All, fogObject.fogHeight);
                    }
                }

                var dayNight = DayNightManager.instance;
                if (dayNight != null)
                {
                    var dnView = dayNight.GetComponent<PhotonView>();
                    if (dnView != null)
                    {
                        dnView.RPC("RPCA_SyncTime", RpcTarget.All, dayNight.dayCount, dayNight.timeOfDay);
                    }
                }

                // Players are moved to the spot before the ring and fanfare start. The ring
                // routine also waits 1s so the teleport can settle.
                if (newPauseState)
                {
                    LogGloomFieldHeights("pause start");
                    base.StartCoroutine(RebroadcastLavaWhilePaused());
                    SetArrowShootersPaused(true);
                    ClearOrbFogForTimeout();
                    PauseMovePlayersToSafety();
                    StartTimeoutFlareRing();
                    StartTimeoutFanfare();
                    BumpStat(statTimeout);
                }
                else
                {
                    // Ring and fanfare are removed before players are restored, and the arrow
                    // shooters are re-armed only after 1.5s.
                    StopTimeoutFlareRing();
                    StopTimeoutFanfare();
                    ResumeRestorePlayersFromSafety();
                    base.StartCoroutine(RearmArrowShootersAfterDelay(1.5f));
                    LogGloomFieldHeights("pause end");
                }

                UpdatePauseBanner(newPauseState);
                LogInfoIfEnabled(newPauseState ? "[GamePause] Paused: timer, fog, day/night frozen and players moved to the entry campfire for all players." : "[GamePause] Resumed: players restored to their pre-pause positions/state.");
            }
            catch (Exception e)
            {
                LogWarningIfEnabled("[GamePause] Failed to toggle pause: " + e.Message);
            }
            return IsGamePaused;
        }

        private string GetPauseFilePath()
        {
            var prefix = GetOrCreateCurrentExpeditionPrefix();
            // Uses the expedition prefix, or "PauseState" when it is blank; prefix "Run7" gives
            // "Run7-pause.peaksave.json" in saveDirectory.
            return Path.Combine(saveDirectory, (string.IsNullOrWhiteSpace(prefix) ? "PauseState" : prefix) + "-pause.peaksave.json");
        }
    }
}
