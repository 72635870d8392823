/*
 * Drives the game's interactions, jobs, arrest checks and relation changes, then reads the
 * memories and values filed in each pair's profile. Interaction workers are matched by worker type
 * name before def name. Jobs look for a pawn in any target slot. Some events are filed under a
 * third party or with the roles reversed. Pairs with outsiders, self or null file nothing.
 * AssertMemory checks the newest memory's label, weight and ids.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace RimRelations.Tests
{
    public class SocialEventTests
    {
        // Its type name holds two branch substrings; Insult is tested first.
        private class InteractionWorker_ChitchatInsult : InteractionWorker
        {
        }

        /// <summary>
        /// Columns are the def, the memory label, its weight, then the trust and hidden resentment
        /// it leaves after one use. Divorce and Breakup share a label, as do the two RotR defs.
        /// </summary>
        [Theory]
        [InlineData("Chitchat", "chatted with me", 0.4f, 0.4f, 0f)]
        [InlineData("DeepTalk", "had a deep talk with me", 1f, 0.9f, 0f)]
        [InlineData("Insult", "insulted me", -1.6f, -1.1f, 1.8f)]
        [InlineData("Slight", "slighted me", -0.9f, -0.7f, 0.9f)]
        [InlineData("RomanceAttempt", "romanced me", 0.7f, 0.5f, 0f)]
        [InlineData("Breakup", "broke up with me", -2.2f, -2f, 2.4f)]
        [InlineData("Divorce", "broke up with me", -2.2f, -2f, 2.4f)]
        [InlineData("RotR_Argument", "small argument", -1.1f, -0.7f, 1.1f)]
        [InlineData("RotR_Quarrel", "small argument", -1.8f, -1.2f, 1.9f)]
        public void InteractionRecordsItsMemoryAndValues(string def, string label, float weight, float trust, float resentment)
        {
            Pawn[] pawns = Host.NewGame("A", "B");
            // The initiator is the actor, so each memory is looked up from pawns[0] toward
            // pawns[1].
            Host.Def<InteractionDef>(def).Worker.Interacted(pawns[0], pawns[1]);
            AssertMemory(pawns[0], pawns[1], label, weight);
            Assert.Equal(trust, Host.Profile(pawns[0], pawns[1]).Trust);
            Assert.Equal(resentment, Host.Profile(pawns[0], pawns[1]).HiddenResentment);
        }

        [Fact]
        public void FirstTypeMatchWinsAndDefNamesComeAfterTypeNames()
        {
            Pawn[] pawns = Host.NewGame("A", "B", "C");
            // The worker's type name contains both Chitchat and Insult; the insult memory shows
            // Insult is checked first.
            new InteractionDef { defName = "Mixed", workerClass = typeof(InteractionWorker_ChitchatInsult) }.Worker.Interacted(pawns[0], pawns[1]);
            Assert.Equal(new[] { "insulted me" }, Host.Profile(pawns[0], pawns[1]).Memories.Select(memory => memory.Label));
            // The def is named RotR_Quarrel but its worker is Chitchat, and the chat memory shows
            // the type name is matched first.
            new InteractionDef { defName = "RotR_Quarrel", workerClass = typeof(InteractionWorker_Chitchat) }.Worker.Interacted(pawns[0], pawns[2]);
            Assert.Equal(new[] { "chatted with me" }, Host.Profile(pawns[0], pawns[2]).Memories.Select(memory => memory.Label));
        }

        [Fact]
        public void RebuffIsFiledWithTheRecipientAsActor()
        {
            Pawn[] pawns = Host.NewGame("A", "B");
            // Here the initiator is pawns[0], but the memory's actor is pawns[1], the one who
            // rebuffed.
            Host.Def<InteractionDef>("Rebuff").Worker.Interacted(pawns[0], pawns[1]);
            AssertMemory(pawns[1], pawns[0], "rejected me", -1.1f);
        }

        [Fact]
        public void RomanceAttemptRecordsCheatingTowardEachOtherPartner()
        {
            Pawn[] pawns = Host.NewGame("A", "B", "C", "D");
            pawns[0].relations.AddDirectRelation(Host.Def<PawnRelationDef>("Lover"), pawns[2]);
            pawns[1].relations.AddDirectRelation(Host.Def<PawnRelationDef>("Spouse"), pawns[3]);
            // Romancing one's own lover is no affair.
            Host.Def<InteractionDef>("RomanceAttempt").Worker.Interacted(pawns[2], pawns[0]);
            // Only the "romanced me" entry exists, with no cheating memory beside it.
            Assert.Single(Host.Profile(pawns[0], pawns[2]).Memories);
            // A, who has a lover, romances B, who has a spouse. Each partner gets a "cheated on
            // me" memory toward their own partner, who is the actor.
            Host.Def<InteractionDef>("RomanceAttempt").Worker.Interacted(pawns[0], pawns[1]);
            AssertMemory(pawns[0], pawns[2], "cheated on me", -2.4f);
            AssertMemory(pawns[1], pawns[3], "cheated on me", -2.4f);
            // The spouse's trust falls by 2 for the affair.
            Assert.Equal(-2f, Host.Profile(pawns[1], pawns[3]).Trust);
        }

        [Fact]
        public void RepeatInsideCooldownAddsNoMemoryButMovesValues()
        {
            Pawn[] pawns = Host.NewGame("A", "B");
            // The second insult falls inside the first one's cooldown.
            Host.Def<InteractionDef>("Insult").Worker.Interacted(pawns[0], pawns[1]);
            Host.Def<InteractionDef>("Insult").Worker.Interacted(pawns[0], pawns[1]);
            BondProfile profile = Host.Profile(pawns[0], pawns[1]);
            Assert.Single(profile.Memories);
            // Deltas -1.1, 0, 1.8, -0.5, 0.8 twice; respect and admiration stay clamped at 0.
            Assert.Equal(-2.2f, profile.Trust, 4);
            Assert.Equal(0f, profile.ProfessionalRespect);
            Assert.Equal(3.6f, profile.HiddenResentment, 4);
            Assert.Equal(0f, profile.SecretAdmiration);
            Assert.Equal(1.6f, profile.Rivalry, 4);
        }

        [Fact]
        public void JobsRecordTheirMemoryTowardThePawnInAnyTarget()
        {
            Pawn[] pawns = Host.NewGame("A", "B", "C");
            Pawn prisoner = new Pawn("P", PawnRole.Prisoner);
            // The patient is the job's first target.
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("Feed"), pawns[1]));
            AssertMemory(pawns[0], pawns[1], "fed me", 0.5f);
            // The pawn is here in the second target slot, and the shared intimacy also adds 1.1
            // admiration.
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("RotR_InitiateKiss"), default, pawns[2]));
            AssertMemory(pawns[0], pawns[2], "shared intimacy", 1.2f);
            Assert.Equal(1.1f, Host.Profile(pawns[0], pawns[2]).SecretAdmiration);
            // The prisoner sits in the third slot, with a plain thing ahead of it.
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("ReleasePrisoner"), new Thing(), default, prisoner));
            AssertMemory(pawns[0], prisoner, "released me", 1.6f);
        }

        [Fact]
        public void PrisonerChatFollowsTheModeAndOnlyEnslaveJobsEnslave()
        {
            Pawn[] pawns = Host.NewGame("A");
            Pawn prisoner = new Pawn("P", PawnRole.Prisoner);
            prisoner.guest.interactionMode = Host.Def<PrisonerInteractionModeDef>("MaintainOnly");
            // In MaintainOnly mode the chat files "chatted with me"; after the switch to
            // AttemptRecruit it files "recruited me".
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("PrisonerChat"), prisoner));
            prisoner.guest.interactionMode = Host.Def<PrisonerInteractionModeDef>("AttemptRecruit");
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("PrisonerChat"), prisoner));
            // Reducing will adds no third entry, as the label list below shows.
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("PrisonerReduceWill"), prisoner));
            Assert.Equal(new[] { "chatted with me", "recruited me" }, Host.Profile(pawns[0], prisoner).Memories.Select(memory => memory.Label));
            AssertMemory(pawns[0], prisoner, "recruited me", 0.9f);
            // Only the enslave job files "enslaved me", with weight -2.5.
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("PrisonerEnslave"), prisoner));
            AssertMemory(pawns[0], prisoner, "enslaved me", -2.5f);
        }

        [Fact]
        public void OnlyTheExactFeedDriverAndFoodFeedDriversGiveFedMe()
        {
            Pawn[] pawns = Host.NewGame("A", "B");
            // Bottle-feeding files "fed baby", and only FeedPatient files "fed me".
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("BottleFeedBaby"), pawns[1]));
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("FeedPatient"), pawns[1]));
            Assert.Equal(new[] { "fed baby", "fed me" }, Host.Profile(pawns[0], pawns[1]).Memories.Select(memory => memory.Label));
        }

        [Fact]
        public void EveryExecutionDriverTurnsFamilyAndFriendsOfTheVictimAgainstTheExecutioner()
        {
            Pawn[] pawns = Host.NewGame("A", "B", "Sibling", "Friend", "Cold");
            Pawn victim = new Pawn("V", PawnRole.Prisoner);
            pawns[2].relations.AddDirectRelation(Host.Def<PawnRelationDef>("Sibling"), victim);
            // An opinion of 20 toward the victim is enough to count as close, and 19 is not, as
            // the "Cold" pawn shows.
            pawns[3].relations.opinions[victim] = 20;
            pawns[4].relations.opinions[victim] = 19;
            // The memory goes from the executioner toward each pawn close to the victim. The
            // victim and the cold pawn get no profile.
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("PrisonerExecution"), victim));
            AssertMemory(pawns[0], pawns[2], "executed someone close", -2.5f);
            AssertMemory(pawns[0], pawns[3], "executed someone close", -2.5f);
            Assert.Null(Host.Profile(pawns[0], pawns[4]));
            Assert.Null(Host.Profile(pawns[0], victim));
            pawns[1].jobs.StartJob(new Job(Host.Def<JobDef>("ExecuteGuiltyColonist"), victim));
            AssertMemory(pawns[1], pawns[2], "executed someone close", -2.5f);
            // ExecuteSlave counts as an execution too: the second -2 brings B's trust with the
            // sibling to -4.
            pawns[1].jobs.StartJob(new Job(Host.Def<JobDef>("ExecuteSlave"), victim));
            Assert.Equal(-4f, Host.Profile(pawns[1], pawns[2]).Trust);
        }

        [Fact]
        public void AcceptedArrestNamesTheArresterAsActorAndRefusedRecordsNothing()
        {
            Pawn[] pawns = Host.NewGame("A", "B", "C");
            // An accepted arrest files the arrester as actor and adds 1.2 resentment.
            Assert.True(CaptureUtility.CheckAcceptArrest(pawns[0], pawns[1]));
            AssertMemory(pawns[0], pawns[1], "arrested me", -1.2f);
            Assert.Equal(1.2f, Host.Profile(pawns[0], pawns[1]).HiddenResentment);
            // A berserk pawn refuses arrest, so the check returns false and no profile is made.
            pawns[2].MentalStateDef = Host.Def<MentalStateDef>("Berserk");
            Assert.False(CaptureUtility.CheckAcceptArrest(pawns[0], pawns[2]));
            Assert.Null(Host.Profile(pawns[0], pawns[2]));
        }

        [Fact]
        public void EndingALoveRelationRecordsBreakupOrDivorceAndOthersNothing()
        {
            Pawn[] pawns = Host.NewGame("A", "B", "C", "D");
            string[] relations = { "Lover", "Fiance", "Spouse", "Sibling" };
            // A ends Lover, Fiance and Spouse with B, C and D; then B adds and removes Sibling
            // with C.
            for (int i = 0; i < relations.Length; i++)
            {
                Pawn other = i < 3 ? pawns[i + 1] : pawns[2];
                PawnRelationDef def = Host.Def<PawnRelationDef>(relations[i]);
                pawns[i < 3 ? 0 : 1].relations.AddDirectRelation(def, other);
                pawns[i < 3 ? 0 : 1].relations.RemoveDirectRelation(def, other);
            }
            // Relation endings are filed with no actor or target, so their ids are -1. A spouse
            // ending is filed as "divorce".
            AssertMemory(pawns[0], pawns[1], "breakup", -2f, false);
            AssertMemory(pawns[0], pawns[2], "breakup", -2f, false);
            AssertMemory(pawns[0], pawns[3], "divorce", -2f, false);
            Assert.Equal((-2f, 2.5f), (Host.Profile(pawns[0], pawns[3]).Trust, Host.Profile(pawns[0], pawns[3]).HiddenResentment));
            // Ending the sibling relation leaves B and C without a profile.
            Assert.Null(Host.Profile(pawns[1], pawns[2]));
        }

        [Fact]
        public void OutsidersSelfAndNullRecordNothing()
        {
            Pawn[] pawns = Host.NewGame("A");
            Pawn stranger = new Pawn("S", PawnRole.Stranger);
            InteractionWorker insult = Host.Def<InteractionDef>("Insult").Worker;
            // Every call here involves a stranger, the pawn itself, a null pawn or an empty
            // target, and all of them must leave no profile behind.
            insult.Interacted(pawns[0], stranger);
            insult.Interacted(stranger, pawns[0]);
            insult.Interacted(pawns[0], pawns[0]);
            insult.Interacted(pawns[0], null);
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("Feed"), stranger));
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("Feed"), pawns[0]));
            pawns[0].jobs.StartJob(new Job(Host.Def<JobDef>("Feed"), default));
            CaptureUtility.CheckAcceptArrest(pawns[0], stranger);
            Assert.Empty(RimRelationsUtility.Component.ProfilesFor(pawns[0]));
            Assert.Empty(RimRelationsUtility.Component.ProfilesFor(stranger));
        }

        private static void AssertMemory(Pawn actor, Pawn target, string label, float weight, bool directed = true)
        {
            // Only the newest memory is checked, so earlier entries in the same profile do not
            // affect the result.
            SocialMemoryEntry memory = Host.Profile(actor, target).Memories.Last();
            // With directed false, both ids are expected to be -1, the value undirected memories
            // store.
            int actorId = directed ? actor.thingIDNumber : -1;
            int targetId = directed ? target.thingIDNumber : -1;
            Assert.Equal((label, weight, actorId, targetId), (memory.Label, memory.Weight, memory.ActorPawnId, memory.TargetPawnId));
        }
    }
}
