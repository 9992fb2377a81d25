/*
 * Harmony postfix on Attack.Start: when the attacking character is a Humanoid whose prefab name is
 * gd_king and the attack animation is 'shoot', it calls TheElderRockThrowHandler.TryStartBurst for
 * that character.
 */
using System.Reflection;
using bossadd.Patches;
using HarmonyLib;

namespace bossadd.Patches
{
    /// <summary>
    /// Attack.Start 후킹 — 보스(gd_king)가 발사체 공격(m_attackAnimation == "shoot")을
    /// 시작하면 TheElderRockThrowHandler.TryStartBurst로 연발 공격을 건다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    public static class ElderRootShootComboPatch
    {
        private static readonly FieldInfo s_mCharacter =
            AccessTools.Field(typeof(Attack), "m_character");

        private static readonly FieldInfo s_attackAnimation =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        private const string BossName = "gd_king";
        private const string ShootAnim = "shoot";

        [HarmonyPostfix]
        public static void Postfix(Attack __instance)
        {
            // Both private fields are read by reflection; a character that is null or not a
            // Humanoid ends the check here.
            var character = s_mCharacter.GetValue(__instance) as Humanoid;
            if (character == null) return;

            if (Utils.GetPrefabName(character.gameObject) != BossName) return;
            if (s_attackAnimation.GetValue(__instance) as string != ShootAnim) return;

            TheElderRockThrowHandler.TryStartBurst(character);
        }
    }
}
