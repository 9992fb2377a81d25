/*
 * Shows a ground warning circle on every peer: a ring that follows the terrain plus a filled disc,
 * red unless another colour is given. ShowGlobal sends the centre, radius, duration and colour
 * through a routed RPC. The handler registered by RegisterRpc then calls ShowLocal on each
 * receiver, and ShowLocal builds the visuals locally. Two static flags hold per-session state:
 * whether the handler is registered and whether the shader note was logged. ResetForSceneUnload
 * clears both, so registration and the note run again after a scene unload.
 */
using System;
using UnityEngine;

namespace bossadd
{
    internal static class GroundTelegraph
    {
        // 기본 조준선 색상.
        public const string DefaultTelegraphColor = "#FF2A2A";

        private const string RpcShow = "bossadd_telegraph_show";
        private static bool s_rpcRegistered;
        private static bool s_shaderLogged; // 셰이더 안내 로그는 세션당 한 번만 남김

        // 조준선 테두리의 지형 레이캐스트 범위(중심 높이 기준 위 1.5m에서 아래로 4m).
        private const float TelegraphRaycastHeightAbove = 1.5f;
        private const float TelegraphRaycastMaxDistance = 4f;

        public static void RegisterRpc()
        {
            // This guard keeps the handler from being registered twice.
            if (s_rpcRegistered) return;
            if (ZRoutedRpc.instance == null) return; // RPC 준비 전이면 등록하지 않음 — 다음 호출에서 재시도
            ZRoutedRpc.instance.Register<Vector3, float, float, string>(RpcShow,
                (_, pos, radius, duration, colorHex) => ShowLocal(pos, radius, duration, colorHex));
            s_rpcRegistered = true;
            Plugin.Log.LogInfo("[조준핀] RPC 등록 완료.");
        }

        public static void ShowGlobal(Vector3 center, float radius, float duration,
            string colorHex = DefaultTelegraphColor)
        {
            if (ZRoutedRpc.instance == null) return;
            // Registers lazily if that has not happened yet. If registration still fails, the call
            // is dropped and no telegraph appears anywhere, including on this peer.
            if (!s_rpcRegistered) RegisterRpc();
            if (!s_rpcRegistered) return;
            // 0L is the routed-RPC target for all peers, so each peer that has the handler runs
            // ShowLocal.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShow, center, radius, duration, colorHex);
        }

        public static void ResetForSceneUnload()
        {
            s_rpcRegistered = false;
            s_shaderLogged = false;
            Plugin.Log.LogInfo("[조준핀] 씬 언로드 — 등록 초기화.");
        }

        // popDuration>0이면 링·채움원을 작게(0.1배)에서 1배로 커지며 자연스레 등장시키는 팝 래퍼로 감쌈
        // (일반 조준선에서는 0이라 영향 없음).
        // logDiagnostics=false면 조준선 생성 시의 진단 로그를 건너뜀.
        internal static void ShowLocal(Vector3 center, float radius, float duration, string colorHex,
            float popDuration = 0f, bool logDiagnostics = true)
        {
            Color c = CreatureColorGlow.ParseColor(colorHex, "조준핀");

            if (!s_shaderLogged)
            {
                s_shaderLogged = true;
                Plugin.Log.LogInfo("[조준핀] 사용 셰이더 = 'Sprites/Default'(Unity 내장, 핑크 누락 위험 없음).");
            }

            // 테두리: 시작 반경 = 최대 반경이라 확장 없이 지형 높낮이를 따라 고정 반경으로 표시됨.
            GameObject ring = ExpandingRingVFX.Create(center, radius, c, duration, radius,
                TelegraphRaycastHeightAbove, TelegraphRaycastMaxDistance);

            // 채움 원판.
            GameObject fillGo = new GameObject("GroundTelegraphFill");
            fillGo.transform.position = center;
            TelegraphFillDriver fillDriver = fillGo.AddComponent<TelegraphFillDriver>();
            fillDriver.Init(radius, c, duration);

            if (popDuration > 0f)
            {
                // 테두리 + 채움을 하나의 부모로 묶어 스케일 팝.
                GameObject popRoot = new GameObject("GroundTelegraphPop");
                popRoot.transform.position = center;
                // worldPositionStays is true, so both children keep their world placement while
                // the root's scale shrinks and then grows them around the centre.
                ring.transform.SetParent(popRoot.transform, true);
                fillGo.transform.SetParent(popRoot.transform, true);
                var pop = popRoot.AddComponent<TelegraphPopDriver>();
                pop.Init(popDuration);
                // Removes the root, and with it both children, after duration seconds. The ring
                // driver also destroys its own object at that time.
                UnityEngine.Object.Destroy(popRoot, duration);
            }

            if (logDiagnostics) LogDiagnostics(center, radius, ring, fillDriver);
        }

        private static void LogDiagnostics(Vector3 center, float radius, GameObject ringGo,
            TelegraphFillDriver fillDriver)
        {
            // Wrapped in try/catch so a logging failure is reported as a warning and never
            // interrupts showing the telegraph.
            try
            {
                // The Y range comes from the ring's first drawing in Init. For a telegraph, that
                // drawing is already at the full radius.
                ExpandingRingDriver driver = ringGo.GetComponent<ExpandingRingDriver>();
                LineRenderer[] lrs = ringGo.GetComponentsInChildren<LineRenderer>(true);
                string lrStates = lrs.Length > 0
                    ? string.Join(" / ", Array.ConvertAll(lrs, lr =>
                        $"두께={lr.widthMultiplier:F2},알파={lr.startColor.a:F2},활성={lr.enabled}"))
                    : "없음";

                // NaN marks values that could not be read, instead of a misleading zero.
                float fillY = fillDriver != null ? fillDriver.transform.position.y : float.NaN;
                bool fillRendererOn = fillDriver != null && fillDriver.FillRendererEnabled;

                Plugin.Log.LogInfo($"[조준핀:진단] 중심={center:F1}, 반경={radius:F1}m, " +
                    $"테두리Y범위=[{(driver != null ? driver.LastMinY : float.NaN):F2}," +
                    $"{(driver != null ? driver.LastMaxY : float.NaN):F2}], " +
                    $"테두리렌더러=({lrStates}), 채움원Y={fillY:F2}, 채움원렌더러활성={fillRendererOn}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[조준핀:진단] 로그 실패 — {e.Message}");
            }
        }
    }
}
