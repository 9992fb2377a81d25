using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // ---------- 체력 / 이동속도 ----------
    //
    // 체력은 스폰(Awake)과 레벨 변경(SetLevel) 양쪽에서 프리팹 원본 MaxHealth 기준
    // 절대 배율로 적용하므로 재적용해도 누적되지 않는다.

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class BossStatCharacterPatch
    {
        // HealthMultiplier를 적용하기 전 원본 MaxHealth (프리팹 기준, 세션 내 최초 1회)
        // — 프리팹 에셋의 m_health 자체를 영구 변경(세션 간 누적)하는 사고 방지
        private static readonly Dictionary<string, float> s_originalMaxHp = new Dictionary<string, float>();

        // 원본 이동/회전 속도 (프리팹 기준, 세션 내 최초 1회)
        private static readonly Dictionary<string, SpeedSet> s_originalSpeed = new Dictionary<string, SpeedSet>();

        private sealed class SpeedSet
        {
            public float Walk, Run, Speed, Swim, FlySlow, FlyFast, Turn, SwimTurn, FlyTurn;
        }

        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (__instance.IsPlayer())
                return;

            // Settings are keyed by prefab name, so every instance of one prefab shares one entry
            // and one cached base value.
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out BossStatEntry entry))
                return;

            ApplyHealthMultiplier(__instance, prefab, entry);

            float moveMul = entry.MoveSpeedMultiplier.Value;
            // At a multiplier of 1 the speeds are neither captured nor reset. Switching the
            // setting back to 1 at runtime leaves the scaled values on instances that were already
            // changed.
            if (!Mathf.Approximately(moveMul, 1f))
            {
                if (!s_originalSpeed.TryGetValue(prefab, out SpeedSet baseSpeed))
                {
                    // The first instance seen becomes the base for every later instance. If those
                    // values were already changed elsewhere, the change carries into the base.
                    baseSpeed = new SpeedSet
                    {
                        Walk = __instance.m_walkSpeed,
                        Run = __instance.m_runSpeed,
                        Speed = __instance.m_speed,
                        Swim = __instance.m_swimSpeed,
                        FlySlow = __instance.m_flySlowSpeed,
                        FlyFast = __instance.m_flyFastSpeed,
                        Turn = __instance.m_turnSpeed,
                        SwimTurn = __instance.m_swimTurnSpeed,
                        FlyTurn = __instance.m_flyTurnSpeed,
                    };
                    s_originalSpeed[prefab] = baseSpeed;
                }

                // 원본 대비 절대 배율을 곱하므로 재적용해도 누적되지 않는다.
                __instance.m_walkSpeed = baseSpeed.Walk * moveMul;
                __instance.m_runSpeed = baseSpeed.Run * moveMul;
                __instance.m_speed = baseSpeed.Speed * moveMul;
                __instance.m_swimSpeed = baseSpeed.Swim * moveMul;
                __instance.m_flySlowSpeed = baseSpeed.FlySlow * moveMul;
                __instance.m_flyFastSpeed = baseSpeed.FlyFast * moveMul;
                // Turn speeds are scaled as well, so faster bosses also turn toward targets
                // faster.
                __instance.m_turnSpeed = baseSpeed.Turn * moveMul;
                __instance.m_swimTurnSpeed = baseSpeed.SwimTurn * moveMul;
                __instance.m_flyTurnSpeed = baseSpeed.FlyTurn * moveMul;
            }

            Plugin.Log.LogInfo($"[BossStat:{entry.DisplayName}] 체력 x{entry.HealthMultiplier.Value:F2} / " +
                $"이동 x{entry.MoveSpeedMultiplier.Value:F2} / 공격 x{entry.AttackSpeedMultiplier.Value:F2}");
        }

        // 프리팹의 MaxHealth(원본값) 조회
        private static float GetPrefabBaseMaxHealth(string prefabName, float fallback)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Character prefabChar = prefab != null ? prefab.GetComponent<Character>() : null;
            if (prefabChar == null)
            {
                Plugin.Log.LogWarning($"[BossStat] 프리팹 '{prefabName}'에서 Character를 찾을 수 없음 — " +
                    $"현재값({fallback:F0})으로 폴백(세션 오염 위험 있음)");
                return fallback;
            }
            // Reads the prefab asset's field, which this code never writes, so it stays the
            // unscaled base for the whole session.
            return prefabChar.m_health;
        }

        // ---------- 체력 배율 (스폰/레벨 변경 공용) ----------
        internal static void ApplyHealthMultiplier(Character character, string prefab, BossStatEntry entry)
        {
            float healthMul = entry.HealthMultiplier.Value;
            // As with speed, a multiplier of 1 skips the write entirely, so nothing is restored to
            // the base.
            if (Mathf.Approximately(healthMul, 1f))
                return;

            float currentMax = character.GetMaxHealth();
            float currentHp = character.GetHealth();

            if (!s_originalMaxHp.TryGetValue(prefab, out float baseMaxHp))
            {
                baseMaxHp = GetPrefabBaseMaxHealth(prefab, currentMax);
                s_originalMaxHp[prefab] = baseMaxHp;
            }

            // 원본 MaxHealth × 배율을 목표 MaxHealth로 하고, 현재 체력 비율은 유지한다.
            float targetMax = baseMaxHp * healthMul;
            // With a max of zero the boss is treated as at full health. Example: 300/600 health
            // with base 500 and multiplier 2 gives 500/1000.
            float hpPercent = currentMax > 0f ? currentHp / currentMax : 1f;
            float targetHp = hpPercent * targetMax;

            character.SetMaxHealth(targetMax);
            // The new max must be set before health, or the health value could be limited by the
            // old max.
            character.SetHealth(targetHp);
        }
    }

    [HarmonyPatch(typeof(Character), "SetLevel")]
    public static class BossStatLevelPatch
    {
        // 레벨 변경 후 체력 배율을 다시 적용한다(이동속도는 건드리지 않음).
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (__instance.IsPlayer())
                return;

            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out BossStatEntry entry))
                return;

            BossStatCharacterPatch.ApplyHealthMultiplier(__instance, prefab, entry);
        }
    }

    // ---------- 공격 속도 ----------
    //
    // MonsterAI.Awake에서 최소 공격 간격(m_minAttackInterval)을 AttackSpeedMultiplier로 나눈다.
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    public static class BossStatMonsterAIPatch
    {
        // 원본 공격 간격 (프리팹 기준, 세션 내 최초 1회)
        private static readonly Dictionary<string, float> s_originalAttackInterval = new Dictionary<string, float>();

        [HarmonyPostfix]
        public static void Postfix(MonsterAI __instance)
        {
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out BossStatEntry entry))
                return;

            float atkMul = entry.AttackSpeedMultiplier.Value;
            if (Mathf.Approximately(atkMul, 1f))
                return;

            // 원본 간격 기준으로 덮어쓰므로 재적용해도 누적되지 않는다.
            if (!s_originalAttackInterval.TryGetValue(prefab, out float baseAtkInterval))
            {
                baseAtkInterval = __instance.m_minAttackInterval;
                s_originalAttackInterval[prefab] = baseAtkInterval;
            }

            if (baseAtkInterval <= 0f)
                return;

            // Example: base interval 2 s with multiplier 1.5 gives 1.33 s. A multiplier of 0 or
            // less would give infinity or a negative value. Intervals of zero or less are left
            // alone because there is nothing to scale.
            __instance.m_minAttackInterval = baseAtkInterval / atkMul;
        }
    }

    // 기본 아이템 지급(Humanoid.GiveDefaultItems) 이후, 보스가 든 공격 아이템의 AI 공격 간격
    // (m_shared.m_aiAttackInterval)을 AttackSpeedMultiplier로 나눈 SharedData 클론으로 교체한다.
    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    public static class BossAttackIntervalPatch
    {
        // 보스·아이템 조합마다 클론 1개만 만들어 재사용한다.
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> s_scaledSharedCache = new Dictionary<string, ItemDrop.ItemData.SharedData>();

        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance)
        {
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out BossStatEntry entry))
                return;

            float atkMul = entry.AttackSpeedMultiplier.Value;
            if (Mathf.Approximately(atkMul, 1f))
                return;

            Inventory inv = __instance.GetInventory();
            if (inv == null)
                return;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                ItemDrop.ItemData.SharedData baseShared = item.m_shared;
                if (baseShared?.m_attack == null)
                    continue; // 공격 정보가 없는 아이템은 건너뜀.

                // Items with no interval are skipped, since dividing zero would change nothing and
                // would still make a clone.
                if (baseShared.m_aiAttackInterval <= 0f)
                    continue; // AI 공격 간격이 없는 아이템은 건너뜀.

                string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : baseShared.m_name;
                // The key combines boss and item, so two bosses using the same weapon each get
                // their own scaled copy. A multiplier changed at runtime does not refresh copies
                // already cached.
                string cacheKey = prefab + "::" + prefabName;
                if (!s_scaledSharedCache.TryGetValue(cacheKey, out ItemDrop.ItemData.SharedData scaledShared))
                {
                    // 원본 SharedData는 같은 아이템을 쓰는 다른 개체와 공유되므로 프리팹을 클론해 별도 SharedData를 얻는다.
                    scaledShared = CloneSharedData(item.m_dropPrefab, baseShared);
                    if (scaledShared == null)
                        continue; // 클론 실패 시 원본 유지.
                    // This divides the clone's own value, which Instantiate copied from the
                    // prefab, not the value the item held at runtime.
                    scaledShared.m_aiAttackInterval /= atkMul;
                    s_scaledSharedCache[cacheKey] = scaledShared;
                }

                // Replacing the reference affects only this inventory item. Other holders keep the
                // original SharedData.
                item.m_shared = scaledShared;
            }
        }

        // 아이템 프리팹을 비활성 상태로 복제(DontDestroyOnLoad)해 복제본의 SharedData를 반환한다. 실패 시 null.
        private static ItemDrop.ItemData.SharedData CloneSharedData(GameObject weaponPrefab, ItemDrop.ItemData.SharedData fallback)
        {
            if (weaponPrefab == null)
                return null;

            bool prefabWasActive = weaponPrefab.activeSelf;
            // A copy made from an inactive source starts inactive, so no Awake or registration
            // runs on it. The source's state is put back right away.
            weaponPrefab.SetActive(false); // 복제 시 Awake 등이 실행되지 않도록 비활성 상태에서 복제.
            GameObject clone = Object.Instantiate(weaponPrefab);
            weaponPrefab.SetActive(prefabWasActive);

            clone.name = weaponPrefab.name + "_BossStatClone";
            // The clone must survive scene loads because cached SharedData points into it; it is
            // kept inactive so it never appears in the world.
            Object.DontDestroyOnLoad(clone);
            clone.SetActive(false);

            ItemDrop cloneItemDrop = clone.GetComponent<ItemDrop>();
            if (cloneItemDrop?.m_itemData?.m_shared == null)
            {
                Plugin.Log.LogWarning($"[BossStat] '{weaponPrefab.name}' SharedData 클론 실패 — 원본 유지");
                Object.Destroy(clone);
                return null;
            }

            return cloneItemDrop.m_itemData.m_shared;
        }
    }

    /// <summary>
    /// 공격 중인 보스의 애니메이션 재생 속도에 AttackSpeedMultiplier를 곱하는 핸들러를
    /// AnimationSpeedManager에 1회 등록한다(간격 축소만으로는 공격 동작 길이가 그대로이므로 보완).
    /// </summary>
    [HarmonyPatch(typeof(Game), "Awake")]
    public static class BossAttackAnimationSpeedPatch
    {
        private static bool s_registered;

        [HarmonyPostfix]
        public static void Postfix()
        {
            if (s_registered)
                return;
            // Set before registration, so a failed registration is not retried on a later
            // Game.Awake.
            s_registered = true;

            try
            {
                AnimationSpeedManager.Add(delegate (Character character, double speed)
                {
                    // Only non-player characters that are in an attack are changed, so movement
                    // and idle animations keep their normal speed.
                    if (character == null || character.IsPlayer() || !character.InAttack())
                        return speed;

                    // 다른 템포 보정이 적용 중이면 건드리지 않는다.
                    if (QueenSlapTempo.IsActivelyApplying(character))
                        return speed;

                    string prefab = Utils.GetPrefabName(character.gameObject);
                    if (!BossStatConfig.All.TryGetValue(prefab, out BossStatEntry entry))
                        return speed;

                    float atkMul = entry.AttackSpeedMultiplier.Value;
                    if (Mathf.Approximately(atkMul, 1f))
                        return speed;

                    // Composes with other handlers by multiplying the speed it receives, instead
                    // of replacing it.
                    return speed * atkMul;
                }, 0);

                Plugin.Log.LogInfo("[BossStat] AnimationSpeedManager 공격 애니메이션 속도 핸들러 등록 완료 — 공격 동작 자체의 재생 속도를 AttackSpeedMultiplier만큼 조절(간격 축소만으로는 애니메이션 길이에 막혀 체감이 안 되는 문제 보완).");
            }
            catch (System.Exception e)
            {
                // 등록 실패는 치명적이지 않음 — 애니메이션 속도 보정만 비활성화된다.
                Plugin.Log.LogError($"[BossStat] AnimationSpeedManager 핸들러 등록 실패 — 공격 간격(하한선/실제 쿨타임)은 정상 적용되나 애니메이션 재생 속도 보정만 비활성화됩니다. {e}");
            }
        }
    }
}
