/*
 * Checks that caring for and harming another pawn leaves a memory with a label and a weight in the
 * profile of actor and target. The events come through the stubs' own calls (TendUtility.DoTend,
 * TryDropCarriedThing, TakeDamage and Projectile.Impact), so each test shows which game action
 * counts and how its weight is set. AssertLast compares the newest memory's label, weight and both
 * pawn IDs in a single assert.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RimRelations.Tests
{
    public class CareAndHarmTests
    {
        [Fact]
        public void TendingAndARescueAreRecordedAndMakeTheCarerAProtector()
        {
            Pawn[] p = Host.NewGame("A", "B");
            TendUtility.DoTend(p[0], p[1]);
            AssertLast(p[0], p[1], "treated me", 5f);
            // A drop during a rescue job counts as a rescue and weighs twice the tend.
            Assert.True(Drop(p[0], p[1], "Rescue", new IntVec3(5, 0, 5)));
            AssertLast(p[0], p[1], "rescued me", 10f);
            Assert.True(RimRelationsUtility.ProtectionRoleScore(p[0], p[1]) >= 12f);
            // The score is one-sided: the pawn who was cared for gains no protection role.
            Assert.Equal(0f, RimRelationsUtility.ProtectionRoleScore(p[1], p[0]));
        }

        [Theory]
        [InlineData("TakeDownedPawnToBed", true)]
        [InlineData("DeliverToBed", true)]
        [InlineData("HaulToCell", false)]
        public void ADropIsARescueOnlyDuringARescueJob(string jobDefName, bool rescued)
        {
            Pawn[] p = Host.NewGame("A", "B");
            Assert.True(Drop(p[0], p[1], jobDefName, new IntVec3(5, 0, 5)));
            Assert.Equal(rescued, Rescued(p[0], p[1]));
        }

        [Fact]
        public void AFailedDropOrADroppedThingIsNoRescue()
        {
            Pawn[] p = Host.NewGame("A", "B");
            // x = -1 is out of bounds, so the stub's drop fails and nothing is recorded.
            Assert.False(Drop(p[0], p[1], "Rescue", new IntVec3(-1, 0, 0)));
            // The drop works, but a plain Thing is no pawn, so there is no rescue of p[1].
            Assert.True(Drop(p[0], new Thing(), "Rescue", new IntVec3(5, 0, 5)));
            Assert.False(Rescued(p[0], p[1]));
        }

        [Fact]
        public void AHitBetweenColonistsIsRecordedAgainstTheAttacker()
        {
            Pawn[] p = Host.NewGame("A", "B");
            p[1].TakeDamage(new DamageInfo(5f, p[0]));
            AssertLast(p[0], p[1], "hit me", -5f);
        }

        [Fact]
        public void HarmIsASocialFightFirstThenHurtFromEightElseAHit()
        {
            Pawn[] p = Host.NewGame("A", "B", "C", "D", "E");
            p[1].MentalStateDef = Host.Def<MentalStateDef>("SocialFighting");
            // The target is the one in a social fight, and that alone makes the hit "fought me".
            Hit(p[0], p[1], 20f);
            AssertLast(p[0], p[1], "fought me", -20f);
            // The attacker in a social fight gives the same label, even for a small hit of 3.
            p[0].MentalStateDef = p[1].MentalStateDef;
            Hit(p[0], p[2], 3f);
            AssertLast(p[0], p[2], "fought me", -3f);
            p[0].MentalStateDef = Host.Def<MentalStateDef>("Berserk");
            Hit(p[0], p[3], 8f);
            // Berserk is no social fight, so the weight decides: 8 and up reads "hurt me".
            AssertLast(p[0], p[3], "hurt me", -8f);
            Hit(p[0], p[4], 7f);
            AssertLast(p[0], p[4], "hit me", -7f);
        }

        [Fact]
        public void HarmWeighsTheLargerOfDealtAndNominalDamageAndAtLeastOne()
        {
            Pawn[] p = Host.NewGame("A", "B", "C", "D");
            p[1].HitPoints = 0;
            Hit(p[0], p[1], 10f);
            // At 0 hit points nothing is dealt, so the nominal 10 is used.
            AssertLast(p[0], p[1], "hurt me", -10f);
            // The stand-in deals 7.6 rounded, 8.
            Hit(p[0], p[2], 7.6f);
            // Dealt damage outweighs the nominal 7.6 here.
            AssertLast(p[0], p[2], "hurt me", -8f);
            Hit(p[0], p[3], 0f);
            // A hit of 0 still weighs at least -1.
            AssertLast(p[0], p[3], "hit me", -1f);
        }

        [Fact]
        public void AProjectileIsCreditedToItsLauncherAndAThingToNoOne()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Projectile projectile = new Projectile();
            projectile.Launch(p[0]);
            projectile.Impact(p[1], 5f);
            AssertLast(p[0], p[1], "hit me", -5f);
            p[1].TakeDamage(new DamageInfo(5f, new Thing()));
            // A plain Thing as instigator credits no one, so p[1] keeps only its profile with
            // p[0].
            Assert.Single(RimRelationsUtility.Component.ProfilesFor(p[1]));
        }

        [Fact]
        public void HarmToABondedAnimalCountsAgainstItsOwnerOnlyWhenDamageLands()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            Pawn dog = new Pawn("Dog", PawnRole.Colonist, humanlike: false);
            dog.relations.AddDirectRelation(PawnRelationDefOf.Bond, p[0]);
            dog.HitPoints = 2;
            Hit(p[1], dog, 4f);
            // Only 2 of the 4 damage land, yet the owner's memory weighs -8.
            AssertLast(p[1], p[0], "hurt my animal", -8f);
            // The dog now has 0 hit points, so no damage lands and p[2] gets no record.
            Hit(p[2], dog, 4f);
            dog.HitPoints = 50;
            Hit(p[0], dog, 4f);
            // Hitting their own animal creates no profile for the owner, so p[0] still has only
            // the one with p[1].
            Assert.Single(RimRelationsUtility.Component.ProfilesFor(p[0]));
        }

        private static bool Drop(Pawn carrier, Thing carried, string jobDefName, IntVec3 cell)
        {
            // Uses the host's job def when it has one, else makes one with a hauling driver, so
            // that the job's name alone decides whether it counts as a rescue.
            JobDef def = DefDatabase<JobDef>.GetNamed(jobDefName, false) ?? new JobDef { defName = jobDefName, driverClass = typeof(JobDriver_HaulToCell) };
            carrier.jobs.StartJob(new Job(def, carried));
            carrier.carryTracker.TryStartCarry(carried);
            return carrier.carryTracker.TryDropCarriedThing(cell, ThingPlaceMode.Near, out _);
        }

        private static bool Rescued(Pawn carrier, Pawn carried)
        {
            // A missing profile gives false, not an exception.
            return Host.Profile(carrier, carried)?.Memories.Any(memory => memory.Label == "rescued me") == true;
        }

        private static void Hit(Pawn attacker, Pawn target, float amount)
        {
            target.TakeDamage(new DamageInfo(amount, attacker));
        }

        private static void AssertLast(Pawn actor, Pawn target, string label, float weight)
        {
            SocialMemoryEntry memory = Host.Profile(actor, target).Memories.Last();
            Assert.Equal((label, weight, actor.thingIDNumber, target.thingIDNumber), (memory.Label, memory.Weight, memory.ActorPawnId, memory.TargetPawnId));
        }
    }
}
