/*
 * Harmony postfix on Character.ApplyDamage that pins the boss's health at the forced-pattern
 * threshold while the head phase is still inactive. Damage therefore cannot carry it below the
 * point where the forced taunt and head summon are meant to start.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 머리 소환 전까지 보스 체력이 강제 패턴 기준 아래로 내려가지 않게 하는 패치.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class YagluthForcedPatternHealthFloorPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            try
            {
                if (!YagluthConfig.ForcedPatternEnabled.Value) return;
                if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing") return;
                // 머리 소환 전(phase 0)에서만 적용
                if (YagluthHeadState.GetPhase(__instance) != YagluthHeadState.PhaseInactive) return;

                // 기준 비율에 해당하는 체력 하한
                float max = __instance.GetMaxHealth();
                if (max <= 0f) return;
                // For example, max 5000 with a threshold of 50 gives a floor of 2500, so a hit
                // that leaves 2300 is raised back to 2500.
                float floor = max * (YagluthConfig.ForcedPatternHPThreshold.Value / 100f);
                if (__instance.GetHealth() < floor)
                {
                    __instance.SetHealth(floor);
                    Plugin.Log.LogInfo(string.Format(
                        "[GoblinKing:강제패턴] 체력 하한 고정 — {0:F0} 이하로 못 내려감(머리 소환 전까지).", floor));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(YagluthForcedPatternHealthFloorPatch)}.Postfix — {e}");
            }
        }
    }
}
