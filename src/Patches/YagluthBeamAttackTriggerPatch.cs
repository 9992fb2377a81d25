/*
 * Starts a tracked beam session for Yagluth when its beam attack fires and its health gate has
 * been passed. The burst setup runs first, and the total fire time it returns sets the session's
 * safety timeout.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 야글루스 빔 공격 발동 시점 감지.
    ///
    /// 빔 공격 애니메이션이고 체력 임계값에 도달한 상태면
    /// 버스트 설정(YagluthBeamFireRatePatch.ConfigureBurstsForBeam)을 적용하고
    /// 그 총 발사 시간으로 추적 세션(YagluthBeamHandler)을 시작한다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class YagluthBeamAttackTriggerPatch
    {
        /// <summary>
        /// Private Attack fields are read by reflection. If either lookup failed, the prefix does
        /// nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");
        private static readonly System.Reflection.FieldInfo s_animField =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            try
            {
                if (!YagluthConfig.BeamEnabled.Value) return;
                if (s_charField == null || s_animField == null) return;

                Character caster = s_charField.GetValue(__instance) as Character;
                if (caster == null) return;
                if (Utils.GetPrefabName(caster.gameObject) != "GoblinKing") return;

                // A null animation name becomes empty, so it can never equal the configured beam
                // animation.
                string animation = s_animField.GetValue(__instance) as string ?? "";
                if (animation != YagluthConfig.BeamAttackAnim.Value) return;

                float maxHp = caster.GetMaxHealth();
                if (maxHp <= 0f) return; // 체력 정보 없음
                float hpPct = caster.GetHealth() / maxHp * 100f;

                // Gated through HPThresholdLatchState under the "yagluth_beam" key, using the
                // percentage computed above.
                if (!HPThresholdLatchState.HasReached(caster, "yagluth_beam", hpPct, YagluthConfig.BeamHPThreshold.Value)) return;

                // The bursts are configured first because their total fire time is what
                // StartSession uses for the timeout.
                float totalFireTime = YagluthBeamFireRatePatch.ConfigureBurstsForBeam(__instance);
                YagluthBeamHandler.StartSession(caster, totalFireTime);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthBeamAttackTriggerPatch.Prefix — {e}");
            }
        }
    }
}
