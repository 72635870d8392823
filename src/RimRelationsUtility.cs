/*
 * Holds the mod's shared rules as static helpers over the game component's bond profiles. The
 * event recorders find or create a pair's profile through ProfileForEvent, add a throttled memory
 * and shift values within clamped ranges. UpdateProfile drifts a profile toward the pair's current
 * opinions, skills and love relation. The three bonus readers look only at bonds with spawned
 * pawns on the same map within a range, and they return small fractions. RawOpinionOf sets the
 * shared SuppressVanillaOpinionBlend flag around each read of the game's opinion.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimRelations
{
    /// <summary>
    /// The rules the patches, thoughts, component and tab share: who takes part, what counts as a
    /// supportive bond, the bonuses bonds give, and how events move a pair's profile.
    /// </summary>
    public static class RimRelationsUtility
    {
        /// <summary>
        /// Set while mod code reads the game's own opinion, so the opinion patch adds no offset.
        /// </summary>
        public static bool SuppressVanillaOpinionBlend;

        /// <summary>
        /// Fraction of the gap closed per UpdateProfile call. Example: Trust 0 and a mean opinion
        /// of 50 give a target of 30, so Trust moves to 3.
        /// </summary>
        private const float UpdateStep = 0.1f;
        private const float MentorRange = 12f;
        private const float SupportRange = 12f;
        private const float CombatSupportRange = 10f;
        /// <summary>
        /// ProtectionRoleScore counts only memories whose label equals one of these exactly.
        /// </summary>
        private static readonly string[] HelpfulEventLabels = { "treated me", "rescued me" };

        /// <summary>
        /// Null when no game is running; every reader in this class checks for that.
        /// </summary>
        public static RimRelationsComponent Component => Current.Game == null ? null : Current.Game.GetComponent<RimRelationsComponent>();

        public static bool IsPlayerRelationPawn(Pawn pawn)
        {
            // Requires a humanlike, living pawn that is the colony's own colonist, slave or
            // prisoner; null, or a pawn without race properties, fails.
            return pawn != null && pawn.RaceProps != null && pawn.RaceProps.Humanlike && !pawn.Dead
                && (pawn.IsColonist || pawn.IsSlaveOfColony || pawn.IsPrisonerOfColony);
        }

        public static IEnumerable<Pawn> AllSpawnedColonists()
        {
            return Find.Maps.SelectMany(map => map.mapPawns.AllPawnsSpawned).Where(IsPlayerRelationPawn);
        }

        public static Pawn OtherPawn(BondProfile profile, Pawn pawn)
        {
            return profile == null ? null : profile.OtherPawn(pawn);
        }

        public static bool IsSupportiveBond(BondProfile profile)
        {
            // Example: Trust 5, ProfessionalRespect 20 and Rivalry 0 give 5 + 7 - 0 = 12, which is
            // just supportive; any rivalry would tip it.
            return profile != null && profile.Trust + profile.ProfessionalRespect * 0.35f - profile.Rivalry >= 12f;
        }

        /// <summary>
        /// Rivalry with goodwill: some rivalry, trust or respect beside it, and little resentment.
        /// </summary>
        public static bool IsFriendlyRival(BondProfile profile)
        {
            // Example: Rivalry 15, Trust 0, respect 25 and resentment 5 make a friendly rival.
            return profile != null && profile.Rivalry >= 10f && (profile.Trust >= 10f || profile.ProfessionalRespect >= 20f) && profile.HiddenResentment < 20f;
        }

        /// <summary>
        /// Colonists joined by supportive bonds, transitively; largest group first. A pawn without a
        /// supportive bond is a group of one.
        /// </summary>
        public static List<List<Pawn>> SocialGroups()
        {
            List<Pawn> colonists = AllSpawnedColonists().ToList();
            // Every colonist starts in its own list, and pawns in one group share the same list
            // object.
            Dictionary<Pawn, List<Pawn>> groupOf = colonists.ToDictionary(pawn => pawn, pawn => new List<Pawn> { pawn });
            RimRelationsComponent component = Component;
            if (component != null)
            {
                foreach (Pawn pawn in colonists)
                {
                    foreach (BondProfile profile in component.ProfilesFor(pawn).Where(IsSupportiveBond))
                    {
                        Pawn other = profile.OtherPawn(pawn);
                        // By reference: the pair is already joined, or the partner is no longer a
                        // spawned player pawn, so there is nothing to merge.
                        if (other == null || groupOf[pawn] == groupOf[other]) continue;
                        List<Pawn> merged = groupOf[pawn];
                        // Moves the partner's whole group into the pawn's list and repoints each
                        // member. Example: with bonds A-B and B-C, A's list becomes [A, B], then
                        // B's visit adds C to that same list.
                        foreach (Pawn member in groupOf[other])
                        {
                            merged.Add(member);
                            groupOf[member] = merged;
                        }
                    }
                }
            }
            // Distinct compares by reference, so each shared list appears once however many
            // members point to it.
            return colonists.Select(pawn => groupOf[pawn]).Distinct().OrderByDescending(group => group.Count).ToList();
        }

        /// <summary>
        /// Moves each value a step toward what the pair's current state implies, from the game's own
        /// opinions (read without the mod's blend), their skills and their love relation.
        /// </summary>
        public static void UpdateProfile(BondProfile profile, Pawn first, Pawn second)
        {
            if (profile == null || first == null || second == null) return;
            // The mean of both directions' raw opinions, each within -100 to 100.
            float opinion = (RawOpinionOf(first, second) + RawOpinionOf(second, first)) * 0.5f;
            // Example: best skill levels of 10 and 5 give 30, the value that respect drifts
            // toward.
            float earnedRespect = (BestSkillLevel(first) + BestSkillLevel(second)) * 2f;
            profile.Trust = Mathf.Clamp(profile.Trust + (opinion * 0.6f - profile.Trust) * UpdateStep, -100f, 100f);
            profile.ProfessionalRespect = Mathf.Clamp(profile.ProfessionalRespect + (earnedRespect - profile.ProfessionalRespect) * UpdateStep, 0f, 100f);
            // Admiration only grows here, by 0.5 per call, for lovers, fiances or spouses, or when
            // the mean opinion is 40 or more.
            if (LovePartnerOf(first, pawn => pawn == second) != null || opinion >= 40f)
            {
                profile.SecretAdmiration = Mathf.Clamp(profile.SecretAdmiration + 0.5f, 0f, 100f);
            }
            if (opinion <= -20f)
            {
                profile.Rivalry = Mathf.Clamp(profile.Rivalry + 1f, 0f, 100f);
            }
            // Decay runs after the increases on every call, so a pair at opinion -20 or lower
            // still gains a net 0.75 Rivalry per call.
            profile.HiddenResentment = Mathf.Clamp(profile.HiddenResentment - 0.5f, 0f, 100f);
            profile.Rivalry = Mathf.Clamp(profile.Rivalry - 0.25f, 0f, 100f);
            profile.Protection = Mathf.Clamp(profile.Protection - 0.25f, 0f, 100f);
        }

        /// <summary>
        /// The pair's Protection, scaled by the share of their helpful memories in which the protector
        /// acted.
        /// </summary>
        public static float ProtectionRoleScore(Pawn protector, Pawn protectee)
        {
            RimRelationsComponent component = Component;
            BondProfile profile = component == null ? null : component.TryGet(protector, protectee);
            if (profile == null) return 0f;
            List<SocialMemoryEntry> helpful = profile.Memories.Where(memory => HelpfulEventLabels.Contains(memory.Label)).ToList();
            if (helpful.Count == 0) return 0f;
            // Example: Protection 20 with three helpful memories, two of them acted by the
            // protector, gives 20 × 2 / 3 ≈ 13.3. A pair with no such memories scores 0.
            return profile.Protection * helpful.Count(memory => memory.ActorPawnId == protector.thingIDNumber) / helpful.Count;
        }

        /// <summary>
        /// The best bonus among supportive bonds with a nearby pawn at least 4 levels better in the skill;
        /// at most 0.25.
        /// </summary>
        public static float MentorBonusFor(Pawn learner, SkillDef skill)
        {
            if (!RimRelationsSettingsUtility.Settings.EnableMentorBonus || learner == null || skill == null || learner.skills == null) return 0f;
            int learnerLevel = learner.skills.GetSkill(skill).Level;
            float best = 0f;
            foreach (BondProfile profile in NearbyBonds(learner, MentorRange).Where(IsSupportiveBond))
            {
                Pawn mentor = profile.OtherPawn(learner);
                // A mentor needs at least four levels more; for example, a learner at level 5
                // needs a mentor at level 9 or above.
                if (mentor.skills == null || mentor.skills.GetSkill(skill).Level < learnerLevel + 4) continue;
                // Example: Trust 30 and respect 40 give 0.1 + 0.15 × 0.7 = 0.205. The bonus runs
                // from 0.1 up to 0.25.
                best = Mathf.Max(best, 0.1f + 0.15f * Mathf.Clamp01((profile.Trust + profile.ProfessionalRespect) / 100f));
            }
            return best;
        }

        public static float SupportWorkBonusFor(Pawn pawn)
        {
            if (!RimRelationsSettingsUtility.Settings.EnableSupportRewards) return 0f;
            // Gives 0.02 for each supportive bond nearby, reaching the 0.06 cap at three.
            return Mathf.Min(0.06f, NearbyBonds(pawn, SupportRange).Count(IsSupportiveBond) * 0.02f);
        }

        /// <summary>
        /// At most 0.05, from the strongest protective bond with a pawn within 10 cells.
        /// </summary>
        public static float CombatSupportBonusFor(Pawn pawn)
        {
            if (!RimRelationsSettingsUtility.Settings.EnableCombatSupportRewards) return 0f;
            float best = 0f;
            foreach (BondProfile profile in NearbyBonds(pawn, CombatSupportRange).Where(profile => profile.Protection > 0f))
            {
                // Negative trust counts as 0. Example: Protection 30 and Trust 20 give 0.05 × 0.5
                // = 0.025.
                best = Mathf.Max(best, 0.05f * Mathf.Clamp01((profile.Protection + Mathf.Max(0f, profile.Trust)) / 100f));
            }
            return best;
        }

        /// <summary>
        /// The actor did it and the target is the "me" of the label. The memory is throttled by label;
        /// the value changes apply on every call.
        /// </summary>
        public static void RecordDirectedSocialEvent(Pawn actor, Pawn target, string label, float weight, float trust, float respect, float resentment, float admiration, float rivalry, int cooldownTicks)
        {
            BondProfile profile = ProfileForEvent(actor, target);
            if (profile == null) return;
            profile.AddMemoryThrottled(label, weight, cooldownTicks, actor, target);
            // Trust may go down to -100; the other four values stay within 0 to 100.
            profile.Trust = Mathf.Clamp(profile.Trust + trust, -100f, 100f);
            profile.ProfessionalRespect = Mathf.Clamp(profile.ProfessionalRespect + respect, 0f, 100f);
            profile.HiddenResentment = Mathf.Clamp(profile.HiddenResentment + resentment, 0f, 100f);
            profile.SecretAdmiration = Mathf.Clamp(profile.SecretAdmiration + admiration, 0f, 100f);
            profile.Rivalry = Mathf.Clamp(profile.Rivalry + rivalry, 0f, 100f);
        }

        public static void RecordAffairIfAny(Pawn pawn, Pawn other)
        {
            // Looks for a lover, fiance or spouse of pawn other than the given other pawn. If one
            // is found, pawn is recorded as the actor and that partner as the one wronged.
            Pawn partner = LovePartnerOf(pawn, candidate => candidate != other && IsPlayerRelationPawn(candidate));
            if (partner == null) return;
            RecordDirectedSocialEvent(pawn, partner, "cheated on me", -2.4f, -2f, 0f, 2.4f, -1.2f, 0.6f, GenDate.TicksPerDay);
        }

        /// <summary>
        /// Family of the victim and those who liked them (opinion 20 or more) hold it against the
        /// executioner.
        /// </summary>
        public static void RecordExecutionEvent(Pawn executioner, Pawn victim)
        {
            if (executioner == null || victim == null) return;
            // Copied to a list before recording. Each qualifying witness becomes the target and
            // the executioner the actor, so nothing is recorded unless the executioner is a player
            // relation pawn.
            foreach (Pawn witness in AllSpawnedColonists().Where(pawn => pawn != executioner && pawn != victim).ToList())
            {
                bool family = witness.GetRelations(victim).Any(relation => relation.familyByBloodRelation);
                if (family || RawOpinionOf(witness, victim) >= 20)
                {
                    RecordDirectedSocialEvent(executioner, witness, "executed someone close", -2.5f, -2f, -0.3f, 2.5f, -0.8f, 0.8f, 120000);
                }
            }
        }

        public static void RecordRelationEndedEvent(Pawn pawn, Pawn other, string relationDefName)
        {
            // Lover and Fiance endings count as a breakup and Spouse as a divorce; any other
            // relation records nothing.
            string label = relationDefName == "Lover" || relationDefName == "Fiance" ? "breakup" : relationDefName == "Spouse" ? "divorce" : null;
            BondProfile profile = label == null ? null : ProfileForEvent(pawn, other);
            if (profile == null) return;
            // No actor or target is passed here, unlike in the other recorders.
            profile.AddMemoryThrottled(label, -2f, GenDate.TicksPerDay);
            profile.Trust = Mathf.Clamp(profile.Trust - 2f, -100f, 100f);
            profile.HiddenResentment = Mathf.Clamp(profile.HiddenResentment + 2.5f, 0f, 100f);
        }

        public static void RecordHelpfulEvent(Pawn actor, Pawn target, string label, float weight)
        {
            BondProfile profile = ProfileForEvent(actor, target);
            if (profile == null) return;
            // Throttled to one memory per label each game hour, while trust and resentment move on
            // every call. Protection grows only with its setting on.
            profile.AddMemoryThrottled(label, weight, GenDate.TicksPerHour, actor, target);
            profile.Trust = Mathf.Clamp(profile.Trust + weight * 0.2f, -100f, 100f);
            profile.HiddenResentment = Mathf.Clamp(profile.HiddenResentment - weight * 0.2f, 0f, 100f);
            if (RimRelationsSettingsUtility.Settings.EnableProtection)
            {
                profile.Protection = Mathf.Clamp(profile.Protection + weight, 0f, 100f);
            }
        }

        public static void RecordHarmfulEvent(Pawn actor, Pawn target, string label, float weight)
        {
            BondProfile profile = ProfileForEvent(actor, target);
            if (profile == null) return;
            // Stored with the weight negated, so harmful memories carry negative weights.
            profile.AddMemoryThrottled(label, -weight, GenDate.TicksPerHour, actor, target);
            profile.Trust = Mathf.Clamp(profile.Trust - weight * 0.2f, -100f, 100f);
            profile.HiddenResentment = Mathf.Clamp(profile.HiddenResentment + weight * 0.3f, 0f, 100f);
            profile.Rivalry = Mathf.Clamp(profile.Rivalry + weight * 0.1f, 0f, 100f);
        }

        /// <summary>
        /// The game's own opinion, without the mod's blend.
        /// </summary>
        internal static int RawOpinionOf(Pawn pawn, Pawn other)
        {
            if (pawn == null || other == null || pawn.relations == null) return 0;
            // The flag tells the opinion patch to skip its offset; the finally block clears it
            // even if OpinionOf throws.
            SuppressVanillaOpinionBlend = true;
            try
            {
                return pawn.relations.OpinionOf(other);
            }
            finally
            {
                SuppressVanillaOpinionBlend = false;
            }
        }

        /// <summary>
        /// Null unless a game runs and both are different player relation pawns.
        /// </summary>
        private static BondProfile ProfileForEvent(Pawn actor, Pawn target)
        {
            RimRelationsComponent component = Component;
            // A pawn paired with itself gets no profile.
            if (component == null || actor == target || !IsPlayerRelationPawn(actor) || !IsPlayerRelationPawn(target)) return null;
            return component.GetOrCreate(actor, target);
        }

        private static IEnumerable<BondProfile> NearbyBonds(Pawn pawn, float range)
        {
            RimRelationsComponent component = Component;
            // A null or despawned pawn has no nearby bonds.
            if (component == null || pawn == null || !pawn.Spawned) return Enumerable.Empty<BondProfile>();
            return component.ActiveProfilesFor(pawn).Where(profile =>
            {
                Pawn other = profile.OtherPawn(pawn);
                // The filter runs lazily each time the result is enumerated, using positions at
                // that moment.
                return other.Spawned && other.Map == pawn.Map && other.Position.DistanceTo(pawn.Position) <= range;
            });
        }

        private static Pawn LovePartnerOf(Pawn pawn, System.Predicate<Pawn> predicate)
        {
            if (pawn == null || pawn.relations == null) return null;
            // Lover is checked first, then Fiance, then Spouse; the first match wins.
            return pawn.relations.GetFirstDirectRelationPawn(PawnRelationDefOf.Lover, predicate)
                ?? pawn.relations.GetFirstDirectRelationPawn(PawnRelationDefOf.Fiance, predicate)
                ?? pawn.relations.GetFirstDirectRelationPawn(PawnRelationDefOf.Spouse, predicate);
        }

        private static int BestSkillLevel(Pawn pawn)
        {
            // A pawn without skill records counts as level 0.
            return pawn.skills == null || pawn.skills.skills.Count == 0 ? 0 : pawn.skills.skills.Max(skill => skill.Level);
        }
    }
}
