/*
 * Checks that the mod's defs and text are wired up once loaded. One test resolves the package id,
 * the tab window class and four thought defs with their stage counts. The other draws both tab
 * views and the settings page into captured output, then searches it for text that should appear
 * and for leftovers that should not.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class ModFilesTests
    {
        [Fact]
        public void DefsMakeTheThoughtWorkersAndTheTabWindow()
        {
            // Starting a game with no colonists resets the settings to their defaults, which the
            // def lookups below do not depend on.
            Host.NewGame();
            Assert.Equal("norrador.rimrelations", LoadedModManager.GetMod<RimRelationsMod>().Content.PackageId);
            Assert.IsType<MainTabWindow_RimRelations>(Host.Def<MainButtonDef>("RR_Relations").TabWindow);
            // Each pair is a thought name, without its RR_ prefix, and the number of stages its
            // def must have.
            foreach ((string name, int stages) in new[] { ("ColonyBondClimate", 2), ("FriendlyCompetition", 1), ("ProtectorBond", 2), ("ResentfulBond", 2) })
            {
                ThoughtDef def = Host.Def<ThoughtDef>("RR_" + name);
                Assert.Equal("ThoughtWorker_" + name, def.Worker.GetType().Name);
                Assert.Equal(stages, def.stages.Count);
            }
        }

        [Fact]
        public void ScreensAndMessagesShowNoRawKeyAndNoUnfilledPlaceholder()
        {
            Pawn[] pawns = Host.NewGame("Ann", "Bob");
            Host.Def<InteractionDef>("Insult").Worker.Interacted(pawns[0], pawns[1]);
            BondProfile profile = Host.Profile(pawns[0], pawns[1]);
            profile.AddMemory("insulted me", -1f, pawns[0], pawns[1]);
            profile.Trust = 30f;
            profile.Protection = profile.SecretAdmiration = 12f;
            profile.Rivalry = 9f;
            MainTabWindow window = (MainTabWindow)Activator.CreateInstance(Host.Def<MainButtonDef>("RR_Relations").tabWindowClass);
            RimRelationsMod mod = LoadedModManager.GetMod<RimRelationsMod>();

            // Everything in this block writes to standard output, so one capture holds the tick's
            // messages, both tab layouts and the settings page.
            string shown = Host.Capture(() =>
            {
                // The tick comes before any drawing, so the social circle line it writes is
                // already captured when the window is drawn.
                Find.TickManager.DoSingleTick();
                window.DoWindowContents(new Rect(0f, 0f, 920f, 620f));
                RimRelationsSettingsUtility.Settings.UseClassicRelationsTab = true;
                window.DoWindowContents(new Rect(0f, 0f, 920f, 620f));
                Console.WriteLine(mod.SettingsCategory());
                mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 500f));
            });
            Assert.Contains("A new social circle has formed: Ann, Bob.\n", shown);
            Assert.Contains("Insulted them (x2)\n", shown);
            // "RR_" or a brace in the output would mean a translation key or a placeholder was
            // shown as it stands.
            Assert.DoesNotContain("RR_", shown);
            Assert.DoesNotContain("{", shown);
        }
    }
}
