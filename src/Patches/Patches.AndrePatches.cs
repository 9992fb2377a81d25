/*
 * Harmony patches and helper classes that run a Bonemass split phase. Before the split, a lethal
 * hit on the owner is scaled down so Bonemass survives to trigger it. Once split, Bonemass's ZDO
 * holds the living-mini count, the kill-order index and copies of three config values. While minis
 * live, damage to Bonemass is undone after ApplyDamage and its OnDeath is cancelled. A mini killed
 * out of order is restored to half health and heals Bonemass, and each mini's OnDeath decrements
 * the counter. Self-throttled Tick methods pull straying minis back, remove minis whose parent is
 * gone and clear a stale split flag, while the EnemyHud patches keep mini nameplates visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 미니 생존 중 본매스 피해 무효화 (Bonemass 전용).
    /// Prefix 에서 체력을 캡처하고, Postfix 에서 체력이 줄었으면 SetHealth(before) 로 복원한다.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class BonemassInvulnerableWhileSplitPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance, out float __state)
        {
            // A negative value tells Postfix to leave health alone. It stays -1 when protection is
            // off, the target is not Bonemass, the boss may die, or an exception occurs.
            __state = -1f;
            try
            {
                if (!BonemassConfig.MiniInvulnerableEnabled.Value) return;
                if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return;
                // CanBossDie is true before any split or once the living counter reaches 0, so
                // health is captured only while minis remain.
                if (MiniBonemassKillTracker.CanBossDie(__instance)) return;
                // Health before the original ApplyDamage runs, used by Postfix as the value to
                // restore.
                __state = __instance.GetHealth();
            }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(BonemassInvulnerableWhileSplitPatch)}.{nameof(Prefix)} — {e}"); }
        }

        [HarmonyPostfix]
        public static void Postfix(Character __instance, float __state)
        {
            try
            {
                if (__state < 0f) return;
                // Only a drop is undone, and heals that raise health during the call are kept.
                // Example: 500 before and 430 after sets health back to 500.
                if (__instance.GetHealth() < __state)
                {
                    __instance.SetHealth(__state);
                    Plugin.Log.LogInfo("[Bonemass:무적] 미니 생존 중 — 데미지 무효화 (이펙트만 재생, 지속피해 포함)");
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(BonemassInvulnerableWhileSplitPatch)}.{nameof(Postfix)} — {e}"); }
        }
    }

    /// <summary>
    /// 미니 본매스 ZDO 카운터 기반 추적.
    /// 
    /// ZDO 구조:
    /// - "bossadd_bm_mini_living": 몇 마리 남았나 (0 = 본 처치 가능)
    /// - "bossadd_bm_mini_orderidx": 현재 처치해야 할 순서 인덱스 (0~4)
    /// </summary>
    internal static class MiniBonemassKillTracker
    {
        /// <summary>
        /// These keys live on the boss's ZDO, so every peer reads the same split state through the
        /// getters below.
        /// </summary>
        private const string K_LIVING = "bossadd_bm_mini_living";
        private const string K_ORDER = "bossadd_bm_mini_orderidx";
        private const string K_ORDER_ENABLED = "bossadd_bm_mini_orderenabled";
        private const string K_HEAL_PERCENT = "bossadd_bm_mini_healpercent";
        private const string K_LEASH_DISTANCE = "bossadd_bm_mini_leashdist";

        // ---------- 본체 Character 찾기 ----------

        private static Character FindBoss()
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Bonemass") continue;
                return c;
            }
            return null;
        }

        // ---------- 분열 시 ----------

        public static void OnSplitFired(Character boss, int count)
        {
            // Null when the boss is missing or has no networked ZDO, in which case tracking is not
            // started.
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;

            zdo.Set(K_LIVING, count);
            zdo.Set(K_ORDER, 0); // 첫 번째 순서부터 시작
            // The three config values are copied into the ZDO at split time, so the getters return
            // this peer's settings to all peers for this fight.
            zdo.Set(K_ORDER_ENABLED, BonemassConfig.KillOrderEnabled.Value);
            zdo.Set(K_HEAL_PERCENT, BonemassConfig.WrongOrderHealPercent.Value);
            zdo.Set(K_LEASH_DISTANCE, BonemassConfig.MiniLeashDistance.Value);
            // Pushes the updated ZDO out immediately instead of waiting for the normal sync.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            Plugin.Log.LogInfo($"[Bonemass:처치조건] 분열 추적 시작 — {count}마리 / " +
                              $"첫 번째: {MiniBonemassVariants.KoreanNames[0]}");
        }

        // ---------- 미니 사망 시 ----------

        public static void OnMiniDied()
        {
            // FindBoss returns the first living Bonemass in the character list. If several exist,
            // that first one receives the decrement.
            var boss = FindBoss();
            var nv = boss?.GetComponent<ZNetView>();
            var zdo = nv?.GetZDO();
            if (zdo == null) return;
            // Only the peer owning the boss's ZDO writes, so the counter is changed once per death
            // and not once per client.
            if (!nv.IsOwner()) return;

            // Living is clamped at 0 and order is capped at Count. Example: living 3 and order 1
            // become living 2 and order 2, and an order equal to Count means every variant is
            // done.
            int living = Mathf.Max(0, zdo.GetInt(K_LIVING, 0) - 1);
            int order = Mathf.Min(zdo.GetInt(K_ORDER, 0) + 1, MiniBonemassVariants.Count);
            zdo.Set(K_LIVING, living);
            zdo.Set(K_ORDER, order);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            string nextName = order < MiniBonemassVariants.Count ? MiniBonemassVariants.KoreanNames[order] : "없음 (완료)";
            Plugin.Log.LogInfo($"[Bonemass:처치조건] 미니 사망 확정 — 잔여 {living}마리 / 다음: {nextName}");
        }

        // ---------- 분열/순서 상태 조회 ----------

        public static bool IsSplitActive()
        {
            var boss = FindBoss();
            // HasTriggered is also true when a living mini still points at this boss, even if the
            // flag is false.
            return boss != null && BonemassSplitState.HasTriggered(boss);
        }

        public static bool KillOrderEnabled
        {
            get
            {
                var boss = FindBoss();
                var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
                // The default is true both when no boss is found and when the key was never
                // written.
                return zdo?.GetBool(K_ORDER_ENABLED, true) ?? true;
            }
        }

        public static float WrongOrderHealPercent
        {
            get
            {
                var boss = FindBoss();
                var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
                // Falls back to the local config when there is no boss or the key is absent.
                return zdo?.GetFloat(K_HEAL_PERCENT, BonemassConfig.WrongOrderHealPercent.Value) ?? BonemassConfig.WrongOrderHealPercent.Value;
            }
        }

        public static float MiniLeashDistance
        {
            get
            {
                var boss = FindBoss();
                var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
                return zdo?.GetFloat(K_LEASH_DISTANCE, BonemassConfig.MiniLeashDistance.Value) ?? BonemassConfig.MiniLeashDistance.Value;
            }
        }

        public static int CurrentOrder
        {
            get
            {
                var boss = FindBoss();
                var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
                return zdo?.GetInt(K_ORDER, 0) ?? 0;
            }
        }

        public static bool IsCorrectOrder(string prefabName)
        {
            // Outside a split, any mini may die.
            if (!IsSplitActive()) return true;
            int idx = CurrentOrder;
            // Once the index has passed the last variant, no order is enforced.
            if (idx >= MiniBonemassVariants.Count) return true;
            // Compares the exact prefab name against the variant expected at the current index.
            return prefabName == MiniBonemassVariants.Names[idx];
        }

        public static bool CanBossDie(Character boss)
        {
            // A boss that never split is not restricted.
            if (!BonemassSplitState.HasTriggered(boss)) return true;
            int living = GetLivingCount(boss);
            return living <= 0;
        }

        public static int GetLivingCount(Character boss)
        {
            // A missing key reads as 0, so a triggered boss without a counter is treated as having
            // no living minis.
            return boss?.GetComponent<ZNetView>()?.GetZDO()?.GetInt(K_LIVING, 0) ?? 0;
        }

        public static void Reset(Character boss)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            // Only the counter and index are cleared. The split flag and the copied config keys
            // stay, and TickOrphanCheck clears the flag itself.
            zdo.Set(K_LIVING, 0);
            zdo.Set(K_ORDER, 0);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            Plugin.Log.LogInfo("[Bonemass:처치조건] 트래커 초기화");
        }
    }

    /// <summary>
    /// 잘못된 순서로 치명타 당했을 때 미니를 구조하고 본매스를 치료.
    /// 미니 HP 는 최대 체력의 절반으로 회복된다.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class MiniBonemassWrongOrderSavePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            try { PostfixBody(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(MiniBonemassWrongOrderSavePatch)}.{nameof(Postfix)} — {e}"); }
        }

        /// <summary>
        /// Fraction of the mini's maximum health it is restored to when saved. Example: a max of
        /// 200 gives 100.
        /// </summary>
        private const float SelfSaveHealthRatio = 0.5f;

        private static void PostfixBody(Character __instance)
        {
            if (!BonemassConfig.KillConditionEnabled.Value) return;
            // Acts only when this hit brought health to 0 or below.
            if (__instance.GetHealth() > 0f) return;
            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            if (!MiniBonemassVariants.IsMini(prefabName)) return;
            if (!MiniBonemassKillTracker.IsSplitActive()) return;
            // The order rule comes from the copy in the boss's ZDO, not directly from the local
            // config.
            if (!MiniBonemassKillTracker.KillOrderEnabled) return;
            // A correctly ordered mini is left to die and is counted by
            // MiniBonemassDeathTrackPatch.
            if (MiniBonemassKillTracker.IsCorrectOrder(prefabName)) return;

            __instance.SetHealth(__instance.GetMaxHealth() * SelfSaveHealthRatio);

            Vector3? bossPos = null;
            float healPercent = MiniBonemassKillTracker.WrongOrderHealPercent;
            // Heals only the first living Bonemass found. Example: with healPercent 10 and a max
            // of 5000, it heals 500.
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Bonemass") continue;
                bossPos = c.transform.position;
                // Zero or negative percent skips the heal, but the boss position is still used for
                // the effect.
                if (healPercent > 0f)
                {
                    float amount = c.GetMaxHealth() * (healPercent / 100f);
                    c.Heal(amount, true);
                }
                break;
            }

            // The effect plays at the boss, or at the mini when no living Bonemass was found.
            BossVFXManager.PlayGlobalScaled(BonemassConfig.MiniSaveVFX.Value, bossPos ?? __instance.transform.position, 3f, BonemassConfig.MiniSaveVFXScale.Value);
            BossMessageQueue.Show(BonemassConfig.MiniSaveMessage.Value);
            Plugin.Log.LogInfo($"[Bonemass:순서조건] '{prefabName}' 순서 불일치 상태로 치명타 → 구조됨 " +
                              $"(자기 체력 {SelfSaveHealthRatio:P0}로 회복, 본체 최대체력의 {healPercent:F0}% 회복)");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class MiniBonemassDeathTrackPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // There is no KillConditionEnabled check here, so mini deaths are counted even when
            // the kill condition is off.
            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            if (!MiniBonemassVariants.IsMini(prefabName)) return;

            MiniBonemassKillTracker.OnMiniDied();
        }
    }

    /// <summary>
    /// 본매스 OnDeath 차단 Prefix.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class BonemassKillConditionPatch
    {
        // ---------- 본매스 사망 차단 ----------

        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            if (!BonemassConfig.KillConditionEnabled.Value) return true;
            if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return true;

            // Returning false skips the original OnDeath. Health is set to 1 so the boss stays
            // alive, and its instance ID is recorded for BonemassSplitDeathCleanupPatch.
            if (MiniBonemassKillTracker.CanBossDie(__instance)) return true;
            __instance.SetHealth(1f);
            BonemassSplitDeathCleanupPatch.MarkBossBlocked(__instance.gameObject.GetInstanceID());
            BossMessageQueue.Show("분열된 본매스를 모두 처치하라!");
            Plugin.Log.LogInfo("[Bonemass:처치조건] 미니 생존 → 본매스 사망 차단");
            return false;
        }
    }

    /// <summary>
    /// 미니 본매스들이 본체로부터 이탈했으면 즉시 순간이동시켜 강제 복귀.
    /// 미니 ZDO 에 저장된 부모 ZDOID 를 기준으로 owner 만 실행 → Transform/Rigidbody 를 직접 이동.
    /// </summary>
    internal static class BonemassMiniLeashHandler
    {
        /// <summary>
        /// Throttles Tick to one pass per second using Time.time.
        /// </summary>
        private const float CheckInterval = 1.0f;
        private static float s_nextCheckTime;

        public static void Tick()
        {
            if (Time.time < s_nextCheckTime) return;
            s_nextCheckTime = Time.time + CheckInterval;

            // Living bosses are indexed by ZDOID so each mini's stored parent ID resolves in one
            // lookup.
            var bossById = new Dictionary<ZDOID, Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Bonemass") continue;
                bossById[c.GetZDOID()] = c;
            }

            // Iterates a copy so that destroying an orphan below does not modify the collection
            // being enumerated.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(c.gameObject))) continue;

                var nv = c.GetComponent<ZNetView>();
                var zdo = nv?.GetZDO();
                if (zdo == null) continue;

                // 부모 ZDOID (없으면 대상 아님)
                var parentZdoid = zdo.GetZDOID(BonemassSplitState.K_PARENT_ZDOID);
                // Minis without a parent ID were not spawned by a split and are ignored.
                if (parentZdoid.IsNone()) continue;

                if (!bossById.TryGetValue(parentZdoid, out var boss))
                {
                    // 부모 본매스가 없거나 죽음 → 고아 미니. owner 가 제거한다.
                    string orphanName = Utils.GetPrefabName(c.gameObject);
                    Plugin.Log.LogWarning($"[Bonemass:이상상태] {orphanName}(parent={parentZdoid}) — " +
                                   "부모 본매스가 없거나 죽었는데 미니가 생존 중. 고아 미니로 간주해 정리.");
                    // Every peer logs the orphan, but only the owner destroys it. Non-owners
                    // therefore log again each second until the destruction syncs.
                    if (nv.IsOwner() && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(c.gameObject);
                    continue;
                }

                // Teleporting is done only by the mini's owner, whose position is the one that
                // gets synced.
                if (!nv.IsOwner()) continue;

                float distance = Vector3.Distance(c.transform.position, boss.transform.position);
                float threshold = MiniBonemassKillTracker.MiniLeashDistance;
                // The threshold comes from the boss's ZDO copy, or from local config as a
                // fallback.
                if (distance <= threshold) continue;

                // Picks a horizontal direction and a distance of 3 to 5 m from the boss, starting
                // 0.5 m above the boss's height.
                var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 5f);
                var targetPos = boss.transform.position + new Vector3(offset.x, 0.5f, offset.y);
                if (ZoneSystem.instance != null)
                {
                    // When a solid height is returned, the target is placed 0.5 m above the
                    // ground. Otherwise it keeps the boss-relative height.
                    ZoneSystem.instance.GetSolidHeight(targetPos, out var surfaceY, 1000);
                    if (surfaceY > float.MinValue) targetPos.y = surfaceY + 0.5f;
                }

                // Moving both the transform and the rigidbody, and zeroing velocity, keeps physics
                // from carrying the mini back out on the next step.
                c.transform.position = targetPos;
                var rb = c.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position = targetPos;
                    rb.velocity = Vector3.zero;
                }

                // Looks up the display name for the log line only, and uses "?" for an unknown
                // prefab.
                int idx = MiniBonemassVariants.IndexOf(Utils.GetPrefabName(c.gameObject));
                string koName = idx >= 0 ? MiniBonemassVariants.KoreanNames[idx] : "?";
                Plugin.Log.LogInfo($"[Bonemass:이탈방지] {koName} 미니 본매스 → " +
                                   $"본체와 {distance:F1}m 이탈 감지, 순간이동 처리");
            }
        }
    }

    /// <summary>
    /// 미니 본매스 이름표가 평소에 안 보이는 문제 해결.
    /// 매 프레임 강제로 이름표 활성화 + hover 값 갱신 + gui 강제 활성화.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    public static class BonemassMiniTestShowPatch
    {
        // 거리 무시하고 미니 본매스는 항상 보이도록
        [HarmonyPostfix]
        public static void Postfix(Character c, ref bool __result)
        {
            // Only upgrades a false result. Visibility decided by the original method is never
            // reduced.
            if (__result) return; // 이미 표시 대상이면 유지
            if (c == null) return;
            if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(c.gameObject))) return;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
    public static class BonemassMiniNameplateAlwaysShowPatch
    {
        // EnemyHud 내부 필드 리플렉션 캐싱
        private static readonly FieldInfo s_hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// These are private EnemyHud members read by reflection. A null field disables the part of
        /// Postfix that needs it, and a missing m_huds or m_hoverTimer disables Postfix entirely.
        /// </summary>
        private static readonly FieldInfo s_hoverTimerField = AccessTools.Field(typeof(EnemyHud.HudData), "m_hoverTimer");
        private static readonly FieldInfo s_guiField = AccessTools.Field(typeof(EnemyHud.HudData), "m_gui");
        private static readonly FieldInfo s_nameField = AccessTools.Field(typeof(EnemyHud.HudData), "m_name");
        /// <summary>
        /// Resolved from the first name component's runtime type and reused for every later entry.
        /// </summary>
        private static PropertyInfo s_textProperty;
        private static bool s_fieldsLogged = false;
        private static bool s_foundLogged = false;

        [HarmonyPostfix]
        public static void Postfix(EnemyHud __instance)
        {
            // The reflection results are logged once per session.
            if (!s_fieldsLogged)
            {
                s_fieldsLogged = true;
                Plugin.Log.LogInfo($"[Bonemass:이름표패치] 필드 리플렉션 확인 — " +
                                   $"huds={s_hudsField != null}, hoverTimer={s_hoverTimerField != null}, " +
                                   $"gui={s_guiField != null}, name={s_nameField != null}");
            }

            if (s_hudsField == null || s_hoverTimerField == null) return;

            // m_huds is read as a non-generic dictionary whose keys are Characters and whose
            // values are HudData.
            var huds = s_hudsField.GetValue(__instance) as System.Collections.IDictionary;
            if (huds == null) return;

            int foundMinis = 0;
            foreach (System.Collections.DictionaryEntry entry in huds)
            {
                var c = entry.Key as Character;
                if (c == null) continue;
                if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(c.gameObject))) continue;

                foundMinis++;

                // Resetting the hover timer every frame keeps the HUD treating the mini as freshly
                // hovered.
                s_hoverTimerField.SetValue(entry.Value, 0f);

                var gui = s_guiField?.GetValue(entry.Value) as GameObject;
                if (gui != null && !gui.activeSelf) gui.SetActive(true);

                var nameComp = s_nameField?.GetValue(entry.Value);
                if (nameComp != null)
                {
                    if (s_textProperty == null) s_textProperty = nameComp.GetType().GetProperty("text");
                    if (s_textProperty != null)
                    {
                        string hover = c.GetHoverName();
                        string current = s_textProperty.GetValue(nameComp) as string;
                        // The text is written only when it differs, which avoids reassigning it
                        // every frame.
                        if (current != hover) s_textProperty.SetValue(nameComp, hover);
                    }
                }
            }

            if (foundMinis > 0 && !s_foundLogged)
            {
                s_foundLogged = true;
                Plugin.Log.LogInfo($"[Bonemass:이름표패치] 미니 {foundMinis}마리 huds에서 발견 → 강제 표시 적용");
            }
        }

    }

    /// <summary>
    /// 분열 발동 여부를 본매스 ZDO 에 저장하고,
    /// 미니 ZDO 의 "bossadd_bm_parent_zdoid" 키에 저장된 부모 ZDOID 로 생존 미니를 조회한다.
    /// </summary>
    internal static class BonemassSplitState
    {
        /// <summary>
        /// Boss ZDO flag set by SetTriggered and cleared only by TickOrphanCheck.
        /// </summary>
        private const string KEY = "bossadd_bm_split_fired";

        // 부모 본매스 ZDOID 를 미니 ZDO 에 저장할 키.
        internal const string K_PARENT_ZDOID = "bossadd_bm_parent_zdoid";

        // 카운터 안전망:
        // 생존 미니가 0마리인데 분열 플래그가 true로 남는 영구 상태를 방지한다.
        private const float OrphanCheckInterval = 1f;
        /// <summary>
        /// The watch fields hold which boss is suspected of being stale and since when.
        /// ResetOrphanWatch restores them to None and -1.
        /// </summary>
        private const float OrphanGracePeriod = 10f; // 즉시 리셋하지 않고 10초 대기 (안전망)
        private static float s_nextOrphanCheckTime = 0f;
        private static ZDOID s_orphanWatchBossId = ZDOID.None;
        private static float s_orphanWatchSince = -1f;

        public static bool HasTriggered(Character boss)
        {
            var nv = boss?.GetComponent<ZNetView>();
            var zdo = nv?.GetZDO();
            // Either the persisted flag or a living child mini counts as triggered, so the split
            // holds even if the flag is missing.
            bool zdoSaysTriggered = zdo != null && zdo.GetBool(KEY, false);
            bool miniLiving = HasLivingMinisFromThisBoss(boss);
            return zdoSaysTriggered || miniLiving;
        }

        public static void SetTriggered(Character boss)
        {
            var nv = boss?.GetComponent<ZNetView>();
            var zdo = nv?.GetZDO();
            if (zdo == null) return;
            zdo.Set(KEY, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        /// <summary>
        /// 분열 플래그 true + 미니 생존 카운터 > 0 인데 실제 생존 미니가 없는 "스테일" 상태를 감지해 자가치유.
        /// OrphanGracePeriod 동안 연속으로 감지될 때만 플래그와 트래커를 초기화해 분열이 다시 발동할 수 있게 한다.
        /// </summary>
        public static void TickOrphanCheck()
        {
            if (Time.time < s_nextOrphanCheckTime) return;
            s_nextOrphanCheckTime = Time.time + OrphanCheckInterval;

            // Checks only the first living Bonemass, and only on the peer that owns it.
            var boss = FindLivingBonemass();
            if (boss == null) { ResetOrphanWatch(); return; }

            var nv = boss.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) { ResetOrphanWatch(); return; }

            var zdo = nv.GetZDO();
            if (zdo == null) { ResetOrphanWatch(); return; }

            bool hadTriggered = zdo.GetBool(KEY, false);
            int livingCount = MiniBonemassKillTracker.GetLivingCount(boss);
            // A boss is a candidate only when the flag is set and the counter is still positive.
            if (!hadTriggered || livingCount <= 0) { ResetOrphanWatch(); return; }

            // Any living mini pointing at this boss cancels the watch.
            bool hasLivingMinis = HasLivingMinisFromThisBoss(boss);
            if (hasLivingMinis) { ResetOrphanWatch(); return; }

            // 스테일 후보 감지 — 관찰창(OrphanGracePeriod) 동안 연속으로 감지될 때만 자가치유 실행.
            var bossId = boss.GetZDOID();
            // The first detection only starts the watch. Example: first seen at t=100, the reset
            // happens on the first check at t≥110 if nothing changes in between.
            if (s_orphanWatchBossId != bossId)
            {
                s_orphanWatchBossId = bossId;
                s_orphanWatchSince = Time.time;
                return;
            }

            // A mini appearing or a condition failing during the wait calls ResetOrphanWatch and
            // restarts the timer.
            if (Time.time - s_orphanWatchSince < OrphanGracePeriod) return;

            // 그레이스 기간 동안 연속 감지되면 스테일로 확정 — 리셋 실행
            zdo.Set(KEY, false);
            // Clearing the flag and the counter lets BonemassSplitDamageCapPatch cap lethal hits
            // again, so the split can fire anew.
            MiniBonemassKillTracker.Reset(boss);
            ZDOMan.instance?.ForceSendZDO(bossId);
            Plugin.Log.LogWarning($"[Bonemass:분열] 스테일 상태 자가치유 — zdoid={bossId}, " +
                               $"living={livingCount}이었으나 실제 생존 미니 없음(그레이스 {OrphanGracePeriod}s 경과) " +
                               "→ 분열 플래그+트래커 초기화, 재발동 가능 상태로 복구");
            ResetOrphanWatch();
        }

        private static void ResetOrphanWatch()
        {
            s_orphanWatchBossId = ZDOID.None;
            s_orphanWatchSince = -1f;
        }

        private static Character FindLivingBonemass()
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Bonemass") continue;
                return c;
            }
            return null;
        }

        private static bool HasLivingMinisFromThisBoss(Character boss)
        {
            if (boss == null) return false;
            var bossId = boss.GetZDOID();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(c.gameObject))) continue;
                var miniZdo = c.GetComponent<ZNetView>()?.GetZDO();
                if (miniZdo == null) continue;
                var parentZdoid = miniZdo.GetZDOID(K_PARENT_ZDOID);
                // A mini belonging to another Bonemass does not keep this one's split alive.
                if (parentZdoid != bossId) continue;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 분열 전 본매스에 즉사급 피해가 들어오면 RPC_Damage 단계(owner)에서 피해를 비율 축소해
    /// HP가 남도록 하여 분열 트리거를 보장한다.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BonemassSplitDamageCapPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance, HitData hit)
        {
            try { PrefixBody(__instance, hit); }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(BonemassSplitDamageCapPatch)}.{nameof(Prefix)} — {e}"); }
        }

        private static void PrefixBody(Character __instance, HitData hit)
        {
            if (!BonemassConfig.SplitEnabled.Value) return;
            // Only the owner scales damage, and the hit's values are modified before the original
            // RPC_Damage processes them.
            if (!__instance.IsOwner()) return;
            if (__instance.IsDead()) return;

            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            if (prefabName != "Bonemass") return;
            // After a split the cap stops, and damage goes through the invulnerability and
            // death-block patches instead.
            if (BonemassSplitState.HasTriggered(__instance)) return;

            float hp = __instance.GetHealth();
            float total = hit.GetTotalDamage();
            // A hit smaller than current health passes through unchanged.
            if (total < hp) return;

            // Aims to leave about 1 HP, never targeting below 1 damage. Example: with HP 50 and a
            // total of 200, the target is 49 and the ratio is 0.245.
            float target = Mathf.Max(1f, hp - 1f);
            float ratio = target / total;
            // Every listed damage type is scaled by the same ratio, so the hit keeps its mix of
            // types while its raw total shrinks.
            hit.m_damage.m_damage *= ratio;
            hit.m_damage.m_blunt *= ratio;
            hit.m_damage.m_slash *= ratio;
            hit.m_damage.m_pierce *= ratio;
            hit.m_damage.m_chop *= ratio;
            hit.m_damage.m_pickaxe *= ratio;
            hit.m_damage.m_fire *= ratio;
            hit.m_damage.m_frost *= ratio;
            hit.m_damage.m_lightning *= ratio;
            hit.m_damage.m_poison *= ratio;
            hit.m_damage.m_spirit *= ratio;

            Plugin.Log.LogInfo($"[Bonemass:분열] 즉사급 데미지 감지(raw={total:F0}, HP={hp:F0}) → " +
                               $"분열 트리거 보장 위해 {ratio:F3}배 캡핑");
        }
    }
}
