using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

#region YagluthMeteorSpawnAbilitySetupPatch.cs
namespace bossadd.Patches
{
    /// <summary>
    /// 운석을 실제로 생성하는 <c>SpawnAbility.Setup</c> 진입점.
    /// <para>
    /// <b>소유자 보존:</b> 이 <c>Setup</c>이 가진 <c>Character owner</c>가 곧
    /// 캐스터(=보스)다. 이 인스턴스를 보스와 함께 기록해 두어, 뒤이은
    /// <c>Projectile.Setup</c>에서 같은 owner를 쓰게 한다.
    /// </para>
    /// <para>
    /// <b>수량 배율은 여기서:</b> <c>Setup</c>의 <c>m_minToSpawn/m_maxToSpawn</c>을 호출 전에
    /// 배율만큼 올리고 끝난 뒤 되돌린다.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
    internal static class YagluthMeteorSpawnAbilitySetupPatch
    {
        private static readonly FieldInfo s_minToSpawnField =
            AccessTools.Field(typeof(SpawnAbility), "m_minToSpawn");

        private static readonly FieldInfo s_maxToSpawnField =
            AccessTools.Field(typeof(SpawnAbility), "m_maxToSpawn");

        /// <summary>이번에 생성 중인 운석 SpawnAbility 인스턴스 → 그것을 소유한 보스.</summary>
        internal static readonly ConditionalWeakTable<SpawnAbility, Character> OurSpawners = new();

        internal sealed class State
        {
            public int OrigMin;
            public int OrigMax;
        }

        [HarmonyPrefix]
        public static void Prefix(SpawnAbility __instance, Character owner, out State __state)
        {
            __state = null;
            if (owner == null) return;
            if (!YagluthMeteorBurstPatch.IsFiringMeteorBurst(owner)) return;

            // ConditionalWeakTable.Add throws on a key that is already present, so any earlier
            // entry for this instance is dropped first.
            OurSpawners.Remove(__instance);
            OurSpawners.Add(__instance, owner);

            // Without the fields, the owner is still recorded but the count stays unchanged and
            // __state stays null, so the postfix restores nothing.
            if (s_minToSpawnField == null || s_maxToSpawnField == null) return;

            int origMin = (int)(s_minToSpawnField.GetValue(__instance) ?? 1);
            int origMax = (int)(s_maxToSpawnField.GetValue(__instance) ?? 1);

            // The 0.01 floor keeps a zero or negative config value from producing a count below 1.
            float mul = Mathf.Max(0.01f, YagluthConfig.MeteorCountMultiplier.Value);
            int newMin = Mathf.Max(1, Mathf.RoundToInt(origMin * mul));
            // The upper bound is always at least newMin + 1. With origMin 3, origMax 5 and mul
            // 0.1, newMin clamps to 1 and newMax to 2. With mul 2 the range becomes 6~10.
            int newMax = Mathf.Max(newMin + 1, Mathf.RoundToInt(origMax * mul));
            // State is kept even when the values are unchanged. The postfix then writes back the
            // same numbers.
            __state = new State { OrigMin = origMin, OrigMax = origMax };

            if (newMin != origMin || newMax != origMax)
            {
                s_minToSpawnField.SetValue(__instance, newMin);
                s_maxToSpawnField.SetValue(__instance, newMax);
                Plugin.Log.LogInfo($"[GoblinKing:\uC6B4\uC11D] \uC218\uB7C9 \uBC30\uC728 \uC801\uC6A9 \u2014 {origMin}~{origMax} \u2192 {newMin}~{newMax} (x{mul})");
            }
        }

        [HarmonyPostfix]
        public static void Postfix(SpawnAbility __instance, State __state)
        {
            // Null when the prefix skipped this call, because it was not a meteor burst or the
            // fields were missing.
            if (__state == null) return;
            // 원래 값으로 되돌린다.
            s_minToSpawnField?.SetValue(__instance, __state.OrigMin);
            s_maxToSpawnField?.SetValue(__instance, __state.OrigMax);
        }
    }
}
#endregion YagluthMeteorSpawnAbilitySetupPatch.cs
#region YagluthMeteorSetupProjectilePatch.cs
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
#endregion YagluthMeteorSetupProjectilePatch.cs
#region YagluthMeteorProjectileSpeedPatch.cs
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
#endregion YagluthMeteorProjectileSpeedPatch.cs
#region YagluthMeteorFindTargetPatch.cs
namespace bossadd.Patches
{
    /// <summary>
    /// 운석 SpawnAbility의 목표 지점을 "가장 가까운(살아 있는) 플레이어"로 돌린다.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "FindTarget")]
    internal static class YagluthMeteorFindTargetPatch
    {
        private static readonly ConditionalWeakTable<SpawnAbility, object> s_loggedThisBurst = new();

        [HarmonyPrefix]
        public static bool Prefix(SpawnAbility __instance, out Vector3 point, int i, int spawnCount, ref bool __result)
        {
            point = Vector3.zero;
            // Other spawners fall through to the original FindTarget.
            if (!YagluthMeteorSpawnAbilitySetupPatch.OurSpawners.TryGetValue(__instance, out _)) return true;

            // 발사물 발생지점을 기준으로 가장 가까운 플레이어를 직접 고른다.
            var player = FindNearestPlayer(__instance.transform.position);
            // With no living player, the original targeting runs.
            if (player == null) return true;

            point = player.transform.position;
            // Returning false skips the original method, so __result reports that a target was
            // found.
            __result = true;
            // Entries are never removed here, so each SpawnAbility instance logs its aim only
            // once.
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
                // Dead players are skipped. Because the comparison is strict, the first of two
                // equally near players is kept.
                if (p == null || p.IsDead()) continue;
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
#endregion YagluthMeteorFindTargetPatch.cs

#region YagluthHeadFixedValues.cs
namespace bossadd
{
    /// <summary>플러그인 설정으로 노출하지 않는 고정 수치.</summary>
    public static class YagluthHeadFixedValues
    {
        /// <summary>오답 페널티 탐색 반경.</summary>
        public const float WrongPenaltyRadius = 100f;

        /// <summary>당김/밀침 빔의 물리 반력.</summary>
        public const float BeamPushForce = 15f;
        /// <summary>당김/밀침 빔의 경직 배율.</summary>
        public const float BeamStaggerMult = 0.15f;

        public const string Color1 = "#3060FF";
        public const string Color2 = "#30C040";
        public const string Color3 = "#F0D020";
        public const string Color4 = "#A030C0";

        /// <summary>소환 반경(보스 본체 주변).</summary>
        public const float SpawnRadius = 20f;
        public const float HoverHeight = 2f;
        public const string ChassisPrefab = "Deathsquito";
        public const string TrophyPrefab = "TrophyGoblinKing";

        public const float EngageRange = 20f;
        public const float ApproachSpeed = 4.5f;
        public const float BeamMaxRange = 20f;
        public const float MinSeparation = 4f;
    }
}
#endregion YagluthHeadFixedValues.cs

#region LegionShieldVisualMode.cs
namespace bossadd
{
    public enum LegionShieldVisualMode
    {
        /// <summary>비주얼 없음.</summary>
        Off,
        /// <summary>색상으로 방벽 표시.</summary>
        Color,
    }
}
#endregion LegionShieldVisualMode.cs
#region SimpleDamageType.cs
namespace bossadd
{
    /// <summary>공격에 실을 피해의 성격(저항/약점 판정에 쓰임).</summary>
    public enum SimpleDamageType
    {
        Generic,
        Blunt,
        Slash,
        Pierce,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit,
    }
}
#endregion SimpleDamageType.cs
#region SummonTriggerMode.cs
namespace bossadd
{
    /// <summary>하위 보스 소환 방식.</summary>
    public enum SummonTriggerMode
    {
        /// <summary>체력 임계값에 닿을 때.</summary>
        Health,
        /// <summary>진입 후 시간이 흐를 때.</summary>
        Timer,
        /// <summary>둘 중 먼저 오는 쪽.</summary>
        Both,
    }
}
#endregion SummonTriggerMode.cs
