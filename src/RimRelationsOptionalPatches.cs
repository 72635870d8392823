using System;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RimRelations
{
    /// <summary>
    /// Intimacy's lovin' counts as shared intimacy. The target is looked up by name, so nothing is patched
    /// when the mod is absent.
    /// </summary>
    public static class Intimacy_ApplyLovinThoughts_RimRelationsPatch
    {
        public static void TryPatch(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("LoveyDoveySexWithEuterpe.SexUtilities");
            MethodInfo method = type == null ? null : AccessTools.Method(type, "ApplyLovinThoughts");
            if (method == null) return;
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(Intimacy_ApplyLovinThoughts_RimRelationsPatch), nameof(Postfix)));
        }

        public static void Postfix(Pawn pawn, Pawn partner)
        {
            if (pawn == null || partner == null || pawn == partner) return;
            RimRelationsUtility.RecordDirectedSocialEvent(pawn, partner, "shared intimacy", 1.2f, 0.9f, 0f, -0.4f, 1.1f, -0.2f, GenDate.TicksPerDay);
        }
    }

    /// <summary>
    /// A RimPsyche conversation that raised the recipient's opinion of the initiator is a click, one that
    /// lowered it a clash. The target is looked up by name, so nothing is patched when the mod is absent.
    /// </summary>
    public static class RimPsyche_ConversationHook_RimRelationsPatch
    {
        public static void TryPatch(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("Maux36.RimPsyche.InteractionWorker_StartConversation");
            MethodInfo method = type == null ? null : AccessTools.DeclaredMethod(type, "Interacted");
            if (method == null) return;
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(RimPsyche_ConversationHook_RimRelationsPatch), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(RimPsyche_ConversationHook_RimRelationsPatch), nameof(Postfix)));
        }

        public static void Prefix(Pawn initiator, Pawn recipient, out int __state)
        {
            __state = RimRelationsUtility.RawOpinionOf(recipient, initiator);
        }

        public static void Postfix(Pawn initiator, Pawn recipient, int __state)
        {
            if (initiator == null || recipient == null || initiator == recipient) return;
            int opinion = RimRelationsUtility.RawOpinionOf(recipient, initiator);
            if (opinion > __state)
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "clicked with me", 0.8f, 0.6f, 0.1f, -0.3f, 0.3f, -0.1f, 45000);
            }
            else if (opinion < __state)
            {
                RimRelationsUtility.RecordDirectedSocialEvent(initiator, recipient, "clashed with me", -0.8f, -0.6f, 0f, 0.8f, -0.2f, 0.4f, 45000);
            }
        }
    }
}
