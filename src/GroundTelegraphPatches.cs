/*
 * Harmony postfixes call GroundTelegraph.RegisterRpc after both ZNet.Awake and ZNetScene.Awake, so
 * registration is attempted from two startup points, and call GroundTelegraph.ResetForSceneUnload
 * after ZNetScene.OnDestroy. Each call sits in its own try/catch that logs the exception with the
 * hook name, so a failure is reported instead of escaping the postfix into the patched method.
 */
using HarmonyLib;

namespace bossadd
{
    // RPC 수신 핸들러 등록 — ZNet.Awake와 ZNetScene.Awake 직후 양쪽에서 등록을 시도.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class GroundTelegraph_ZNet_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { GroundTelegraph.RegisterRpc(); }
            catch (System.Exception e)
            { Plugin.Log.LogError($"[조준핀] RPC 등록 실패(ZNet.Awake) — {e}"); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class GroundTelegraph_ZNetScene_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { GroundTelegraph.RegisterRpc(); }
            catch (System.Exception e)
            { Plugin.Log.LogError($"[조준핀] RPC 등록 실패(ZNetScene.Awake) — {e}"); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class GroundTelegraph_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { GroundTelegraph.ResetForSceneUnload(); }
            catch (System.Exception e) { Plugin.Log.LogError($"[BossAdd:시작준비 실패] GroundTelegraph_ZNetScene_OnDestroy_Patch — {e}"); }
        }
    }
}
