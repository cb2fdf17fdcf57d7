/*
 * Starts the recorder and feeds it events from three sources, all written through
 * RobustLogger.Log. Initialize is reached from both the mod constructor and the static
 * constructor, and the _initialized flag makes the later call a no-op. It starts the logger,
 * spawns a persistent per-frame component and patches pathfinding and job starting through
 * Harmony. The path patch times each search with a stopwatch handed from prefix to postfix, the
 * job patch keeps per-pawn start times in a shared dictionary, and the per-frame component checks
 * frame time and heap drops and writes a summary each second.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Verse;
using UnityEngine;
using HarmonyLib;

namespace PerformanceBreakRecorder
{
    public class RecorderMod : Verse.Mod
    {
        public RecorderMod(ModContentPack content) : base(content)
        {
            // RootDir is the mod's folder; the log is placed in its Logs subfolder.
            RecorderCore.Initialize(content.RootDir.ToString());
        }
    }

    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        private static string _logPath;
        private static bool _initialized = false;

        static RecorderCore()
        {
            // If no active mod has this identifier, nothing is started here.
            if (!_initialized)
            {
                var meta = ModLister.GetActiveModWithIdentifier("sentinel.performance.recorder", false);
                if (meta != null) Initialize(meta.RootDir.ToString());
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;
            // Set before any work, so a failure partway through is not retried by a later call.
            _initialized = true;

            try
            {
                _logPath = Path.Combine(rootDir, "Logs", "performance_break.jsonl");
                RobustLogger.Initialize(_logPath);

                // Init frame monitor
                SetupMonitorObject();

                if (Prefs.DevMode)
                {
                    // The startup event is written only in developer mode.
                    RobustLogger.Log("foundation", "Performance Sentry Active");
                }

                // Setup Harmony Patches
                Harmony harmony = new Harmony("sentinel.performance.recorder");
                
                // PathFinder.FindPathNow
                var findPathMethod = AccessTools.Method(typeof(PathFinder), "FindPathNow");
                // AccessTools.Method returns null when no such method exists, so a missing target
                // only skips that patch.
                if (findPathMethod != null)
                {
                    // The prefix stores a stopwatch in __state and Harmony passes that same value
                    // to the postfix for the same call.
                    harmony.Patch(findPathMethod,
                        prefix: new HarmonyMethod(typeof(RecorderCore), nameof(Prefix_FindPath)),
                        postfix: new HarmonyMethod(typeof(RecorderCore), nameof(Postfix_FindPath)));
                    Log.Message("[Performance Break] Attached Pathfinding Sentry (FindPathNow).");
                }

                // Job Tracker StartJob
                var startJobMethod = AccessTools.Method(typeof(Verse.AI.Pawn_JobTracker), "StartJob");
                // Only a postfix is used, so the start is counted once StartJob has returned.
                if (startJobMethod != null)
                {
                    harmony.Patch(startJobMethod,
                        postfix: new HarmonyMethod(typeof(RecorderCore), nameof(Postfix_StartJob)));
                    Log.Message("[Performance Break] Attached Job Loop Sentry.");
                }

                Log.Message("[Performance Break] Sentinel Heart Monitor — ONLINE.");
            }
            catch (Exception ex)
            {
                Log.Error("[Performance Break] Recorder failure: " + ex.Message);
            }
        }

        private static void SetupMonitorObject()
        {
            try
            {
                var monitorObj = new GameObject("BreakRecorderPerformanceMonitor");
                monitorObj.AddComponent<PerformanceMonitor>();
                // DontDestroyOnLoad keeps the component alive across scene loads, so its Update
                // runs for the rest of the session.
                UnityEngine.Object.DontDestroyOnLoad(monitorObj);
                Log.Message("[Performance Break] PerformanceMonitor GameObject spawned.");
            }
            catch (Exception ex)
            {
                Log.Error("[Performance Break] Failed to spawn PerformanceMonitor object: " + ex.Message);
            }
        }

        // -- Pathfinding Sentry --
        public static void Prefix_FindPath(out Stopwatch __state)
        {
            __state = Stopwatch.StartNew();
        }

        public static void Postfix_FindPath(Stopwatch __state, IntVec3 start, LocalTargetInfo target)
        {
            // Guard in case no stopwatch was passed in.
            if (__state == null) return;
            __state.Stop();

            long ms = __state.ElapsedMilliseconds;
            // ElapsedMilliseconds is truncated, so a 15.9 ms search reads 15 and is not logged,
            // while a 16 ms one logs duration_ms 16.
            if (ms > 15) // Threshold of 15ms prevents noise
            {
                var metadata = new Dictionary<string, string>
                {
                    { "duration_ms", ms.ToString() },
                    { "start", start.ToString() },
                    { "target", target.ToString() }
                };
                RobustLogger.Log("pathfinding_slow", $"Slow pathfinding: {ms}ms", metadata);
            }
        }

        // -- Job Tracker Sentry --
        public static void Postfix_StartJob(Verse.AI.Pawn_JobTracker __instance, Verse.AI.Job newJob)
        {
            if (__instance == null || newJob == null) return;
            
            try
            {
                // The pawn is read from the tracker's pawn field through Traverse; unspawned pawns
                // are skipped.
                Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
                if (pawn == null || !pawn.Spawned) return;

                // Real time rather than game ticks, so the rate is per wall-clock second whatever
                // the game speed.
                float now = Time.realtimeSinceStartup;
                int pawnId = pawn.thingIDNumber;

                // Each pawn gets one list, keyed by thingIDNumber.
                if (!_pawnJobStartTimes.TryGetValue(pawnId, out var timestamps))
                {
                    timestamps = new List<float>();
                    _pawnJobStartTimes[pawnId] = timestamps;
                }

                timestamps.Add(now);
                // Drops starts older than one second, leaving the starts from the last second
                // including this one.
                timestamps.RemoveAll(t => now - t > 1f);

                // If more than 8 job starts in a single second for one pawn, detect a stall loop
                if (timestamps.Count > 8)
                {
                    // A ninth start within one second triggers this; e.g. starts at 0.0, 0.1 … 0.8
                    // s give a count of 9.
                    var metadata = new Dictionary<string, string>
                    {
                        { "pawn", pawn.Name != null ? pawn.Name.ToStringShort : $"Pawn {pawnId}" },
                        { "job_def", newJob.def.defName },
                        { "job_count_1s", timestamps.Count.ToString() }
                    };
                    RobustLogger.Log("job_tracker_stall", $"Job loop detected on {metadata["pawn"]} ({timestamps.Count} jobs/sec)", metadata);
                    timestamps.Clear(); // Reset to avoid spamming logs
                }
            }
            catch { }
        }

        /// <summary>
        /// Per-pawn job start times, keyed by thingIDNumber; after each update a list holds only
        /// the last second of starts.
        /// </summary>
        private static readonly Dictionary<int, List<float>> _pawnJobStartTimes = 
            new Dictionary<int, List<float>>();
    }

    /// <summary>
    /// Frames and ticks are counted between one-second reports, while the heap size is compared
    /// from frame to frame.
    /// </summary>
    public class PerformanceMonitor : MonoBehaviour
    {
        private float _lastIntervalTime;
        private int _framesCount;
        private int _ticksCount;
        private int _lastTicksGame;
        private long _lastMemory;

        private void Start()
        {
            _lastIntervalTime = Time.realtimeSinceStartup;
            _framesCount = 0;
            _ticksCount = 0;
            // The tick baseline is 0 when no game is running.
            _lastTicksGame = Current.ProgramState == ProgramState.Playing && Find.TickManager != null ? Find.TickManager.TicksGame : 0;
            _lastMemory = GC.GetTotalMemory(false);
        }

        private void Update()
        {
            _framesCount++;

            // 1. Check for frame spikes ( > 100ms )
            float delta = Time.unscaledDeltaTime;
            // unscaledDeltaTime ignores time scaling; over 0.1 s means a frame longer than 100 ms,
            // e.g. 0.25 logs duration_ms 250.
            if (delta > 0.1f)
            {
                var metadata = new Dictionary<string, string>
                {
                    { "duration_ms", (delta * 1000f).ToString("F0") },
                    { "pawn_count", (Current.ProgramState == ProgramState.Playing && Find.CurrentMap != null) ? Find.CurrentMap.mapPawns.AllPawnsCount.ToString() : "0" }
                };
                RobustLogger.Log("frame_spike", $"Frame spike detected: {delta * 1000f:F0}ms", metadata);
            }

            // 2. Check for GC spikes (significant memory drop)
            long currentMemory = GC.GetTotalMemory(false);
            // A drop of more than 10 MB since the previous frame counts, e.g. 300 MB to 280 MB
            // logs memory_freed 20 MB; integer division floors the MB figure.
            if (currentMemory < _lastMemory - 10 * 1024 * 1024) // 10MB drops
            {
                var metadata = new Dictionary<string, string>
                {
                    { "memory_freed", ((_lastMemory - currentMemory) / 1024 / 1024).ToString() + " MB" },
                    { "frame_time_ms", (delta * 1000f).ToString("F0") }
                };
                RobustLogger.Log("gc_spike", "Garbage collector freed: " + metadata["memory_freed"], metadata);
            }
            // Updated every frame, so only a drop between two consecutive frames is reported, not
            // a gradual decline.
            _lastMemory = currentMemory;

            // 3. Count game ticks
            if (Current.ProgramState == ProgramState.Playing && Find.TickManager != null)
            {
                int currentTicks = Find.TickManager.TicksGame;
                // If TicksGame went backwards, this frame adds nothing and the baseline simply
                // resets.
                if (currentTicks >= _lastTicksGame)
                {
                    _ticksCount += (currentTicks - _lastTicksGame);
                }
                _lastTicksGame = currentTicks;
            }

            // 4. Periodic Vitals Check (once every 1.0s)
            float now = Time.realtimeSinceStartup;
            float elapsed = now - _lastIntervalTime;
            // Fires on the first frame at or after one second, so elapsed is usually a little over
            // 1; e.g. 58 frames in 1.02 s gives fps 56.9.
            if (elapsed >= 1.0f)
            {
                float realFps = _framesCount / elapsed;
                float realTps = _ticksCount / elapsed;

                // Any speed not listed below, such as paused, leaves target_tps at 0.
                float targetTps = 0f;
                if (Current.ProgramState == ProgramState.Playing && Find.TickManager != null)
                {
                    var speed = Find.TickManager.CurTimeSpeed;
                    if (speed == TimeSpeed.Normal) targetTps = 60f;
                    else if (speed == TimeSpeed.Fast) targetTps = 180f;
                    else if (speed == TimeSpeed.Superfast) targetTps = 360f;
                    else if (speed == TimeSpeed.Ultrafast) targetTps = 900f;
                }

                long privateMemoryBytes = 0;
                // Holds the process's private memory size; if the read fails or gives 0, the
                // private_memory_mb key is left out.
                try { using (var process = Process.GetCurrentProcess()) privateMemoryBytes = process.PrivateMemorySize64; } catch { }

                var metadata = new Dictionary<string, string>
                {
                    { "fps", realFps.ToString("F1") },
                    { "tps", realTps.ToString("F1") },
                    { "target_tps", targetTps.ToString("F0") },
                    { "heap_memory_mb", (currentMemory / 1024 / 1024).ToString() }
                };
                if (privateMemoryBytes > 0)
                {
                    metadata["private_memory_mb"] = (privateMemoryBytes / 1024 / 1024).ToString();
                }

                RobustLogger.Log("performance_pulse", $"FPS: {realFps:F1} | TPS: {realTps:F1}", metadata);

                // The counters and interval start reset together so the next report covers only
                // the next interval.
                _framesCount = 0;
                _ticksCount = 0;
                _lastIntervalTime = now;
            }
        }
    }
}
