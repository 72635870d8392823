/*
 * Works the settings page through synthetic clicks and checks each change three ways: on the page,
 * in the running game and after a save and reload. Draw sends a click and captures the page; a
 * click at (-1, -1) only reads the page. SaveAndLoad writes the file, builds a new mod object to
 * read it back, then puts the running settings back and deletes the folder.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class SettingsPageTests
    {
        private static RimRelationsMod Mod => LoadedModManager.GetMod<RimRelationsMod>();

        [Fact]
        public void ClickedValuesShowOnThePageReachTheirJobAndComeBackFromASavedFile()
        {
            Pawn[] pawns = Host.NewGame("Ann", "Bob");
            RimRelationsUtility.Component.GetOrCreate(pawns[0], pawns[1]).Trust = 50f;
            Assert.Equal("RimRelations", Mod.SettingsCategory());
            string page = Draw(-1f, -1f);
            // Eight pieces means seven ticked toggles by default; the classic tab toggle is the
            // one left unticked.
            Assert.Equal(8, page.Split("[x] ").Length);
            Assert.Contains("[ ] Use classic relations tab\nSabotage chance: 12%\nSabotage check interval: 8000 ticks\nBond update interval: 30000 ticks\n[Reset to defaults]\n", page);
            // With blending on, the Trust 50 bond moves Ann's game opinion of Bob to 4; with
            // blending off it drops to 0.
            Assert.Equal(4, pawns[0].relations.OpinionOf(pawns[1]));

            // Rows: toggles of 24 px from 0, sliders of 30 px from 204 with the bar on the right
            // half (300..600), the button at 306.
            Draw(10f, 108f);
            // The second slider row spans 234..264; x 302 is just past the bar's left end and
            // gives 1127 ticks.
            Draw(302f, 250f);
            // The third slider row spans 264..294; x 450 is halfway along the bar and gives 37500
            // ticks.
            Draw(450f, 280f);
            Assert.Contains("[ ] Blend with vanilla opinion\n", page = Draw(-1f, -1f));
            Assert.Contains("Sabotage check interval: 1127 ticks\nBond update interval: 37500 ticks\n", page);
            Assert.Equal(0, pawns[0].relations.OpinionOf(pawns[1]));

            RimRelationsSettings loaded = SaveAndLoad();
            Assert.False(loaded.EnableVanillaOpinionBlend);
            Assert.True(loaded.EnableSabotage);
            Assert.Equal(1127, loaded.SabotageIntervalTicks);
            Assert.Equal(37500, loaded.UpdateIntervalTicks);
        }

        [Fact]
        public void SavedIntervalUnder15000LoadsAsDefaultAndResetRestoresEveryDefault()
        {
            Host.NewGame();
            RimRelationsSettings settings = RimRelationsSettingsUtility.Settings;
            settings.UpdateIntervalTicks = 14999;
            // 14999 is below the floor, so the reload gives back the default 30000; 15000 passes
            // unchanged.
            Assert.Equal(30000, SaveAndLoad().UpdateIntervalTicks);
            settings.UpdateIntervalTicks = 15000;
            Assert.Equal(15000, SaveAndLoad().UpdateIntervalTicks);

            settings.EnableSabotage = settings.EnableMoodEffects = settings.EnableMentorBonus = settings.EnableProtection = false;
            settings.EnableVanillaOpinionBlend = settings.EnableSupportRewards = settings.EnableCombatSupportRewards = false;
            settings.UseClassicRelationsTab = true;
            settings.SabotageChance = 0.5f;
            settings.SabotageIntervalTicks = 2000;
            // y 320 falls on the reset button, which starts at 306.
            Draw(10f, 320f);
            RimRelationsSettings defaults = new RimRelationsSettings();
            // Every public field of the settings class is compared, so a new setting is covered
            // without any change here.
            foreach (FieldInfo field in typeof(RimRelationsSettings).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                Assert.Equal(field.GetValue(defaults), field.GetValue(settings));
            }
        }

        private static string Draw(float x, float y)
        {
            // The mouse-down stays in place for the whole draw, so a widget under (x, y) reacts
            // while the page is captured.
            Event.current = new Event(EventType.MouseDown, 0, new Vector2(x, y));
            try
            {
                return Host.Capture(() => Mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 500f)));
            }
            finally
            {
                Event.current = new Event(EventType.Repaint, 0, new Vector2(-1f, -1f));
            }
        }

        /// <summary>
        /// Saves, loads a fresh mod object as the game does at start-up, then puts the running
        /// settings back and removes the file so later tests start from them.
        /// </summary>
        private static RimRelationsSettings SaveAndLoad()
        {
            RimRelationsSettings running = RimRelationsMod.Settings;
            Mod.WriteSettings();
            // Constructing the mod reads the saved file into the static Settings, replacing the
            // running object.
            new RimRelationsMod(Mod.Content);
            RimRelationsSettings loaded = RimRelationsMod.Settings;
            RimRelationsMod.Settings = running;
            // The whole settings folder is removed, so later saves and loads start with no file.
            Directory.Delete(LoadedModManager.SettingsFolder, true);
            // A different object shows the values came from the file and not from the running
            // settings.
            Assert.NotSame(running, loaded);
            return loaded;
        }
    }
}
