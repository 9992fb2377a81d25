/*
 * Plays a red expanding ring at a position on peers through a routed RPC. RegisterRpc adds the
 * handler once per scene lifetime. It is called from the ZNet.Awake and ZNetScene.Awake postfixes,
 * and on demand from PlayGlobal. ZNetScene.OnDestroy clears the flag, so the next world registers
 * again.
 */
using bossadd;
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // ── 저주 링(ExpandingRingVFX) VFX ──
    // 저주 발동 시 확장 링을 모든 클라이언트에 RPC로 재생한다.
    internal static class YagluthCurseRingVFX
    {
        private const string Rpc = "BossAdd_YagluthCurseRing";
        private static bool s_registered;

        public static void RegisterRpc()
        {
            try
            {
                // The flag turns later calls into no-ops, so the two Awake hooks do not register
                // twice.
                if (s_registered) return;
                if (ZRoutedRpc.instance == null) return;
                // Type order Vector3, float, float, float must match the argument order in
                // PlayGlobal: position, radius, duration, start radius; the sender id is ignored
                // and the last two numbers are passed as fixed values.
                ZRoutedRpc.instance.Register<Vector3, float, float, float>(Rpc,
                    (long _, Vector3 pos, float radius, float duration, float startRadius) =>
                        ExpandingRingVFX.Create(pos, radius, RingColor, duration, startRadius, 100f, 300f));
                s_registered = true;
                Plugin.Log.LogInfo("[GoblinKing:저주] 링 RPC 등록 완료.");
            }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:시작준비 실패] YagluthCurseRingVFX.RegisterRpc — {e}"); }
        }

        public static void PlayGlobal(Vector3 pos, float radius, float duration, float startRadius)
        {
            // With no network instance nothing plays, not even locally.
            if (ZRoutedRpc.instance == null) return;        // RPC 미등록 시 로컬 폴백 없음
            // Registers on demand if neither Awake hook has run yet, and gives up when that still
            // fails.
            if (!s_registered) RegisterRpc();
            if (!s_registered) return;
            // Sent with receiver 0L and the payload in the order the handler expects.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pos, radius, duration, startRadius });
        }

        /// <summary>씬 언로드 시 s_registered만 false로 되돌려 다음 월드에서 RegisterRpc가 다시 등록하게 한다.</summary>
        public static void ResetForSceneUnload()
        {
            // Only the flag is reset; registration itself is left to the next RegisterRpc call.
            try { s_registered = false; Plugin.Log.LogInfo("[GoblinKing:저주] 씬 언로드 — 링 등록 초기화."); }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:시작준비 실패] YagluthCurseRingVFX.ResetForSceneUnload — {e}"); }
        }

        /// <summary>
        /// Read when the handler runs, not when it is registered, so its place after the methods
        /// does not matter.
        /// </summary>
        private static readonly Color RingColor = new Color(0.85f, 0.05f, 0.05f, 1f);
    }

    /// <summary>
    /// Two registration points; whichever runs second finds the flag set, and the empty catch keeps
    /// Awake from failing.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")] internal static class YagluthCurseRingVFX_ZNetPatch
    { [HarmonyPostfix] public static void Postfix() { try { YagluthCurseRingVFX.RegisterRpc(); } catch { } } }
    [HarmonyPatch(typeof(ZNetScene), "Awake")] internal static class YagluthCurseRingVFX_ZNetScenePatch
    { [HarmonyPostfix] public static void Postfix() { try { YagluthCurseRingVFX.RegisterRpc(); } catch { } } }

    /// <summary>
    /// Clears the registration flag when the scene's ZNetScene is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class YagluthCurseRingVFX_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix() { try { YagluthCurseRingVFX.ResetForSceneUnload(); } catch { } }
    }
}
