/*
 * Sends a world-positioned camera shake to every peer through a routed RPC. Postfixes on
 * ZNet.Awake and ZNetScene.Awake both register it, and a flag makes the second call a no-op.
 * PlayGlobal registers lazily if neither has done so yet. On ZNetScene.OnDestroy the flag is
 * cleared together with QueenUndermine's effect-scale cache, so the next scene registers and
 * measures again.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 퀸 땅파헤치기(QueenUndermine) 전용 — 세계 고정 화면흔들림.
    // 터짐 이펙트가 재생되는 바로 그 시점·위치에 흔들림을 같이 일으킨다.
    // 멀티에서는 RPC로 모든 클라이언트에 방송한다.
    internal static class QueenUndermineCameraShake
    {
        private const string Rpc = "BossAdd_UndermineCameraShake";
        private static bool s_registered;

        public static void RegisterRpc()
        {
            // The flag stays false while ZRoutedRpc.instance is null, so a later call can still
            // register.
            if (s_registered) return;
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<Vector3, float, float>(Rpc,
                (_, pos, range, strength) =>
                {
                    // Each receiving peer shakes its own camera, if it has one, using the sender's
                    // world position, range and strength.
                    GameCamera.instance?.AddShake(pos, range, strength, false);
                });
            s_registered = true;
            Plugin.Log.LogInfo("[퀸땅파헤치기] 화면흔들림 RPC 등록 완료.");
        }

        // 모든 피어에게 방송한다.
        public static void PlayGlobal(Vector3 pos, float range, float strength)
        {
            if (ZRoutedRpc.instance == null) return;
            if (!s_registered) RegisterRpc();
            if (!s_registered) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pos, range, strength);
        }

        public static void ResetForSceneUnload()
        {
            // Only the flag is reset here; the next Awake postfix or PlayGlobal call registers the
            // handler again.
            s_registered = false;
            Plugin.Log.LogInfo("[퀸땅파헤치기] 씬 언로드 — 화면흔들림 RPC 등록 초기화.");
        }
    }

    // 네트워크 초기화 직후 등록 — ZNet.Awake와 ZNetScene.Awake 두 곳 모두 등록한다
    // (중복 등록 가드는 RegisterRpc 내부).
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class QueenUndermineCameraShake_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Exceptions are logged rather than allowed to propagate out of the game's Awake.
            try { QueenUndermineCameraShake.RegisterRpc(); }
            catch (System.Exception e)
            { Plugin.Log.LogError($"[퀸땅파헤치기] 화면흔들림 RPC 등록 실패(ZNet.Awake) — {e}"); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class QueenUndermineCameraShake_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { QueenUndermineCameraShake.RegisterRpc(); }
            catch (System.Exception e)
            { Plugin.Log.LogError($"[퀸땅파헤치기] 화면흔들림 RPC 등록 실패(ZNetScene.Awake) — {e}"); }
        }
    }

    // 씬 언로드 시 등록 상태와 이펙트 배율 캐시를 초기화한다.
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class QueenUndermineCameraShake_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                QueenUndermineCameraShake.ResetForSceneUnload();
                // Drops the measured burst-effect radius with the scene, so it is measured again
                // after the next load.
                QueenUndermine.ResetVfxScaleCacheForSceneUnload();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenUndermineCameraShake_ZNetScene_OnDestroy_Patch — {e}");
            }
        }
    }
}
