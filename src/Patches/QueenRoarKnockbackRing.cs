/*
 * Sends a routed RPC to every peer, and each receiving peer draws an expanding ring at the roar
 * position. Registration is guarded by a flag. It is tried after ZNet.Awake and ZNetScene.Awake,
 * and again lazily on the first PlayGlobal. The flag is reset when ZNetScene is destroyed, so the
 * next session registers again.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class QueenRoarKnockbackRing
    {
        private const string Rpc = "BossAdd_QueenRoarKnockbackRing";

        /// <summary>
        /// True once the handler is registered on the current ZRoutedRpc instance.
        /// </summary>
        private static bool s_registered;

        private const float RingRaycastHeightAbove = 1.5f;
        private const float RingRaycastMaxDistance = 4f;

        public static void RegisterRpc()
        {
            if (s_registered) return;
            // With no RPC instance yet, the flag stays false, so a later hook or PlayGlobal tries
            // again.
            if (ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.Register<Vector3, float, float, string>(
                Rpc,
                (_, pos, radius, duration, colorHex) =>
                {
                    Color c = CreatureColorGlow.ParseColor(colorHex, "퀸포효넉백");
                    ExpandingRingVFX.Create(pos, radius, c, duration, 0f,
                        RingRaycastHeightAbove, RingRaycastMaxDistance);
                });

            s_registered = true;
            Plugin.Log.LogInfo($"[퀸포효넉백] 링 RPC 등록 완료.");
        }

        public static void PlayGlobal(Vector3 pos, float radius, float duration, string colorHex)
        {
            if (ZRoutedRpc.instance == null) return;
            // Registers lazily, and returns without sending if registration is still impossible.
            if (!s_registered) RegisterRpc();
            if (!s_registered) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pos, radius, duration, colorHex);
        }

        public static void ResetForSceneUnload()
        {
            // Clearing the flag lets the handler register again on the next network instance.
            s_registered = false;
            Plugin.Log.LogInfo("[퀸포효넉백] 씬 언로드 — 링 등록 초기화.");
        }
    }

    /// <summary>
    /// Both Awake hooks try to register; once one succeeds the flag makes the other a no-op, and
    /// errors are logged so Awake is not interrupted.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class QueenRoarKnockbackRing_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                QueenRoarKnockbackRing.RegisterRpc();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[퀸포효넉백] 링 RPC 등록 실패(ZNet.Awake) — {e}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class QueenRoarKnockbackRing_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                QueenRoarKnockbackRing.RegisterRpc();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[퀸포효넉백] 링 RPC 등록 실패(ZNetScene.Awake) — {e}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class QueenRoarKnockbackRing_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                QueenRoarKnockbackRing.ResetForSceneUnload();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenRoarKnockbackRing_ZNetScene_OnDestroy_Patch — {e}");
            }
        }
    }
}
