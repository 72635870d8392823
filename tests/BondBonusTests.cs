/*
 * Checks that bonds between player pawns raise the XP a learner gains from a skilled mentor
 * nearby, raise work and combat stats, and shift the game's opinion numbers. Each test starts a
 * fresh game through Host.NewGame, sets bond values through the Bond helper and reads the result
 * through the game's own calls: SkillRecord.Learn, GetStatValue and OpinionOf. Caps, distance
 * limits and settings switches are checked by moving one value at a time and comparing with the
 * unbonded base.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class BondBonusTests
    {
        [Fact]
        public void ANearbyMentorRaisesTheXpLearned()
        {
            Pawn[] p = Host.NewGame("A", "B");
            // The mentor needs a higher Construction level than the learner for any bonus to show.
            p[1].skills.GetSkill(Host.Def<SkillDef>("Construction")).levelInt = 4;
            Bond(p[0], p[1], 20f);
            float bonus = RimRelationsUtility.MentorBonusFor(p[0], Host.Def<SkillDef>("Construction"));
            Assert.InRange(bonus, 0.01f, 0.25f);
            // Learned measures the real gain, so a bonus of 0.1 on 100 XP must show as 110.
            Assert.Equal(100f * (1f + bonus), Learned(p[0], 100f), 3);
        }

        [Fact]
        public void TheMentorBonusIsCappedAndNeedsFourLevelsMoreWithinTwelveCells()
        {
            Pawn[] p = Host.NewGame("A", "B");
            SkillRecord mentorSkill = p[1].skills.GetSkill(Host.Def<SkillDef>("Construction"));
            Bond(p[0], p[1], 100f, 100f);
            p[1].Position = new IntVec3(22, 0, 10);
            mentorSkill.levelInt = 3;
            // Level 3 is too close to the learner's level, so the XP passes through unchanged.
            Assert.Equal(100f, Learned(p[0], 100f), 3);
            mentorSkill.levelInt = 10;
            // Trust and respect at 100 would give more, but the bonus stops at 25%, so 100 XP
            // becomes 125.
            Assert.Equal(125f, Learned(p[0], 100f), 3);
            // One cell further out, and the mentor is out of range, so the bonus is gone.
            p[1].Position = new IntVec3(23, 0, 10);
            Assert.Equal(100f, Learned(p[0], 100f), 3);
        }

        [Fact]
        public void TheMentorBonusSparesNegativeXpAndNeedsASupportiveBondAndItsSetting()
        {
            Pawn[] p = Host.NewGame("A", "B");
            p[1].skills.GetSkill(Host.Def<SkillDef>("Construction")).levelInt = 10;
            BondProfile bond = Bond(p[0], p[1], 100f, 100f);
            // Negative XP is passed through as it is, not scaled by the bonus.
            Assert.Equal(-10f, Learned(p[0], -10f), 3);
            // 0 + 100 * 0.35 - 100 is far from supportive.
            bond.Trust = 0f;
            bond.Rivalry = 100f;
            Assert.Equal(100f, Learned(p[0], 100f), 3);
            bond.Trust = 100f;
            bond.Rivalry = 0f;
            // Trust is back to 100, so only the switched-off setting can explain the plain 100.
            RimRelationsSettingsUtility.Settings.EnableMentorBonus = false;
            Assert.Equal(100f, Learned(p[0], 100f), 3);
        }

        [Fact]
        public void NearbyBondsRaiseWorkSpeedAndCombatStats()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Bond(p[0], p[1], 20f, 0f, 30f);
            float work = RimRelationsUtility.SupportWorkBonusFor(p[0]);
            float combat = RimRelationsUtility.CombatSupportBonusFor(p[0]);
            Assert.True(work > 0f && combat > 0f);
            // The base work speed here is 1 and the base melee hit chance is 0.6, so each stat
            // rises by exactly its bonus.
            Assert.Equal(1f + work, p[0].GetStatValue(StatDefOf.WorkSpeedGlobal), 4);
            Assert.Equal(0.6f + combat, p[0].GetStatValue(StatDefOf.MeleeHitChance), 4);
        }

        [Fact]
        public void StatBonusesAreCappedTouchOnlyTheirStatsAndFollowTheirSettings()
        {
            Pawn[] p = Host.NewGame("A", "B", "C", "D", "E");
            foreach (Pawn other in p.Skip(1))
            {
                Bond(p[0], other, 100f, 0f, 100f);
            }
            // Uncapped, four supportive bonds would give 0.08 and protection plus trust of 200 would give 0.1.
            Assert.Equal(1.06f, p[0].GetStatValue(StatDefOf.WorkSpeedGlobal), 4);
            Assert.Equal(0.65f, p[0].GetStatValue(StatDefOf.MeleeHitChance), 4);
            Assert.Equal(0.15f, p[0].GetStatValue(StatDefOf.MeleeDodgeChance), 4);
            Assert.Equal(0.95f, p[0].GetStatValue(StatDefOf.ShootingAccuracyPawn), 4);
            // MoveSpeed is not one of the boosted stats, so it keeps its base of 4.6.
            Assert.Equal(4.6f, p[0].GetStatValue(Host.Def<StatDef>("MoveSpeed")));
            // A plain Thing is no pawn and gets no bonus.
            Assert.Equal(1f, new Thing().GetStatValue(StatDefOf.WorkSpeedGlobal));
            RimRelationsSettingsUtility.Settings.EnableSupportRewards = false;
            // Turning off support rewards drops work speed to its base but leaves the combat bonus
            // in place.
            Assert.Equal(1f, p[0].GetStatValue(StatDefOf.WorkSpeedGlobal));
            Assert.Equal(0.65f, p[0].GetStatValue(StatDefOf.MeleeHitChance), 4);
            RimRelationsSettingsUtility.Settings.EnableCombatSupportRewards = false;
            // Only when the combat setting is off too does the hit chance fall back to 0.6.
            Assert.Equal(0.6f, p[0].GetStatValue(StatDefOf.MeleeHitChance));
        }

        [Fact]
        public void TheBondMovesTheGamesOpinion()
        {
            Pawn[] p = Host.NewGame("A", "B");
            p[0].relations.opinions[p[1]] = 30;
            Bond(p[0], p[1], 50f).Rivalry = 20f;
            // Trust 50 * 0.08 - Rivalry 20 * 0.05 = +3.
            Assert.Equal(33, p[0].relations.OpinionOf(p[1]));
        }

        [Fact]
        public void TheOpinionOffsetIsClampedToEightAndTheTotalToAHundred()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            // 100 * 0.08 + 100 * 0.04 = +12, and -100 * 0.08 - 100 * 0.05 = -13.
            Bond(p[0], p[1], 100f).SecretAdmiration = 100f;
            BondProfile hostile = Bond(p[0], p[2], 0f);
            hostile.HiddenResentment = 100f;
            hostile.Rivalry = 100f;
            p[0].relations.opinions[p[1]] = 30;
            // The +12 is clamped to +8, so 30 becomes 38.
            Assert.Equal(38, p[0].relations.OpinionOf(p[1]));
            // With no game opinion set, the total is just the offset, -13 clamped to -8.
            Assert.Equal(-8, p[0].relations.OpinionOf(p[2]));
            p[0].relations.opinions[p[2]] = -95;
            // -95 - 8 = -103, which the total clamp lifts to -100.
            Assert.Equal(-100, p[0].relations.OpinionOf(p[2]));
        }

        [Fact]
        public void TheOpinionBlendNeedsItsSettingAProfileAndTwoPlayerPawnsAndStopsWhileSuppressed()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            Pawn stranger = new Pawn("D", PawnRole.Stranger);
            foreach (Pawn other in new[] { p[1], p[2], stranger })
            {
                p[0].relations.opinions[other] = 30;
            }
            Bond(p[0], p[1], 100f);
            Bond(p[0], stranger, 100f);
            Assert.Equal(38, p[0].relations.OpinionOf(p[1]));
            // C has no profile with A, so the game's 30 stands.
            Assert.Equal(30, p[0].relations.OpinionOf(p[2]));
            // The stranger has a profile but is not a player pawn, so no offset is added.
            Assert.Equal(30, p[0].relations.OpinionOf(stranger));
            // The flag is static, so the finally block restores it even when the assert fails,
            // keeping it from leaking into other tests.
            RimRelationsUtility.SuppressVanillaOpinionBlend = true;
            try
            {
                Assert.Equal(30, p[0].relations.OpinionOf(p[1]));
            }
            finally
            {
                RimRelationsUtility.SuppressVanillaOpinionBlend = false;
            }
            RimRelationsSettingsUtility.Settings.EnableVanillaOpinionBlend = false;
            Assert.Equal(30, p[0].relations.OpinionOf(p[1]));
        }

        /// <summary>
        /// Creates or reuses the profile for the pair and sets the three values the bonuses read,
        /// returning it so a test can set others, such as Rivalry.
        /// </summary>
        private static BondProfile Bond(Pawn first, Pawn second, float trust, float respect = 0f, float protection = 0f)
        {
            BondProfile profile = RimRelationsUtility.Component.GetOrCreate(first, second);
            profile.Trust = trust;
            profile.ProfessionalRespect = respect;
            profile.Protection = protection;
            return profile;
        }

        /// <summary>
        /// Returns the change in xpSinceLastLevel across one Learn call, which is the XP as it was
        /// actually applied after any bonus.
        /// </summary>
        private static float Learned(Pawn pawn, float xp)
        {
            SkillRecord skill = pawn.skills.GetSkill(Host.Def<SkillDef>("Construction"));
            float before = skill.xpSinceLastLevel;
            skill.Learn(xp);
            return skill.xpSinceLastLevel - before;
        }
    }
}
