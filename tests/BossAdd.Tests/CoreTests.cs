/*
 * Checks plugin startup: the log must show as many patched classes as the assembly has
 * HarmonyPatch-marked types, with 0 failures, and the loaded line must come after it.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BossAdd.Tests
{
    [Collection("game")]
    public class CoreTests
    {
        [Fact]
        public void C1_PluginStartAppliesEveryPatchClass()
        {
            Host.EnsureLoaded();
            int patchClasses = typeof(bossadd.Plugin).Assembly.GetTypes()
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            int summary = Host.StartupLog.FindIndex(l => l.Contains("[BossAdd:패치요약] 성공 " + patchClasses + "개 / 실패 0개"));
            Assert.True(summary >= 0, "patch summary missing or with failures");
            Assert.True(Host.StartupLog.FindIndex(l => l == "BossAdd loaded.") > summary);
        }
    }
}
