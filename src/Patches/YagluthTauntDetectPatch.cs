/*
 * Harmony prefix on Attack.OnAttackTrigger that acts only on the boss's "taunt" animation. It asks
 * the clone-taunt code whether this Attack instance is a forced clone and, if so, reports that the
 * clone fired. The attacker and animation are read from private fields found by reflection, and
 * the prefix does nothing if either field is missing. It never changes the attack, and any
 * exception is logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Attack.OnAttackTrigger에서 보스의 taunt 공격이 클론 포효인지 감지한다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class YagluthTauntDetectPatch
    {
        private static readonly FieldInfo s_charField   = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField   = AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            try
            {
                if (s_charField == null || s_animField == null) return;

                Character attackerChar = s_charField.GetValue(__instance) as Character;
                if (attackerChar == null) return;
                if (Utils.GetPrefabName(attackerChar.gameObject) != "GoblinKing") return;

                // A null animation becomes an empty string, so the taunt check simply fails
                // instead of throwing.
                string anim = s_animField.GetValue(__instance) as string ?? "";
                if (anim != "taunt") return;

                // 강제로 실행된 클론 포효만 알림
                bool isForced = YagluthForcedTauntClone.IsClonedTaunt(__instance);
                if (isForced)
                    YagluthForcedTauntClone.NotifyCloneFired(attackerChar);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(YagluthTauntDetectPatch)}.Prefix — {e}");
            }
        }
    }
}
