/*
 * After ZNetScene.Awake, looks up the chassis and trophy prefabs that head summoning depends on
 * and only reports what it finds. A missing chassis logs an error, and a missing trophy logs a
 * warning. Each run also logs an info line with both states and the model scale. Exceptions are
 * caught and logged, so a failure here does not break the scene's Awake.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 월드 로드 시 머리 소환에 필요한 프리팹이 있는지 1회 확인한다.

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class YagluthHeadPrefabCheckPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            try
            {
                GameObject chassis = __instance.GetPrefab(YagluthHeadFixedValues.ChassisPrefab);
                GameObject trophy  = __instance.GetPrefab(YagluthHeadFixedValues.TrophyPrefab);
                // Without the chassis every head spawn fails, which is why this case is an error
                // rather than a warning.
                if (chassis == null)
                    Plugin.Log.LogError(
                        "[GoblinKing:머리패턴] 체크시스 프리팹 'Deathsquito'을 " +
                        "찾을 수 없음 — 머리 소환이 전부 실패합니다. " +
                        "YagluthHeadFixedValues.ChassisPrefab 값을 실제 1.0 프리팹 이름으로 교체할 것.");
                // Without the trophy, heads still spawn but keep the chassis appearance.
                if (trophy == null)
                    Plugin.Log.LogWarning(
                        "[GoblinKing:머리패턴] 트로피 프리팹 'TrophyGoblinKing'을 " +
                        "찾을 수 없음 — 머리 외형 교체가 생략됩니다(원본 몬스터 모습으로 소환은 됨).");
                Plugin.Log.LogInfo(
                    $"[GoblinKing:머리패턴] 월드 로드 — 프리팹 준비 확인: " +
                    $"체크시스='Deathsquito' {(chassis != null ? "발견" : "없음")}, " +
                    $"트로피='TrophyGoblinKing' {(trophy != null ? "발견" : "없음")}, " +
                    $"외형배율={YagluthConfig.HeadModelScale.Value}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] {nameof(YagluthHeadPrefabCheckPatch)} — {e}");
            }
        }
    }
}
