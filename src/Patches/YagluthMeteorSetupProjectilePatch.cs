using HarmonyLib;

namespace bossadd.Patches
{
    /// <summary>
    /// <see cref="YagluthMeteorSpawnAbilitySetupPatch"/>가 잡아둔 '운석 SpawnAbility가
    /// 지금 발사 중'이라는 상태를 <c>SetupProjectile</c> 구간 동안 이어 주는 브리지.
    /// <para>
    /// <c>SetupProjectile</c> 안에서 불리는 <c>Projectile.Setup</c>이 이 상태를 꺼내 쓰며,
    /// 수명은 postfix에서 반드시 끊는다.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "SetupProjectile")]
    internal static class YagluthMeteorSetupProjectilePatch
    {
        /// <summary>
        /// This is one shared slot, and every matching SetupProjectile prefix overwrites it.
        /// </summary>
        private static bool s_armed;
        private static Character s_armedOwner;

        /// <summary>현재 발사 중인 운석이면 그 소유 보스를 꺼낸다(없으면 false).</summary>
        public static bool ConsumeArmed(out Character owner)
        {
            // An out parameter must be assigned on every path, so owner is set before the armed
            // check.
            owner = s_armedOwner;
            if (!s_armed) return false;
            // The slot is single-use, so only the first Projectile.Setup after arming is adjusted.
            s_armed = false;
            s_armedOwner = null;
            return true;
        }

        [HarmonyPrefix]
        public static void Prefix(SpawnAbility __instance)
        {
            if (YagluthMeteorSpawnAbilitySetupPatch.OurSpawners.TryGetValue(__instance, out var owner))
            {
                s_armed = true;
                s_armedOwner = owner;
            }
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Disarming here leaves any Projectile.Setup outside this window untouched.
            s_armed = false;
            s_armedOwner = null;
        }
    }
}
