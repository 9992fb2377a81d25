/*
 * Makes a tinted copy of the curse icon and assigns it to the cloned status effect. The
 * ZNetScene.Awake postfix applies it once, as soon as both the original icon and the clone exist.
 * After Init, every change to the tint setting rebuilds the icon. BuildTinted caches the last
 * result, keyed by source sprite reference and hex string; the setting-change path skips the cache
 * but refreshes it. TintSprite reads the sprite region through a temporary RenderTexture,
 * multiplies RGB by the tint and wraps the result in a new sprite, leaving the source untouched.
 */
using bossadd;
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 저주 아이콘 색 설정(CurseIconTint). 텍스처 import 설정과 무관하게 읽을 수 있도록 RenderTexture.Blit으로 복사한 뒤 틴팅한다.
    internal static class YagluthCurseIconTintPatch
    {
        /// <summary>
        /// Cache of the last tinted sprite and the source reference and hex string it was built
        /// from.
        /// </summary>
        private static Sprite s_cachedResult;
        private static Sprite s_cachedSource;
        private static string s_cachedHex;
        /// <summary>
        /// Guards the subscription so repeated Init calls add only one handler.
        /// </summary>
        private static bool s_initialized;

        // 여러 번 호출돼도 한 번만 이벤트를 구독하도록 방어.
        public static void Init()
        {
            if (s_initialized) return;
            s_initialized = true;

            YagluthConfig.CurseIconTint.SettingChanged += delegate (object _, EventArgs __)
            {
                RebuildIfPossible();
            };
        }

        // 설정 변경 즉시 반영 — 새 틴트 값으로 만든 스프라이트를 클론 아이콘에 적용.
        private static void RebuildIfPossible()
        {
            // Does nothing until the status effect setup has captured OriginalIcon.
            Sprite src = YagluthCurseStatusEffectSetup.OriginalIcon;
            if (src == null)
                return;
            // forceRebuild rebuilds even when source and hex match, and the cache takes the new
            // result.
            Sprite tinted = BuildTinted(src, forceRebuild: true);
            if (tinted == null)
                return;

            StatusEffect clone = YagluthCurseStatusEffectSetup.Instance;
            if (clone != null)
                clone.m_icon = tinted;

            Plugin.Log.LogInfo("[GoblinKing:탈력] IconTint 설정 변경 감지 — 아이콘 즉시 재적용(값=" + YagluthConfig.CurseIconTint.Value + ").");
        }

        // source가 달라지거나 IconTint 값이 바뀌면 캐시가 무효화되어 새로 생성한다.
        public static Sprite GetTintedIcon(Sprite source)
        {
            return BuildTinted(source, forceRebuild: false);
        }

        private static Sprite BuildTinted(Sprite source, bool forceRebuild)
        {
            // Null makes callers keep the current icon.
            if (source == null || source.texture == null)
                return null;

            string hex = YagluthConfig.CurseIconTint.Value;

            // Cache hit needs the same sprite instance and the exact same hex string.
            if (!forceRebuild && s_cachedResult != null && ReferenceEquals(s_cachedSource, source) && s_cachedHex == hex)
                return s_cachedResult;

            // Failures are not cached, so an unparsable value logs a warning and returns null on
            // every call.
            if (!ColorUtility.TryParseHtmlString(hex, out Color tint))
            {
                Plugin.Log.LogWarning("[GoblinKing:탈력] IconTint 값 '" + hex + "' 파싱 실패(예: #3A2030 형식이어야 함) — 원본 아이콘 유지.");
                return null;
            }

            Sprite result = TintSprite(source, tint);
            if (result == null)
                return null;

            s_cachedResult = result;
            s_cachedSource = source;
            s_cachedHex = hex;
            return result;
        }

        // 소스 Texture2D를 RenderTexture로 복사 후 픽셀을 읽어 곱하기 틴팅한 복사본 Sprite를 돌려준다(원본 텍스처·원본 스프라이트 미변경).
        private static Sprite TintSprite(Sprite source, Color tint)
        {
            // textureRect is the sprite's region inside its texture; only that region is copied.
            Rect rect = source.textureRect;
            int w = Mathf.RoundToInt(rect.width);
            int h = Mathf.RoundToInt(rect.height);
            if (w <= 0 || h <= 0)
                return null;

            RenderTexture prev = RenderTexture.active;
            // Sized to the whole texture so the rect coordinates map one to one.
            RenderTexture rt = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
            try
            {
                // Blit copies the texture into the render target, so pixels can be read back even
                // when the texture itself is not readable.
                Graphics.Blit(source.texture, rt);
                RenderTexture.active = rt;
                Texture2D readable = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false);
                readable.hideFlags = HideFlags.HideAndDontSave;
                // Copies the sprite's region from the active render target into the new texture at
                // its origin.
                readable.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                readable.Apply();
                Color[] colors = readable.GetPixels();
                for (int i = 0; i < colors.Length; i++)
                {
                    Color c = colors[i];
                    // Multiplies each channel, e.g. pixel (1, 0.5, 0.5) with tint (0.5, 0.25,
                    // 0.25) becomes (0.5, 0.125, 0.125); alpha is kept.
                    colors[i] = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
                }
                readable.SetPixels(colors);
                readable.Apply();

                // Turns the source pivot in pixels into the 0..1 form Sprite.Create expects, e.g.
                // (32, 32) on 64x64 gives (0.5, 0.5).
                Vector2 pivot = new Vector2(source.pivot.x / w, source.pivot.y / h);
                Sprite tinted = Sprite.Create(readable, new Rect(0f, 0f, w, h), pivot, source.pixelsPerUnit);
                tinted.name = source.name + "_YagluthCurseTint";
                tinted.hideFlags = HideFlags.HideAndDontSave;
                return tinted;
            }
            finally
            {
                // Restores the previous active target and releases the temporary one even when
                // reading or tinting throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }

    // ZNetScene.Awake 시점에 저주 클론 아이콘에 틴트를 적용한다. 성공하면 이후에는 다시 적용하지 않는다.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class YagluthCurseIconTintApplyPatch
    {
        /// <summary>
        /// Set only when tinting succeeds, so a failed parse retries on the next ZNetScene.Awake.
        /// </summary>
        private static bool s_appliedOnce;

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Logs any exception instead of letting it escape from ZNetScene.Awake.
            try
            {
                PostfixBody();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] YagluthCurseIconTintApplyPatch — {e}");
            }
        }

        private static void PostfixBody()
        {
            if (s_appliedOnce)
                return;

            Sprite src = YagluthCurseStatusEffectSetup.OriginalIcon;
            StatusEffect clone = YagluthCurseStatusEffectSetup.Instance;
            if (src == null || clone == null)
            {
                // 저주 클론이 아직 없으면 다음 기회에 다시 시도된다.
                Plugin.Log.LogInfo("[GoblinKing:탈력] ZNetScene.Awake 시점에 저주 클론이 아직 없음 — 다음 기회에 재시도.");
                return;
            }

            // Goes through the cache, so a sprite already built by the setting-change path is
            // reused.
            Sprite result = YagluthCurseIconTintPatch.GetTintedIcon(src);
            if (result != null)
            {
                clone.m_icon = result;
                s_appliedOnce = true;
            }

            Plugin.Log.LogInfo($"[GoblinKing:탈력] ZNetScene.Awake 시점에 아이콘 틴트 적용 — 틴트성공={result != null}.");
        }
    }
}
