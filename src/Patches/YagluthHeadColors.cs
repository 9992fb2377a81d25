/*
 * Builds the four head colors from fixed hex strings and replaces any that fail to parse with
 * white. It then scales each color's HSV value by the brightness setting clamped to 0..1, keeping
 * the alpha. Each call returns a new array.
 */
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 머리 4개의 색(파랑/초록/노랑/보라)을 만든다.
    /// </summary>
    internal static class YagluthHeadColors
    {
        // 파싱 실패 경고는 1회만 출력
        private static bool s_warnLogged;

        public static Color[] Get()
        {
            string[] hexes = { YagluthHeadFixedValues.Color1, YagluthHeadFixedValues.Color2, YagluthHeadFixedValues.Color3, YagluthHeadFixedValues.Color4 };
            Color[] colors = new Color[4];

            for (int i = 0; i < 4; i++)
            {
                if (!ColorUtility.TryParseHtmlString(hexes[i], out colors[i]))
                {
                    // 파싱 실패 시 흰색으로 대체
                    colors[i] = Color.white;
                    // Only the first parse failure in the process is logged; later failures at any
                    // index are replaced silently.
                    if (!s_warnLogged)
                    {
                        s_warnLogged = true;
                        Plugin.Log.LogWarning(string.Format(
                            "[GoblinKing:머리패턴] Color{0} 값 '{1}' 파싱 실패 — 흰색으로 대체.",
                            i + 1, hexes[i]));
                    }
                }

                // 밝기 설정을 HSV의 V에 곱함(알파는 유지)
                float origA = colors[i].a;
                Color.RGBToHSV(colors[i], out float h, out float s, out float v);
                // With brightness 0.5, V of 1.0 becomes 0.5. A setting of 1.5 clamps to 1 and
                // leaves the color unchanged, and a negative setting gives black.
                Color hsv = Color.HSVToRGB(h, s, v * Mathf.Clamp01(YagluthConfig.HeadColorBrightness.Value));
                hsv.a = origA;
                colors[i] = hsv;
            }

            return colors;
        }
    }
}
