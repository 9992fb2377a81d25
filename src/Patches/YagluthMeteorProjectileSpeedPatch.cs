using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// <c>Projectile.Setup</c> 시점에서 운석의 owner를 캐스터로 맞추고,
    /// 시작 속도(<c>velocity × mul</c>)와 중력(<c>m_gravity × mul²</c>)을 배율만큼 키워
    /// 낙하를 빠르게 한다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class YagluthMeteorProjectileSpeedPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Projectile __instance, ref Character owner, ref Vector3 velocity)
        {
            // Returns early unless a recorded meteor spawner armed the slot.
            if (!YagluthMeteorSetupProjectilePatch.ConsumeArmed(out var expectedOwner)) return;

            // 전달된 owner가 캐스터와 어긋나면 캐스터로 교정한다.
            if (expectedOwner != null && owner != expectedOwner)
            {
                Plugin.Log.LogWarning($"[GoblinKing:\uC6B4\uC11D] Projectile.Setup owner \uBD88\uC77C\uCE58 \uAC10\uC9C0 \u2014 " +
                                      $"\uC804\uB2EC\uB41C owner={(owner == null ? "null" : Utils.GetPrefabName(owner.gameObject))}, " +
                                      $"\uC2E4\uC81C \uCEA4\uC2A4\uD130={Utils.GetPrefabName(expectedOwner.gameObject)} \u2014 " +
                                      $"\uAC15\uC81C \uAD50\uC815\uD568(\uC544\uAD70 \uD53C\uD574 \uBC29\uC9C0).");
                // owner is a ref parameter, so the replacement reaches the original Setup.
                owner = expectedOwner;
            }

            // Scaling velocity by k and gravity by k² keeps the same arc, covered k times faster.
            // With k 2, the position at time t/2 equals the unscaled position at t.
            float mul = Mathf.Max(0.01f, YagluthConfig.MeteorFallSpeedMultiplier.Value);
            // The owner correction above still applies when the factor is 1.
            if (Mathf.Approximately(mul, 1f)) return;

            // velocity는 ref 파라미터라 이 값이 Setup 안으로 그대로 전달된다.
            velocity *= mul;
            // 시작 속도와 함께 중력도 mul²배로 키운다.
            __instance.m_gravity *= mul * mul;
        }
    }
}
