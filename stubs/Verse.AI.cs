/*
 * Stand-in for the game's job API (namespace Verse.AI): a pawn's job tracker and its jobs, with the
 * members the mod uses.
 */
using System.Runtime.CompilerServices;

namespace Verse.AI
{
    public class JobDef
    {
        public string defName;
    }

    public class Job
    {
        public JobDef def;
    }

    public class Pawn_JobTracker
    {
        protected Pawn pawn;
        public Job curJob;

        public Pawn_JobTracker(Pawn newPawn) { pawn = newPawn; }

        // Not inlined, so that a Harmony patch on it is reached from every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartJob(Job newJob)
        {
            curJob = newJob;
        }
    }
}
