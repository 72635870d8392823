// A stand-in for RimWorld's Verse.AI namespace, not the game: jobs, their drivers and the job tracker that
// starts them. Each driver builds its toils in MakeNewToils, kept from inlining so a patch always runs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System;

namespace Verse.AI
{
    public class Toil
    {
    }

    public class Job
    {
        public readonly JobDef def;
        public readonly LocalTargetInfo targetA;
        public readonly LocalTargetInfo targetB;
        public readonly LocalTargetInfo targetC;

        public Job(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB = default, LocalTargetInfo targetC = default)
        {
            this.def = def;
            this.targetA = targetA;
            this.targetB = targetB;
            this.targetC = targetC;
        }
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        public List<Toil> toils;

        public void SetupToils()
        {
            toils = MakeNewToils().ToList();
        }

        protected abstract IEnumerable<Toil> MakeNewToils();

        protected static IEnumerable<Toil> OneToil() => new[] { new Toil() };
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void StartJob(Job newJob)
        {
            curJob = newJob;
            // The driver is dropped once SetupToils returns and none of its toils ever runs, while
            // the game's tracker keeps it as curDriver and then drives its toils.
            JobDriver driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            driver.SetupToils();
        }
    }

    public class JobDriver_HaulToCell : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ReleasePrisoner : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_EmancipateSlave : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
}
