/*
 * Changes two game behaviors for the mini Bonemass variants that MiniBonemassVariants.IsMini
 * recognizes by prefab name. One patch scales a mini's melee attack range only while DoMeleeAttack
 * runs, and passes the original value through Harmony's __state so Postfix can restore it. The
 * other patch takes over ZNetScene.CreateObject for those prefabs so the new object binds to its
 * ZDO as it wakes.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MiniBonemassAttackRangePatch
    {
        /// <summary>
        /// Reflection handles are resolved once and either may be null, so each use checks them
        /// first.
        /// </summary>
        private static readonly FieldInfo s_charField        = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_attackRangeField = AccessTools.Field(typeof(Attack), "m_attackRange");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out float __state)
        {
            // -1 means nothing was changed, so Postfix restores the range only when Prefix
            // actually scaled it.
            __state = -1f;
            try
            {
                var ch = s_charField?.GetValue(__instance) as Humanoid;
                if (ch == null) return;
                if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(ch.gameObject))) return;
                if (s_attackRangeField == null) return;
                float orig = (float)(s_attackRangeField.GetValue(__instance) ?? 0f);
                __state = orig;
                // Example: a range of 2 with a multiplier of 0.5 gives 1 while the attack runs,
                // and Postfix puts 2 back.
                s_attackRangeField.SetValue(__instance, orig * BonemassConfig.MiniAttackRangeMult.Value);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] MiniBonemassAttackRangePatch.Prefix — {ex}"); }
        }

        [HarmonyPostfix]
        public static void Postfix(Attack __instance, float __state)
        {
            try { if (__state >= 0f) s_attackRangeField?.SetValue(__instance, __state); }
            catch (Exception ex) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] MiniBonemassAttackRangePatch.Postfix — {ex}"); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class MiniBonemassZDOBindingFixPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            int prefabHash = zdo.GetPrefab();
            // A hash of 0 means no prefab was recorded, so the stock method handles the object.
            if (prefabHash == 0) return true;

            GameObject prefab = __instance.GetPrefab(prefabHash);
            if (prefab == null || !MiniBonemassVariants.IsMini(prefab.name))
                return true;

            // Instantiate 후 즉시 활성화해 Awake가 initZDO를 소비하게 한다.
            Vector3 pos = zdo.GetPosition();
            Quaternion rot = zdo.GetRotation();
            // ZNetView reads these static fields during Awake, so they are set before Instantiate
            // to make the new object adopt this ZDO rather than create its own.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;

            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);

            if (!go.activeSelf)
                go.SetActive(true);

            // A value left here means no ZNetView took the ZDO, so it is cleared to keep the next
            // unrelated object from picking it up.
            if (ZNetView.m_initZDO != null)
            {
                Plugin.Log.LogWarning($"[MiniBonemassFix] ZDO {zdo.m_uid} 강제 활성화 후에도 미소비 — {prefab.name}");
                ZNetView.m_initZDO = null;
            }
            ZNetView.m_useInitZDO = false;

            __result = go;
            // Returning false skips the original CreateObject, so the object is not created a
            // second time.
            return false;
        }
    }
}
