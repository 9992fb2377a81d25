// ==========================================================
// QueenBroodDeathPatch.cs
// 퀸이 죽으면 체력 구간 소환 기록을 지운다.
// ==========================================================
using HarmonyLib;

namespace bossadd.Patches
{
    /// <summary>
    /// Runs after every Character.OnDeath, so it filters by prefab itself.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class QueenBroodDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Only the queen has health-bucket records, so every other death returns here.
            if (Utils.GetPrefabName(__instance.gameObject) != "SeekerQueen")
                return;

            // Removes the record keyed by instance ID, so any later damage to that ID records its
            // current bucket again without summoning.
            QueenBroodHPSummonPatch.OnDeath(__instance.GetInstanceID());
        }
    }
}
