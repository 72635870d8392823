/*
 * Checks that four relation thought defs give the right stage for a pawn, based on the bond
 * profiles built in a fresh game. Each test starts a game with Host.NewGame and gets bonds from
 * the component's GetOrCreate. It then sets bond values, positions, settings or roles and reads
 * each def worker's current state. Stage turns an inactive state into -1, so the expected arrays
 * list stage indexes in the order Climate, Competition, Protector, Resentful.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class ThoughtTests
    {
        /// <summary>
        /// These def names are looked up through Host.Def, and their order in Stages fixes the slot
        /// of each value in the expected arrays.
        /// </summary>
        private const string Climate = "RR_ColonyBondClimate";
        private const string Competition = "RR_FriendlyCompetition";
        private const string Protector = "RR_ProtectorBond";
        private const string Resentful = "RR_ResentfulBond";

        [Fact]
        public void EachThoughtDefGivesItsStageFromTheBonds()
        {
            Pawn[] p = Bonded();
            // A leads on trust by 40 and resents no one, while C's resentment of A is 45. So
            // climate and resentment sit at stage 1 for A, and competition and protector at stage
            // 0.
            Assert.Equal(new[] { 1, 0, 0, 1 }, Stages(p[0]));
            // B, the pawn rescued, gets protector stage 1 where the rescuer A gets 0.
            Assert.Equal(1, Stage(Protector, p[1]));
        }

        [Fact]
        public void MoodEffectsOffProtectionOffOrAPawnOutsideTheColonyTurnThemOff()
        {
            Pawn[] p = Bonded();
            RimRelationsSettingsUtility.Settings.EnableProtection = false;
            // Turning protection off switches off only the protector slot.
            Assert.Equal(new[] { 1, 0, -1, 1 }, Stages(p[0]));
            RimRelationsSettingsUtility.Settings.EnableProtection = true;
            RimRelationsSettingsUtility.Settings.EnableMoodEffects = false;
            Assert.Equal(new[] { -1, -1, -1, -1 }, Stages(p[0]));
            RimRelationsSettingsUtility.Settings.EnableMoodEffects = true;
            // Mood effects are back on here, so the inactive result comes from the role alone.
            p[0].role = PawnRole.Stranger;
            Assert.Equal(new[] { -1, -1, -1, -1 }, Stages(p[0]));
        }

        [Fact]
        public void ClimateNeedsOneAverageToLeadTheOtherByTwelve()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            // With no bond at all, A has no average to compare, so climate stays off.
            Assert.Equal(-1, Stage(Climate, p[0]));
            BondProfile bond = Bond(p[0], p[1]);
            bond.Trust = 12f;
            // A lead of exactly 12 passes, so the threshold is inclusive.
            Assert.Equal(1, Stage(Climate, p[0]));
            bond.Trust = 11.5f;
            Assert.Equal(-1, Stage(Climate, p[0]));
            bond.Trust = -12f;
            // A negative lead of 12 picks stage 0 instead of switching the thought off.
            Assert.Equal(0, Stage(Climate, p[0]));
            bond.Trust = 0f;
            bond.Rivalry = 11.5f;
            Assert.Equal(-1, Stage(Climate, p[0]));
            // Respect counts at 35%: 67 gives 23.45 and 68 gives 23.8 against rivalry 11.5.
            bond.ProfessionalRespect = 67f;
            Assert.Equal(-1, Stage(Climate, p[0]));
            bond.ProfessionalRespect = 68f;
            Assert.Equal(1, Stage(Climate, p[0]));
            // A's two bonds average to a lead of 10; B's one bond leads by 20.
            bond.ProfessionalRespect = 0f;
            bond.Rivalry = 0f;
            bond.Trust = 20f;
            // The new bond has all values at zero, so it halves A's average lead but leaves B's
            // untouched.
            Bond(p[0], p[2]);
            Assert.Equal(-1, Stage(Climate, p[0]));
            Assert.Equal(1, Stage(Climate, p[1]));
        }

        [Fact]
        public void CompetitionNeedsAFriendlyRivalWithinTenCellsOnTheSameMap()
        {
            Pawn[] p = Host.NewGame("A", "B");
            BondProfile bond = Bond(p[0], p[1]);
            bond.Rivalry = 10f;
            bond.ProfessionalRespect = 20f;
            p[1].Position = new IntVec3(20, 0, 10);
            // This cell counts as within ten cells of A, and the next cell does not.
            Assert.Equal(0, Stage(Competition, p[0]));
            p[1].Position = new IntVec3(20, 0, 11);
            Assert.Equal(-1, Stage(Competition, p[0]));
            p[1].Position = new IntVec3(12, 0, 10);
            // The rival is in range here, so only resentment of 20 makes it no longer friendly.
            bond.HiddenResentment = 20f;
            Assert.Equal(-1, Stage(Competition, p[0]));
            bond.HiddenResentment = 0f;
            Map other = new Map(40, 40);
            Current.Game.Maps.Add(other);
            p[1].DeSpawn();
            GenSpawn.Spawn(p[1], new IntVec3(12, 0, 10), other);
            // The rival stands at a cell that was in range, but on another map, so it does not
            // count.
            Assert.Equal(-1, Stage(Competition, p[0]));
        }

        [Fact]
        public void ProtectorNeedsAScoreOfTwelveWithinTenCellsAndProtectingComesFirst()
        {
            Pawn[] p = Host.NewGame("A", "B");
            BondProfile bond = Bond(p[0], p[1]);
            bond.Protection = 11.5f;
            bond.AddMemory("rescued me", 10f, p[0], p[1]);
            // Protection of 11.5 with one rescue memory stays below the score of 12.
            Assert.Equal(-1, Stage(Protector, p[0]));
            // Each acted in one of the two helpful memories: both score 12.
            bond.Protection = 24f;
            bond.AddMemory("treated me", 5f, p[1], p[0]);
            Assert.Equal(0, Stage(Protector, p[0]));
            Assert.Equal(0, Stage(Protector, p[1]));
            // Distance applies to protection too: moving B out of range switches A's thought off.
            p[1].Position = new IntVec3(20, 0, 11);
            Assert.Equal(-1, Stage(Protector, p[0]));
        }

        [Fact]
        public void ResentmentTakesTheStrongestBondAt24And45()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            Bond(p[0], p[1]).HiddenResentment = 45f;
            Bond(p[0], p[2]).HiddenResentment = 30f;
            Assert.Equal(1, Stage(Resentful, p[0]));
            // C reads the same bond from its side and sees resentment of 30, which is stage 0.
            Assert.Equal(0, Stage(Resentful, p[2]));
            Bond(p[0], p[1]).HiddenResentment = 44.5f;
            Bond(p[0], p[2]).HiddenResentment = 24f;
            Assert.Equal(0, Stage(Resentful, p[0]));
            Bond(p[0], p[1]).HiddenResentment = 23.5f;
            Bond(p[0], p[2]).HiddenResentment = 23.5f;
            // Both bonds are below 24, so the strongest one also falls short.
            Assert.Equal(-1, Stage(Resentful, p[0]));
        }

        // A supports, rivals (friendly) and rescued B; C resents A deeply.
        private static Pawn[] Bonded()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            BondProfile bond = Bond(p[0], p[1]);
            bond.Trust = 40f;
            bond.Rivalry = 10f;
            bond.Protection = 12f;
            bond.AddMemory("rescued me", 10f, p[0], p[1]);
            Bond(p[0], p[2]).HiddenResentment = 45f;
            return p;
        }

        /// <summary>
        /// GetOrCreate returns one profile per pair, so C reads the bond that was set through A.
        /// </summary>
        private static BondProfile Bond(Pawn first, Pawn second) => RimRelationsUtility.Component.GetOrCreate(first, second);

        private static int[] Stages(Pawn pawn) => new[] { Climate, Competition, Protector, Resentful }.Select(name => Stage(name, pawn)).ToArray();

        // The active stage, or -1 when inactive.
        private static int Stage(string defName, Pawn pawn)
        {
            ThoughtState state = Host.Def<ThoughtDef>(defName).Worker.CurrentState(pawn);
            // An inactive state's stage index is not used; the -1 stands in for it.
            return state.Active ? state.StageIndex : -1;
        }
    }
}
