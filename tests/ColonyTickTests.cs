/*
 * Drives the game tick by tick through the stub's TickManager and reads the console output that
 * Host.Capture collects, one message per line. The tests cover the bond refresh and its interval,
 * the announcement of new social circles, rival sabotage, warm and tense social moments, and
 * saving and loading. They share static state: the settings tuned at the start of a test, Rand,
 * which SocialAttempt seeds so a roll goes the way it needs, and the component's private timers,
 * which Timers reads by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class ColonyTickTests
    {
        private const string Formed = "A new social circle has formed: ";

        private static readonly string savePath = Path.Combine(Host.SettingsFolder, "save.xml");

        private static RimRelationsSettings Settings => RimRelationsSettingsUtility.Settings;

        [Fact]
        public void FirstTickRefreshesEveryPairAndAnnouncesTheNewCircle()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            p[0].relations.opinions[p[2]] = 50;
            p[2].relations.opinions[p[0]] = 50;
            RimRelationsUtility.Component.GetOrCreate(p[0], p[1]).Trust = 50f;
            string[] output = Ticked(1);
            // Three pairs, each seen from both sides; trust moves 10% toward 60% of the mean opinion.
            Assert.Equal(6, p.Sum(pawn => RimRelationsUtility.Component.ProfilesFor(pawn).Count()));
            // A-B: 50 + 0.1 * (0 - 50) = 45.
            Assert.Equal(45f, Host.Profile(p[0], p[1]).Trust, 3);
            // A-C: 0 + 0.1 * (0.6 * 50 - 0) = 3.
            Assert.Equal(3f, Host.Profile(p[0], p[2]).Trust, 3);
            // A-C with trust 3 is too weak, so only A and B form a circle.
            Assert.Equal(new[] { Formed + "A, B." }, output);
        }

        [Fact]
        public void BondsRefreshAgainOnlyAfterTheUpdateInterval()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Settings.UpdateIntervalTicks = 20000;
            p[0].relations.opinions[p[1]] = 50;
            p[1].relations.opinions[p[0]] = 50;
            // The refresh at tick 1 gives 3, and ticks 2 to 20000 stay within the interval.
            Tick(20000);
            Assert.Equal(3f, Host.Profile(p[0], p[1]).Trust, 3);
            Tick(1);
            // Tick 20001 refreshes again: 3 + 0.1 * (30 - 3) = 5.7.
            Assert.Equal(5.7f, Host.Profile(p[0], p[1]).Trust, 3);
        }

        [Fact]
        public void CirclesShowFourNamesTwoPerRefreshAndReturnOnlyAfterBreakingUp()
        {
            Pawn[] p = Host.NewGame("A", "B", "C", "D", "E", "F", "G", "H", "I");
            Settings.UpdateIntervalTicks = 1;
            // A to E make one chain of five, while F-G and H-I are pairs.
            foreach ((int first, int second) in new[] { (0, 1), (1, 2), (2, 3), (3, 4), (5, 6), (7, 8) })
            {
                RimRelationsUtility.Component.GetOrCreate(p[first], p[second]).Trust = 50f;
            }
            // A circle of five shows four names followed by dots.
            Assert.Equal(new[] { Formed + "A, B, C, D....", Formed + "F, G." }, Ticked(1));
            Assert.Empty(Ticked(1));
            Host.Profile(p[5], p[6]).Trust = 0f;
            // With F-G's trust gone the circle breaks, and nothing is announced.
            Assert.Empty(Ticked(1));
            Host.Profile(p[5], p[6]).Trust = 50f;
            // Once trust is back, F and G are announced again as a new circle.
            Assert.Equal(new[] { Formed + "F, G." }, Ticked(1));
        }

        [Fact]
        public void RivalsSabotageAfterTheIntervalWithFilthMemoryAndMessage()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Settings.SabotageChance = 1f;
            Tick(1);
            BondProfile bond = Host.Profile(p[0], p[1]);
            bond.Rivalry = 28f;
            // Ticks 2 to 8000 reach the interval once.
            string output = Assert.Single(Ticked(7999));
            // The target is either pawn, so the expected text is built from whichever one the
            // message names.
            Pawn target = output.EndsWith("near A.") ? p[0] : p[1];
            Assert.Equal((target == p[0] ? "B" : "A") + " left a small mess near " + target.Name + ".", output);
            // The single piece of trash lies within 6 cells of the target.
            Assert.True(Assert.Single(Filth()).Position.DistanceTo(target.Position) <= 6f);
            Assert.Contains(bond.Memories, memory => memory.Label == "small sabotage" && memory.Weight == -8f);
        }

        [Theory]
        [InlineData(28f, 0f, 0f, true, 1f, 1)]
        [InlineData(0f, 30f, 0f, true, 1f, 1)]
        [InlineData(27.5f, 29.5f, -50f, true, 1f, 0)]
        [InlineData(50f, 50f, 0.5f, true, 1f, 0)]
        [InlineData(50f, 50f, -50f, false, 1f, 0)]
        [InlineData(50f, 50f, -50f, true, 0f, 0)]
        public void SabotageNeedsTheSettingTheRollAndARivalPairWithoutTrust(float rivalry, float resentment, float trust, bool enabled, float chance, int expected)
        {
            Pawn[] p = Host.NewGame("A", "B");
            Settings.EnableSabotage = enabled;
            Settings.SabotageChance = chance;
            Settings.SabotageIntervalTicks = 1000;
            Tick(1);
            BondProfile bond = Host.Profile(p[0], p[1]);
            (bond.Rivalry, bond.HiddenResentment, bond.Trust) = (rivalry, resentment, trust);
            // Ticks 2 to 2000 pass the 1000-tick interval twice: at 1000 and at 2000.
            Assert.Equal(2 * expected, Ticked(1999).Length);
            Assert.Equal(2 * expected, Filth().Length);
            Assert.Equal(2 * expected, bond.Memories.Count(memory => memory.Label == "small sabotage"));
        }

        [Fact]
        public void ASabotageAttemptThatFailsItsRollOrFindsNoRivalsWaitsOutTheInterval()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Settings.SabotageIntervalTicks = 1000;
            Settings.SabotageChance = 0f;
            Tick(1);
            BondProfile bond = Host.Profile(p[0], p[1]);
            bond.Rivalry = 28f;
            // The attempt at tick 1000 fails its roll, so nothing fires until tick 2000, even
            // after the chance turns 1 at tick 1500.
            Tick(1499);
            Settings.SabotageChance = 1f;
            Assert.Empty(Ticked(499));
            Assert.Single(Ticked(1));
            bond.Trust = 10f;
            // Trust 10 means no rival pair at tick 3000, so that attempt also waits a whole
            // interval and the next sabotage comes at tick 4000.
            Tick(1500);
            bond.Trust = 0f;
            Assert.Empty(Ticked(499));
            Assert.Single(Ticked(1));
        }

        [Fact]
        public void ASupportivePairNearbyGetsAWarmTalk()
        {
            Pawn[] p = Host.NewGame("A", "B");
            // The maximum interval keeps any refresh after tick 1 from moving trust.
            Settings.UpdateIntervalTicks = int.MaxValue;
            Tick(1);
            BondProfile bond = Host.Profile(p[0], p[1]);
            bond.Trust = 12f;
            bond.HiddenResentment = 1f;
            // A failed roll at tick 30000 waits for the next attempt at 60000.
            Assert.Empty(SocialAttempt(false));
            Assert.Equal(new[] { "A and B shared a warm moment." }, SocialAttempt(true));
            // Trust 12 gains 0.35, admiration 0.25, and resentment 1 loses 0.25.
            Assert.Equal((12.35f, 0.25f, 0.75f), (bond.Trust, bond.SecretAdmiration, bond.HiddenResentment));
            SocialMemoryEntry memory = Assert.Single(bond.Memories);
            Assert.Contains(memory.Label, new[] { "shared a good talk", "helped each other" });
            Assert.Equal(0.6f, memory.Weight);
        }

        [Fact]
        public void ResentmentOrRivalryOf18GivesATenseExchangeBetweenAbleColonistsEvery30000Ticks()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Settings.UpdateIntervalTicks = int.MaxValue;
            Tick(1);
            BondProfile bond = Host.Profile(p[0], p[1]);
            bond.HiddenResentment = 18f;
            bond.AddMemory("cold exchange", -0.6f);
            bond.AddMemory("small argument", -0.6f);
            Assert.Equal(new[] { "A and B had a tense exchange." }, SocialAttempt(true));
            // Both labels are younger than 60000 ticks, so only the values move.
            Assert.Equal((-0.3f, 18.35f, 0.25f, 2), (bond.Trust, bond.HiddenResentment, bond.Rivalry, bond.Memories.Count));
            bond.HiddenResentment = 17.5f;
            bond.Rivalry = 17.5f;
            // Both values just under 18 give no exchange.
            Assert.Empty(SocialAttempt(true));
            bond.Rivalry = 18f;
            p[1].Position = new IntVec3(22, 0, 15);
            // At z 15 the pawns are too far apart.
            Assert.Empty(SocialAttempt(true));
            p[1].Downed = true;
            p[1].Position = new IntVec3(22, 0, 10);
            // A downed pawn is not able to take part.
            Assert.Empty(SocialAttempt(true));
            p[1].Downed = false;
            Assert.Equal(new[] { "A and B had a tense exchange." }, SocialAttempt(true));
        }

        [Fact]
        public void SavingAndLoadingKeepsProfilesMemoriesAndTimers()
        {
            Pawn[] p = Host.NewGame("A", "B");
            Settings.SabotageChance = 1f;
            Tick(1);
            BondProfile bond = Host.Profile(p[0], p[1]);
            (bond.Trust, bond.ProfessionalRespect, bond.SecretAdmiration) = (-12.5f, 3.25f, 4.5f);
            (bond.Protection, bond.Rivalry, bond.HiddenResentment) = (6.75f, 40.5f, 8.125f);
            bond.AddMemory("hit me", -3.5f, p[0], p[1]);
            // Sabotage (rivalry 40.5), a social moment's attempt and a refresh each set their timer.
            Tick(31000);
            string saved = Dump(bond);
            int[] timers = Timers();
            // A timer at 0 would pass the round trip even if it were never saved.
            Assert.DoesNotContain(0, timers);
            GameDataSaveLoader.SaveGame(savePath);
            GameDataSaveLoader.LoadGame(savePath);
            Assert.Equal(saved, Dump(Host.Profile(p[0], p[1])));
            Assert.Equal(timers, Timers());
        }

        [Fact]
        public void LoadingDropsAProfileWithoutKeyAndReadsAMemoryWithoutIdsAsNoPawn()
        {
            Pawn[] p = Host.NewGame("A", "B", "C");
            Tick(1);
            Host.Profile(p[0], p[1]).AddMemory("hit me", -3f, p[0], p[1]);
            GameDataSaveLoader.SaveGame(savePath);
            XmlDocument document = new XmlDocument();
            document.Load(savePath);
            // Saved in pair order: A-B, A-C, B-C.
            XmlNodeList profiles = document.SelectNodes("//profiles/li");
            // profiles[1] is A-C; taking its key away must make the load drop it.
            profiles[1].RemoveChild(profiles[1]["key"]);
            XmlNode memory = profiles[0]["memories"]["li"];
            // Taking away both IDs must load the memory with -1 for each.
            memory.RemoveChild(memory["actorPawnId"]);
            memory.RemoveChild(memory["targetPawnId"]);
            document.Save(savePath);
            // The map is kept here because after the load Find.Maps no longer holds it.
            Map map = Find.Maps[0];
            GameDataSaveLoader.LoadGame(savePath);
            Assert.Null(Host.Profile(p[0], p[2]));
            SocialMemoryEntry loaded = Assert.Single(Host.Profile(p[0], p[1]).Memories);
            Assert.Equal(("hit me", -1, -1), (loaded.Label, loaded.ActorPawnId, loaded.TargetPawnId));
            // With the host's map back, a kept keyless profile would break the social moment's
            // pair lookup at tick 30000.
            Current.Game.Maps.Add(map);
            // Passing means this call throws nothing.
            SocialAttempt(true);
        }

        private static void Tick(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        /// <summary>
        /// Splits the captured console text into lines and drops empty ones, so each entry is one
        /// message.
        /// </summary>
        private static string[] Ticked(int count) => Host.Capture(() => Tick(count)).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Ticks through the next social moment's attempt, due at the next multiple of 30000 ticks,
        /// with the host's random numbers seeded so that its 12% roll passes or fails.
        /// </summary>
        private static string[] SocialAttempt(bool rollPasses)
        {
            // Stops one tick before the next multiple of 30000: at tick 1 it runs 29998 ticks to
            // 29999, and at 30000 it runs 29999 ticks to 59999.
            Tick(29999 - Find.TickManager.TicksGame % 30000);
            // Finds the first seed whose first Chance(0.12) gives the wanted result, then seeds
            // again with it so that first draw repeats; this steers the roll only if it is the
            // first Rand draw of that tick.
            int seed = 0;
            do
            {
                Rand.Seed = ++seed;
            }
            while (Rand.Chance(0.12f) != rollPasses);
            Rand.Seed = seed;
            return Ticked(1);
        }

        /// <summary>
        /// Trash is found by def among all things on the first map.
        /// </summary>
        private static Thing[] Filth() => Find.Maps[0].listerThings.AllThings.Where(thing => thing.def == Host.Def<ThingDef>("Filth_Trash")).ToArray();

        /// <summary>
        /// Joins the six values and every memory's fields into one string, so a single equality
        /// checks all of them after a load.
        /// </summary>
        private static string Dump(BondProfile bond)
        {
            object[] values = { bond.Trust, bond.ProfessionalRespect, bond.SecretAdmiration, bond.Protection, bond.Rivalry, bond.HiddenResentment };
            return string.Join("|", values.Concat(bond.Memories.Select(memory => $"{memory.Label},{memory.Tick},{memory.Weight},{memory.ActorPawnId},{memory.TargetPawnId}")));
        }

        /// <summary>
        /// Reads the component's private timer fields by name; a renamed field gives null from
        /// GetField and the call throws.
        /// </summary>
        private static int[] Timers()
        {
            return new[] { "lastBondUpdateTick", "lastSabotageTick", "lastSocialEventTick" }
                .Select(name => (int)typeof(RimRelationsComponent).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(RimRelationsUtility.Component))
                .ToArray();
        }
    }
}
