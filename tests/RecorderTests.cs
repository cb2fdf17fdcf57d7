/*
 * Checks what the recorder writes, one behaviour per test. All tests share one RecorderFixture
 * through the "recorder" collection, so the mod starts once per process. Each test runs its action
 * inside _recorder.Records, which returns only the records between two markers, and then filters
 * them by their "s" type. Tests that change static game state (time speed, program state, menu
 * settings) set it back, because every test sees the same statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using UtilityFrameworkMenu;
using Verse;
using Verse.AI;
using Xunit;

namespace PerformanceBreakRecorder.Tests
{
    /// <summary>
    /// xUnit builds the fixture once for this collection and runs the collection's tests one at a
    /// time, so changes to shared statics cannot overlap.
    /// </summary>
    [Collection("recorder")]
    public class RecorderTests
    {
        private readonly RecorderFixture _recorder;

        public RecorderTests(RecorderFixture recorder) { _recorder = recorder; }

        private static List<JsonElement> OfType(List<JsonElement> records, string type) =>
            records.Where(r => r.GetProperty("s").GetString() == type).ToList();

        /// <summary>
        /// Meta values are compared as strings, so numbers are checked as text such as "250".
        /// </summary>
        private static string Meta(JsonElement record, string key) => record.GetProperty("meta").GetProperty(key).GetString();

        [Fact]
        public void StartWritesTheLogInTheModFolderPatchesAndRunsTheMonitor()
        {
            Assert.True(File.Exists(Path.Combine(_recorder.ModDir, "Logs", "performance_break.jsonl")));
            Assert.Single(OfType(_recorder.StartRecords, "foundation"));
            var findPath = Harmony.GetPatchInfo(AccessTools.Method(typeof(PathFinder), "FindPathNow"));
            // The path search may be patched by a prefix or a postfix, so the owner id is searched
            // among both.
            Assert.Contains("sentinel.performance.recorder", findPath.Prefixes.Concat(findPath.Postfixes).Select(p => p.owner));
            Assert.Contains("sentinel.performance.recorder", Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn_JobTracker), "StartJob")).Postfixes.Select(p => p.owner));
            // A 0.5 s frame is expected to give exactly one frame_spike, which shows that a live
            // component's Update runs on Time.Frame.
            Assert.Single(OfType(_recorder.Records(() => Time.Frame(0.5f)), "frame_spike"));
        }

        [Fact]
        public void SlowPathSearchIsRecordedAndFastOneIsNot()
        {
            IntVec3 start = new IntVec3(0, 0, 0), farCorner = new IntVec3(2999, 0, 2999);
            // Searching corner to corner on a 3000 × 3000 map visits about nine million cells and
            // should exceed 15 ms. The cells are printed by IntVec3.ToString as "(x, y, z)".
            var slow = OfType(_recorder.Records(() => new Map(3000).pathFinder.FindPathNow(start, new LocalTargetInfo(farCorner))), "pathfinding_slow");
            Assert.Equal("(0, 0, 0)", Meta(Assert.Single(slow), "start"));
            Assert.Equal("(2999, 0, 2999)", Meta(slow[0], "target"));
            Assert.True(int.Parse(Meta(slow[0], "duration_ms")) > 15);
            // A 20 × 20 map has only 400 cells, and that search is expected to leave no record.
            Assert.Empty(OfType(_recorder.Records(() => new Map(20).pathFinder.FindPathNow(start, new LocalTargetInfo(new IntVec3(19, 0, 19)))), "pathfinding_slow"));
        }

        /// <summary>
        /// Starts the given number of "Goto" jobs on the pawn and moves the engine clock forward by
        /// secondsBetween after each start. It returns only the job_tracker_stall records.
        /// </summary>
        private List<JsonElement> StartJobs(Pawn pawn, int starts, float secondsBetween)
        {
            return OfType(_recorder.Records(() =>
            {
                for (int i = 0; i < starts; i++)
                {
                    pawn.jobs.StartJob(new Job { def = new JobDef { defName = "Goto" } });
                    // The clock is set directly, without Time.Frame, so no component's Update runs
                    // in between.
                    Time.realtimeSinceStartup += secondsBetween;
                }
            }), "job_tracker_stall");
        }

        [Fact]
        public void JobLoopIsRecordedForSpawnedPawnWithinOneSecond()
        {
            // Nine starts at one instant give one stall record with a job_count_1s of "9".
            var stall = Assert.Single(StartJobs(new Pawn { thingIDNumber = 101, Name = new Name("Ada"), Spawned = true }, 9, 0f));
            Assert.Equal("Ada", Meta(stall, "pawn"));
            Assert.Equal("Goto", Meta(stall, "job_def"));
            Assert.Equal("9", Meta(stall, "job_count_1s"));

            // With 0.25 s gaps, the nine starts spread over 2 s (8 gaps), and no record is
            // expected.
            Assert.Empty(StartJobs(new Pawn { thingIDNumber = 102, Name = new Name("Bo"), Spawned = true }, 9, 0.25f));
            Assert.Empty(StartJobs(new Pawn { thingIDNumber = 103, Name = new Name("Cy"), Spawned = false }, 9, 0f));
            // A pawn with no Name is expected to be labelled "Pawn " followed by its
            // thingIDNumber.
            Assert.Equal("Pawn 104", Meta(Assert.Single(StartJobs(new Pawn { thingIDNumber = 104, Spawned = true }, 9, 0f)), "pawn"));
        }

        [Fact]
        public void LongFrameIsRecordedWithPawnCountAndShortFrameIsNot()
        {
            // A 0.25 s frame reads as "250" ms; the pawn count of 3 comes from the fixture's map.
            var spike = Assert.Single(OfType(_recorder.Records(() => Time.Frame(0.25f)), "frame_spike"));
            Assert.Equal("250", Meta(spike, "duration_ms"));
            Assert.Equal("3", Meta(spike, "pawn_count"));
            // 0.0625 s (62.5 ms) is exact in a float and is expected to stay below the spike
            // threshold.
            Assert.Empty(OfType(_recorder.Records(() => Time.Frame(0.0625f)), "frame_spike"));
        }

        [Fact]
        public void LargeArrayFreedBetweenFramesIsRecorded()
        {
            var records = _recorder.Records(() =>
            {
                // The 64 MiB array stays reachable through the first frame, then is dropped and
                // collected before the second.
                var large = new byte[64 * 1024 * 1024];
                Time.Frame(0.0625f);
                GC.KeepAlive(large);
                large = null;
                GC.Collect();
                Time.Frame(0.0625f);
            });
            Assert.NotEmpty(OfType(records, "gc_spike"));
        }

        /// <summary>
        /// Sets the speed, runs two 1 s frames so that any pending pulse is emitted, then runs 16
        /// frames of 0.0625 s, exactly 1 s, adding ticksPerFrame ticks in each. It expects exactly
        /// one pulse.
        /// </summary>
        private JsonElement PulseAfterOneSecond(TimeSpeed speed, int ticksPerFrame)
        {
            Find.TickManager.CurTimeSpeed = speed;
            // Two one-second frames end with a pulse, whether or not the monitor had started before.
            Time.Frame(1f);
            Time.Frame(1f);
            var pulses = OfType(_recorder.Records(() =>
            {
                for (int frame = 0; frame < 16; frame++)
                {
                    Find.TickManager.TicksGame += ticksPerFrame;
                    Time.Frame(0.0625f);
                }
            }), "performance_pulse");
            Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
            return Assert.Single(pulses);
        }

        [Fact]
        public void PulseGivesFramesTicksAndTargetForTheSpeed()
        {
            // At Fast with 3 ticks a frame, 16 frames in 1 s give fps 16.0 and 48 ticks give tps
            // 48.0; the expected target for Fast is 180.
            var fast = PulseAfterOneSecond(TimeSpeed.Fast, 3);
            Assert.Equal("16.0", Meta(fast, "fps"));
            Assert.Equal("48.0", Meta(fast, "tps"));
            Assert.Equal("180", Meta(fast, "target_tps"));
            Assert.True(long.Parse(Meta(fast, "heap_memory_mb")) > 0);

            // When paused, no ticks pass, so tps and target_tps are both expected to be zero.
            var paused = PulseAfterOneSecond(TimeSpeed.Paused, 0);
            Assert.Equal("0.0", Meta(paused, "tps"));
            Assert.Equal("0", Meta(paused, "target_tps"));
        }

        [Fact]
        public void RecordsAreJsonLinesThatKeepEscapedText()
        {
            // The text holds a quote, a backslash, a newline, a tab and a carriage return. Each
            // must be escaped for the record to stay on one line and come back unchanged.
            string text = "say \"hi\" C:\\dir\nnext\tcol\rend";
            var record = Assert.Single(OfType(_recorder.Records(() =>
                RobustLogger.Log("escape_test", text, new Dictionary<string, string> { { "key \"q\"", text } })), "escape_test"));
            Assert.Equal(text, record.GetProperty("m").GetString());
            Assert.Equal(text, Meta(record, "key \"q\""));
            // Every line of the whole log, not only this record, must parse as JSON.
            Assert.All(File.ReadAllLines(_recorder.LogPath), line => JsonDocument.Parse(line));
        }

        [Fact]
        public void RecordsCarryTheGameStateOrTheMenuDefaults()
        {
            Find.TickManager.TicksGame = 1234;
            Find.TickManager.CurTimeSpeed = TimeSpeed.Superfast;
            var playing = Assert.Single(OfType(_recorder.Records(() => RobustLogger.Log("context_test", "playing")), "context_test"));
            Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
            Assert.Equal(1234, playing.GetProperty("tick").GetInt32());
            Assert.Equal("Playing", playing.GetProperty("state").GetString());
            Assert.Equal("Superfast", playing.GetProperty("speed").GetString());
            Assert.Equal(3, playing.GetProperty("pawns").GetInt32());

            // In the Entry state, records are expected to carry the menu defaults: tick -1, speed
            // None and 0 pawns.
            Current.ProgramState = ProgramState.Entry;
            var menu = Assert.Single(OfType(_recorder.Records(() => RobustLogger.Log("context_test", "menu")), "context_test"));
            // The state is set back before the asserts, so a failing assert still leaves the game
            // Playing for the other tests.
            Current.ProgramState = ProgramState.Playing;
            Assert.Equal(-1, menu.GetProperty("tick").GetInt32());
            Assert.Equal("MainMenu", menu.GetProperty("state").GetString());
            Assert.Equal("None", menu.GetProperty("speed").GetString());
            Assert.Equal(0, menu.GetProperty("pawns").GetInt32());
        }

        [Fact]
        public void FullLogRotatesIntoBackupsAndStartsFresh()
        {
            string log = _recorder.LogPath;
            // Waits until the writer has caught up, so the backups and the grown file below are
            // not raced by pending writes.
            _recorder.Records(() => { });
            File.WriteAllText(log + ".1", "first backup");
            File.WriteAllText(log + ".2", "second backup");
            File.WriteAllText(log + ".3", "oldest backup");
            // Grows the log to 10 MiB by setting its length, without writing records.
            using (var grown = new FileStream(log, FileMode.Open)) grown.SetLength(10 * 1024 * 1024);

            // The next write is expected to rotate the files: .2 moves to .3, .1 to .2, the log to
            // .1, and the oldest backup is dropped.
            _recorder.Records(() => { });
            Assert.Equal("second backup", File.ReadAllText(log + ".3"));
            Assert.Equal("first backup", File.ReadAllText(log + ".2"));
            Assert.Equal(10 * 1024 * 1024, new FileInfo(log + ".1").Length);
            // The fresh log holds just the two markers of the Records call above.
            Assert.Equal(2, File.ReadAllLines(log).Length);
        }

        [Fact]
        public void MenuSwitchStopsRecordingAndMissingSettingsKeepItOn()
        {
            var switchedOff = _recorder.Records(() =>
            {
                // The switch is turned back on inside the action, because the end marker must
                // still be written for Records to return.
                MenuMod.settings.breakRecorderPerformance = false;
                RobustLogger.Log("menu_test", "off");
                MenuMod.settings.breakRecorderPerformance = true;
            });
            Assert.Empty(OfType(switchedOff, "menu_test"));

            var settings = MenuMod.settings;
            // With no settings object at all, recording is expected to stay on; the original
            // settings are put back afterwards.
            MenuMod.settings = null;
            var noSettings = _recorder.Records(() => RobustLogger.Log("menu_test", "no settings"));
            MenuMod.settings = settings;
            Assert.Single(OfType(noSettings, "menu_test"));
        }
    }
}
