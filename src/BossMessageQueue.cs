/*
 * Holds two static helpers for boss presentation. BossMessageQueue keeps center-screen HUD
 * messages in arrival order. Show only enqueues a message, and each Tick shows at most one, once
 * the previous message's 3-second window has passed. BossPartTintHint finds one renderer under a
 * root by a case-insensitive name match and caches it, with its shared material's original color,
 * per root and key. It then sets or restores that color through a MaterialPropertyBlock. Restore
 * acts only after an Apply for the same root and key, and after ForgetCache the next Apply scans
 * again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bossadd
{
    // === (Shared) 보스 HUD 메시지 대기열 ===
    // 여러 메시지가 즉시 표시로 서로 덮이지 않도록 하나씩 일정 시간 간격으로 표시한다.
    public static class BossMessageQueue
    {
        private static readonly Queue<string> s_queue = new Queue<string>();
        /// <summary>
        /// Seconds each message holds the screen. With three messages queued at Time.time 10 and
        /// Tick called every frame, they appear at about 10, 13 and 16.
        /// </summary>
        private const float DisplayDuration = 3f;
        private static float s_busyUntil;

        public static void Show(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            s_queue.Enqueue(message);
        }

        public static void Tick()
        {
            if (Time.time < s_busyUntil) return;
            if (s_queue.Count == 0) return;
            var msg = s_queue.Dequeue();
            // If the HUD instance is absent, the message is still dequeued and the window still
            // starts, so the message is dropped rather than retried.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg);
            s_busyUntil = Time.time + DisplayDuration;
        }
    }

    // === (Shared) 보스 신체부위 "붉은 힌트"용 공용 저장/복원 헬퍼 ===
    // MaterialPropertyBlock으로 대상 렌더러의 프로퍼티 색을 힌트 색으로 덮어 쓰고, Restore는
    // 원본 sharedMaterial 색으로 명시 복구한다.
    public static class BossPartTintHint
    {
        // 키(root instanceID+key)당 1회만 렌더러+원본 색을 확정하고, 이후에는 캐시한 렌더러/원본값만
        // 재사용해 GetComponentsInChildren 전체 스캔을 반복하지 않는다.
        private sealed class HintState
        {
            /// <summary>
            /// Found false records a failed search, so later calls skip the scan. Applied and
            /// AppliedColor let Apply skip rewriting an unchanged color, and let Restore act only
            /// after an Apply.
            /// </summary>
            public Renderer Renderer;
            public string Property;
            public Color Original;
            public bool Found;
            public bool Applied;
            public Color AppliedColor;
        }

        private static readonly Dictionary<(int instanceId, string key), HintState> s_state
            = new Dictionary<(int, string), HintState>();

        public static void Apply(GameObject root, string key, string rendererNameFilter, string shaderProperty, Color color, string logTag)
        {
            if (root == null) return;
            var state = GetOrDiscover(root, key, rendererNameFilter, shaderProperty, logTag);
            if (!state.Found) return;
            if (state.Applied && state.AppliedColor == color) return;
            var mpb = new MaterialPropertyBlock();
            // The renderer's current block is read first, so other properties already set on it
            // are kept and only this one color is overwritten.
            state.Renderer.GetPropertyBlock(mpb);
            mpb.SetColor(state.Property, color);
            state.Renderer.SetPropertyBlock(mpb);
            state.Applied = true;
            state.AppliedColor = color;
        }

        public static void Restore(GameObject root, string key)
        {
            if (root == null) return;
            // Restore never runs discovery, so a root and key that were never applied are a no-op.
            if (!s_state.TryGetValue((root.GetInstanceID(), key), out var state)) return;
            if (!state.Found || !state.Applied) return;
            var mpb = new MaterialPropertyBlock();
            state.Renderer.GetPropertyBlock(mpb);
            mpb.SetColor(state.Property, state.Original);
            state.Renderer.SetPropertyBlock(mpb);
            state.Applied = false;
        }

        // 해당 루트의 캐시 항목을 모두 제거한다.
        public static void ForgetCache(GameObject root)
        {
            if (root == null) return;
            int id = root.GetInstanceID();
            // Matching keys are collected first because removing entries while enumerating the
            // dictionary's keys would throw.
            var removeKeys = new List<(int, string)>();
            foreach (var k in s_state.Keys)
                if (k.instanceId == id) removeKeys.Add(k);
            foreach (var k in removeKeys) s_state.Remove(k);
        }

        private static HintState GetOrDiscover(GameObject root, string key, string rendererNameFilter, string shaderProperty, string logTag)
        {
            var cacheKey = (root.GetInstanceID(), key);
            if (s_state.TryGetValue(cacheKey, out var cached)) return cached;

            var state = new HintState();
            Renderer target = null;
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var names = new List<string>();
            foreach (var r in renderers)
            {
                names.Add(r.name);
                // The first renderer, in GetComponentsInChildren order, whose name contains the
                // filter (ignoring case) wins. Inactive children are included because of the true
                // argument.
                if (target == null && r.name.IndexOf(rendererNameFilter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    target = r;
            }
            if (target == null)
            {
                Plugin.Log.LogWarning($"[{logTag}] '{root.name}' 하위에서 이름에 '{rendererNameFilter}' 포함된 렌더러를 찾지 못함 — 적용 생략(전체 폴백 없음). 실제 렌더러 목록: {string.Join(", ", names)}");
                state.Found = false;
                s_state[cacheKey] = state;
                return state;
            }
            // The original color comes from sharedMaterial and is captured only once, here, so
            // later edits to that material are not reflected in what Restore writes back.
            var mat = target.sharedMaterial;
            if (mat == null || !mat.HasProperty(shaderProperty))
            {
                Plugin.Log.LogWarning($"[{logTag}] 렌더러 '{target.name}'(머티리얼 '{mat?.name ?? "null"}')에 프로퍼티 '{shaderProperty}'가 없음 — 적용 생략.");
                state.Found = false;
                s_state[cacheKey] = state;
                return state;
            }
            state.Renderer = target;
            state.Property = shaderProperty;
            state.Original = mat.GetColor(shaderProperty);
            state.Found = true;
            s_state[cacheKey] = state;
            Plugin.Log.LogInfo($"[{logTag}] '{root.name}' → 렌더러 '{target.name}'(머티리얼 '{mat.name}') 프로퍼티 '{shaderProperty}' 대상 확정.");
            return state;
        }
    }
}
