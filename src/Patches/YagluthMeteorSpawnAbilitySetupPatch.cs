using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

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
