/*
 * Applies optional compatibility patches for two other mods, wrapping each one so that a failure
 * only logs a warning and does not stop the other patch.
 */
using HarmonyLib;
using Verse;

namespace RimRelations
{
    public static class RimRelationsOptionalCompat
    {
        public static void PatchOptional(Harmony harmony)
        {
            TryPatch("Intimacy", () => Intimacy_ApplyLovinThoughts_RimRelationsPatch.TryPatch(harmony));
            TryPatch("RimPsyche", () => RimPsyche_ConversationHook_RimRelationsPatch.TryPatch(harmony));
        }

        /// <summary>
        /// Any exception thrown by the action becomes a warning that carries only its message.
        /// </summary>
        private static void TryPatch(string modName, System.Action patchAction)
        {
            try
            {
                patchAction();
            }
            catch (System.Exception ex)
            {
                Log.Warning("[RimRelations] Could not apply optional " + modName + " compatibility patch: " + ex.Message);
            }
        }
    }
}
