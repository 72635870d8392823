/*
 * Draws the relations tab into captured text and compares what it lists and shows. The pair view
 * has a pawn list and a card for the chosen pair, with its relation chip, values, tags and
 * history. The classic view has counts, climates, groups and bond cards. Click feeds a mouse-down
 * pass followed by a repaint, matching the game's order, and Card turns a list slot into a click
 * height.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class RelationsTabTests
    {
        /// <summary>
        /// xUnit builds a fresh test class object for each test, so each test gets its own window
        /// and its own pawn selection.
        /// </summary>
        private readonly MainTabWindow window = (MainTabWindow)Activator.CreateInstance(Host.Def<MainButtonDef>("RR_Relations").tabWindowClass);

        [Fact]
        public void PairViewListsColonistsAndShowsTheBondAsPawnOneSeesIt()
        {
            // Bob spawns first, yet the list is sorted by name, so Ann becomes pawn one and the
            // card reads Ann -> Bob.
            Pawn[] pawns = Host.NewGame("Bob", "Ann");
            Pawn bob = pawns[0];
            Pawn ann = pawns[1];
            // Prisoners and slaves join the list with their role shown; the stranger Eve is left
            // out of the expected text.
            foreach ((string name, PawnRole role) in new[] { ("Dan", PawnRole.Slave), ("Cara", PawnRole.Prisoner), ("Eve", PawnRole.Stranger) })
            {
                GenSpawn.Spawn(new Pawn(name, role), new IntVec3(30, 0, 30), Find.Maps[0]);
            }
            ann.relations.opinions[bob] = 50;
            bob.relations.opinions[ann] = 30;
            // The game's relation takes the chip's place, so "Lover" shows instead of an opinion
            // band.
            ann.relations.AddDirectRelation(PawnRelationDefOf.Lover, bob);
            Host.Def<InteractionDef>("Chitchat").Worker.Interacted(bob, ann);
            Host.Def<InteractionDef>("Insult").Worker.Interacted(ann, bob);
            BondProfile profile = Host.Profile(ann, bob);
            // The insult's cooldown keeps a second one out, so the repeat is added by hand.
            profile.AddMemory("insulted me", -1.6f, ann, bob);
            profile.Trust = 25f;
            profile.ProfessionalRespect = 30f;
            profile.HiddenResentment = 15f;
            profile.Protection = profile.SecretAdmiration = 10f;
            profile.Rivalry = 8f;

            // The "1" before Ann marks pawn one. History lists the newest entry first, and the two
            // insults add up to Anger +3.2 and Mood -3.2, which is 2 × 1.6. Protective and Admired
            // appear at 10, and the rivalry tag at 8.
            Assert.Equal("Relations\nPawns\n1\nAnn\nColonist\nBob\nColonist\nCara\nPrisoner\nDan\nSlave\n"
                + "Ann -> Bob\nLover\nLike\n40\nTrust\n25\nRespect\n30\nAnger\n15\nProtection\n10\nProtective\nAdmired\nRivalry 8\n"
                + "History\nx\nInsulted them (x2)\nAnger +3.2\nMood -3.2\n...\nChatted with me\nTrust +0.4\n", Draw());
        }

        [Fact]
        public void ClassicViewShowsCountsClimatesGroupsAndBondCards()
        {
            Pawn[] pawns = Host.NewGame("Ann", "Bob", "Cara", "Dan");
            // The classic layout is turned on through the setting, the same one the settings page
            // toggles.
            RimRelationsSettingsUtility.Settings.UseClassicRelationsTab = true;
            pawns[0].relations.opinions[pawns[1]] = 40;
            pawns[1].relations.opinions[pawns[0]] = 40;
            // One trust bond and one rivalry bond make Ann's climate Mixed, with 2 bonds. Bob
            // reads as one close ally and Cara as one strained bond.
            RimRelationsUtility.Component.GetOrCreate(pawns[0], pawns[1]).Trust = 30f;
            RimRelationsUtility.Component.GetOrCreate(pawns[0], pawns[2]).Rivalry = 30f;

            string shown = Draw();
            Assert.Contains("RimRelations\n4 colonists, 1 supportive bonds, 1 tense bonds\n", shown);
            Assert.Contains("Ann\nMixed (2 bonds)\nBob\nOne close ally (1 bonds)\nCara\nOne strained bond (1 bonds)\nDan\nMixed (0 bonds)\n", shown);
            // Cara shares a bond with Ann, but it is tense, and she still ends up in a solo group;
            // only Ann and Bob form Group 1.
            Assert.Contains("Social groups\nGroup 1 (2)\nAnn, Bob\nSolo (1)\nCara\nSolo (1)\nDan\n", shown);
            // Ann's card averages over her two bonds: trust (30 + 0) / 2 = 15 and rivalry (0 + 30)
            // / 2 = 15.
            Assert.Contains("Dan\nAnn\nClimate: Mixed, 1 supportive, 1 tense\nAverage trust 15, average rivalry 15, Group 1\nCara: tense\nLike: 0\nRespect: 0\nTrust: 0\nRivalry: 30\n", shown);
            Assert.Contains("Recent: none\nBob: supportive\nLike: 40\nRespect: 0\nTrust: 30\n", shown);
        }

        [Fact]
        public void LeftClickPicksPawnOneAndRightClickPicksAnotherAsPawnTwo()
        {
            Host.NewGame("Ann", "Bob", "Cara");
            // With no click yet, pawn one and pawn two are the first two cards in the list.
            Assert.Contains("Ann -> Bob", Draw());
            // A right-click on Cara makes her pawn two and marks her card "2".
            Assert.Contains("1\nAnn\nColonist\nBob\nColonist\n2\nCara\nColonist\nAnn -> Cara", Click(1, 60f, Card(2)));
            // A right-click on pawn one's own card leaves pawn two as Cara.
            Assert.Contains("Ann -> Cara", Click(1, 60f, Card(0)));

            // A left-click on pawn two makes her pawn one, so pawn two has to move to someone
            // else.
            string shown = Click(0, 60f, Card(2));
            Assert.Contains("1\nCara\nColonist\nCara -> ", shown);
            Assert.DoesNotContain("Cara -> Cara", shown);
        }

        [Fact]
        public void ClickOnAScrolledListLandsOnTheCardUnderIt()
        {
            // Seven pawns fill more than the view, so the list gets a scroll bar.
            Host.NewGame("A", "B", "C", "D", "E", "F", "G");
            // Seven 86 px cards in a 504 px view: a click low on the slim bar's track scrolls to
            // the end, 98 px, which brings B under the first slot.
            Click(0, 119f, 590f);
            // After the scroll, a left-click on the first slot lands on B, which puts A in pawn
            // two.
            Assert.Contains("B -> A", Click(0, 60f, Card(0)));
        }

        [Fact]
        public void ChipShowsTheGameRelationOrTheOpinionBandAndTagsNeedTheirThresholds()
        {
            Pawn[] pawns = Host.NewGame("Ann", "Bob");
            // Bands by Ann's opinion, the only one the loop sets: 40 and up is Close friend, 20 to
            // 39 Friend, -19 to 19 Neutral, -39 to -20 Rival, -40 and below Enemy.
            foreach ((int opinion, string band) in new[] { (40, "Close friend"), (39, "Friend"), (20, "Friend"), (19, "Neutral"), (-19, "Neutral"), (-20, "Rival"), (-39, "Rival"), (-40, "Enemy") })
            {
                pawns[0].relations.opinions[pawns[1]] = opinion;
                Assert.Contains("Ann -> Bob\n" + band + "\n", Draw());
            }
            pawns[1].relations.AddDirectRelation(PawnRelationDefOf.Lover, pawns[0]);
            BondProfile profile = Host.Profile(pawns[0], pawns[1]);
            // 9.9 is shown rounded to 10, but with no Protective or Admired tag, and 7.9 gives no
            // rivalry tag. The tags go by the raw values, not the shown ones.
            profile.Protection = profile.SecretAdmiration = 9.9f;
            profile.Rivalry = 7.9f;

            string shown = Draw();
            Assert.Contains("Ann -> Bob\nLover\n", shown);
            // This pair has no memories, so the history shows its empty line.
            Assert.Contains("Protection\n10\nHistory\nNo recent history.\n", shown);
        }

        [Fact]
        public void WithoutTwoColonistsTheTabSaysWhatIsMissing()
        {
            Host.NewGame();
            // With no colonists, the tab shows only its title and the notice, nothing else.
            Assert.Equal("RimRelations\nNo spawned colonists found.\n", Draw());
            Host.NewGame("Ann");
            // One colonist fills the list, but the card asks for a second pawn.
            Assert.Contains("Ann\nColonist\nSelect two pawns to see their bond.\n", Draw());
            RimRelationsSettingsUtility.Settings.UseClassicRelationsTab = true;
            // The classic view still draws its counts for a single colonist, with empty bonds at
            // the end.
            Assert.Contains("1 colonists, 0 supportive bonds, 0 tense bonds\n", Draw());
            Assert.EndsWith("No active social bonds indexed yet.\n", Draw());
        }

        private string Draw()
        {
            // Both layouts are drawn at the same 920x620 size that the click positions assume.
            return Host.Capture(() => window.DoWindowContents(new Rect(0f, 0f, 920f, 620f)));
        }

        /// <summary>
        /// The click's own pass, then the repaint that shows its outcome, as the game runs them.
        /// </summary>
        private string Click(int button, float x, float y)
        {
            // The mouse-down pass handles the click; its drawn text is discarded.
            Event.current = new Event(EventType.MouseDown, button, new Vector2(x, y));
            try
            {
                Draw();
            }
            finally
            {
                // This reset runs even if drawing throws, so later draws in this test are not
                // taken as clicks.
                Event.current = new Event(EventType.Repaint, 0, new Vector2(-1f, -1f));
            }
            return Draw();
        }

        /// <summary>
        /// The middle of pawn card i: the list's view starts 94 px down (6 + 10 + 44 + 34).
        /// </summary>
        private static float Card(int index) => 134f + index * 86f;
    }
}
