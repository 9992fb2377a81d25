/*
 * After ZNetScene.Awake, at very low Harmony priority, strips the dragon_ice_projectile prefab of
 * its Projectile spawn-on-hit object when that object's name contains "eikthyr", and destroys each
 * component whose type name contains "Lightning" or "Impact". The edits apply to the prefab, so
 * instances spawned from it afterwards carry them.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace bossadd.Patches
{
    /// <summary>
    /// 바닐라 프로젝타일(dragon_ice_projectile)에서
    /// eikthyr 계열 spawnOnHit 참조와 이름에 Lightning/Impact가 들어간 컴포넌트를 제거합니다.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class DragonIcePrefabCleanupPatch
    {
        private static readonly FieldInfo s_spawnOnHitField = AccessTools.Field(typeof(Projectile), "m_spawnOnHit");

        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryLow)]
        public static void Postfix(ZNetScene __instance)
        {
            GameObject iceProj = __instance.GetPrefab("dragon_ice_projectile");
            if (iceProj == null) return;

            // m_spawnOnHit에 eikthyr 프리팹이 박혀 있는지 확인
            Projectile proj = iceProj.GetComponent<Projectile>();
            // A missing Projectile or reflected field skips only this step; the component pass
            // still runs.
            if (proj != null && s_spawnOnHitField != null)
            {
                GameObject spawnOnHit = s_spawnOnHitField.GetValue(proj) as GameObject;
                if (spawnOnHit != null && spawnOnHit.name.Contains("eikthyr"))
                {
                    Plugin.Log.LogInfo("[Dragon:얼음파편] spawnOnHit 제거: " + spawnOnHit.name);
                    s_spawnOnHitField.SetValue(proj, null);
                }
            }

            // 이름에 Lightning / Impact가 들어간 컴포넌트 제거
            Component[] components = iceProj.GetComponents<Component>();
            foreach (Component comp in components)
            {
                string typeName = comp.GetType().Name;
                // Substring test on the component's type name, not the GameObject name, and
                // case-sensitive.
                if (typeName.Contains("Lightning") || typeName.Contains("Impact"))
                {
                    Plugin.Log.LogInfo("[Dragon:얼음파편] 번개 컴포넌트 제거: " + typeName);
                    // Object.Destroy is deferred until the end of the current frame.
                    Object.Destroy(comp);
                }
            }
        }
    }
}
