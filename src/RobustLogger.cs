/*
 * Turns events into single-line JSON records and writes them to a file on a background thread.
 * Callers build a record in Log and push it onto a shared queue under a lock, pulsing the writer.
 * The writer thread drains the whole queue in one locked step, then rotates the file if it has
 * grown past the size limit and appends the batch outside the lock. Initialize sets the path,
 * creates the directory and starts the writer; records logged before it runs stay queued until the
 * writer starts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using Verse;

namespace PerformanceBreakRecorder
{
    public static class RobustLogger
    {
        /// <summary>
        /// Pending records, shared between Log callers and the writer thread; every access goes
        /// through _lock.
        /// </summary>
        private static readonly Queue<string> _logQueue = new Queue<string>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Volatile so the writer thread sees a change made on another thread.
        /// </summary>
        private static volatile bool _running = true;
        private static string _logPath;
        private static Thread _writerThread;
        /// <summary>
        /// Rotation threshold in bytes: 10 × 1024 × 1024.
        /// </summary>
        private static readonly long MaxFileSize = 10485760; // 10MB
        /// <summary>
        /// Highest backup suffix kept: with 3, files .1 to .3 exist and the oldest is overwritten
        /// on each rotation.
        /// </summary>
        private static readonly int MaxBackups = 3;

        /// <summary>
        /// Initializes the background writer thread and logs directory.
        /// </summary>
        public static void Initialize(string logFilePath)
        {
            _logPath = logFilePath;
            string dir = Path.GetDirectoryName(_logPath);
            // Creating the folder up front lets the first append succeed.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Initial rotation check
            RotateIfNeeded();

            // Start background writer thread
            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal, // Lower priority to avoid impacting game frame rate
                Name = "RobustLogger-" + Path.GetFileNameWithoutExtension(logFilePath)
            };
            // As a background thread it does not keep the process alive at exit.
            _writerThread.Start();
        }

        /// <summary>
        /// Logs a structured event in valid JSON format to the queue.
        /// </summary>
        public static void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            // Check if logging is disabled in menu settings
            if (!GetMenuSetting("breakRecorderPerformance", true))
            {
                // When the menu setting is off, the event is dropped before any formatting work.
                return;
            }

            var sb = new StringBuilder();
            sb.Append("{");
            // The "o" format gives an ISO 8601 round-trip string, which needs no escaping.
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o"));
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type));
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message));

            // Standard runtime metadata
            int ticks = -1;
            // Defaults written when no game is being played: tick -1, state MainMenu, speed None,
            // pawns 0.
            string state = "MainMenu";
            string speed = "None";
            int pawnCount = 0;

            // Any exception while reading game state is swallowed, keeping whatever values were
            // read so far, so the event is still logged.
            try
            {
                if (Current.ProgramState == ProgramState.Playing)
                {
                    state = "Playing";
                    ticks = Find.TickManager != null ? Find.TickManager.TicksGame : -1;
                    speed = Find.TickManager != null ? Find.TickManager.CurTimeSpeed.ToString() : "Unknown";
                    if (Find.CurrentMap != null && Find.CurrentMap.mapPawns != null)
                    {
                        pawnCount = Find.CurrentMap.mapPawns.AllPawnsCount;
                    }
                }
            }
            catch { }

            // tick and pawns are written as bare JSON numbers; state and speed come from fixed
            // strings or enum names, so they are not escaped.
            sb.AppendFormat(",\"tick\":{0}", ticks);
            sb.AppendFormat(",\"state\":\"{0}\"", state);
            sb.AppendFormat(",\"speed\":\"{0}\"", speed);
            sb.AppendFormat(",\"pawns\":{0}", pawnCount);

            // A null or empty dictionary adds no meta key at all, rather than an empty object.
            if (customMetadata != null && customMetadata.Count > 0)
            {
                sb.Append(",\"meta\":{");
                int count = 0;
                foreach (var kvp in customMetadata)
                {
                    // A comma goes before every entry except the first, so there is no trailing
                    // comma.
                    if (count > 0) sb.Append(",");
                    sb.AppendFormat("\"{0}\":\"{1}\"", EscapeJson(kvp.Key), EscapeJson(kvp.Value));
                    count++;
                }
                sb.Append("}");
            }

            // The newline makes each record one line of the JSON-lines file, since the writer
            // joins records with no separator.
            sb.Append("}\n");

            lock (_lock)
            {
                _logQueue.Enqueue(sb.ToString());
                // Pulse wakes the writer if it is waiting in Monitor.Wait, so the record is
                // written without waiting out the one-second timeout.
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// Backslashes are escaped first so those added for quotes and control characters are not
        /// doubled again; e.g. a"b becomes a\"b. Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }

        /// <summary>
        /// Called at startup and before each batch write; nothing happens while the file is missing
        /// or under MaxFileSize.
        /// </summary>
        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(_logPath)) return;

                var fileInfo = new FileInfo(_logPath);
                if (fileInfo.Length < MaxFileSize) return;

                // Shift old backups
                for (int i = MaxBackups - 1; i >= 1; i--)
                {
                    // With MaxBackups 3 the loop runs i = 2 then 1: .2 replaces .3, then .1
                    // becomes .2. Going from high to low means no backup is overwritten before it
                    // has been shifted.
                    string src = string.Format("{0}.{1}", _logPath, i);
                    string dst = string.Format("{0}.{1}", _logPath, i + 1);
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                }

                // Move current log to backup 1
                string firstBackup = _logPath + ".1";
                if (File.Exists(firstBackup)) File.Delete(firstBackup);
                // The next append then creates a fresh log file.
                File.Move(_logPath, firstBackup);
            }
            catch (Exception ex)
            {
                // A failed rotation is only reported; the batch write that follows still runs.
                Verse.Log.Warning("RobustLogger rotation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writer loop. It waits on _lock with a one-second timeout, so _running is rechecked at
        /// least once a second even without a pulse, then moves every queued record into a local
        /// batch while holding the lock. File work happens after the lock is released so Log
        /// callers never wait on disk I/O.
        /// </summary>
        private static void ProcessQueue()
        {
            var batch = new List<string>();

            while (_running)
            {
                lock (_lock)
                {
                    while (_logQueue.Count == 0 && _running)
                    {
                        Monitor.Wait(_lock, 1000);
                    }

                    // Exits only once stopped and the queue is empty, so records queued before a
                    // stop are still written.
                    if (!_running && _logQueue.Count == 0) return;

                    while (_logQueue.Count > 0)
                    {
                        batch.Add(_logQueue.Dequeue());
                    }
                }

                if (batch.Count > 0)
                {
                    try
                    {
                        RotateIfNeeded();
                        // Records already end in a newline, so joining with an empty separator
                        // gives one line per record, written in a single append.
                        string combined = string.Join("", batch.ToArray());
                        File.AppendAllText(_logPath, combined);
                    }
                    catch
                    {
                        // Silently drop corrupted/locked log lines to protect game performance
                    }
                    // The batch is cleared whether or not the write succeeded, so a failed batch
                    // is not retried.
                    batch.Clear();
                }
            }
        }

        /// <summary>
        /// Reads a bool field by name from the static settings object of a type found by name
        /// through Harmony's AccessTools. If any lookup finds nothing, or any step throws, such as
        /// the field not holding a bool, defaultValue is returned.
        /// </summary>
        private static bool GetMenuSetting(string fieldName, bool defaultValue)
        {
            try
            {
                var menuModType = HarmonyLib.AccessTools.TypeByName("UtilityFrameworkMenu.MenuMod");
                if (menuModType != null)
                {
                    var settingsField = HarmonyLib.AccessTools.Field(menuModType, "settings");
                    if (settingsField != null)
                    {
                        var settingsInstance = settingsField.GetValue(null);
                        if (settingsInstance != null)
                        {
                            var targetField = HarmonyLib.AccessTools.Field(settingsInstance.GetType(), fieldName);
                            if (targetField != null)
                            {
                                return (bool)targetField.GetValue(settingsInstance);
                            }
                        }
                    }
                }
            }
            catch { }
            return defaultValue;
        }
    }
}
