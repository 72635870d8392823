using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using Xunit;

namespace RimRelations.Tests
{
    public class StartupTests
    {
        [Fact]
        public void LoadingTheModPatchesEveryTargetOnceAndLogsOnce()
        {
            Host.NewGame();
            Assert.Single(Host.LoadLog.Split('\n'), line => line.Trim() == "[RimRelations] Loaded social bond core.");
            Assert.Same(RimRelationsMod.Settings, LoadedModManager.GetMod<RimRelationsMod>().GetSettings<RimRelationsSettings>());

            MethodBase[] patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("norrador.rimrelations")).ToArray();
            string[] names = patched.Select(method => method.DeclaringType.Name + "." + method.Name).ToArray();
            // Learn, Interacted, 27 drivers, arrest, relation removal, tending, dropping, damage, stats,
            // opinion, and the two optional hooks.
            Assert.Equal(38, patched.Length);
            Assert.Contains("SexUtilities.ApplyLovinThoughts", names);
            Assert.Contains("InteractionWorker_StartConversation.Interacted", names);
            // One patch a target; RimPsyche's hook has a prefix and a postfix.
            Assert.Equal(39, patched.Sum(method => Harmony.GetPatchInfo(method).Prefixes.Concat(Harmony.GetPatchInfo(method).Postfixes).Count(patch => patch.owner == "norrador.rimrelations")));
        }
    }
}
