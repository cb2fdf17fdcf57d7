/*
 * Does what the game does with this mod: lists the checkout's mod folder as active, constructs the
 * Verse.Mod subclasses of its dll, runs its [StaticConstructorOnStartup] classes, then plays about
 * two seconds of frames on a small map and prints the records they caused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using Verse;
using Verse.AI;

// Walks up from the binary's directory to the first folder that holds About/About.xml, which is
// taken as the mod's root.
string modDir = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modDir, "About", "About.xml"))) modDir = Path.GetDirectoryName(modDir);
string logPath = Path.Combine(modDir, "Logs", "performance_break.jsonl");
// Remembers how long the log already is, or 0 when there is none, so that only the records this
// run appends are printed at the end.
long logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

Prefs.DevMode = true;
// The folder is listed as active before any of the mod's types run, so a lookup by the packageId
// in About.xml finds it.
ModLister.AddActiveMod(modDir);
var modTypes = Assembly.LoadFrom(Path.Combine(modDir, "Assemblies", "PerformanceBreakRecorder.dll")).GetTypes();
foreach (var type in modTypes.Where(t => t.IsSubclassOf(typeof(Mod))))
    Activator.CreateInstance(type, new ModContentPack(modDir));
// The static constructors run after the Mod subclasses are constructed, as in the game.
foreach (var type in modTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
    RuntimeHelpers.RunClassConstructor(type.TypeHandle);

Current.ProgramState = ProgramState.Playing;
Find.TickManager = new TickManager { CurTimeSpeed = TimeSpeed.Normal };
Find.CurrentMap = new Map(30);
for (int id = 1; id <= 3; id++)
    Find.CurrentMap.mapPawns.AllPawns.Add(new Pawn { thingIDNumber = id, Name = new Name("Colonist " + id), Spawned = true });
// A 3000 × 3000 map makes the breadth-first search fill a nine-million-entry array and walk most
// of those cells, so this search is slow.
var largeMap = new Map(3000);
byte[] largeAllocation = null;

var frameClock = Stopwatch.StartNew();
// realtimeSinceStartup advances only through Time.Frame, by the measured length of each pass. Each
// pass sleeps at least 15 ms, so there are at most about 133 frames.
for (int frame = 0; Time.realtimeSinceStartup < 2f; frame++)
{
    Find.TickManager.TicksGame++;
    if (frame == 5) Find.CurrentMap.pathFinder.FindPathNow(new IntVec3(0, 0, 0), new LocalTargetInfo(new IntVec3(29, 0, 29)));
    if (frame == 10) largeMap.pathFinder.FindPathNow(new IntVec3(0, 0, 0), new LocalTargetInfo(new IntVec3(2999, 0, 2999)));
    if (frame == 15)
        for (int i = 0; i < 9; i++) Find.CurrentMap.mapPawns.AllPawns[0].jobs.StartJob(new Job { def = new JobDef { defName = "Wait" } });
    // Together with the 15 ms sleep below, this frame measures about 165 ms.
    if (frame == 20) Thread.Sleep(150);
    if (frame == 25) largeAllocation = new byte[64 * 1024 * 1024];
    // KeepAlive keeps the 64 MiB array reachable until after the frame-25 step; dropping it then
    // and collecting shrinks the heap between two frames.
    if (frame == 26) { GC.KeepAlive(largeAllocation); largeAllocation = null; GC.Collect(); }
    Thread.Sleep(15);
    // Passes the real time since the last Restart, so a frame's length includes that pass's work
    // and sleeps.
    Time.Frame((float)frameClock.Elapsed.TotalSeconds);
    frameClock.Restart();
}

// Gives the recorder time to write the records of the last frames before the log is read.
Thread.Sleep(500);
// ReadWrite sharing lets the log be opened while it may still be open for writing.
using var log = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
log.Seek(logStart, SeekOrigin.Begin);
Console.Write(new StreamReader(log).ReadToEnd());
