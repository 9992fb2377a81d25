/*
 * Shows the shield on a queen in two ways: a CreatureColorGlow tint when the visual mode is Color,
 * and a child point light when lighting is enabled. Apply is called with the wanted state on each
 * visual tick. The tint changes only on transitions. The light's color, intensity and range are
 * set again on every call, so config edits show up without toggling. ClearState undoes both and
 * forgets the queen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class QueenLegionShieldVisual
    {
        /// <summary>
        /// Whether the tint is on now, so ApplyAppearance can skip repeated Apply or Clear calls.
        /// </summary>
        static readonly Dictionary<Character, bool> s_colorApplied = new Dictionary<Character, bool>();
        static readonly Dictionary<Character, Light> s_lights = new Dictionary<Character, Light>();

        public static void Apply(Character queen, bool shieldActive)
        {
            if (queen == null) return;
            ApplyAppearance(queen, shieldActive);
            ApplyLight(queen, shieldActive);
        }

        public static void ClearState(Character queen)
        {
            if (queen == null) return;
            if (s_colorApplied.TryGetValue(queen, out bool applied) && applied) ClearColorTint(queen);
            s_colorApplied.Remove(queen);
            if (s_lights.TryGetValue(queen, out Light l) && l != null) Object.Destroy(l.gameObject);
            s_lights.Remove(queen);
        }

        static void ApplyAppearance(Character queen, bool shieldActive)
        {
            bool wantColor = shieldActive && QueenHiveConfig.ShieldVisualMode.Value == LegionShieldVisualMode.Color;
            bool lastApplied = s_colorApplied.TryGetValue(queen, out bool b) && b;
            // Example: shield on, mode Color, tint already applied, so it returns; when the shield
            // drops, wantColor is false and lastApplied true, so the tint is cleared.
            if (wantColor == lastApplied) return;

            if (wantColor) ApplyColorTint(queen);
            else ClearColorTint(queen);

            s_colorApplied[queen] = wantColor;
        }

        static void ApplyColorTint(Character queen)
        {
            Color c = CreatureColorGlow.ParseColor(QueenHiveConfig.ShieldColor.Value, "퀸군단");
            CreatureColorGlow.Apply(queen, c, QueenHiveConfig.ShieldColorIntensity.Value);
        }

        static void ClearColorTint(Character queen) => CreatureColorGlow.Clear(queen);

        static Color ParseColor(string hex) => CreatureColorGlow.ParseColor(hex, "퀸군단");

        static void ApplyLight(Character queen, bool shieldActive)
        {
            // The light is wanted only while the shield is on and lighting is enabled.
            bool wantLight = shieldActive && QueenHiveConfig.ShieldLightEnabled.Value;
            bool hasLight = s_lights.TryGetValue(queen, out Light l) && l != null;

            if (!wantLight)
            {
                // A light that was destroyed elsewhere reads as absent here, so its dictionary
                // entry is left for the next creation to overwrite.
                if (hasLight) Object.Destroy(l.gameObject);
                if (hasLight) s_lights.Remove(queen);
                return;
            }

            if (!hasLight)
            {
                var go = new GameObject("QueenLegionShieldLight");
                // Parenting without keeping world position puts the light 1.5 units above the
                // queen's pivot.
                go.transform.SetParent(queen.transform, false);
                go.transform.localPosition = Vector3.up * 1.5f;
                l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                s_lights[queen] = l;
            }

            l.color = ParseColor(QueenHiveConfig.ShieldLightColor.Value);
            // Intensity is kept at zero or above and range at 0.1 or above, whatever the config
            // says.
            l.intensity = Mathf.Max(0f, QueenHiveConfig.ShieldLightIntensity.Value);
            l.range = Mathf.Max(0.1f, QueenHiveConfig.ShieldLightRange.Value);
        }
    }
}
