/*
 * Writes a one-time report of the Harmony patches attached to the game's damage and block methods,
 * whoever owns them. A postfix on ZNetScene.Awake calls RunOnce, which resolves five methods by
 * exact parameter types and hands each one to LogPatches. A postfix on ZNetScene.OnDestroy calls
 * Reset, so the next scene load reports again. LogPatches logs a warning when a method is not
 * found, one line when it has no patches, and otherwise the total followed by one line per patch.
 */
namespace bossadd
{
    using System.Reflection;
    using HarmonyLib;

    internal static class DamagePipelineAudit
    {
        /// <summary>
        /// Set by RunOnce and cleared only by Reset, which limits the report to once per ZNetScene
        /// lifetime.
        /// </summary>
        private static bool s_done;

        public static void RunOnce()
        {
            if (s_done)
            {
                return;
            }
            // The flag is set before the work, so a lookup that throws is logged once and not
            // retried until Reset.
            s_done = true;

            try
            {
                LogPatches("Character.Damage", AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) }));
                LogPatches("Character.RPC_Damage", AccessTools.Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }));
                LogPatches("Character.ApplyDamage", AccessTools.Method(typeof(Character), "ApplyDamage", new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }));
                // Humanoid's override is a separate method with its own patch list, so the base
                // and the override are listed separately.
                LogPatches("Character.BlockAttack(가상 기본)", AccessTools.Method(typeof(Character), "BlockAttack", new[] { typeof(HitData), typeof(Character) }));
                LogPatches("Humanoid.BlockAttack(플레이어 실제 override)", AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[데미지파이프라인:확인] 조사 실패 — {ex}");
            }
        }

        private static void LogPatches(string label, MethodBase method)
        {
            if (method == null)
            {
                Plugin.Log.LogWarning($"[데미지파이프라인:확인] {label} — 메서드를 찾지 못함.");
                return;
            }

            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            // GetPatchInfo returns null for a method that no Harmony instance has patched.
            if (info == null)
            {
                Plugin.Log.LogInfo($"[데미지파이프라인:확인] {label} — 패치 없음.");
                return;
            }

            // Counts all four patch kinds; for example, 2 prefixes and 1 postfix report 3.
            int total = info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count;
            Plugin.Log.LogInfo($"[데미지파이프라인:확인] {label} — 패치 {total}건.");

            foreach (Patch p in info.Prefixes)
            {
                // owner is the Harmony ID that applied the patch.
                Plugin.Log.LogInfo($"[데미지파이프라인:확인]   Prefix: owner={p.owner}, method={p.PatchMethod.DeclaringType}.{p.PatchMethod.Name}");
            }
            foreach (Patch p in info.Postfixes)
            {
                Plugin.Log.LogInfo($"[데미지파이프라인:확인]   Postfix: owner={p.owner}, method={p.PatchMethod.DeclaringType}.{p.PatchMethod.Name}");
            }
            foreach (Patch p in info.Transpilers)
            {
                Plugin.Log.LogInfo($"[데미지파이프라인:확인]   Transpiler: owner={p.owner}, method={p.PatchMethod.DeclaringType}.{p.PatchMethod.Name}");
            }
            foreach (Patch p in info.Finalizers)
            {
                Plugin.Log.LogInfo($"[데미지파이프라인:확인]   Finalizer: owner={p.owner}, method={p.PatchMethod.DeclaringType}.{p.PatchMethod.Name}");
            }
        }

        public static void Reset() => s_done = false;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class DamagePipelineAudit_ZNetScene_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // The try keeps an audit failure from escaping into ZNetScene.Awake.
            try
            {
                DamagePipelineAudit.RunOnce();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] DamagePipelineAudit_ZNetScene_Patch — {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class DamagePipelineAudit_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                DamagePipelineAudit.Reset();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] DamagePipelineAudit_ZNetScene_OnDestroy_Patch — {ex}");
            }
        }
    }
}
