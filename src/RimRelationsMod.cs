/*
 * Hooks RimWorld gameplay through Harmony so that social, caregiving, prisoner, combat and
 * relationship events between pawns become calls on RimRelationsUtility, each passing an actor, a
 * target, a short label and numeric weights. A startup class applies the patches once the game has
 * loaded. Other postfixes feed bond data back into the game: scaled skill learning, work speed and
 * combat stats, vanilla opinion values, and four mood thought workers that read profiles from the
 * shared RimRelationsComponent. SocialMemoryEntry and SocialClimateReport are plain data holders,
 * and the first is written to and read from saves through ExposeData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimRelations
{
    [StaticConstructorOnStartup]
    public static class RimRelationsStartup
    {
        /// <summary>
        /// Runs once at load because of StaticConstructorOnStartup, after defs exist, so patch
        /// targets and DefOf fields can be resolved.
        /// </summary>
        static RimRelationsStartup()
        {
            Harmony harmony = new Harmony("norrador.rimrelations");
            // PatchAll applies every class in this assembly carrying a HarmonyPatch attribute; the
            // optional compatibility patches are applied afterwards with the same Harmony
            // instance.
            harmony.PatchAll();
            RimRelationsOptionalCompat.PatchOptional(harmony);
            Log.Message("[RimRelations] Loaded social bond core.");
        }
    }
    [HarmonyPatch(typeof(SkillRecord), "Learn")]
    public static class SkillRecord_Learn_RimRelationsPatch
    {
        /// <summary>
        /// Changes the xp argument before Learn runs, so the mentor bonus is applied to the amount
        /// actually learned.
        /// </summary>
        public static void Prefix(SkillRecord __instance, ref float xp, bool direct)
        {
            // Zero and negative amounts pass through untouched, so losses are never scaled by a
            // bonus.
            if (__instance == null || __instance.Pawn == null || xp <= 0f) return;
            float mentorBonus = RimRelationsUtility.MentorBonusFor(__instance.Pawn, __instance.def);
            // The bonus is a fraction of the xp: a bonus of 0.25 turns 100 xp into 125.
            if (mentorBonus > 0f) xp *= 1f + mentorBonus;
        }
    }
    /// <summary>
    /// Holds counts and averages over a set of bond profiles, and turns them into one translated
    /// climate label.
    /// </summary>
    public class SocialClimateReport
    {
        public int ProfileCount;
        public int SupportiveBonds;
        public int TenseBonds;
        public float AverageTrust;
        public float AverageRivalry;

        public string Label
        {
            get
            {
                // Checks run in order and the first match wins. Support needs at least two bonds
                // and a strict lead: 3 supportive and 1 tense gives the support label.
                if (SupportiveBonds >= 2 && SupportiveBonds > TenseBonds) return "RR_ClimateSupportCircle".Translate().ToString();
                // A tie goes to strain: 2 supportive and 2 tense fail the strict test above and
                // land here.
                if (TenseBonds >= 2 && TenseBonds >= SupportiveBonds) return "RR_ClimateFactionalStrain".Translate().ToString();
                if (SupportiveBonds == 1 && TenseBonds == 0) return "RR_ClimateOneCloseAlly".Translate().ToString();
                if (TenseBonds == 1 && SupportiveBonds == 0) return "RR_ClimateOneStrainedBond".Translate().ToString();
                // Everything else falls through to mixed, including 0 and 0 and 1 and 1.
                return "RR_ClimateMixed".Translate().ToString();
            }
        }
    }
    [HarmonyPatch(typeof(RimWorld.InteractionWorker), "Interacted")]
    public static class InteractionWorker_Interacted_RimRelationsPatch
    {
        /// <summary>
        /// Runs after an interaction has been carried out and maps it to at most one recorded
        /// social event, since every matched branch returns. Worker type names are checked first;
        /// the interaction def name is only consulted when no type name matched.
        /// </summary>
        public static void Postfix(RimWorld.InteractionWorker __instance, Pawn initiator, Pawn recipient)
        {
            // Self-interactions are ignored so a pawn never records an event about itself.
            if (__instance == null || initiator == null || recipient == null || initiator == recipient) return;
            string typeName = __instance.GetType().Name;
            string defName = InteractionDefName(__instance);
            if (typeName.Contains("Insult"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "insulted me", -1.6f, -1.1f, 0f, 1.8f, -0.5f, 0.8f, 45000);
                return;
            }
            if (typeName.Contains("Slight"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "slighted me", -0.9f, -0.7f, 0f, 0.9f, -0.3f, 0.4f, 45000);
                return;
            }
            if (typeName.Contains("Chitchat"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "chatted with me", 0.4f, 0.4f, 0f, -0.2f, 0.1f, -0.1f, GenDate.TicksPerDay / 2);
                return;
            }
            if (typeName.Contains("DeepTalk"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "had a deep talk with me", 1f, 0.9f, 0.2f, -0.4f, 0.4f, -0.2f, 45000);
                return;
            }
            if (typeName.Contains("RomanceAttempt"))
            {
                // The "romanced me" event is recorded with the initiator as actor; the affair
                // check is then called for both argument orders, once with each pawn first.
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "romanced me", 0.7f, 0.5f, 0f, -0.2f, 0.8f, 0f, GenDate.TicksPerDay);
                RimRelationsUtility.RecordAffairIfAny(initiator, recipient);
                RimRelationsUtility.RecordAffairIfAny(recipient, initiator);
                return;
            }
            if (typeName.Contains("Rebuff"))
            {
                // Actor and target are swapped here: the recipient is passed as actor, so the
                // initiator is the one recorded as rejected.
                RimRelationsUtility.RecordDirectedSocialEvent(recipient, initiator, "rejected me", -1.1f, -0.8f, 0f, 1f, -0.6f, 0.3f, GenDate.TicksPerDay);
                return;
            }
            if (typeName.Contains("Breakup") || typeName.Contains("Divorce"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "broke up with me", -2.2f, -2.0f, -0.5f, 2.4f, -1.0f, 1.0f, GenDate.TicksPerDay * 2);
                return;
            }
            // These def-name checks match interactions that have no dedicated worker type and so
            // reach here only after every type-name test failed.
            if (defName.Contains("RotR_Argument"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "small argument", -1.1f, -0.7f, -0.1f, 1.1f, -0.3f, 0.5f, GenDate.TicksPerDay);
                return;
            }
            if (defName.Contains("RotR_Quarrel"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "small argument", -1.8f, -1.2f, -0.3f, 1.9f, -0.6f, 0.8f, 90000);
            }
        }

        /// <summary>
        /// Finds the InteractionDef a worker belongs to by reflection, trying a field named
        /// interaction on the runtime type and then the base type, then a property with the same
        /// name.
        /// </summary>
        private static string InteractionDefName(RimWorld.InteractionWorker worker)
        {
            if (worker == null) return string.Empty;
            System.Reflection.FieldInfo field = AccessTools.Field(worker.GetType(), "interaction") ?? AccessTools.Field(typeof(RimWorld.InteractionWorker), "interaction");
            RimWorld.InteractionDef def = field == null ? null : field.GetValue(worker) as RimWorld.InteractionDef;
            if (def == null)
            {
                System.Reflection.PropertyInfo property = AccessTools.Property(worker.GetType(), "interaction") ?? AccessTools.Property(typeof(RimWorld.InteractionWorker), "interaction");
                def = property == null ? null : property.GetValue(worker, null) as RimWorld.InteractionDef;
            }
            // Returns an empty string rather than null when nothing is found, so the Contains
            // checks in the caller are simply false.
            return def == null ? string.Empty : def.defName;
        }
    }
    [HarmonyPatch]
    public static class JobDriver_MakeNewToils_RimRelationsPatch
    {
        /// <summary>
        /// Full type names of job drivers to patch, some from the base game and some from another
        /// mod's namespace.
        /// </summary>
        private static readonly string[] PatchedJobDrivers = new string[]
        {
            "RimWorld.JobDriver_Feed",
            "RimWorld.JobDriver_FoodFeedPatient",
            "RimWorld.JobDriver_CarryDownedPawn",
            "RimWorld.JobDriver_TakeToBed",
            "RimWorld.JobDriver_MarryAdjacentPawn",
            "RimWorld.JobDriver_ChatWithPrisoner",
            "RimWorld.JobDriver_ConvertPrisoner",
            "RimWorld.JobDriver_EnslaveOrReduceWillPrisoner",
            "RimWorld.JobDriver_Execute",
            "RimWorld.JobDriver_ExecuteGuiltyColonist",
            "RimWorld.JobDriver_ExecuteSlave",
            "Verse.AI.JobDriver_ReleasePrisoner",
            "Verse.AI.JobDriver_EmancipateSlave",
            "RimWorld.JobDriver_BabyPlay",
            "RimWorld.JobDriver_FeedBaby",
            "RimWorld.JobDriver_BottleFeedBaby",
            "RimWorld.JobDriver_Breastfeed",
            "RimWorld.JobDriver_BringBabyToSafety",
            "RomanceOnTheRim.JobDriver_InitiateKiss",
            "RomanceOnTheRim.JobDriver_PillowTalk",
            "RomanceOnTheRim.JobDriver_PlayInstrumentForLover",
            "RomanceOnTheRim.JobDriver_SkygazeTogether",
            "RomanceOnTheRim.JobDriver_ShareReading",
            "RomanceOnTheRim.JobDriver_ReadTogether",
            "RomanceOnTheRim.JobDriver_SnowballFight",
            "RomanceOnTheRim.JobDriver_StrollTogether",
            "RomanceOnTheRim.JobDriver_SwimTogether"
        };

        /// <summary>
        /// Harmony calls this to collect the patch targets; each listed type that resolves
        /// contributes its MakeNewToils method.
        /// </summary>
        public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string typeName in PatchedJobDrivers)
            {
                Type type = AccessTools.TypeByName(typeName);
                // TypeByName returns null when the type is not loaded, so drivers from absent
                // content are skipped instead of failing the patch.
                if (type == null) continue;
                System.Reflection.MethodInfo method = AccessTools.Method(type, "MakeNewToils");
                if (method != null) yield return method;
            }
        }

        /// <summary>
        /// MakeNewToils returns a lazily built toil sequence, so this postfix runs when the
        /// sequence object is created, before any toil executes; events are recorded when the job
        /// begins, not when it completes. Branch order matters because several names overlap, and
        /// every branch returns after recording.
        /// </summary>
        public static void Postfix(Verse.AI.JobDriver __instance)
        {
            if (__instance == null) return;
            Pawn actor = __instance.pawn;
            Pawn target = TargetPawn(__instance);
            // The target is the first pawn among the job's three targets, and jobs aimed at no
            // other pawn are ignored.
            if (actor == null || target == null || actor == target) return;
            string driverName = __instance.GetType().Name;
            string jobDef = __instance.job == null || __instance.job.def == null ? string.Empty : __instance.job.def.defName;
            // An exact comparison is used for the plain feed driver; a Contains test for Feed
            // would also catch the baby-feeding drivers handled further down.
            if (driverName.Contains("FoodFeed") || driverName == "JobDriver_Feed")
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "fed me", 0.5f, 0.4f, 0f, -0.1f, 0.1f, 0f, 45000);
                return;
            }
            if (driverName.Contains("CarryDowned") || driverName.Contains("TakeToBed"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "carried me to safety", 1.2f, 0.8f, 0.2f, -0.3f, 0.2f, 0f, 45000);
                return;
            }
            // Checked before the feed-baby branch so a rescue of a baby is never labelled as
            // feeding.
            if (driverName.Contains("BringBabyToSafety"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "carried baby to safety", 1.4f, 0.8f, 0.2f, -0.4f, 0.3f, 0f, 45000);
                return;
            }
            if (driverName.Contains("FeedBaby") || driverName.Contains("BottleFeedBaby") || driverName.Contains("Breastfeed"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "fed baby", 0.8f, 0.5f, 0f, -0.2f, 0.2f, 0f, 45000);
                return;
            }
            if (driverName.Contains("BabyPlay"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "played with baby", 0.6f, 0.4f, 0.1f, -0.2f, 0.2f, 0f, 45000);
                return;
            }
            if (driverName.Contains("InitiateKiss"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "shared intimacy", 1.2f, 0.9f, 0f, -0.4f, 1.1f, -0.2f, GenDate.TicksPerDay);
                return;
            }
            if (driverName.Contains("PillowTalk"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "had a deep talk with me", 1.0f, 0.8f, 0.1f, -0.4f, 0.5f, -0.2f, GenDate.TicksPerDay);
                return;
            }
            if (driverName.Contains("PlayInstrumentForLover"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "admired them", 0.8f, 0.4f, 0.4f, -0.2f, 0.8f, -0.1f, GenDate.TicksPerDay);
                return;
            }
            if (driverName.Contains("SkygazeTogether") || driverName.Contains("StrollTogether") || driverName.Contains("SwimTogether"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "shared a good talk", 0.9f, 0.7f, 0.1f, -0.3f, 0.4f, -0.2f, GenDate.TicksPerDay);
                return;
            }
            if (driverName.Contains("ShareReading") || driverName.Contains("ReadTogether"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "shared a good talk", 0.8f, 0.6f, 0.2f, -0.2f, 0.3f, -0.1f, GenDate.TicksPerDay);
                return;
            }
            if (driverName.Contains("SnowballFight"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "friendly contest", 0.8f, 0.4f, 0.5f, -0.1f, 0.2f, 0.3f, GenDate.TicksPerDay);
                return;
            }
            if (driverName.Contains("MarryAdjacentPawn"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "became my lover", 2.0f, 1.4f, 0.2f, -0.8f, 2.2f, -0.3f, 120000);
                return;
            }
            if (driverName.Contains("ChatWithPrisoner"))
            {
                // Prisoner chats split on the prisoner's current interaction mode: any mode whose
                // def name contains Recruit records a recruitment, others a plain chat.
                if (PrisonerInteractionMode(target).Contains("Recruit"))
                {
                    RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "recruited me", 0.9f, 0.7f, 0.3f, -0.2f, 0.2f, -0.1f, 90000);
                }
                else
                {
                    RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "chatted with me", 0.4f, 0.4f, 0f, -0.2f, 0.1f, -0.1f, 45000);
                }
                return;
            }
            if (driverName.Contains("ConvertPrisoner"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "tried to convert me", -0.4f, -0.3f, 0f, 0.4f, -0.1f, 0.1f, GenDate.TicksPerDay);
                return;
            }
            // The enslave-or-reduce-will driver only records an event when its job def name
            // contains Enslave; other uses of that driver fall through to the remaining checks.
            if (driverName.Contains("EnslaveOrReduceWill") && jobDef.Contains("Enslave"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "enslaved me", -2.5f, -2.4f, -0.8f, 2.8f, -1.2f, 1.0f, 120000);
                return;
            }
            if (driverName.Contains("ReleasePrisoner") || driverName.Contains("EmancipateSlave"))
            {
                RimRelationsUtility.RecordDirectedSocialEvent(actor, target, "released me", 1.6f, 1.2f, 0.4f, -0.8f, 0.4f, -0.2f, 120000);
                return;
            }
            // Kept last; it catches every execute driver in the list and delegates to a dedicated
            // execution recorder instead of passing fixed weights.
            if (driverName.Contains("Execute"))
            {
                RimRelationsUtility.RecordExecutionEvent(actor, target);
            }
        }

        /// <summary>
        /// Checks targetA, then targetB, then targetC and returns the first one holding a pawn, or
        /// null when none does.
        /// </summary>
        private static Pawn TargetPawn(Verse.AI.JobDriver driver)
        {
            if (driver == null || driver.job == null) return null;
            Pawn pawn = driver.job.targetA.Thing as Pawn;
            if (pawn != null) return pawn;
            pawn = driver.job.targetB.Thing as Pawn;
            if (pawn != null) return pawn;
            return driver.job.targetC.Thing as Pawn;
        }

        /// <summary>
        /// Reads the guest tracker's interactionMode field by reflection and returns its def name,
        /// or an empty string when the pawn is not a guest or the field or value is missing.
        /// </summary>
        private static string PrisonerInteractionMode(Pawn pawn)
        {
            if (pawn == null || pawn.guest == null) return string.Empty;
            System.Reflection.FieldInfo field = AccessTools.Field(pawn.guest.GetType(), "interactionMode");
            Def value = field == null ? null : field.GetValue(pawn.guest) as Def;
            return value == null ? string.Empty : value.defName;
        }
    }
    [HarmonyPatch]
    public static class CaptureUtility_CheckAcceptArrest_RimRelationsPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip this patch class, so a game build without
        /// CheckAcceptArrest loads without error.
        /// </summary>
        public static bool Prepare()
        {
            return AccessTools.Method(typeof(RimWorld.CaptureUtility), "CheckAcceptArrest") != null;
        }

        public static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(RimWorld.CaptureUtility), "CheckAcceptArrest");
        }

        /// <summary>
        /// Arguments are read positionally from __args: index 0 is the arrester and index 1 is the
        /// arrested pawn. The arrester is passed as the actor and the arrested pawn is the "me" of
        /// the label.
        /// </summary>
        public static void Postfix(bool __result, object[] __args)
        {
            // Only accepted arrests count; a rejected arrest yields a false result and records
            // nothing.
            if (!__result || __args == null || __args.Length < 2) return;
            Pawn arrester = __args[0] as Pawn;
            Pawn pawn = __args[1] as Pawn;
            if (arrester == null || pawn == null || arrester == pawn) return;
            RimRelationsUtility.RecordDirectedSocialEvent(arrester, pawn, "arrested me", -1.2f, -0.9f, -0.2f, 1.2f, -0.4f, 0.5f, 120000);
        }
    }
    [HarmonyPatch]
    public static class PawnRelationsTracker_RemoveDirectRelation_RimRelationsPatch
    {
        /// <summary>
        /// The owning pawn is a private field of the relations tracker, so it is read by reflection
        /// once and cached.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PawnField =
            AccessTools.Field(typeof(Pawn_RelationsTracker), "pawn");
        /// <summary>
        /// Fixed parameter types select the overload taking a relation def and a pawn, both for the
        /// existence check and the patch target.
        /// </summary>
        private static readonly Type[] RemoveDirectRelationParameters =
            new Type[] { typeof(PawnRelationDef), typeof(Pawn) };

        public static bool Prepare()
        {
            return AccessTools.Method(typeof(Pawn_RelationsTracker), "RemoveDirectRelation", RemoveDirectRelationParameters) != null;
        }

        public static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pawn_RelationsTracker), "RemoveDirectRelation", RemoveDirectRelationParameters);
        }

        /// <summary>
        /// A prefix, so the relation is still in place when the end event is recorded and the
        /// relation def name is passed along.
        /// </summary>
        public static void Prefix(Pawn_RelationsTracker __instance, object[] __args)
        {
            if (__instance == null || __args == null || __args.Length < 2) return;
            PawnRelationDef relation = __args[0] as PawnRelationDef;
            Pawn other = __args[1] as Pawn;
            Pawn pawn = PawnField == null ? null : PawnField.GetValue(__instance) as Pawn;
            if (relation == null || other == null || pawn == null) return;
            RimRelationsUtility.RecordRelationEndedEvent(pawn, other, relation.defName);
        }
    }
    [HarmonyPatch(typeof(TendUtility), "DoTend")]
    public static class TendUtility_DoTend_RimRelationsPatch
    {
        /// <summary>
        /// Every successful call of DoTend with two different pawns counts as help, with a fixed
        /// weight of 5.
        /// </summary>
        public static void Postfix(Pawn doctor, Pawn patient)
        {
            if (doctor == null || patient == null || doctor == patient) return;
            RimRelationsUtility.RecordHelpfulEvent(doctor, patient, "treated me", 5f);
        }
    }
    [HarmonyPatch]
    public static class PawnCarryTracker_TryDropCarriedThing_RimRelationsPatch
    {
        private static readonly System.Reflection.FieldInfo PawnField =
            AccessTools.Field(typeof(Pawn_CarryTracker), "pawn");

        /// <summary>
        /// Patches every public instance overload named TryDropCarriedThing, so drops through any
        /// signature are seen.
        /// </summary>
        public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Reflection.MethodInfo method in typeof(Pawn_CarryTracker).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (method.Name == "TryDropCarriedThing")
                {
                    yield return method;
                }
            }
        }

        public static void Postfix(Pawn_CarryTracker __instance, bool __result, Thing resultingThing)
        {
            // Only successful drops that left a pawn behind can be a rescue.
            if (!__result || resultingThing == null) return;
            Pawn carrier = PawnField == null ? null : PawnField.GetValue(__instance) as Pawn;
            Pawn carried = resultingThing as Pawn;
            if (carrier == null || carried == null || carrier == carried || carrier.CurJobDef == null) return;
            string jobDefName = carrier.CurJobDef.defName;
            // The carrier's current job decides whether the drop was a rescue: a job def name
            // containing Rescue, TakeDowned or DeliverToBed qualifies, anything else returns.
            if (!jobDefName.Contains("Rescue") && !jobDefName.Contains("TakeDowned") && !jobDefName.Contains("DeliverToBed")) return;
            RimRelationsUtility.RecordHelpfulEvent(carrier, carried, "rescued me", 10f);
        }
    }
    [HarmonyPatch(typeof(Thing), "TakeDamage")]
    public static class Thing_TakeDamage_RimRelationsPatch
    {
        private static readonly System.Reflection.FieldInfo ProjectileLauncherField =
            AccessTools.Field(typeof(Projectile), "launcher");

        /// <summary>
        /// Runs after damage is applied. Fights between player-related pawns are recorded as harm
        /// to the target, and damage to a bonded animal is also recorded as harm against its owner.
        /// </summary>
        public static void Postfix(Thing __instance, DamageInfo dinfo, DamageWorker.DamageResult __result)
        {
            Pawn target = __instance as Pawn;
            // Ranged hits have a projectile as instigator, so the shooter is resolved through its
            // launcher.
            Pawn attacker = ResolveAttackerPawn(dinfo.Instigator);
            if (target == null || attacker == null || target == attacker) return;
            float damageDealt = __result == null ? 0f : __result.totalDamageDealt;
            // The weight is the larger of damage dealt and damage requested: a 10-point hit
            // reduced by armor to 3 still weighs 10 and is labelled "hurt me", because the cutoff
            // is 8.
            float reputationWeight = Mathf.Max(damageDealt, Mathf.Abs(dinfo.Amount));
            if (RimRelationsUtility.IsPlayerRelationPawn(target) && RimRelationsUtility.IsPlayerRelationPawn(attacker))
            {
                // A social fight label takes precedence over damage size; smaller hits fall to
                // "hit me".
                string reason = IsSocialFight(attacker, target) ? "fought me"
                    : reputationWeight >= 8f ? "hurt me"
                    : "hit me";
                // The weight is floored at 1, so a hit that did and requested no damage still
                // records a weight of 1.
                RimRelationsUtility.RecordHarmfulEvent(attacker, target, reason, Mathf.Max(1f, reputationWeight));
            }
            // The animal branch needs real damage dealt, unlike the branch above, which also
            // accepts requested damage.
            if (damageDealt <= 0f) return;
            Pawn bondedOwner = BondedOwnerOf(target);
            if (bondedOwner != null && RimRelationsUtility.IsPlayerRelationPawn(bondedOwner) && RimRelationsUtility.IsPlayerRelationPawn(attacker) && bondedOwner != attacker)
            {
                // The owner's weight is damage plus 6: a 4-point wound records 10 against the
                // attacker.
                RimRelationsUtility.RecordHarmfulEvent(attacker, bondedOwner, "hurt my animal", damageDealt + 6f);
            }
        }

        /// <summary>
        /// Returns the instigating pawn directly, the launcher pawn of a projectile, or null for
        /// any other source.
        /// </summary>
        private static Pawn ResolveAttackerPawn(Thing instigator)
        {
            Pawn direct = instigator as Pawn;
            if (direct != null) return direct;
            if (instigator is Projectile && ProjectileLauncherField != null)
            {
                return ProjectileLauncherField.GetValue(instigator) as Pawn;
            }
            return null;
        }

        /// <summary>
        /// A fight counts as social when either pawn's mental state def name contains Social.
        /// </summary>
        private static bool IsSocialFight(Pawn first, Pawn second)
        {
            string firstState = first.MentalStateDef == null ? string.Empty : first.MentalStateDef.defName;
            string secondState = second.MentalStateDef == null ? string.Empty : second.MentalStateDef.defName;
            return firstState.Contains("Social") || secondState.Contains("Social");
        }

        /// <summary>
        /// Only animals have a bonded owner here; the first pawn holding a Bond relation with the
        /// animal is returned.
        /// </summary>
        private static Pawn BondedOwnerOf(Pawn animal)
        {
            if (animal == null || animal.relations == null || animal.RaceProps == null || !animal.RaceProps.Animal) return null;
            return animal.relations.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond, pawn => pawn != null);
        }
    }
    /// <summary>
    /// A labelled, weighted memory stamped with the game tick and the thing ID numbers of the pawns
    /// involved.
    /// </summary>
    public class SocialMemoryEntry : IExposable
    {
        public string Label;
        public int Tick;
        public float Weight;
        /// <summary>
        /// Minus one marks an unknown pawn; ExposeData uses the same default, so entries without
        /// these keys load as unknown.
        /// </summary>
        public int ActorPawnId = -1;
        public int TargetPawnId = -1;

        /// <summary>
        /// The parameterless constructor is needed so the save system can create an instance before
        /// filling it from saved data.
        /// </summary>
        public SocialMemoryEntry() { }
        public SocialMemoryEntry(string label, float weight)
        {
            Label = label;
            Weight = weight;
            // Falls back to tick 0 when no tick manager exists, such as outside a running game.
            Tick = Find.TickManager == null ? 0 : Find.TickManager.TicksGame;
        }

        public SocialMemoryEntry(string label, float weight, Pawn actor, Pawn target)
            : this(label, weight)
        {
            ActorPawnId = actor == null ? -1 : actor.thingIDNumber;
            TargetPawnId = target == null ? -1 : target.thingIDNumber;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref Label, "label");
            Scribe_Values.Look(ref Tick, "tick", 0);
            Scribe_Values.Look(ref Weight, "weight", 0f);
            Scribe_Values.Look(ref ActorPawnId, "actorPawnId", -1);
            Scribe_Values.Look(ref TargetPawnId, "targetPawnId", -1);
        }
    }
    [HarmonyPatch(typeof(StatExtension), "GetStatValue")]
    public static class StatExtension_GetStatValue_RimRelationsPatch
    {
        /// <summary>
        /// GetStatValue is called for every stat on every thing, so anything other than a pawn
        /// returns at once.
        /// </summary>
        public static void Postfix(Thing thing, StatDef stat, ref float __result)
        {
            Pawn pawn = thing as Pawn;
            if (pawn == null) return;
            if (stat == StatDefOf.WorkSpeedGlobal)
            {
                float bonus = RimRelationsUtility.SupportWorkBonusFor(pawn);
                // Work speed is scaled: a 0.1 bonus turns 1.0 into 1.1.
                if (bonus > 0f) __result *= 1f + bonus;
                return;
            }
            if (stat == StatDefOf.MeleeHitChance || stat == StatDefOf.MeleeDodgeChance || stat == StatDefOf.ShootingAccuracyPawn)
            {
                float bonus = RimRelationsUtility.CombatSupportBonusFor(pawn);
                // Combat chances get the bonus added rather than scaled: 0.9 accuracy with 0.05
                // becomes 0.95, with no clamp applied here.
                if (bonus > 0f) __result += bonus;
            }
        }
    }
    public class ThoughtWorker_ColonyBondClimate : ThoughtWorker
    {
        /// <summary>
        /// Compares a pawn's average support against its average rivalry over all its profiles. Two
        /// profiles with trust 20, respect 10 and rivalry 5 give support 23.5 and tension 5; the
        /// gap of 18.5 reaches 12, so stage 1 is returned.
        /// </summary>
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            RimRelationsComponent component = RimRelationsUtility.Component;
            if (!RimRelationsSettingsUtility.Settings.EnableMoodEffects || component == null || p == null || !RimRelationsUtility.IsPlayerRelationPawn(p)) return ThoughtState.Inactive;
            List<BondProfile> profiles = component.ProfilesFor(p).ToList();
            // A pawn with no profiles gets no thought, which also keeps the averages from dividing
            // by zero.
            if (profiles.Count == 0) return ThoughtState.Inactive;
            float supportAverage = profiles.Sum(profile => profile.Trust + profile.ProfessionalRespect * 0.35f) / profiles.Count;
            float tenseAverage = profiles.Sum(profile => profile.Rivalry) / profiles.Count;
            // Either side must lead by at least 12; smaller gaps leave the thought inactive.
            if (tenseAverage - supportAverage >= 12f) return ThoughtState.ActiveAtStage(0);
            if (supportAverage - tenseAverage >= 12f) return ThoughtState.ActiveAtStage(1);
            return ThoughtState.Inactive;
        }
    }
    public class ThoughtWorker_FriendlyCompetition : ThoughtWorker
    {
        /// <summary>
        /// Active when any active profile links the pawn to a friendly rival standing on the same
        /// map within 10 cells.
        /// </summary>
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            RimRelationsComponent component = RimRelationsUtility.Component;
            if (!RimRelationsSettingsUtility.Settings.EnableMoodEffects || component == null || p == null || !RimRelationsUtility.IsPlayerRelationPawn(p) || p.Map == null) return ThoughtState.Inactive;
            foreach (BondProfile profile in component.ActiveProfilesFor(p))
            {
                Pawn other = RimRelationsUtility.OtherPawn(profile, p);
                if (other != null && other.Map == p.Map && other.Position.DistanceTo(p.Position) <= 10f && RimRelationsUtility.IsFriendlyRival(profile))
                    return ThoughtState.ActiveDefault;
            }
            return ThoughtState.Inactive;
        }
    }
    public class ThoughtWorker_ProtectorBond : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            // Needs both the mood and protection settings on and a spawned pawn with a map.
            if (!RimRelationsSettingsUtility.Settings.EnableMoodEffects || !RimRelationsSettingsUtility.Settings.EnableProtection || p == null || !RimRelationsUtility.IsPlayerRelationPawn(p) || p.Map == null) return ThoughtState.Inactive;
            // Looks at other player-related pawns spawned within 10 cells, in map order; the first
            // pair reaching the threshold decides the stage.
            foreach (Pawn other in p.Map.mapPawns.AllPawnsSpawned.Where(other => other != p && RimRelationsUtility.IsPlayerRelationPawn(other) && other.Position.DistanceTo(p.Position) <= 10f))
            {
                // Argument order sets the stage: a score of p toward other gives stage 0, a score
                // of other toward p gives stage 1.
                if (RimRelationsUtility.ProtectionRoleScore(p, other) >= 12f) return ThoughtState.ActiveAtStage(0);
                if (RimRelationsUtility.ProtectionRoleScore(other, p) >= 12f) return ThoughtState.ActiveAtStage(1);
            }
            return ThoughtState.Inactive;
        }
    }
    public class ThoughtWorker_ResentfulBond : ThoughtWorker
    {
        /// <summary>
        /// Uses the highest hidden resentment across the pawn's active profiles. A worst value of
        /// 30 gives stage 0, 50 gives stage 1, and anything under 24 gives no thought.
        /// </summary>
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            RimRelationsComponent component = RimRelationsUtility.Component;
            if (!RimRelationsSettingsUtility.Settings.EnableMoodEffects || component == null || p == null || !RimRelationsUtility.IsPlayerRelationPawn(p)) return ThoughtState.Inactive;
            float worst = 0f;
            foreach (BondProfile profile in component.ActiveProfilesFor(p))
            {
                if (profile.HiddenResentment > worst) worst = profile.HiddenResentment;
            }
            // The higher threshold is tested first so the stronger stage wins.
            if (worst >= 45f) return ThoughtState.ActiveAtStage(1);
            if (worst >= 24f) return ThoughtState.ActiveAtStage(0);
            return ThoughtState.Inactive;
        }
    }
    [HarmonyPatch(typeof(Pawn_RelationsTracker), "OpinionOf")]
    public static class PawnRelationsTracker_OpinionOf_RimRelationsPatch
    {
        private static readonly System.Reflection.FieldInfo PawnField =
            AccessTools.Field(typeof(Pawn_RelationsTracker), "pawn");

        /// <summary>
        /// Adds a small bond-based offset to the vanilla opinion between two player-related pawns
        /// that already have a profile, keeping the result within -100 to 100.
        /// </summary>
        public static void Postfix(Pawn_RelationsTracker __instance, Pawn other, ref int __result)
        {
            // When the suppression flag or the disabled setting applies, the vanilla value is
            // returned unchanged.
            if (RimRelationsUtility.SuppressVanillaOpinionBlend || !RimRelationsSettingsUtility.Settings.EnableVanillaOpinionBlend)
                return;

            Pawn actor = PawnField == null ? null : PawnField.GetValue(__instance) as Pawn;
            if (actor == null || other == null || actor == other ||
                !RimRelationsUtility.IsPlayerRelationPawn(actor) ||
                !RimRelationsUtility.IsPlayerRelationPawn(other))
            {
                return;
            }

            RimRelationsComponent component = RimRelationsUtility.Component;
            if (component == null) return;
            BondProfile profile = component.TryGet(actor, other);
            if (profile == null) return;

            int offset = VanillaOpinionOffset(profile);
            if (offset != 0)
                __result = Mathf.Clamp(__result + offset, -100, 100);
        }

        /// <summary>
        /// Weighted sum of bond values, clamped to plus or minus 8 and rounded. Trust 50, respect
        /// 20 and rivalry 10 give 4 + 0.6 - 0.5 = 4.1, which rounds to 4.
        /// </summary>
        private static int VanillaOpinionOffset(BondProfile profile)
        {
            float offset = 0f;
            offset += profile.Trust * 0.08f;
            offset += profile.ProfessionalRespect * 0.03f;
            offset += profile.SecretAdmiration * 0.04f;
            offset += profile.Protection * 0.03f;
            offset -= profile.Rivalry * 0.05f;
            offset -= profile.HiddenResentment * 0.08f;
            return Mathf.RoundToInt(Mathf.Clamp(offset, -8f, 8f));
        }
    }
}
