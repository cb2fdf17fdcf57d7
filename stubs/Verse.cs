/*
 * Stand-in for the game's mod API (namespace Verse): the members the mod uses, plus the host's part
 * it needs (the list of active mods, the game's state, the map, its pawns and path search). It holds
 * what the host sets and does no more than the mod's calls need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Verse
{
    public abstract class Mod
    {
        public Mod(ModContentPack content) { }
    }

    public class ModContentPack
    {
        public readonly string RootDir;

        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class ModMetaData
    {
        public readonly string RootDir;
        public readonly string PackageId;

        /// <summary>
        /// A mod folder, identified by the packageId of its About/About.xml.
        /// </summary>
        public ModMetaData(string rootDir)
        {
            RootDir = rootDir;
            PackageId = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root.Element("packageId").Value;
        }
    }

    public static class ModLister
    {
        private static readonly List<ModMetaData> _activeMods = new List<ModMetaData>();

        public static void AddActiveMod(string rootDir)
        {
            _activeMods.Add(new ModMetaData(rootDir));
        }

        /// <summary>
        /// The active mod with that packageId, ignoring case, or null when none is active.
        /// </summary>
        public static ModMetaData GetActiveModWithIdentifier(string identifier, bool ignorePostfix)
        {
            return _activeMods.Find(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Prefs
    {
        public static bool DevMode;
    }

    public static class Log
    {
        public static void Message(string text) { Console.WriteLine(text); }
        public static void Warning(string text) { Console.WriteLine("Warning: " + text); }
        public static void Error(string text) { Console.Error.WriteLine("Error: " + text); }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState;
    }

    public enum TimeSpeed { Paused, Normal, Fast, Superfast, Ultrafast }

    public class TickManager
    {
        public int TicksGame;
        public TimeSpeed CurTimeSpeed;
    }

    public static class Find
    {
        public static TickManager TickManager;
        public static Map CurrentMap;
    }

    public class Map
    {
        /// <summary>
        /// The map is a square of Size × Size cells, x and z from 0 to Size - 1.
        /// </summary>
        public readonly int Size;
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly PathFinder pathFinder;

        public Map(int size)
        {
            Size = size;
            pathFinder = new PathFinder(this);
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawns = new List<Pawn>();

        public int AllPawnsCount { get { return AllPawns.Count; } }
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct LocalTargetInfo
    {
        public readonly IntVec3 Cell;

        public LocalTargetInfo(IntVec3 cell) { Cell = cell; }

        public override string ToString() { return Cell.ToString(); }
    }

    public class PathFinder
    {
        private readonly Map _map;

        public PathFinder(Map map) { _map = map; }

        /// <summary>
        /// Breadth-first search over the map's cells from start to the target's cell; returns the
        /// cells of the path from start to target, or null when the target is off the map.
        /// </summary>
        public List<IntVec3> FindPathNow(IntVec3 start, LocalTargetInfo target)
        {
            int size = _map.Size;
            int from = start.z * size + start.x, to = target.Cell.z * size + target.Cell.x;
            var cameFrom = new int[size * size];
            for (int i = 0; i < cameFrom.Length; i++) cameFrom[i] = -1;
            var queue = new Queue<int>();
            cameFrom[from] = from;
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                if (cell == to)
                {
                    var path = new List<IntVec3>();
                    for (int c = to; c != from; c = cameFrom[c]) path.Add(new IntVec3(c % size, 0, c / size));
                    path.Add(start);
                    path.Reverse();
                    return path;
                }
                int x = cell % size, z = cell / size;
                if (x > 0) Visit(cameFrom, queue, cell, cell - 1);
                if (x < size - 1) Visit(cameFrom, queue, cell, cell + 1);
                if (z > 0) Visit(cameFrom, queue, cell, cell - size);
                if (z < size - 1) Visit(cameFrom, queue, cell, cell + size);
            }
            return null;
        }

        private static void Visit(int[] cameFrom, Queue<int> queue, int cell, int next)
        {
            if (cameFrom[next] != -1) return;
            cameFrom[next] = cell;
            queue.Enqueue(next);
        }
    }

    public class Name
    {
        public readonly string ToStringShort;

        public Name(string shortName) { ToStringShort = shortName; }
    }

    public class Pawn
    {
        public int thingIDNumber;
        public Name Name;
        public bool Spawned;
        public readonly Verse.AI.Pawn_JobTracker jobs;

        public Pawn() { jobs = new Verse.AI.Pawn_JobTracker(this); }
    }
}
