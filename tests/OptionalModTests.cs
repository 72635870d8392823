/*
 * Runs the two optional compatibility patches through the other mods' entry points and checks
 * which memories they file. Intimacy's lovin call and RimPsyche's conversation worker both end up
 * in the pair's profile. A final test makes both patches fail and checks that each failure is
 * logged.
 */
using LoveyDoveySexWithEuterpe;
using Maux36.RimPsyche;
using RimWorld;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class OptionalModTests
    {
        [Fact]
        public void IntimacysLovinIsSharedIntimacyFromPawnToPartner()
        {
            Pawn[] pawns = Host.NewGame("Ann", "Ben");
            // This call is the Intimacy entry point; the memory it produces names Ann as actor and
            // Ben as target.
            SexUtilities.ApplyLovinThoughts(pawns[0], pawns[1]);
            SocialMemoryEntry memory = Assert.Single(Host.Profile(pawns[0], pawns[1]).Memories);
            Assert.Equal(("shared intimacy", pawns[0].thingIDNumber, pawns[1].thingIDNumber), (memory.Label, memory.ActorPawnId, memory.TargetPawnId));
        }

        [Fact]
        public void RimPsycheConversationClicksOrClashesByTheRecipientsOpinion()
        {
            Pawn[] pawns = Host.NewGame("Ann", "Ben");
            InteractionWorker_StartConversation worker = (InteractionWorker_StartConversation)Host.Def<InteractionDef>("RimPsyche_StartConversation").Worker;
            // A conversation that leaves the opinion unchanged files nothing, so no profile exists
            // yet.
            worker.OpinionChange = 0;
            worker.Interacted(pawns[0], pawns[1]);
            Assert.Null(Host.Profile(pawns[0], pawns[1]));

            // A positive opinion change files "clicked with me" and a negative one "clashed with
            // me", both in call order.
            worker.OpinionChange = 5;
            worker.Interacted(pawns[0], pawns[1]);
            worker.OpinionChange = -3;
            worker.Interacted(pawns[0], pawns[1]);
            BondProfile profile = Host.Profile(pawns[0], pawns[1]);
            Assert.Equal(new[] { "clicked with me", "clashed with me" }, profile.Memories.ConvertAll(memory => memory.Label));
            Assert.All(profile.Memories, memory => Assert.Equal(pawns[0].thingIDNumber, memory.ActorPawnId));
        }

        [Fact]
        public void AFailingOptionalPatchIsLoggedAndDoesNotStopTheOther()
        {
            // With null passed in, both patches fail; seeing both messages shows the second is
            // tried after the first throws.
            string log = Host.Capture(() => RimRelationsOptionalCompat.PatchOptional(null));
            Assert.Contains("Could not apply optional Intimacy compatibility patch", log);
            Assert.Contains("Could not apply optional RimPsyche compatibility patch", log);
        }
    }
}
