/*
 * Holds the mod's player options, saves and loads them, and draws the settings window that edits
 * them in place. The mod constructor stores the loaded instance in a static field, and the
 * window's checkboxes and sliders write straight into that instance. Other code reads the options
 * through RimRelationsSettingsUtility, which falls back to fresh defaults while the static field
 * is null.
 */
using UnityEngine;
using Verse;

namespace RimRelations
{
    public class RimRelationsSettings : ModSettings
    {
        public bool EnableSabotage = true;
        public bool EnableMoodEffects = true;
        public bool EnableMentorBonus = true;
        public bool EnableProtection = true;
        public bool EnableVanillaOpinionBlend = true;
        public bool EnableSupportRewards = true;
        public bool EnableCombatSupportRewards = true;
        public bool UseClassicRelationsTab;
        /// <summary>
        /// A probability from 0 to 1 per sabotage check; the slider shows it as a whole percent.
        /// </summary>
        public float SabotageChance = 0.12f;
        /// <summary>
        /// Game ticks between sabotage checks; the slider allows 1000 to 20000, and loading applies
        /// no floor.
        /// </summary>
        public int SabotageIntervalTicks = 8000;
        /// <summary>
        /// Game ticks between full bond refreshes; 15000 is the lowest value that loading keeps.
        /// </summary>
        public int UpdateIntervalTicks = 30000;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref EnableSabotage, "enableSabotage", true);
            Scribe_Values.Look(ref EnableMoodEffects, "enableMoodEffects", true);
            Scribe_Values.Look(ref EnableMentorBonus, "enableMentorBonus", true);
            Scribe_Values.Look(ref EnableProtection, "enableProtection", true);
            Scribe_Values.Look(ref EnableVanillaOpinionBlend, "enableVanillaOpinionBlend", true);
            Scribe_Values.Look(ref EnableSupportRewards, "enableSupportRewards", true);
            Scribe_Values.Look(ref EnableCombatSupportRewards, "enableCombatSupportRewards", true);
            Scribe_Values.Look(ref UseClassicRelationsTab, "useClassicRelationsTab", false);
            Scribe_Values.Look(ref SabotageChance, "sabotageChance", 0.12f);
            Scribe_Values.Look(ref SabotageIntervalTicks, "sabotageIntervalTicks", 8000);
            Scribe_Values.Look(ref UpdateIntervalTicks, "updateIntervalTicks", 30000);

            // ExposeData runs on both save and load, so an interval below 15000 is replaced by the
            // 30000 default rather than raised to the minimum.
            if (UpdateIntervalTicks < 15000)
            {
                UpdateIntervalTicks = 30000;
            }
        }
    }

    public class RimRelationsMod : Mod
    {
        public static RimRelationsSettings Settings;

        public RimRelationsMod(ModContentPack content) : base(content)
        {
            // Stored statically so that code without the mod instance can reach the loaded
            // settings.
            Settings = GetSettings<RimRelationsSettings>();
        }

        public override string SettingsCategory()
        {
            return "RR_RimRelations".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.CheckboxLabeled("RR_EnableSabotage".Translate(), ref Settings.EnableSabotage, "RR_EnableSabotageTooltip".Translate());
            listing.CheckboxLabeled("RR_EnableMoodEffects".Translate(), ref Settings.EnableMoodEffects, "RR_EnableMoodEffectsTooltip".Translate());
            listing.CheckboxLabeled("RR_EnableMentorBonus".Translate(), ref Settings.EnableMentorBonus, "RR_EnableMentorBonusTooltip".Translate());
            listing.CheckboxLabeled("RR_EnableProtectionBonds".Translate(), ref Settings.EnableProtection, "RR_EnableProtectionBondsTooltip".Translate());
            listing.CheckboxLabeled("RR_BlendWithVanillaOpinion".Translate(), ref Settings.EnableVanillaOpinionBlend, "RR_BlendWithVanillaOpinionTooltip".Translate());
            listing.CheckboxLabeled("RR_EnableSupportRewards".Translate(), ref Settings.EnableSupportRewards, "RR_EnableSupportRewardsTooltip".Translate());
            listing.CheckboxLabeled("RR_EnableCombatSupportRewards".Translate(), ref Settings.EnableCombatSupportRewards, "RR_EnableCombatSupportRewardsTooltip".Translate());
            listing.CheckboxLabeled("RR_UseClassicRelationsTab".Translate(), ref Settings.UseClassicRelationsTab, "RR_UseClassicRelationsTabTooltip".Translate());
            listing.Gap();
            // The label shows the value from before this frame's change, so 0.12 appears as 12
            // percent.
            Settings.SabotageChance = listing.SliderLabeled("RR_SabotageChance".Translate(Mathf.RoundToInt(Settings.SabotageChance * 100f).Named("PERCENT")), Settings.SabotageChance, 0f, 1f);
            // The slider returns a float, which is rounded back to whole ticks.
            Settings.SabotageIntervalTicks = Mathf.RoundToInt(listing.SliderLabeled("RR_SabotageCheckTicks".Translate(Settings.SabotageIntervalTicks.Named("TICKS")), Settings.SabotageIntervalTicks, 1000f, 20000f));
            Settings.UpdateIntervalTicks = Mathf.RoundToInt(listing.SliderLabeled("RR_SocialUpdateTicks".Translate(Settings.UpdateIntervalTicks.Named("TICKS")), Settings.UpdateIntervalTicks, 15000f, 60000f));
            listing.Gap();
            // Restores the same defaults as the field initializers.
            if (listing.ButtonText("RR_ResetToDefaults".Translate()))
            {
                Settings.EnableSabotage = true;
                Settings.EnableMoodEffects = true;
                Settings.EnableMentorBonus = true;
                Settings.EnableProtection = true;
                Settings.EnableVanillaOpinionBlend = true;
                Settings.EnableSupportRewards = true;
                Settings.EnableCombatSupportRewards = true;
                Settings.UseClassicRelationsTab = false;
                Settings.SabotageChance = 0.12f;
                Settings.SabotageIntervalTicks = 8000;
                Settings.UpdateIntervalTicks = 30000;
            }

            listing.End();
        }
    }

    public static class RimRelationsSettingsUtility
    {
        public static RimRelationsSettings Settings
        {
            get
            {
                // Covers access before the mod constructor has run; the instance made here is a
                // fresh default, separate from anything GetSettings loaded.
                if (RimRelationsMod.Settings == null)
                {
                    RimRelationsMod.Settings = new RimRelationsSettings();
                }
                return RimRelationsMod.Settings;
            }
        }
    }
}
