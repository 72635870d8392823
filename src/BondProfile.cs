/*
 * Keeps one pair's bond: six float values, newest-last memories capped at thirty, and a key of the
 * two pawns' id numbers that does not depend on their order. Event code adds memories through
 * AddMemory or AddMemoryThrottled. The summary properties read memories and values back for
 * display, OtherPawn maps one side of the key to the other, and ExposeData saves and loads all of
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimRelations
{
    /// <summary>
    /// The bond between one unordered pair of pawns: six values and the newest memories, oldest first.
    /// </summary>
    public class BondProfile : IExposable
    {
        private const int MaxMemories = 30;

        /// <summary>
        /// Left null by the parameterless constructor until ExposeData loads it; OtherPawn returns
        /// null while it is null.
        /// </summary>
        public PairKey Key;
        public float Trust;
        public float ProfessionalRespect;
        public float SecretAdmiration;
        public float Protection;
        public float Rivalry;
        public float HiddenResentment;
        public List<SocialMemoryEntry> Memories = new List<SocialMemoryEntry>();

        public BondProfile()
        {
        }

        public BondProfile(Pawn first, Pawn second)
        {
            Key = new PairKey(first.thingIDNumber, second.thingIDNumber);
        }

        public string RecentMemorySummary
        {
            get
            {
                if (Memories == null || Memories.Count == 0)
                {
                    return "RR_None".Translate();
                }
                // AsEnumerable makes Reverse the LINQ copy, not List.Reverse, which would flip the
                // stored list in place; the three newest labels come out newest first.
                return string.Join("RR_ListSeparator".Translate(), Memories.AsEnumerable().Reverse().Take(3).Select(memory => memory.Label).ToArray());
            }
        }

        public string SummaryLabel
        {
            get
            {
                if (RimRelationsUtility.IsSupportiveBond(this))
                {
                    return "RR_SupportiveBond".Translate();
                }
                // Tested only when the bond is not supportive. Example: Trust 0, Rivalry 15 and
                // respect 0 give 0 + 0 - 15 = -15, which is not supportive, and 15 - 0 = 15 is at
                // least 12, so the bond reads tense.
                if (Rivalry - Trust >= 12f)
                {
                    return "RR_TenseBond".Translate();
                }
                return "RR_UnsettledBond".Translate();
            }
        }

        public Pawn OtherPawn(Pawn pawn)
        {
            if (pawn == null || Key == null)
            {
                return null;
            }
            int otherId;
            if (pawn.thingIDNumber == Key.FirstPawnId)
            {
                otherId = Key.SecondPawnId;
            }
            else if (pawn.thingIDNumber == Key.SecondPawnId)
            {
                otherId = Key.FirstPawnId;
            }
            else
            {
                return null;
            }
            // Searched among spawned player pawns, so a partner who is dead, despawned or no
            // longer the player's gives null though the key still names them.
            return RimRelationsUtility.AllSpawnedColonists().FirstOrDefault(other => other.thingIDNumber == otherId);
        }

        public void AddMemory(string label, float weight, Pawn actor = null, Pawn target = null)
        {
            Memories.Add(new SocialMemoryEntry(label, weight, actor, target));
            if (Memories.Count > MaxMemories)
            {
                // Example: adding a 31st memory removes the one at index 0, leaving the newest
                // thirty.
                Memories.RemoveRange(0, Memories.Count - MaxMemories);
            }
        }

        /// <summary>
        /// Adds nothing while a memory with the same label is younger than ticks.
        /// </summary>
        public void AddMemoryThrottled(string label, float weight, int ticks, Pawn actor = null, Pawn target = null)
        {
            int now = Find.TickManager == null ? 0 : Find.TickManager.TicksGame;
            // Any stored memory with the label counts, not only the last. Example: ticks 2500 and
            // a match at tick 1000: at 3000 the gap of 2000 blocks it, and at 3500 the gap of 2500
            // no longer does. Without a tick manager, now is 0.
            if (Memories.Any(memory => memory.Label == label && now - memory.Tick < ticks))
            {
                return;
            }
            AddMemory(label, weight, actor, target);
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref Key, "key");
            Scribe_Values.Look(ref Trust, "trust");
            Scribe_Values.Look(ref ProfessionalRespect, "professionalRespect");
            Scribe_Values.Look(ref SecretAdmiration, "secretAdmiration");
            Scribe_Values.Look(ref Protection, "protection");
            Scribe_Values.Look(ref Rivalry, "rivalry");
            Scribe_Values.Look(ref HiddenResentment, "hiddenResentment");
            Scribe_Collections.Look(ref Memories, "memories", LookMode.Deep);

            // A load that leaves the list null gets an empty one, so later adds never meet null.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && Memories == null)
            {
                Memories = new List<SocialMemoryEntry>();
            }
        }

        /// <summary>
        /// The pair's ids, the smaller first.
        /// </summary>
        public class PairKey : IExposable
        {
            public int FirstPawnId;
            public int SecondPawnId;

            public PairKey()
            {
            }

            public PairKey(int firstId, int secondId)
            {
                // Example: ids 7 and 3, given in either order, become 3 then 7, so a pair has
                // exactly one key.
                FirstPawnId = System.Math.Min(firstId, secondId);
                SecondPawnId = System.Math.Max(firstId, secondId);
            }

            public void ExposeData()
            {
                Scribe_Values.Look(ref FirstPawnId, "firstPawnId");
                Scribe_Values.Look(ref SecondPawnId, "secondPawnId");
            }
        }
    }
}
