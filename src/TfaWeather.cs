/*
 * Reads and rewrites the static state of TFA's weather cycle through reflection, so a save can
 * carry its phase, countdowns and running weather along with the cacti and giant mushrooms in the
 * world. Capture and CaptureProps run at save time. ScheduleRestore parks their results with a
 * path, and OnLoadSucceeded, for that path, starts WaitAndApply, which waits for the cycle to
 * leave Idle and then calls Apply and RestoreProps. BeginTimeout and EndTimeout bracket a pause:
 * Harmony patches skip Tick and force harm checks to 'spared', and the paused time is added to
 * every deadline. Resolve fills the shared handles once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace GarreLor
{
    /// <summary>
    /// What the pause file remembers about TFA's weather cycle.
    /// Times are relative to TFA's cycle clock at capture.
    /// </summary>
    internal sealed class TfaWeatherSnapshot
    {
        public int format = 1;
        public int phase;                        // TFA's Phase enum value
        public double untilLeft;                 // when the current phase ends, in seconds; -1 = no end
        public string? running;                  // current weather key, empty when there is none
        public string? lastKey;                  // the previous pick (_lastKey)
        public double? lastEndAgo;               // tfaCycleNow - _lastEnd, null when there is no last end
        public double? darkLeft;                 // _darkEnd - tfaCycleNow, null when there is no dark end
        public float restFactor = 1f;            // TFA's rest pause factor (_restFactor), 1 normally
        public double? runElapsed;               // seconds since the room clock APOT0
    }

    /// <summary>
    /// The cacti and giant mushrooms standing in the world at save time, as parallel arrays:
    /// eight floats per cactus and five per mushroom in the spots, one kind, id and stage each.
    /// </summary>
    internal sealed class TfaWeatherProps
    {
        public float[] cactusSpots;
        public int[] cactusKinds;
        public int[] cactusIds;
        public int[] cactusStages;
        public float[] shroomSpots;
        public int[] shroomKinds;
        public int[] shroomIds;
        public int[] shroomStages;
    }

    internal static class TfaWeather
    {
        private const string Tag = "[TFA Weather] ";
        /// <summary>
        /// Static members of any visibility, because the cycle's fields and methods are read from
        /// outside their own type.
        /// </summary>
        private const BindingFlags StaticAny = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Numeric values of the cycle's Phase enum that this code branches on; they match the
        /// indexes of PhaseNames, and EnterPhase turns them back into the enum with Enum.ToObject.
        /// </summary>
        private const int PhaseIdle = 0;
        private const int PhaseRest = 2;
        private const int PhaseWarning = 3;
        private const int PhaseRunning = 4;

        /// <summary>
        /// Log labels indexed by phase number; PhaseName logs any number outside the array as a
        /// plain number.
        /// </summary>
        private static readonly string[] PhaseNames =
        {
            "Idle", "Warmup", "Rest", "Warning", "Running", "Aftermath", "Frozen"
        };

        /// <summary>
        /// resolved keeps Resolve from running twice, even after a failure; ready is true only when
        /// every handle the capture and restore path needs was found, while mTick, mWeatherStop and
        /// mSpares are optional and checked where used.
        /// </summary>
        private static bool resolved;
        private static bool ready;
        private static Type tPhase;
        private static FieldInfo fPhase, fUntil, fRunning, fLastKey, fLastEnd, fDarkEnd, fRestFactor;
        private static MethodInfo mNow, mEnter, mTick, mWeatherStart, mWeatherStop, mSpares;

        /// <summary>
        /// A restore parked by ScheduleRestore until OnLoadSucceeded sees a load of the same path;
        /// CancelRestore clears all three together.
        /// </summary>
        private static string pendingPath;
        private static TfaWeatherSnapshot pendingSnapshot;
        private static TfaWeatherProps pendingProps;

        private static void Log(string message)
        {
            SaveManagerPlugin.LogInfoIfEnabled(Tag + message);
        }

        private static void Warn(string message)
        {
            SaveManagerPlugin.LogWarningIfEnabled(Tag + message);
        }

        private static string PhaseName(int phase)
        {
            return phase >= 0 && phase < PhaseNames.Length ? PhaseNames[phase] : phase.ToString(CultureInfo.InvariantCulture);
        }

        private static string Fmt(double value)
        {
            // One decimal place in the invariant culture, so log lines read the same on any
            // locale.
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }

        // Resolves the reflection surface of TFA's weather cycle once. Never throws.
        private static void Resolve()
        {
            if (resolved)
            {
                return;
            }

            // Set before the try, so a lookup that fails or throws is not repeated on every guard
            // check.
            resolved = true;
            try
            {
                Assembly asm = TfaBridge.TfaAssembly;
                // Passing false makes a missing type come back as null instead of throwing.
                Type cycle = asm != null ? asm.GetType("TrueFinalAscent.FinalAscentWeatherCycle", false) : null;
                Type weather = asm != null ? asm.GetType("TrueFinalAscent.FinalAscentWeather", false) : null;
                if (cycle == null || weather == null)
                {
                    Warn("TFA's weather cycle was not found - weather timing is not tracked.");
                    return;
                }

                tPhase = cycle.GetNestedType("Phase", BindingFlags.Public | BindingFlags.NonPublic);
                fPhase = cycle.GetField("_phase", StaticAny);
                fUntil = cycle.GetField("_until", StaticAny);
                fRunning = cycle.GetField("_running", StaticAny);
                fLastKey = cycle.GetField("_lastKey", StaticAny);
                fLastEnd = cycle.GetField("_lastEnd", StaticAny);
                fDarkEnd = cycle.GetField("_darkEnd", StaticAny);
                fRestFactor = cycle.GetField("_restFactor", StaticAny);
                mNow = cycle.GetMethod("Now", StaticAny, null, Type.EmptyTypes, null);
                mTick = cycle.GetMethod("Tick", StaticAny, null, Type.EmptyTypes, null);
                // Enter is matched by its exact signature (Phase, double), so it can only be found
                // once tPhase is known.
                mEnter = tPhase != null ? cycle.GetMethod("Enter", StaticAny, null, new[] { tPhase, typeof(double) }, null) : null;
                mWeatherStart = weather.GetMethod("Start", StaticAny, null, new[] { typeof(string), typeof(float) }, null);
                mWeatherStop = weather.GetMethod("Stop", StaticAny, null, Type.EmptyTypes, null);
                Type rest = asm.GetType("TrueFinalAscent.FinalAscentRestPause", false);
                // Spares is optional: without it the Timeout still holds the cycle, but no harm
                // shield is patched in.
                mSpares = rest != null ? AccessTools.Method(rest, "Spares") : null;

                ready = tPhase != null && fPhase != null && fUntil != null && fRunning != null && fLastKey != null
                        && fLastEnd != null && fDarkEnd != null && fRestFactor != null && mNow != null
                        && mEnter != null && mWeatherStart != null;
                Log(ready ? "TFA's weather cycle found - weather timing is tracked." : "Part of TFA's weather cycle is missing (TFA changed?) - weather timing is not tracked.");
            }
            catch (Exception e)
            {
                // Any reflection failure leaves ready false, so every guard below returns early.
                ready = false;
                Warn("Could not inspect TFA's weather cycle: " + e.Message);
            }
        }

        // The weather timing applies only in an apocalypse run (standard cycle).
        private static bool Applicable
        {
            get
            {
                if (!TfaBridge.IsApocalypseStandardRun)
                {
                    return false;
                }

                Resolve();
                // Only the master client in a room goes further; any other client gets false and
                // touches nothing.
                return ready && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            }
        }

        // Capture and restore only need the apocalypse to be on.
        private static bool SnapshotApplicable
        {
            get
            {
                if (!TfaBridge.IsApocalypseOn)
                {
                    return false;
                }

                Resolve();
                return ready && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            }
        }

        private static double CycleNow()
        {
            // The cycle's own clock. Capture stores every time as an offset from it, so Apply can
            // re-base the offsets on whatever Now returns after a load.
            return Convert.ToDouble(mNow.Invoke(null, null), CultureInfo.InvariantCulture);
        }

        private static int CurrentPhase()
        {
            // The field holds an enum value; Convert.ToInt32 turns it into the plain numbers used
            // by the Phase constants.
            return Convert.ToInt32(fPhase.GetValue(null), CultureInfo.InvariantCulture);
        }

        private static double? RoomDouble(string key)
        {
            try
            {
                // A missing key, a value that is not a double or any access error yields null,
                // which callers read as 'no run time known'.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object v) && v is double)
                {
                    return (double)v;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static void WriteRoomDouble(string key, double value)
        {
            // Writes only as the master client in a room and otherwise does nothing; only this one
            // key is sent, so other room properties keep their values.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                Hashtable set = new Hashtable();
                set[key] = value;
                PhotonNetwork.CurrentRoom.SetCustomProperties(set);
            }
        }

        private static void EnterPhase(int phase, double until)
        {
            // Phase and deadline are both set through the cycle's Enter, with the number turned
            // back into the Phase enum.
            mEnter.Invoke(null, new[] { Enum.ToObject(tPhase, phase), until });
        }

        //
        // Snapshot capture / restore
        //

        internal static TfaWeatherSnapshot Capture()
        {
            try
            {
                if (!SnapshotApplicable)
                {
                    return null;
                }

                // Every offset below is taken against this one reading of the clock, so the
                // offsets agree with each other.
                double now = CycleNow();
                TfaWeatherSnapshot s = new TfaWeatherSnapshot();
                s.phase = CurrentPhase();
                double until = Convert.ToDouble(fUntil.GetValue(null), CultureInfo.InvariantCulture);
                // A deadline above 1e12 counts as 'no end' and is stored as -1; otherwise it is
                // the seconds left, never negative. Example: _until 130 at now 100 gives 30, and
                // _until 90 gives 0.
                s.untilLeft = until > 1e12 ? -1.0 : Math.Max(0.0, until - now);
                // Null strings become empty, so the snapshot never holds a null weather name.
                s.running = fRunning.GetValue(null) as string ?? string.Empty;
                s.lastKey = fLastKey.GetValue(null) as string ?? string.Empty;
                double lastEnd = Convert.ToDouble(fLastEnd.GetValue(null), CultureInfo.InvariantCulture);
                // A negative _lastEnd means no weather has ended yet and is stored as null;
                // otherwise it is stored as seconds ago, so _lastEnd 80 at now 100 gives 20.
                s.lastEndAgo = lastEnd >= 0.0 ? (double?)(now - lastEnd) : null;
                double dark = Convert.ToDouble(fDarkEnd.GetValue(null), CultureInfo.InvariantCulture);
                // A _darkEnd near double.MinValue is the unset sentinel, which the half-MinValue
                // test catches; any other value is stored as seconds left, negative once that time
                // has passed.
                s.darkLeft = dark > double.MinValue / 2.0 ? (double?)(dark - now) : null;
                s.restFactor = Convert.ToSingle(fRestFactor.GetValue(null), CultureInfo.InvariantCulture);
                // The run start in room property "APOT0" is kept as elapsed seconds, so Apply can
                // write it back against the new clock.
                double? run = RoomDouble("APOT0");
                s.runElapsed = run.HasValue ? (double?)(now - run.Value) : null;
                Log("Cycle captured: " + PhaseName(s.phase) + ", " + (s.untilLeft < 0 ? "no end" : Fmt(s.untilLeft) + " s left") + ", weather '" + s.running + "', last '" + s.lastKey + "', run " + (s.runElapsed.HasValue ? Fmt(s.runElapsed.Value) + " s" : "n/a") + ".");
                return s;
            }
            catch (Exception e)
            {
                Warn("Could not capture the weather cycle: " + e.Message);
                return null;
            }
        }

        internal static bool Apply(TfaWeatherSnapshot snapshot, string why)
        {
            try
            {
                if (snapshot == null || !SnapshotApplicable)
                {
                    return false;
                }

                // Only Warmup, Rest, Warning, Running and Aftermath are restored; Idle, Frozen and
                // unknown numbers leave the cycle untouched and return false.
                if (snapshot.phase != 1 && snapshot.phase != 2 && snapshot.phase != 3 && snapshot.phase != 4 && snapshot.phase != 5)
                {
                    Log("Snapshot phase " + PhaseName(snapshot.phase) + " is not restored (" + why + ").");
                    return false;
                }

                // One clock reading re-bases every saved offset; before records whether weather is
                // running right now.
                double now = CycleNow();
                int before = CurrentPhase();
                // Offsets become absolute times on the current clock: lastEndAgo 20 at now 500
                // gives _lastEnd 480. A null offset restores the -1 or double.MinValue sentinel
                // that Capture reads as unset.
                fLastKey.SetValue(null, snapshot.lastKey ?? string.Empty);
                fLastEnd.SetValue(null, snapshot.lastEndAgo.HasValue ? now - snapshot.lastEndAgo.Value : -1.0);
                fDarkEnd.SetValue(null, snapshot.darkLeft.HasValue ? now + snapshot.darkLeft.Value : double.MinValue);
                // A restFactor of zero or less, as in a snapshot without one, falls back to 1.
                fRestFactor.SetValue(null, snapshot.restFactor > 0f ? snapshot.restFactor : 1f);
                if (snapshot.phase == PhaseRunning && !string.IsNullOrEmpty(snapshot.running))
                {
                    // Running weather: start it again for the time it had left.
                    float dur = snapshot.untilLeft < 0 ? 0f : (float)snapshot.untilLeft;
                    // The weather is started for the time it had left; an open-ended run, saved as
                    // -1, gets a duration of 0.
                    mWeatherStart.Invoke(null, new object[] { snapshot.running, dur });
                    fRunning.SetValue(null, snapshot.running);
                    // The deadline is now plus the time left, or double.MaxValue for no end, which
                    // a later Capture again reads as 'no end' because it exceeds 1e12.
                    EnterPhase(PhaseRunning, snapshot.untilLeft < 0 ? double.MaxValue : now + snapshot.untilLeft);
                }
                else
                {
                    // Weather running now is stopped before the snapshot's non-running phase is
                    // entered, so it does not outlast the restore.
                    if (before == PhaseRunning && mWeatherStop != null)
                    {
                        mWeatherStop.Invoke(null, null);
                    }
                    fRunning.SetValue(null, string.Empty);
                    // A saved Warning lands as Rest, capped at 10 s: untilLeft 25 gives Rest for
                    // 10 s, 4 gives 4 s and -1 gives 0 s. Other phases keep their full time left,
                    // with -1 raised to 0.
                    int landPhase = snapshot.phase == PhaseWarning ? PhaseRest : snapshot.phase;
                    double landUntil = snapshot.phase == PhaseWarning ? Math.Min(Math.Max(snapshot.untilLeft, 0.0), 10.0) : Math.Max(snapshot.untilLeft, 0.0);
                    EnterPhase(landPhase, now + landUntil);
                }

                if (snapshot.runElapsed.HasValue)
                {
                    // Re-bases "APOT0" so the elapsed run time matches the save: runElapsed 300 at
                    // now 50 writes -250.
                    WriteRoomDouble("APOT0", now - snapshot.runElapsed.Value);
                }

                Log("Cycle restored (" + why + "): " + PhaseName(snapshot.phase) + ", " + (snapshot.untilLeft < 0 ? "no end" : Fmt(snapshot.untilLeft) + " s left") + ", weather '" + snapshot.running + "'.");
                return true;
            }
            catch (Exception e)
            {
                Warn("Could not restore the weather cycle (" + why + "): " + e.Message);
                return false;
            }
        }
        
        internal static void ScheduleRestore(string fullPath, TfaWeatherSnapshot snapshot, TfaWeatherProps props = null)
        {
            // A later call replaces any restore still waiting; only one is held at a time.
            pendingPath = fullPath;
            pendingSnapshot = snapshot;
            pendingProps = props;
        }

        internal static void CancelRestore()
        {
            pendingPath = null;
            pendingSnapshot = null;
            pendingProps = null;
        }

        internal static void OnLoadSucceeded(string fullPath)
        {
            try
            {
                // TfaBridge hears of every successful load, whether or not a weather restore is
                // pending.
                TfaBridge.OnLoadSucceeded(fullPath);
                // Goes on only for the scheduled path, compared without regard to case, and only
                // when a plugin instance can host the coroutine; a mismatch leaves the pending
                // restore in place.
                if ((pendingSnapshot != null || pendingProps != null) && string.Equals(pendingPath, fullPath, StringComparison.OrdinalIgnoreCase)
                    && SaveManagerPlugin.Instance != null)
                {
                    TfaWeatherSnapshot snapshot = pendingSnapshot;
                    TfaWeatherProps props = pendingProps;
                    // The values are copied and cleared before the coroutine starts, so a second
                    // load of the same path does not restore twice.
                    CancelRestore();
                    SaveManagerPlugin.Instance.StartCoroutine(WaitAndApply(snapshot, props));
                }
            }
            catch (Exception e)
            {
                Warn("Could not schedule the weather restore: " + e.Message);
            }
        }

        private static IEnumerator WaitAndApply(TfaWeatherSnapshot snapshot, TfaWeatherProps props)
        {
            // Polls every half second of real time, up to 180 s (360 polls), for the cycle to
            // leave Idle; real-time waits keep counting while the time scale is zero.
            float waited = 0f;
            bool running = false;
            while (waited < 180f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                waited += 0.5f;
                // While this client is not the host or the apocalypse is off, the poll just keeps
                // waiting.
                if (!SnapshotApplicable)
                {
                    continue;
                }

                // A read that throws leaves -1, which counts as not yet started.
                int phase = -1;
                try
                {
                    phase = CurrentPhase();
                }
                catch (Exception)
                {
                }

                // Any phase past Idle counts as started, Frozen included.
                if (phase > PhaseIdle)
                {
                    running = true;
                    break;
                }
            }

            // If the cycle never started, the snapshot is dropped, but any saved props are still
            // planted.
            if (!running)
            {
                Warn("The weather cycle did not start within 3 minutes - the saved weather was not restored.");
                if (props == null)
                {
                    yield break;
                }
            }

            // A further 1.5 s of real time passes before anything is applied.
            yield return new WaitForSecondsRealtime(1.5f);
            if (running)
            {
                // Apply runs only if the cycle was seen past Idle; props are planted either way.
                Apply(snapshot, "after load");
            }
            if (props != null)
            {
                RestoreProps(props);
            }
        }

        //
        // The cacti and the giant mushrooms - standing objects the save re-plants
        // on load.
        //

        private static Type PropType(string name)
        {
            // Each prop type is looked up by name under TFA's namespace; a missing type gives
            // null, and callers then skip that kind.
            Assembly asm = TfaBridge.TfaAssembly;
            return asm != null ? asm.GetType("TrueFinalAscent." + name, false) : null;
        }

        private static object FieldOf(object instance, string name)
        {
            // Reads an instance field of any visibility; a null instance or an absent field gives
            // null.
            FieldInfo field = instance != null ? instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance) : null;
            return field != null ? field.GetValue(instance) : null;
        }

        private static bool Alive(object standing)
        {
            // An entry is alive only when its Gone flag is not set and its Body still exists; the
            // != null test uses Unity's overloaded comparison, so a destroyed object counts as
            // gone.
            if (FieldOf(standing, "Gone") is bool gone && gone)
            {
                return false;
            }

            return FieldOf(standing, "Body") is UnityEngine.Object body && body != null;
        }

        private static IList StandingList(string className)
        {
            Type t = PropType(className);
            FieldInfo field = t != null ? t.GetField("_standing", StaticAny) : null;
            // A missing type, a missing field or a value that is not an IList all give null.
            return field != null ? field.GetValue(null) as IList : null;
        }

        private static int PendingCount(string className)
        {
            Type t = PropType(className);
            FieldInfo field = t != null ? t.GetField("_pending", StaticAny) : null;
            // Gives zero when the queue cannot be read, so DrainProps never waits on a queue it
            // cannot see.
            return field != null && field.GetValue(null) is ICollection pending ? pending.Count : 0;
        }

        private static void CallStatic(string className, string method)
        {
            // Calls a parameterless static method if there is one; a missing method or any
            // exception is ignored, so one failed step does not stop the caller's loop.
            try
            {
                Type t = PropType(className);
                MethodInfo m = t != null ? t.GetMethod(method, StaticAny, null, Type.EmptyTypes, null) : null;
                if (m != null)
                {
                    m.Invoke(null, null);
                }
            }
            catch (Exception)
            {
            }
        }

        internal static TfaWeatherProps CaptureProps()
        {
            try
            {
                if (!SnapshotApplicable)
                {
                    return null;
                }

                TfaWeatherProps p = new TfaWeatherProps();
                int cactiCount = 0;
                int shroomCount = 0;

                // Each cactus takes eight floats in cactusSpots: position x, y, z, yaw, size, then
                // up x, y, z. Kinds, ids and stages hold one entry per cactus in the same order,
                // so cactus i starts at spots[i * 8].
                IList cacti = StandingList("FinalAscentCacti");
                if (cacti != null)
                {
                    List<float> spots = new List<float>();
                    List<int> kinds = new List<int>();
                    List<int> ids = new List<int>();
                    List<int> stages = new List<int>();
                    foreach (object standing in cacti)
                    {
                        if (!Alive(standing))
                        {
                            continue;
                        }

                        object a = FieldOf(standing, "Where");
                        // An entry without a readable Where or Up is left out of every list, which
                        // keeps the parallel arrays aligned.
                        if (!(a is Vector3 w))
                        {
                            continue;
                        }

                        object b = FieldOf(standing, "Up");
                        if (!(b is Vector3 up))
                        {
                            continue;
                        }

                        spots.Add(w.x);
                        spots.Add(w.y);
                        spots.Add(w.z);
                        // A missing Yaw, Size, Kind, Id or Stage field reads as null, which
                        // Convert turns into 0.
                        spots.Add(Convert.ToSingle(FieldOf(standing, "Yaw"), CultureInfo.InvariantCulture));
                        spots.Add(Convert.ToSingle(FieldOf(standing, "Size"), CultureInfo.InvariantCulture));
                        spots.Add(up.x);
                        spots.Add(up.y);
                        spots.Add(up.z);
                        kinds.Add(Convert.ToInt32(FieldOf(standing, "Kind"), CultureInfo.InvariantCulture));
                        ids.Add(Convert.ToInt32(FieldOf(standing, "Id"), CultureInfo.InvariantCulture));
                        stages.Add(Convert.ToInt32(FieldOf(standing, "Stage"), CultureInfo.InvariantCulture));
                        cactiCount++;
                    }
                    // The arrays are set even when empty; they stay null only when the standing
                    // list could not be read.
                    p.cactusSpots = spots.ToArray();
                    p.cactusKinds = kinds.ToArray();
                    p.cactusIds = ids.ToArray();
                    p.cactusStages = stages.ToArray();
                }

                // Each mushroom takes five floats: position x, y, z, yaw and size, with no up
                // vector, so mushroom i starts at spots[i * 5], the stride RestoreProps reads
                // back.
                IList shrooms = StandingList("FinalAscentBounceShrooms");
                if (shrooms != null)
                {
                    List<float> spots = new List<float>();
                    List<int> kinds = new List<int>();
                    List<int> ids = new List<int>();
                    List<int> stages = new List<int>();
                    foreach (object standing in shrooms)
                    {
                        if (!Alive(standing))
                        {
                            continue;
                        }

                        object a = FieldOf(standing, "Where");
                        if (!(a is Vector3 w))
                        {
                            continue;
                        }

                        spots.Add(w.x);
                        spots.Add(w.y);
                        spots.Add(w.z);
                        spots.Add(Convert.ToSingle(FieldOf(standing, "Yaw"), CultureInfo.InvariantCulture));
                        spots.Add(Convert.ToSingle(FieldOf(standing, "Size"), CultureInfo.InvariantCulture));
                        kinds.Add(Convert.ToInt32(FieldOf(standing, "Kind"), CultureInfo.InvariantCulture));
                        ids.Add(Convert.ToInt32(FieldOf(standing, "Id"), CultureInfo.InvariantCulture));
                        stages.Add(Convert.ToInt32(FieldOf(standing, "Stage"), CultureInfo.InvariantCulture));
                        shroomCount++;
                    }
                    p.shroomSpots = spots.ToArray();
                    p.shroomKinds = kinds.ToArray();
                    p.shroomIds = ids.ToArray();
                    p.shroomStages = stages.ToArray();
                }

                // A save with neither kind standing stores no props at all.
                if (cactiCount == 0 && shroomCount == 0)
                {
                    return null;
                }

                Log("Weather objects captured: " + cactiCount + " cacti, " + shroomCount + " giant mushrooms.");
                return p;
            }
            catch (Exception e)
            {
                Warn("Could not capture the cacti and giant mushrooms: " + e.Message);
                return null;
            }
        }

        // Hands an RPC to TFA's own broadcast; false when TFA has none or it
        // did not send, so the caller plants locally.
        private static bool Broadcast(string rpc, params object[] args)
        {
            try
            {
                Type t = PropType("FinalAscentShroomReaper");
                // Broadcast is matched by name alone, then checked to take two parameters with an
                // object[] second, so the RPC arguments travel as one array.
                MethodInfo m = t != null ? t.GetMethod("Broadcast", StaticAny) : null;
                ParameterInfo[] ps = m != null ? m.GetParameters() : null;
                if (m != null && ps.Length == 2 && ps[1].ParameterType == typeof(object[]))
                {
                    // Any result other than a true bool counts as not sent.
                    return m.Invoke(null, new object[] { rpc, args }) is bool ok && ok;
                }
            }
            catch (Exception e)
            {
                Warn("TFA's broadcast of '" + rpc + "' failed: " + e.Message);
            }

            return false;
        }

        private static int StandingCount(string className)
        {
            // Counts live entries by the same Alive test that capture uses; it only feeds the log
            // line after draining.
            IList list = StandingList(className);
            int count = 0;
            if (list != null)
            {
                foreach (object standing in list)
                {
                    if (Alive(standing))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private static void RestoreProps(TfaWeatherProps props)
        {
            try
            {
                if (props == null || !SnapshotApplicable)
                {
                    return;
                }

                // A kind is restored only when its ids are non-empty and all of its parallel
                // arrays exist.
                bool hasCacti = props.cactusIds != null && props.cactusIds.Length > 0 && props.cactusSpots != null && props.cactusKinds != null && props.cactusStages != null;
                bool hasShrooms = props.shroomIds != null && props.shroomIds.Length > 0 && props.shroomSpots != null && props.shroomKinds != null && props.shroomStages != null;

                if (hasCacti)
                {
                    CallStatic("FinalAscentCactusStock", "Warm");
                    // Kinds are saved as int and narrowed to byte here, because both the broadcast
                    // and Plant take byte[].
                    byte[] kinds = new byte[props.cactusKinds.Length];
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        kinds[i] = (byte)props.cactusKinds[i];
                    }
                    // All cacti go out in one broadcast of the four arrays; if TFA did not send
                    // it, Plant is called with the same arrays on the host alone.
                    if (!Broadcast("RPC_FinalAscentCacti", (object)props.cactusSpots, (object)kinds, (object)props.cactusIds, (object)props.cactusStages))
                    {
                        Type t = PropType("FinalAscentCacti");
                        MethodInfo plant = t != null ? t.GetMethod("Plant", StaticAny, null, new[] { typeof(float[]), typeof(byte[]), typeof(int[]), typeof(int[]) }, null) : null;
                        if (plant != null)
                        {
                            plant.Invoke(null, new object[] { props.cactusSpots, kinds, props.cactusIds, props.cactusStages });
                        }
                    }
                }

                if (hasShrooms)
                {
                    CallStatic("FinalAscentShroomTrees", "Warm");
                    Type t = PropType("FinalAscentBounceShrooms");
                    // Mushrooms are planted one at a time, with Plant looked up once for the whole
                    // loop.
                    MethodInfo plant = t != null ? t.GetMethod("Plant", StaticAny, null, new[] { typeof(Vector3), typeof(byte), typeof(float), typeof(float), typeof(int), typeof(int) }, null) : null;
                    // Stops at the shorter of the ids and the complete five-float groups: 12
                    // floats cover mushrooms 0 and 1 (offsets 0-4 and 5-9), and mushroom 2 would
                    // need index 14, so a partial group is skipped.
                    for (int i = 0; i < props.shroomIds.Length && i * 5 + 4 < props.shroomSpots.Length; i++)
                    {
                        float[] s = props.shroomSpots;
                        int off = i * 5;
                        byte kind = (byte)props.shroomKinds[i];
                        // The broadcast sends the position as three floats, while the local Plant
                        // gets it as a Vector3; both then take kind, yaw, size, id and stage in
                        // that order.
                        if (!Broadcast("RPC_FinalAscentShroom", s[off], s[off + 1], s[off + 2], kind, s[off + 3], s[off + 4], props.shroomIds[i], props.shroomStages[i]) && plant != null)
                        {
                            plant.Invoke(null, new object[] { new Vector3(s[off], s[off + 1], s[off + 2]), kind, s[off + 3], s[off + 4], props.shroomIds[i], props.shroomStages[i] });
                        }
                    }
                }

                Log("Weather objects sent for planting: " + (hasCacti ? props.cactusIds.Length : 0) + " cacti, " + (hasShrooms ? props.shroomIds.Length : 0) + " giant mushrooms.");
                // Draining starts only when something was sent; the log line above counts what was
                // sent, not what now stands.
                if ((hasCacti || hasShrooms) && SaveManagerPlugin.Instance != null)
                {
                    SaveManagerPlugin.Instance.StartCoroutine(DrainProps(hasCacti, hasShrooms));
                }
            }
            catch (Exception e)
            {
                Warn("Could not restore the cacti and giant mushrooms: " + e.Message);
            }
        }

        // Pumps the planting queues until nothing is pending (at least 4 s,
        // at most 90 s).
        private static IEnumerator DrainProps(bool cacti, bool shrooms)
        {
            float waited = 0f;
            while (waited < 90f)
            {
                // Each frame ticks the stock or tree type and flushes the plant queue, only for
                // the kinds that were restored.
                if (cacti)
                {
                    CallStatic("FinalAscentCactusStock", "Tick");
                    CallStatic("FinalAscentCacti", "Flush");
                }
                if (shrooms)
                {
                    CallStatic("FinalAscentShroomTrees", "Tick");
                    CallStatic("FinalAscentBounceShrooms", "Flush");
                }

                bool waiting = (cacti && PendingCount("FinalAscentCacti") > 0)
                               || (shrooms && PendingCount("FinalAscentBounceShrooms") > 0);
                // The loop ends only when nothing is pending and more than 4 s have passed;
                // otherwise it stops at 90 s.
                if (!waiting && waited > 4f)
                {
                    break;
                }

                // Unscaled time, so the wait still advances while the time scale is zero.
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // The final counts are read after draining and can differ from the numbers sent.
            Log("Weather objects now standing: " + StandingCount("FinalAscentCacti") + " cacti, " + StandingCount("FinalAscentBounceShrooms") + " giant mushrooms (after " + Fmt(waited) + " s).");
        }

        //
        // Timeout: the cycle holds while the game is paused, the harm shield stands
        //

        private static double timeoutNow = double.NaN;
        /// <summary>
        /// sparedChecks counts the harm checks the shield changed during the current Timeout;
        /// tickPatched makes InstallFreeze patch at most once.
        /// </summary>
        private static int sparedChecks;
        private static Harmony harmony;
        private static bool tickPatched;

        /// <summary>
        /// NaN means no Timeout is open; any other value is the cycle time at which the hold began.
        /// </summary>
        internal static bool TimeoutOpen => !double.IsNaN(timeoutNow);

        internal static TfaWeatherSnapshot BeginTimeout()
        {
            try
            {
                if (!Applicable)
                {
                    // Clearing the field here keeps an earlier hold from lingering when this
                    // client is not the host or the run is not a standard cycle.
                    timeoutNow = double.NaN;
                    return null;
                }

                // The patches go in on the first Timeout; after that the counter resets and the
                // start time is recorded.
                InstallFreeze();
                sparedChecks = 0;
                timeoutNow = CycleNow();
                Log("Timeout begins - the weather cycle is held at " + Fmt(timeoutNow) + ".");
                // The snapshot returned here is what EndTimeout applies when no hold is open at
                // the end.
                return Capture();
            }
            catch (Exception e)
            {
                timeoutNow = double.NaN;
                Warn("Could not hold the weather for the Timeout: " + e.Message);
                return null;
            }
        }

        internal static void EndTimeout(TfaWeatherSnapshot snapshot)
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
                    // The paused span on the cycle clock: a hold at 1000 released at 1045 gives a
                    // gap of 45 s to add to each deadline.
                    double gap = CycleNow() - timeoutNow;
                    // Cleared before the shift, which releases Tick and the harm checks before the
                    // deadlines move.
                    timeoutNow = double.NaN;
                    if (gap > 0)
                    {
                        ShiftDeadlines(gap);
                    }

                    Log("Harm shield during the Timeout: " + sparedChecks + " weather harm check(s) answered 'spared'" + (sparedChecks == 0 ? " - the weather in this Timeout did not ask TFA's rest pause (its harm code may need its own hold)." : "."));
                    return;
                }

                // With no open hold, the snapshot taken at the start is applied, rewinding the
                // cycle to where the Timeout began.
                if (snapshot != null)
                {
                    Apply(snapshot, "Timeout rewind");
                }
            }
            catch (Exception e)
            {
                timeoutNow = double.NaN;
                Warn("Could not release the weather after the Timeout: " + e.Message);
            }
        }

        // Pushes every weather countdown forward by the paused time, keeping its
        // phase.
        private static void ShiftDeadlines(double delta)
        {
            int phase = CurrentPhase();
            double until = Convert.ToDouble(fUntil.GetValue(null), CultureInfo.InvariantCulture);
            double lastEnd = Convert.ToDouble(fLastEnd.GetValue(null), CultureInfo.InvariantCulture);
            double dark = Convert.ToDouble(fDarkEnd.GetValue(null), CultureInfo.InvariantCulture);
            // Unset sentinels stay as they are: a negative _lastEnd and a near-MinValue _darkEnd
            // are left alone.
            if (lastEnd >= 0.0)
            {
                fLastEnd.SetValue(null, lastEnd + delta);
            }
            if (dark > double.MinValue / 2.0)
            {
                fDarkEnd.SetValue(null, dark + delta);
            }
            // Only a real deadline in a phase past Idle moves; deadlines of zero or less, or of
            // 1e12 and up, stay. Example: _until 1060 with delta 45 re-enters the same phase until
            // 1105.
            if (phase > PhaseIdle && until > 0.0 && until < 1e12)
            {
                EnterPhase(phase, until + delta);
            }
            // Room property "APOWT" moves by the same delta, but only when it holds a positive
            // double.
            double? run = RoomDouble("APOWT");
            if (run.HasValue && run.Value > 0.0)
            {
                WriteRoomDouble("APOWT", run.Value + delta);
            }

            Log("Timeout over: weather deadlines moved forward by " + Fmt(delta) + " s (phase " + PhaseName(phase) + ").");
        }

        private static void InstallFreeze()
        {
            // Without Tick nothing is patched, so the Spares shield also depends on Tick being
            // found.
            if (tickPatched || mTick == null)
            {
                return;
            }

            // Set before patching, so a patch that fails is not tried again.
            tickPatched = true;
            try
            {
                harmony = new Harmony("com.renrevel.expeditionsavemanager.tfaweather");
                // The prefix runs before every cycle Tick; the postfix rewrites the answer that
                // Spares returns.
                harmony.Patch(mTick, prefix: new HarmonyMethod(typeof(TfaWeather), nameof(TickPrefix)));
                if (mSpares != null)
                {
                    harmony.Patch(mSpares, postfix: new HarmonyMethod(typeof(TfaWeather), nameof(SparesPostfix)));
                }

                Log("Installed: the cycle is held during a Timeout, harm shield " + (mSpares != null ? "ok" : "MISSING") + ".");
            }
            catch (Exception e)
            {
                Warn("Could not install the weather hold: " + e.Message);
            }
        }

        // During a paused Timeout every harm check answers "spared"; the checks
        // that would not have been spared are counted.
        private static void SparesPostfix(ref bool __result)
        {
            // The shield needs both an open hold and a paused game; if either is missing, Spares'
            // own answer stands.
            if (!double.IsNaN(timeoutNow) && SaveManagerPlugin.IsGamePaused)
            {
                if (!__result)
                {
                    sparedChecks++;
                }

                __result = true;
            }
        }

        private static bool TickPrefix()
        {
            // Returning false makes Harmony skip the original Tick, so the cycle stops only while
            // a Timeout is open and the game is paused.
            return !SaveManagerPlugin.IsGamePaused || double.IsNaN(timeoutNow);
        }
    }
}
