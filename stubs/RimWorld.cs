// A stand-in for RimWorld's RimWorld namespace, not the game: skills, interactions, relations, tending,
// arrests, stats, thoughts, the main tab and the job drivers the mod patches, each doing its plain job.
// Patched methods are kept from inlining so a patch always runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    /// <summary>
    /// Marks a class whose static def fields are filled by name once the defs are loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef PositiveEvent;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef WorkSpeedGlobal;
        public static StatDef MeleeHitChance;
        public static StatDef MeleeDodgeChance;
        public static StatDef ShootingAccuracyPawn;
    }

    public static class StatExtension
    {
        /// <summary>
        /// Returns the stat's default base value for every thing; the game computes the value from
        /// the thing's own stats and modifiers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetStatValue(this Thing thing, StatDef stat) => stat.defaultBaseValue;
    }

    public class SkillDef : Def
    {
    }

    public class SkillRecord
    {
        private readonly Pawn pawn;
        public readonly SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;

        public SkillRecord(Pawn pawn, SkillDef def)
        {
            this.pawn = pawn;
            this.def = def;
        }

        public Pawn Pawn => pawn;
        public int Level => levelInt;

        /// <summary>
        /// Only adds to xpSinceLastLevel and ignores direct, so levels never change here; the game
        /// levels the skill up as experience passes each threshold.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Learn(float xp, bool direct = false)
        {
            xpSinceLastLevel += xp;
        }
    }

    public class Pawn_SkillTracker
    {
        private readonly Pawn pawn;
        public readonly List<SkillRecord> skills = new List<SkillRecord>();

        public Pawn_SkillTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// Adds a record on first request, and the tracker starts with none; the game's tracker
        /// holds a record for every skill from the start.
        /// </summary>
        public SkillRecord GetSkill(SkillDef def)
        {
            SkillRecord record = skills.FirstOrDefault(skill => skill.def == def);
            if (record == null)
            {
                record = new SkillRecord(pawn, def);
                skills.Add(record);
            }
            return record;
        }
    }

    public class PrisonerInteractionModeDef : Def
    {
    }

    public class Pawn_GuestTracker
    {
        public PrisonerInteractionModeDef interactionMode;
    }

    public class InteractionDef : Def
    {
        public Type workerClass = typeof(InteractionWorker);
        private InteractionWorker worker;

        public InteractionWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (InteractionWorker)Activator.CreateInstance(workerClass);
                    worker.interaction = this;
                }
                return worker;
            }
        }
    }

    public class InteractionWorker
    {
        public InteractionDef interaction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Interacted(Pawn initiator, Pawn recipient)
        {
        }
    }

    public class InteractionWorker_Chitchat : InteractionWorker { }
    public class InteractionWorker_DeepTalk : InteractionWorker { }
    public class InteractionWorker_Insult : InteractionWorker { }
    public class InteractionWorker_Slight : InteractionWorker { }
    public class InteractionWorker_RomanceAttempt : InteractionWorker { }
    public class InteractionWorker_Rebuff : InteractionWorker { }
    public class InteractionWorker_Breakup : InteractionWorker { }
    public class InteractionWorker_Divorce : InteractionWorker { }

    public class PawnRelationDef : Def
    {
        public bool reflexive;
        public bool familyByBloodRelation;

        /// <summary>
        /// Returns the plain label whatever the gender; the game uses the female label for a female
        /// pawn where one is set.
        /// </summary>
        public string GetGenderSpecificLabel(Pawn pawn) => label;
    }

    [DefOf]
    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Bond;
        public static PawnRelationDef Lover;
        public static PawnRelationDef Fiance;
        public static PawnRelationDef Spouse;
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    /// <summary>
    /// Holds the pawn's direct relations (a reflexive one on both pawns) and the opinions the game holds
    /// of other pawns, within -100..100.
    /// </summary>
    public class Pawn_RelationsTracker
    {
        private readonly Pawn pawn;
        public readonly List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();
        public readonly Dictionary<Pawn, int> opinions = new Dictionary<Pawn, int>();

        public Pawn_RelationsTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// Reads a stored number, or 0 for a pawn with none; the game works the opinion out from
        /// the pawn's social thoughts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OpinionOf(Pawn other)
        {
            return opinions.TryGetValue(other, out int opinion) ? Mathf.Clamp(opinion, -100, 100) : 0;
        }

        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = otherPawn });
            if (def.reflexive)
            {
                otherPawn.relations.DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = pawn });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            DirectRelations.RemoveAll(relation => relation.def == def && relation.otherPawn == otherPawn);
            if (def.reflexive)
            {
                otherPawn.relations.DirectRelations.RemoveAll(relation => relation.def == def && relation.otherPawn == pawn);
            }
        }

        public Pawn GetFirstDirectRelationPawn(PawnRelationDef def, Predicate<Pawn> predicate = null)
        {
            return DirectRelations.FirstOrDefault(relation => relation.def == def && (predicate == null || predicate(relation.otherPawn)))?.otherPawn;
        }
    }

    public static class PawnRelationUtility
    {
        /// <summary>
        /// Lists only direct relations; the game also returns implied ones, such as siblings found
        /// through shared parents.
        /// </summary>
        public static IEnumerable<PawnRelationDef> GetRelations(this Pawn me, Pawn other)
        {
            return me.relations.DirectRelations.Where(relation => relation.otherPawn == other).Select(relation => relation.def).Distinct();
        }
    }

    public static class TendUtility
    {
        /// <summary>
        /// Adds 10 HitPoints, up to 100; the game tends the patient's injuries and illnesses
        /// instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoTend(Pawn doctor, Pawn patient)
        {
            patient.HitPoints = Math.Min(100, patient.HitPoints + 10);
        }
    }

    public static class CaptureUtility
    {
        /// <summary>
        /// A pawn in a mental state resists the arrest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckAcceptArrest(Pawn arrester, Pawn pawn)
        {
            return !pawn.InMentalState;
        }
    }

    public static class FilthMaker
    {
        public static bool CanMakeFilth(IntVec3 cell, Map map, ThingDef filthDef) => cell.Standable(map);

        public static bool TryMakeFilth(IntVec3 cell, Map map, ThingDef filthDef)
        {
            if (!CanMakeFilth(cell, map, filthDef))
            {
                return false;
            }
            GenSpawn.Spawn(ThingMaker.MakeThing(filthDef), cell, map);
            return true;
        }
    }

    public struct ThoughtState
    {
        public readonly int StageIndex;

        private ThoughtState(int stageIndex)
        {
            StageIndex = stageIndex;
        }

        public bool Active => StageIndex >= 0;
        public static ThoughtState Inactive => new ThoughtState(-1);
        public static ThoughtState ActiveDefault => new ThoughtState(0);
        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState(stageIndex);
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;

        public ThoughtWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (ThoughtWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public abstract class ThoughtWorker
    {
        public ThoughtDef def;

        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);

        protected abstract ThoughtState CurrentStateInternal(Pawn p);
    }

    public abstract class MainTabWindow : Window
    {
        public virtual Vector2 RequestedTabSize => new Vector2(1010f, 684f);
    }

    public static class PortraitsCache
    {
        private static readonly Texture Portrait = new Texture();

        /// <summary>
        /// Returns the same texture for every pawn, size and rotation; the game renders each pawn's
        /// own portrait.
        /// </summary>
        public static Texture Get(Pawn pawn, Vector2 size, Rot4 rotation) => Portrait;
    }

    /// <summary>
    /// Each driver here yields OneToil(), not the job's own steps as in the game.
    /// </summary>
    public class JobDriver_Feed : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_FoodFeedPatient : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_CarryDownedPawn : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_TakeToBed : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_MarryAdjacentPawn : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ChatWithPrisoner : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ConvertPrisoner : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_EnslaveOrReduceWillPrisoner : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_Execute : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ExecuteGuiltyColonist : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_ExecuteSlave : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_BabyPlay : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_FeedBaby : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_BottleFeedBaby : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_Breastfeed : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
    public class JobDriver_BringBabyToSafety : JobDriver { [MethodImpl(MethodImplOptions.NoInlining)] protected override IEnumerable<Toil> MakeNewToils() => OneToil(); }
}
