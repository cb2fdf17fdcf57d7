using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using PerformanceBreakRecorder;
using Verse;
using Xunit;

namespace PerformanceBreakRecorder.Tests
{
    /// <summary>
    /// The host's start, once per process as in the game: a temporary mod folder is listed as
    /// active, RecorderMod is constructed with it in developer mode, the static constructors run,
    /// and a game is playing on a small map with three pawns.
    /// </summary>
    public class RecorderFixture
    {
        public readonly string ModDir = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N"));
        public string LogPath => Path.Combine(ModDir, "Logs", "performance_break.jsonl");
        public readonly List<JsonElement> StartRecords;

        public RecorderFixture()
        {
            Directory.CreateDirectory(Path.Combine(ModDir, "About"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "About", "About.xml"), Path.Combine(ModDir, "About", "About.xml"));
            Prefs.DevMode = true;
            ModLister.AddActiveMod(ModDir);
            new RecorderMod(new ModContentPack(ModDir));
            RuntimeHelpers.RunClassConstructor(typeof(RecorderCore).TypeHandle);

            Current.ProgramState = ProgramState.Playing;
            Find.TickManager = new TickManager { CurTimeSpeed = TimeSpeed.Normal };
            Find.CurrentMap = new Map(20);
            for (int id = 1; id <= 3; id++) Find.CurrentMap.mapPawns.AllPawns.Add(new Pawn { thingIDNumber = id, Spawned = true });
            Records(() => { });
            StartRecords = ReadLog();
        }

        /// <summary>
        /// The records that act causes: written between two markers, read once the writer thread
        /// has written the second.
        /// </summary>
        public List<JsonElement> Records(Action act)
        {
            string begin = Guid.NewGuid().ToString(), end = Guid.NewGuid().ToString();
            RobustLogger.Log("test_marker", begin);
            act();
            RobustLogger.Log("test_marker", end);
            for (int waited = 0; waited < 100; waited++, Thread.Sleep(50))
            {
                var records = ReadLog();
                int from = records.FindIndex(r => r.GetProperty("m").GetString() == begin);
                int to = records.FindIndex(r => r.GetProperty("m").GetString() == end);
                if (to >= 0) return records.GetRange(from + 1, to - from - 1);
            }
            throw new TimeoutException("The writer did not write the end marker.");
        }

        /// <summary>
        /// Every whole line of the log, parsed.
        /// </summary>
        public List<JsonElement> ReadLog()
        {
            string text = File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
            return text.Split('\n').SkipLast(1).Select(line => JsonDocument.Parse(line).RootElement.Clone()).ToList();
        }
    }

    [CollectionDefinition("recorder")]
    public class RecorderCollection : ICollectionFixture<RecorderFixture> { }
}
