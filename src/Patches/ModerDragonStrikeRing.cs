/*
 * Shows the shockwave ring on every peer: PlayGlobal sends a routed RPC with target 0L, which
 * ZRoutedRpc treats as everybody, and each receiver's handler builds the expanding ring locally.
 * Registration is tried after ZNet.Awake, after ZNetScene.Awake and lazily in PlayGlobal, with
 * s_registered keeping it to one success; ZNetScene.OnDestroy clears the flag so the next scene
 * registers again.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 충격파 링 VFX를 모든 클라이언트에 RPC로 전파한다.
    /// </summary>
    internal static class ModerDragonStrikeRing
    {
        private const string Rpc = "BossAdd_ModerStrikeRing";
        private static readonly Color RingColor = new Color(0.4f, 0.85f, 1f, 1f);
        private static bool s_registered;

        public static void RegisterRpc()
        {
            try
            {
                if (s_registered) return;
                // Returning before the flag is set lets a later call retry once the RPC system
                // exists.
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<Vector3, float, float>(Rpc, OnRingRpc);
                s_registered = true;
                Plugin.Log.LogInfo("[Dragon:충격파] 링 RPC 등록 완료.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[BossAdd:시작준비 실패] ModerDragonStrikeRing.RegisterRpc — " + e);
            }
        }

        public static void PlayGlobal(Vector3 pos, float radius, float duration)
        {
            if (ZRoutedRpc.instance == null) return;
            if (!s_registered) RegisterRpc();
            // A failed lazy registration drops this ring rather than invoking an unregistered RPC.
            if (!s_registered) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pos, radius, duration);
        }

        public static void ResetForSceneUnload()
        {
            try
            {
                // Clearing the flag is all this does; the handler is registered again on the next
                // Awake or PlayGlobal.
                s_registered = false;
                Plugin.Log.LogInfo("[Dragon:충격파] 씬 언로드 — 링 등록 초기화.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[BossAdd:시작준비 실패] ModerDragonStrikeRing.ResetForSceneUnload — " + e);
            }
        }

        private static void OnRingRpc(long sender, Vector3 pos, float radius, float duration)
        {
            // Receivers use the fixed RingColor and only the sender's position, radius and
            // duration, so every peer draws the same ring.
            ExpandingRingVFX.Create(pos, radius, RingColor, duration, 0f, ExpandingRingDriver.DefaultRaycastHeightAbove, ExpandingRingDriver.DefaultRaycastMaxDistance);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ModerDragonStrikeRing_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Exceptions are swallowed so a registration problem does not break ZNet startup.
            try
            {
                ModerDragonStrikeRing.RegisterRpc();
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ModerDragonStrikeRing_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                ModerDragonStrikeRing.RegisterRpc();
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class ModerDragonStrikeRing_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                ModerDragonStrikeRing.ResetForSceneUnload();
            }
            catch
            {
            }
        }
    }
}
