/*
 * Stops the encumbered status effect from being added to a Player under the curse or enervate
 * state when the inventory is not actually over the carry limit. The prefix returns false only in
 * that case, and otherwise lets the original run. The encumbered hash comes from a static SEMan
 * field via reflection and is cached after the first read. GetVanillaEncumbered uses the same hash
 * to look the effect up in an ObjectDB.
 */
using bossadd;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 저주/탈력 중인 플레이어에게 실제 중량초과가 아닌데도 Encumbered 상태이상이 추가되는 것을 막는다.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class YagluthCurseEncumberedIconSuppressPatch
    {
        private static readonly FieldInfo s_encumberedHashField =
            AccessTools.Field(typeof(SEMan), "s_statusEffectEncumbered");
        private static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(SEMan), "m_character");

        // Null means not yet read, 0 means the read failed and the feature stays off, any other
        // value is the cached hash.
        private static int? s_encumberedHash;

        // vanilla Encumbered 상태이상을 찾는다. YagluthCurseStatusEffectSetup.Postfix가 함께 사용한다.
        public static StatusEffect GetVanillaEncumbered(ObjectDB objectDB)
        {
            if (!TryGetEncumberedHash(out int encumberedHash))
                return null;
            return objectDB.GetStatusEffect(encumberedHash);
        }

        private static bool TryGetEncumberedHash(out int hash)
        {
            hash = 0;

            if (s_encumberedHash.HasValue)
            {
                hash = s_encumberedHash.Value;
                // A cached 0 returns false without reading or warning again.
                return hash != 0;
            }

            object raw = s_encumberedHashField?.GetValue(null);
            if (raw is int v)
            {
                s_encumberedHash = v;
                hash = v;
            }
            else
            {
                Plugin.Log.LogWarning("[GoblinKing:탈력] SEMan.s_statusEffectEncumbered 필드를 찾을 수 없음 — 중량초과 아이콘 억제/교체 비활성화");
                s_encumberedHash = 0;
            }

            return hash != 0;
        }

        [HarmonyPrefix]
        public static bool Prefix(SEMan __instance, int nameHash)
        {
            // Any hash other than encumbered passes straight through.
            if (!TryGetEncumberedHash(out int encumberedHash))
                return true;
            if (nameHash != encumberedHash)
                return true;

            // m_character is read via reflection; non-player owners keep vanilla behaviour.
            Player player = s_charField?.GetValue(__instance) as Player;
            if (player == null)
                return true;

            bool hasCurse = YagluthCurseHandler.HasCurse(player);
            bool hasEnervate = YagluthHeadWrongEnervateHandler.HasEnervate(player);
            if (!hasCurse && !hasEnervate)
                return true;

            // 실제 중량초과면 vanilla 그대로 추가.
            if (player.GetInventory().GetTotalWeight() > player.GetMaxCarryWeight())
                return true;

            // Returning false from a Harmony prefix skips the original AddStatusEffect, so the
            // effect is not added.
            return false;
        }
    }
}
