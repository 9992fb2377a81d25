/*
 * Harmony prefix that cancels Character.Stagger while a forced clone taunt is pending for that
 * character and reports the suppression. Otherwise the original Stagger runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 클론 포효 대기 중에는 Character.Stagger를 억제한다.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Stagger")]
    internal static class YagluthTauntStaggerImmunityPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            try
            {
                if (!YagluthForcedTauntClone.IsPending(__instance))
                    return true;

                YagluthForcedTauntClone.NotifySuppressedStagger(__instance);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(YagluthTauntStaggerImmunityPatch)}.Prefix — {e}");
                // On an exception the prefix returns true, so the stagger still happens.
                return true;
            }
        }
    }
}
