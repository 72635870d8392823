/*
 * Decides which pair memories a viewing pawn sees, and rewrites a memory's label for the pawn who
 * acted in it.
 */
using System.Linq;
using Verse;

namespace RimRelations
{
    /// <summary>
    /// Memory labels are stored as the target says them ("insulted me"); the actor sees them from their
    /// own side ("insulted them").
    /// </summary>
    public static class RimRelationsText
    {
        public static bool ShouldShowMemory(SocialMemoryEntry memory, Pawn viewer)
        {
            if (memory == null || memory.Label.NullOrEmpty())
            {
                return false;
            }
            // A memory with neither id set is shown to every viewer, a null viewer included.
            if (memory.ActorPawnId < 0 && memory.TargetPawnId < 0)
            {
                return true;
            }
            return viewer != null && (memory.ActorPawnId == viewer.thingIDNumber || memory.TargetPawnId == viewer.thingIDNumber);
        }

        public static string MemoryLabel(SocialMemoryEntry memory, Pawn viewer)
        {
            if (memory == null || memory.Label == null)
            {
                return string.Empty;
            }
            if (viewer == null || memory.ActorPawnId != viewer.thingIDNumber || memory.TargetPawnId == viewer.thingIDNumber)
            {
                return memory.Label;
            }
            // Only whole words change, so "insulted me" becomes "insulted them" for the actor. A
            // viewer who is also the target keeps the label as stored.
            return string.Join(" ", memory.Label.Split(' ').Select(word => word == "me" ? "them" : word == "my" ? "their" : word));
        }
    }
}
