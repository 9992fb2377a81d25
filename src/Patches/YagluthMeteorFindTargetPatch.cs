/*
 * Sends the meteor spawn abilities listed in OurSpawners to the position of the living player
 * nearest the ability's own transform, and skips the game's FindTarget for them. Other spawn
 * abilities, or a moment with no living player, fall through to the game's own targeting. The
 * chosen target is logged once per ability instance.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 운석 SpawnAbility의 목표 지점을 "가장 가까운(살아 있는) 플레이어"로 돌린다.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "FindTarget")]
    internal static class YagluthMeteorFindTargetPatch
    {
        /// <summary>
        /// Entries are never removed here, so each ability logs once for its lifetime, and the weak
        /// table does not keep the ability alive.
        /// </summary>
        private static readonly ConditionalWeakTable<SpawnAbility, object> s_loggedThisBurst = new();

        [HarmonyPrefix]
        public static bool Prefix(SpawnAbility __instance, out Vector3 point, int i, int spawnCount, ref bool __result)
        {
            // The out value must be set on every path, and on the fall-through path the original
            // method sets it again.
            point = Vector3.zero;
            if (!YagluthMeteorSpawnAbilitySetupPatch.OurSpawners.TryGetValue(__instance, out _)) return true;

            // 발사물 발생지점을 기준으로 가장 가까운 플레이어를 직접 고른다.
            var player = FindNearestPlayer(__instance.transform.position);
            if (player == null) return true;

            point = player.transform.position;
            // A true result with a false return skips the original and reports a found target at
            // the player's feet.
            __result = true;
            if (i == 0 && !s_loggedThisBurst.TryGetValue(__instance, out _))
            {
                s_loggedThisBurst.Add(__instance, null);
                Plugin.Log.LogInfo($"[GoblinKing:\uC6B4\uC11D] \uC870\uC900 \u2014 \uB300\uC0C1='{player.GetPlayerName()}', " +
                                   $"\uCC29\uD0C4\uC911\uC2EC={point}, \uBC1C\uC0DD\uC9C0\uC810={__instance.transform.position}");
            }
            return false;
        }

        private static Player FindNearestPlayer(Vector3 origin)
        {
            Player best = null;
            float bestDist = float.MaxValue;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                // Distance includes height, and the strict comparison keeps the first player found
                // when two are equally close.
                float d = Vector3.Distance(origin, p.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }
    }
}
