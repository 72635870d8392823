// A stand-in for two optional mods and a romance add-on, not those mods: only the names the mod looks up,
// each doing a plain job.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using Verse.AI;

namespace LoveyDoveySexWithEuterpe
{
    public static class SexUtilities
    {
        public static int LovinCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyLovinThoughts(Pawn pawn, Pawn partner)
        {
            LovinCount++;
        }
    }
}

namespace Maux36.RimPsyche
{
    /// <summary>
    /// A conversation moves the recipient's opinion of the initiator by OpinionChange.
    /// </summary>
    public class InteractionWorker_StartConversation : InteractionWorker
    {
        public int OpinionChange;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Interacted(Pawn initiator, Pawn recipient)
        {
            recipient.relations.opinions[initiator] = recipient.relations.OpinionOf(initiator) + OpinionChange;
        }
    }
}

namespace RomanceOnTheRim
{
    public class JobDriver_InitiateKiss : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_PillowTalk : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_PlayInstrumentForLover : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_SkygazeTogether : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ShareReading : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ReadTogether : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_SnowballFight : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_StrollTogether : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_SwimTogether : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
}
