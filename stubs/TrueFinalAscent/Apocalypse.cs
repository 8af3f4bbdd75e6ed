// Stand-in for the TFA mod (True Final Ascent), another plug-in the save manager reaches only by reflection
// (see README.md, "Stand-ins"). This file: Apocalypse, its weather cycle, weather harm, rest pause and weather props.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Apocalypse: a room setting ("APO" plus its settings) that runs the weather cycle in every level.
    public static class FinalAscentApocalypse
    {
        public static bool Active { get; private set; }
        public static int Difficulty = 1;
        public static float Rate = 1f;
        public static string Excluded = string.Empty;

        // Takes the room's Apocalypse values as they are now.
        public static void Adopt()
        {
            bool on = FinalAscentRoom.Get("APO") is bool b && b;
            Difficulty = FinalAscentRoom.Get("APOD") is int d ? d : 1;
            Rate = FinalAscentRoom.Get("APOR") is float r && r > 0f ? r : 1f;
            Excluded = FinalAscentRoom.Get("APOX") as string ?? string.Empty;
            if (FinalAscentRoom.Get("APOAL") is int ledger) FinalAscentWeatherHarm.Ledger = ledger;
            if (Active != on) Debug.Log("[TFA] Apocalypse " + (on ? "ON (difficulty " + Difficulty + ")" : "OFF") + ".");
            Active = on;
            if (!on) FinalAscentWeatherCycle.Reset();
        }
    }

    // The weather cycle, on the network clock: Warmup, then Rest / Warning / Running / Aftermath over and over.
    public static class FinalAscentWeatherCycle
    {
        public enum Phase { Idle, Warmup, Rest, Warning, Running, Aftermath, Frozen }

        public const double WarmupSeconds = 10, RestSeconds = 40, WarningSeconds = 10, RunningSeconds = 30, AftermathSeconds = 10;
        public const double GraceSeconds = 3, DarkSeconds = 20;
        public const float RestingFactor = 0.5f;
        public static readonly string[] Weathers = { "CactusRain", "ShroomBloom", "Gloom", "Hail" };

        private static Phase _phase = Phase.Idle;
        private static double _until;
        private static string _running = string.Empty;
        private static string _lastKey = string.Empty;
        private static double _lastEnd = -1.0;
        private static double _darkEnd = double.MinValue;
        private static float _restFactor = 1f;
        private static double _runningSince;
        private static double _lastTick = double.NaN;
        private static int _picks;

        public static Phase CurrentPhase => _phase;
        public static double Until => _until;
        public static string Running => _running;
        public static string LastKey => _lastKey;

        public static double Now() { return PhotonNetwork.Time; }

        public static void Enter(Phase phase, double until)
        {
            if (phase == Phase.Running && _phase != Phase.Running) _runningSince = Now();
            _phase = phase;
            _until = until;
        }

        // One step of the cycle (the host drives it; everyone else follows the room).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            double now = Now();
            double dt = double.IsNaN(_lastTick) ? 0.0 : Math.Min(Math.Max(now - _lastTick, 0.0), 0.5);
            _lastTick = now;
            if (!FinalAscentApocalypse.Active || !FinalAscentPlace.InLevel())
            {
                if (_phase != Phase.Idle) Reset();
                return;
            }
            if (!PhotonNetwork.IsMasterClient || _phase == Phase.Frozen) return;
            if (_phase == Phase.Idle)
            {
                if (!(FinalAscentRoom.Get("APOT0") is double))
                {
                    Hashtable h = new Hashtable();
                    h["APOT0"] = now;
                    FinalAscentRoom.Set(h);
                }
                Go(Phase.Warmup, now + WarmupSeconds);
                return;
            }
            // The rest pause slows every countdown but a running weather's.
            _restFactor = FinalAscentRestPause.Resting ? RestingFactor : 1f;
            if (_phase != Phase.Running && _restFactor < 1f) _until += dt * (1.0 - _restFactor);
            if (now < _until) return;
            switch (_phase)
            {
                case Phase.Warmup:
                case Phase.Aftermath:
                    Go(Phase.Rest, now + RestSeconds / Math.Max(0.1f, FinalAscentApocalypse.Rate));
                    break;
                case Phase.Rest:
                    Go(Phase.Warning, now + WarningSeconds);
                    break;
                case Phase.Warning:
                    string key = Pick();
                    _running = key;
                    FinalAscentWeather.Start(key, (float)RunningSeconds);
                    Go(Phase.Running, now + RunningSeconds);
                    break;
                case Phase.Running:
                    FinalAscentWeather.Stop();
                    _lastKey = _running;
                    _lastEnd = now;
                    if (_running == "Gloom") _darkEnd = now + DarkSeconds;
                    _running = string.Empty;
                    Go(Phase.Aftermath, now + AftermathSeconds);
                    break;
            }
        }

        private static void Go(Phase phase, double until)
        {
            Enter(phase, until);
            Hashtable h = new Hashtable();
            h["APOW"] = _running ?? string.Empty;
            if (phase == Phase.Rest) h["APOWT"] = until + WarningSeconds; // when the next weather starts
            FinalAscentRoom.Set(h);
            Debug.Log("[TFA] Weather cycle: " + phase + (phase == Phase.Running ? " '" + _running + "'" : "") + " until " + until.ToString("F1") + ".");
        }

        private static string Pick()
        {
            for (int i = 0; i < Weathers.Length; i++)
            {
                string key = Weathers[(int)((uint)(FinalAscent.Seed + _picks++) % (uint)Weathers.Length)];
                if (key != _lastKey && FinalAscentApocalypse.Excluded.IndexOf(key, StringComparison.Ordinal) < 0) return key;
            }
            return Weathers[0];
        }

        internal static bool InGrace() => _phase == Phase.Running && Now() - _runningSince < GraceSeconds;

        public static void Reset()
        {
            if (_phase == Phase.Running) FinalAscentWeather.Stop();
            _phase = Phase.Idle;
            _until = 0;
            _running = string.Empty;
            _lastKey = string.Empty;
            _lastEnd = -1.0;
            _darkEnd = double.MinValue;
            _restFactor = 1f;
            _lastTick = double.NaN;
        }
    }

    // The weather itself: what is falling right now.
    public static class FinalAscentWeather
    {
        public static string Current = string.Empty;
        public static double Ends;
        public static int Started;

        public static void Start(string key, float duration)
        {
            Current = key ?? string.Empty;
            Ends = duration > 0f ? FinalAscentWeatherCycle.Now() + duration : double.MaxValue;
            Started++;
            Debug.Log("[TFA] Weather '" + Current + "' starts (" + duration.ToString("F1") + " s).");
            if (Current == "CactusRain")
            {
                FinalAscentCactusStock.Warm();
                FinalAscentCacti.Rain(3);
            }
            else if (Current == "ShroomBloom")
            {
                FinalAscentShroomTrees.Warm();
                FinalAscentBounceShrooms.Bloom(2);
            }
        }

        public static void Stop()
        {
            if (Current.Length > 0) Debug.Log("[TFA] Weather '" + Current + "' stops.");
            Current = string.Empty;
        }
    }

    // What the weather does to the players: a harm check every few seconds while it runs.
    public static class FinalAscentWeatherHarm
    {
        public const double CheckSeconds = 2.0;
        public static int Ledger;       // harm dealt in this run (travels with a save as "APOAL")
        public static int Checks, Spared;
        private static double _next = double.NaN;

        public static int LedgerForSave() { return Ledger; }

        internal static void Pulse()
        {
            if (FinalAscentWeatherCycle.CurrentPhase == FinalAscentWeatherCycle.Phase.Idle || !PhotonNetwork.IsMasterClient)
            {
                _next = double.NaN;
                return;
            }
            double now = FinalAscentWeatherCycle.Now();
            if (double.IsNaN(_next)) _next = now + CheckSeconds;
            if (now < _next) return;
            _next = now + CheckSeconds;

            int total = 0, living = 0;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null) continue;
                total++;
                if (c.data == null || !c.data.dead) living++;
            }
            FinalAscentRestPause.Resting = FinalAscentRestPause.Decide(living, total);
            if (total > 0 && living == 0 && !FinalAscentRestPause.Resting) FinalAscentRestPause.Wipe();
            else if (living > 0) FinalAscentRestPause.Rearm();

            if (FinalAscentWeatherCycle.CurrentPhase != FinalAscentWeatherCycle.Phase.Running || living == 0) return;
            Checks++;
            if (FinalAscentRestPause.Spares()) Spared++;
            else Ledger++;
        }
    }

    // The rest pause: decides when the weather gives the players a breather, spares harm, and raises zombies
    // once everyone is down.
    public static class FinalAscentRestPause
    {
        public static bool Resting;
        public static int Slain;
        private static bool _wiped;

        // A breather once half of the party (or more) is down but someone still stands.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Decide(int living, int total)
        {
            return total > 1 && living > 0 && living * 2 <= total;
        }

        // A harm check is spared during the first seconds of a weather.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Spares()
        {
            return FinalAscentWeatherCycle.InGrace();
        }

        // The zombie trigger: the fallen rise; returns how many.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Slay()
        {
            int n = Character.AllCharacters.Count(c => c != null && c.data != null && c.data.dead);
            Slain += n;
            Debug.Log("[TFA] Everyone is down - " + n + " zombie(s) rise.");
            return n;
        }

        internal static void Wipe()
        {
            if (_wiped) return;
            _wiped = true;
            Slay();
        }

        internal static void Rearm() { _wiped = false; }
    }

    // Cacti planted by the cactus rain; each stands as a world object.
    public static class FinalAscentCacti
    {
        public class Standing
        {
            public bool Gone;
            public GameObject Body;
            public Vector3 Where, Up;
            public float Yaw, Size;
            public byte Kind;
            public int Id, Stage;
        }

        private static readonly List<Standing> _standing = new List<Standing>();
        private static readonly Queue<Standing> _pending = new Queue<Standing>();
        private static int _nextId = 1;

        public static int StandingCount => _standing.Count(s => !s.Gone && s.Body != null);

        // Queues cacti from eight floats each (position, yaw, size, up), kinds, ids and stages.
        public static void Plant(float[] spots, byte[] kinds, int[] ids, int[] stages)
        {
            for (int i = 0; i < ids.Length && i * 8 + 7 < spots.Length && i < kinds.Length && i < stages.Length; i++)
            {
                int id = ids[i];
                if (_standing.Any(s => s.Id == id && !s.Gone && s.Body != null) || _pending.Any(s => s.Id == id)) continue;
                int o = i * 8;
                _pending.Enqueue(new Standing
                {
                    Where = new Vector3(spots[o], spots[o + 1], spots[o + 2]), Yaw = spots[o + 3], Size = spots[o + 4],
                    Up = new Vector3(spots[o + 5], spots[o + 6], spots[o + 7]), Kind = kinds[i], Id = id, Stage = stages[i]
                });
                _nextId = Math.Max(_nextId, id + 1);
            }
        }

        // Plants what is queued once the cactus stock is warm.
        public static void Flush()
        {
            if (!FinalAscentCactusStock.Ready) return;
            while (_pending.Count > 0)
            {
                Standing s = _pending.Dequeue();
                s.Body = new GameObject("FA_Cactus_" + s.Id);
                s.Body.transform.position = s.Where;
                s.Body.transform.rotation = Quaternion.Euler(0f, s.Yaw, 0f);
                s.Body.transform.localScale = Vector3.one * s.Size;
                _standing.Add(s);
            }
        }

        // The cactus rain: a few cacti around the local player, and falling cactus items that never belong in a save.
        internal static void Rain(int count)
        {
            Vector3 c = Character.localCharacter != null ? Character.localCharacter.transform.position : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                int id = _nextId++;
                _pending.Enqueue(new Standing
                {
                    Where = c + new Vector3(3f + 2f * i, 0f, 2f * (id % 3)), Up = Vector3.up, Yaw = (id * 47) % 360,
                    Size = 1f + 0.25f * (id % 3), Kind = (byte)(id % 3), Id = id, Stage = 1
                });
            }
            Item prefab = ItemDatabase.AllItems.FirstOrDefault();
            if (prefab != null && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                PhotonNetwork.InstantiateRoomObject("0_Items/" + prefab.gameObject.name, c + new Vector3(0f, 10f, 3f), Quaternion.identity, 0, new object[] { "FA_CactusRain" });
        }

        internal static void Forget()
        {
            _standing.RemoveAll(s => s.Gone || s.Body == null);
            _pending.Clear();
        }
    }

    // Giant bounce mushrooms grown by the mushroom bloom.
    public static class FinalAscentBounceShrooms
    {
        public class Standing
        {
            public bool Gone;
            public GameObject Body;
            public Vector3 Where;
            public float Yaw, Size;
            public byte Kind;
            public int Id, Stage;
        }

        private static readonly List<Standing> _standing = new List<Standing>();
        private static readonly Queue<Standing> _pending = new Queue<Standing>();
        private static int _nextId = 1;

        public static int StandingCount => _standing.Count(s => !s.Gone && s.Body != null);

        public static void Plant(Vector3 where, byte kind, float yaw, float size, int id, int stage)
        {
            if (_standing.Any(s => s.Id == id && !s.Gone && s.Body != null) || _pending.Any(s => s.Id == id)) return;
            _pending.Enqueue(new Standing { Where = where, Kind = kind, Yaw = yaw, Size = size, Id = id, Stage = stage });
            _nextId = Math.Max(_nextId, id + 1);
        }

        public static void Flush()
        {
            if (!FinalAscentShroomTrees.Ready) return;
            while (_pending.Count > 0)
            {
                Standing s = _pending.Dequeue();
                s.Body = new GameObject("FA_BounceShroom_" + s.Id);
                s.Body.transform.position = s.Where;
                s.Body.transform.rotation = Quaternion.Euler(0f, s.Yaw, 0f);
                s.Body.transform.localScale = Vector3.one * s.Size;
                _standing.Add(s);
            }
        }

        internal static void Bloom(int count)
        {
            Vector3 c = Character.localCharacter != null ? Character.localCharacter.transform.position : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                int id = _nextId;
                Plant(c + new Vector3(-4f - 3f * i, 0f, 1f), (byte)(id % 2), (id * 31) % 360, 2f, id, 1);
            }
        }

        internal static void Forget()
        {
            _standing.RemoveAll(s => s.Gone || s.Body == null);
            _pending.Clear();
        }
    }

    // The cactus models: warmed up before any cactus can stand (ready one tick after Warm).
    public static class FinalAscentCactusStock
    {
        public static bool Ready;
        private static bool _warming;
        public static void Warm() { if (!Ready) _warming = true; }
        public static void Tick() { if (_warming) { Ready = true; _warming = false; } }
    }

    // The mushroom models, warmed the same way.
    public static class FinalAscentShroomTrees
    {
        public static bool Ready;
        private static bool _warming;
        public static void Warm() { if (!Ready) _warming = true; }
        public static void Tick() { if (_warming) { Ready = true; _warming = false; } }
    }

    // Sends prop RPCs to everyone; in the (offline) room they arrive locally right away.
    public static class FinalAscentShroomReaper
    {
        public static bool Broadcast(string rpc, object[] args)
        {
            if (!PhotonNetwork.InRoom || args == null) return false;
            switch (rpc)
            {
                case "RPC_FinalAscentCacti":
                    FinalAscentCacti.Plant((float[])args[0], (byte[])args[1], (int[])args[2], (int[])args[3]);
                    return true;
                case "RPC_FinalAscentShroom":
                    FinalAscentBounceShrooms.Plant(new Vector3((float)args[0], (float)args[1], (float)args[2]), (byte)args[3],
                        (float)args[4], (float)args[5], (int)args[6], (int)args[7]);
                    return true;
                default:
                    return false;
            }
        }
    }
}
