/*
 * Keeps one BondProfile per unordered pair of colonists and drives their social life from the game
 * tick. GameComponentTick refreshes every colonist pair once the configured update interval has
 * passed. It then gives micro-sabotage and social moments a chance, each gated by its own last-run
 * tick, so most ticks return early. Profiles live in a saved list and are found through an unsaved
 * dictionary keyed by a packed pair of thing IDs, which is rebuilt whenever it is missing or out
 * of step with the list. Group announcements compare the current social groups with the keys
 * remembered from the previous update.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace RimRelations
{
    public class RimRelationsComponent : GameComponent
    {
        /// <summary>
        /// Sabotage needs rivalry at or above this, or hidden resentment at or above 30, together
        /// with trust no higher than SabotageMaxTrust.
        /// </summary>
        private const float SabotageMinRivalry = 28f;
        /// <summary>
        /// A fixed interval for social moments, unlike sabotage, whose interval and chance come
        /// from the mod settings.
        /// </summary>
        private const int SocialEventIntervalTicks = 30000;
        private const float SocialEventChance = 0.12f;
        private const float SabotageMaxTrust = 0f;

        public RimRelationsComponent(Game game)
        {
        }

        private List<BondProfile> profiles = new List<BondProfile>();
        /// <summary>
        /// Not saved; EnsureProfileLookup rebuilds it from profiles whenever it is null or its size
        /// differs from the list.
        /// </summary>
        private Dictionary<long, BondProfile> profileLookup;
        /// <summary>
        /// Sorted-ID keys of the groups seen at the last bond update, saved so that groups already
        /// announced are not announced again after loading.
        /// </summary>
        private List<string> knownSocialGroupKeys = new List<string>();
        /// <summary>
        /// -1 means never updated, which makes the next tick run a full update at once.
        /// </summary>
        private int lastBondUpdateTick = -1;
        private int lastSabotageTick;
        private int lastSocialEventTick;

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref profiles, "profiles", LookMode.Deep);
            Scribe_Collections.Look(ref knownSocialGroupKeys, "knownSocialGroupKeys", LookMode.Value);
            Scribe_Values.Look(ref lastSabotageTick, "lastSabotageTick");
            Scribe_Values.Look(ref lastSocialEventTick, "lastSocialEventTick");
            Scribe_Values.Look(ref lastBondUpdateTick, "lastBondUpdateTick", -1);

            // The null check must come before the filter below, since Where on a null list would
            // throw.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && profiles == null)
            {
                profiles = new List<BondProfile>();
            }

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Drops entries that failed to load and clears the lookup, so the next access
                // rebuilds it from the cleaned list.
                profiles = profiles.Where(profile => profile != null && profile.Key != null).ToList();
                profileLookup = null;
            }

            if (Scribe.mode == LoadSaveMode.PostLoadInit && knownSocialGroupKeys == null)
            {
                knownSocialGroupKeys = new List<string>();
            }
        }

        public override void GameComponentTick()
        {
            int tick = Find.TickManager.TicksGame;
            // With the default 30000 ticks, every colonist pair is refreshed on the first tick and
            // then once per 30000 ticks, while sabotage and social moments still check their own
            // timers on every tick.
            if (lastBondUpdateTick < 0 || tick - lastBondUpdateTick >= RimRelationsSettingsUtility.Settings.UpdateIntervalTicks)
            {
                UpdateAllColonistBonds();
            }

            TryMicroSabotage();
            TrySocialMoment();
        }

        /// <summary>
        /// Pair order does not matter, because (a, b) and (b, a) share one key and one profile. A
        /// new profile is added to both the list and the lookup, which keeps their counts equal so
        /// the lookup is not rebuilt. Unlike TryGet, null pawns are not checked here.
        /// </summary>
        public BondProfile GetOrCreate(Pawn first, Pawn second)
        {
            EnsureProfileLookup();
            long key = ProfileKey(first.thingIDNumber, second.thingIDNumber);
            profileLookup.TryGetValue(key, out BondProfile existing);
            if (existing == null)
            {
                existing = new BondProfile(first, second);
                profiles.Add(existing);
                profileLookup[key] = existing;
            }
            return existing;
        }

        /// <summary>
        /// Returns null for a null pawn or for a pair with no profile; never creates one.
        /// </summary>
        public BondProfile TryGet(Pawn first, Pawn second)
        {
            if (first == null || second == null)
            {
                return null;
            }
            EnsureProfileLookup();
            profileLookup.TryGetValue(ProfileKey(first.thingIDNumber, second.thingIDNumber), out BondProfile profile);
            return profile;
        }

        /// <summary>
        /// A linear scan over the live list, evaluated lazily each time the result is enumerated.
        /// </summary>
        public IEnumerable<BondProfile> ProfilesFor(Pawn pawn)
        {
            int pawnId = pawn.thingIDNumber;
            return profiles.Where(profile => profile.Key != null && (profile.Key.FirstPawnId == pawnId || profile.Key.SecondPawnId == pawnId));
        }

        public IEnumerable<BondProfile> ActiveProfilesFor(Pawn pawn)
        {
            // Keeps only the profiles in which OtherPawn resolves for this pawn.
            return ProfilesFor(pawn).Where(profile => profile.OtherPawn(pawn) != null);
        }

        public SocialClimateReport ClimateFor(Pawn pawn)
        {
            List<BondProfile> pawnProfiles = ActiveProfilesFor(pawn).ToList();
            SocialClimateReport report = new SocialClimateReport();
            report.ProfileCount = pawnProfiles.Count;
            // Returning here avoids Average, which throws on an empty sequence; the report keeps
            // the values it was created with.
            if (pawnProfiles.Count == 0)
            {
                return report;
            }

            // Worked example: trust 10, respect 20 and rivalry 5 give 10 + 7 - 5 = 12, which
            // counts as supportive. A bond can be neither supportive nor tense, so the two counts
            // need not add up to ProfileCount.
            report.SupportiveBonds = pawnProfiles.Count(profile => profile.Trust + profile.ProfessionalRespect * 0.35f - profile.Rivalry >= 12f);
            report.TenseBonds = pawnProfiles.Count(profile => profile.Rivalry - profile.Trust >= 12f);
            report.AverageTrust = pawnProfiles.Average(profile => profile.Trust);
            report.AverageRivalry = pawnProfiles.Average(profile => profile.Rivalry);
            return report;
        }

        /// <summary>
        /// Builds profiles only when none exist; otherwise refreshing is left to the tick interval.
        /// </summary>
        public void EnsureColonistBondsIndexed()
        {
            if (profiles.Count == 0)
            {
                UpdateAllColonistBonds();
            }
        }

        private void UpdateAllColonistBonds()
        {
            List<Pawn> colonists = RimRelationsUtility.AllSpawnedColonists().ToList();
            // Visits each unordered pair once, so 5 colonists give 10 pairs.
            for (int i = 0; i < colonists.Count; i++)
            {
                for (int j = i + 1; j < colonists.Count; j++)
                {
                    BondProfile profile = GetOrCreate(colonists[i], colonists[j]);
                    RimRelationsUtility.UpdateProfile(profile, colonists[i], colonists[j]);
                }
            }
            lastBondUpdateTick = Find.TickManager.TicksGame;
            CheckSocialGroupChanges();
        }

        /// <summary>
        /// Announces at most two newly seen groups per call. Groups past that cap are still stored
        /// in the known keys, so they are never announced later. A group that dissolves drops out
        /// of the keys and is announced again if it reforms.
        /// </summary>
        private void CheckSocialGroupChanges()
        {
            if (knownSocialGroupKeys == null)
            {
                knownSocialGroupKeys = new List<string>();
            }

            List<List<Pawn>> groups = RimRelationsUtility.SocialGroups().Where(group => group.Count >= 2).ToList();
            HashSet<string> currentKeys = new HashSet<string>();
            int announced = 0;
            foreach (List<Pawn> group in groups)
            {
                string key = SocialGroupKey(group);
                currentKeys.Add(key);
                if (knownSocialGroupKeys.Contains(key) || announced >= 2)
                {
                    continue;
                }

                Messages.Message("RR_MessageSocialCircleFormed".Translate(SocialGroupNames(group).Named("PAWNS")), MessageTypeDefOf.NeutralEvent);
                announced++;
            }
            knownSocialGroupKeys = currentKeys.ToList();
        }

        private string SocialGroupKey(List<Pawn> group)
        {
            // IDs are sorted as strings, so members 12 and 9 give "12:9" in either member order;
            // only equality of keys is used.
            return string.Join(":", group.Select(pawn => pawn.thingIDNumber.ToString()).OrderBy(id => id).ToArray());
        }

        private string SocialGroupNames(List<Pawn> group)
        {
            // Lists at most four names and appends the translated ellipsis when the group is
            // larger.
            string names = string.Join("RR_ListSeparator".Translate().ToString(), group.Select(pawn => pawn.LabelShortCap.ToString()).Take(4).ToArray());
            if (group.Count > 4)
            {
                names += "RR_Ellipsis".Translate().ToString();
            }
            return names;
        }

        private void EnsureProfileLookup()
        {
            // Count equality is the only staleness test, so a lookup of the same size is reused as
            // is.
            if (profileLookup != null && profileLookup.Count == profiles.Count)
            {
                return;
            }
            profileLookup = new Dictionary<long, BondProfile>();
            foreach (BondProfile profile in profiles)
            {
                if (profile != null && profile.Key != null)
                {
                    profileLookup[ProfileKey(profile.Key.FirstPawnId, profile.Key.SecondPawnId)] = profile;
                }
            }
        }

        /// <summary>
        /// Packs the smaller ID into the high 32 bits and the larger into the low 32 bits; the uint
        /// cast stops sign extension from reaching the high half. Example: ids 7 and 3 swap to 3
        /// and 7, giving 3 * 2^32 + 7 = 12884901895.
        /// </summary>
        private static long ProfileKey(int firstId, int secondId)
        {
            if (firstId > secondId)
            {
                int swap = firstId;
                firstId = secondId;
                secondId = swap;
            }
            return (((long)firstId) << 32) ^ (uint)secondId;
        }

        /// <summary>
        /// Runs at most once per SabotageIntervalTicks, and a failed chance roll also restarts the
        /// wait. The first profile, in random order, that qualifies and has a spawned target ends
        /// the pass whether or not filth was placed, so at most one sabotage happens per interval.
        /// </summary>
        private void TryMicroSabotage()
        {
            int tick = Find.TickManager.TicksGame;
            RimRelationsSettings settings = RimRelationsSettingsUtility.Settings;
            if (!settings.EnableSabotage || tick - lastSabotageTick < settings.SabotageIntervalTicks)
            {
                return;
            }

            if (!Rand.Chance(settings.SabotageChance))
            {
                lastSabotageTick = tick;
                return;
            }

            List<Pawn> colonists = RimRelationsUtility.AllSpawnedColonists().ToList();
            foreach (BondProfile profile in profiles.InRandomOrder())
            {
                // A profile qualifies when (rivalry >= 28 or resentment >= 30) and trust <= 0. For
                // example, rivalry 10, resentment 35 and trust -2 qualifies.
                if ((profile.Rivalry < SabotageMinRivalry && profile.HiddenResentment < 30f) || profile.Trust > SabotageMaxTrust)
                {
                    continue;
                }

                Pawn first = colonists.FirstOrDefault(pawn => pawn.thingIDNumber == profile.Key.FirstPawnId);
                Pawn second = colonists.FirstOrDefault(pawn => pawn.thingIDNumber == profile.Key.SecondPawnId);
                // Either pawn of the pair can become the target, and the other is the instigator.
                // A pawn that is not among the spawned colonists comes back null, which skips the
                // profile.
                Pawn target = Rand.Value < 0.5f ? first : second;
                Pawn instigator = target == first ? second : first;
                if (target == null || instigator == null || target.Map == null || !target.Spawned)
                {
                    continue;
                }

                // Falls back to dirt when the trash def is absent; with neither def, the pass ends
                // and a full interval must pass again.
                ThingDef filth = DefDatabase<ThingDef>.GetNamed("Filth_Trash", false) ?? DefDatabase<ThingDef>.GetNamed("Filth_Dirt", false);
                if (filth == null)
                {
                    lastSabotageTick = tick;
                    return;
                }

                if (TryPlaceSabotageFilth(target, filth, out IntVec3 filthCell))
                {
                    // The memory and message are recorded only when filth was placed.
                    profile.AddMemory("small sabotage", -8f);
                    Messages.Message("RR_MessageSmallMess".Translate(instigator.LabelShortCap.Named("INSTIGATOR"), target.LabelShortCap.Named("TARGET")), new TargetInfo(filthCell, target.Map), MessageTypeDefOf.NeutralEvent);
                }

                lastSabotageTick = tick;
                return;
            }
            // A failed search waits out the full interval again, as in TrySocialMoment.
            lastSabotageTick = tick;
        }

        /// <summary>
        /// Makes up to two searches within 6 cells of the target. The first looks for a cell that
        /// FilthMaker accepts; the second takes any standable cell and spawns the filth there
        /// directly. Returns false when both searches find nothing, with the target's own position
        /// as the cell, or when TryMakeFilth fails in the first branch.
        /// </summary>
        private bool TryPlaceSabotageFilth(Pawn target, ThingDef filth, out IntVec3 filthCell)
        {
            Map map = target.Map;
            if (CellFinder.TryRandomClosewalkCellNear(target.Position, map, 6, out filthCell, cell => FilthMaker.CanMakeFilth(cell, map, filth)))
            {
                return FilthMaker.TryMakeFilth(filthCell, map, filth);
            }

            if (CellFinder.TryRandomClosewalkCellNear(target.Position, map, 6, out filthCell, cell => cell.InBounds(map) && cell.Standable(map)))
            {
                GenSpawn.Spawn(ThingMaker.MakeThing(filth), filthCell, map, WipeMode.Vanish);
                return true;
            }

            filthCell = target.Position;
            return false;
        }

        /// <summary>
        /// Fires on a fixed 30000-tick interval with a 12% roll. Profiles are scanned in random
        /// order, and the first pair that can take part, shares a map and stands within 12 cells is
        /// acted on. A supportive bond wins over tension, and pairs that are neither are skipped.
        /// </summary>
        private void TrySocialMoment()
        {
            int tick = Find.TickManager.TicksGame;
            if (tick - lastSocialEventTick < SocialEventIntervalTicks)
            {
                return;
            }

            if (!Rand.Chance(SocialEventChance))
            {
                lastSocialEventTick = tick;
                return;
            }

            List<Pawn> colonists = RimRelationsUtility.AllSpawnedColonists().ToList();
            foreach (BondProfile profile in profiles.InRandomOrder())
            {
                Pawn first = colonists.FirstOrDefault(pawn => pawn.thingIDNumber == profile.Key.FirstPawnId);
                Pawn second = colonists.FirstOrDefault(pawn => pawn.thingIDNumber == profile.Key.SecondPawnId);
                if (!CanParticipateInSocialMoment(first) || !CanParticipateInSocialMoment(second) || second.Map != first.Map || first.Position.DistanceTo(second.Position) > 12f)
                {
                    continue;
                }

                if (RimRelationsUtility.IsSupportiveBond(profile))
                {
                    PositiveSocialMoment(first, second, profile);
                    lastSocialEventTick = tick;
                    return;
                }

                // A value of 18 in either resentment or rivalry is enough for a tense exchange.
                if (profile.HiddenResentment >= 18f || profile.Rivalry >= 18f)
                {
                    TenseSocialMoment(first, second, profile);
                    lastSocialEventTick = tick;
                    return;
                }
            }
            lastSocialEventTick = tick;
        }

        private void PositiveSocialMoment(Pawn first, Pawn second, BondProfile profile)
        {
            string label = Rand.Value < 0.5f ? "shared a good talk" : "helped each other";
            // The memory is throttled to once a day per label, but the stat nudges below apply
            // every time. Trust is capped at 60 here, so 59.8 becomes 60, not 60.15.
            profile.AddMemoryThrottled(label, 0.6f, GenDate.TicksPerDay);
            profile.Trust = UnityEngine.Mathf.Clamp(profile.Trust + 0.35f, -100f, 60f);
            profile.SecretAdmiration = UnityEngine.Mathf.Clamp(profile.SecretAdmiration + 0.25f, 0f, 50f);
            profile.HiddenResentment = UnityEngine.Mathf.Clamp(profile.HiddenResentment - 0.25f, 0f, 100f);
            Messages.Message("RR_MessageWarmTalk".Translate(first.LabelShortCap.Named("FIRST"), second.LabelShortCap.Named("SECOND")), new TargetInfo(first.Position, first.Map), MessageTypeDefOf.PositiveEvent);
        }

        private void TenseSocialMoment(Pawn first, Pawn second, BondProfile profile)
        {
            string label = Rand.Value < 0.5f ? "cold exchange" : "small argument";
            // Memories are throttled to one per day per label, but the stat changes below
            // apply on every call.
            profile.AddMemoryThrottled(label, -0.6f, GenDate.TicksPerDay);
            profile.Trust = UnityEngine.Mathf.Clamp(profile.Trust - 0.3f, -100f, 60f);
            profile.HiddenResentment = UnityEngine.Mathf.Clamp(profile.HiddenResentment + 0.35f, 0f, 100f);
            profile.Rivalry = UnityEngine.Mathf.Clamp(profile.Rivalry + 0.25f, 0f, 100f);
            Messages.Message("RR_MessageTenseExchange".Translate(first.LabelShortCap.Named("FIRST"), second.LabelShortCap.Named("SECOND")), new TargetInfo(first.Position, first.Map), MessageTypeDefOf.NeutralEvent);
        }

        private static bool CanParticipateInSocialMoment(Pawn pawn)
        {
            // Null covers pawns missing from the spawned colonist list that the callers search.
            return pawn != null && pawn.Spawned && pawn.Map != null && !pawn.DeadOrDowned && !pawn.InMentalState;
        }
    }
}
