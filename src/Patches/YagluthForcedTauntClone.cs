/*
 * Forces a boss to play its taunt attack on demand. TryForceTaunt finds an inventory item whose
 * primary or secondary attack uses the "taunt" animation and clones its drop prefab once into an
 * inactive persistent object whose attacks carry a marker value. It then points the item's
 * SharedData at the clone's, equips the item if needed and calls MonsterAI.DoAttack through a
 * cached delegate. An accepted attempt is stored per boss instance ID, NotifyCloneFired and
 * NotifySuppressedStagger update that record, and each run of MonitorPending finishes records on
 * confirmation, early attack end or a timeout. Finishing restores the SharedData and the previous
 * weapon and, on success, raises OnForcedTauntTriggered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 보스에게 taunt 공격을 강제로 시전시킨다.
    /// taunt 애니메이션을 쓰는 인벤토리 아이템을 찾아 그 드롭 프리팹을 한 번 복제하고, 복제본의 공격 정의에
    /// raiseSkillAmount 마커값을 넣어 둔다. 시도할 때는 원본 아이템의 SharedData를 복제본으로 바꿔 끼운 뒤
    /// MonsterAI.DoAttack을 호출하고, 공격이 시작되면 대기 목록에 등록한다.
    /// 대기 중에는 OnAttackTrigger 확인, 공격 조기 종료, 타임아웃을 폴링으로 감지하며, 어느 경우든
    /// 마지막에 SharedData와 장착 무기를 원래대로 되돌린다.
    /// </summary>
    internal static class YagluthForcedTauntClone
    {
        /// <summary>
        /// Written into the clone's m_raiseSkillAmount. IsClonedTaunt matches it with
        /// Mathf.Approximately, so any attack holding this value is treated as the clone.
        /// </summary>
        private const float MarkerValue = -31337f;

        /// <summary>
        /// 발동 확인을 기다리는 최대 시간(초). 이 안에 확인되지 않으면 원복 후 실패 처리한다.
        /// </summary>
        private const float PendingTimeoutSeconds = 5f;

        /// <summary>
        /// 같은 보스에 대해 새 시도를 시작하기 전 최소 간격(초).
        /// </summary>
        private const float RetryCooldownSeconds = 0.3f;

        /// <summary>
        /// If any of these field lookups fails, FindTauntItem finds no item and CloneTauntShared
        /// sets no marker, because the null-conditional calls yield null.
        /// </summary>
        private static readonly FieldInfo s_raiseSkillField =
            AccessTools.Field(typeof(Attack), "m_raiseSkillAmount");
        private static readonly FieldInfo s_attackField =
            AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attack");
        private static readonly FieldInfo s_secAttackField =
            AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack");
        private static readonly FieldInfo s_animField =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        // 공격 인스턴스 종료 감지용
        private static readonly FieldInfo s_currentAttackField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static readonly FieldInfo s_attackDoneField =
            AccessTools.Field(typeof(Attack), "m_attackDone");

        /// <summary>
        /// Declared before the delegate field. Static initializers run in text order, so this is
        /// already set when BuildDoAttackDelegate runs.
        /// </summary>
        private static readonly MethodInfo s_doAttackMethod =
            AccessTools.Method(typeof(MonsterAI), "DoAttack");

        // 한 번만 만들어 캐시하는 DoAttack 델리게이트
        private static readonly Func<MonsterAI, Character, bool, bool> s_doAttackDelegate = BuildDoAttackDelegate();
        /// <summary>
        /// One-shot flags: each failure message is logged only the first time, not on every
        /// attempt.
        /// </summary>
        private static bool s_doAttackWarnLogged;
        private static bool s_findFailWarnLogged;
        private static bool s_reflectionWarnLogged;

        /// <summary>
        /// Only logs; TryForceTaunt checks the same null handles itself and returns false.
        /// </summary>
        static YagluthForcedTauntClone()
        {
            if (s_doAttackMethod == null)
                Plugin.Log.LogError("[GoblinKing:강제패턴] MonsterAI.DoAttack 메서드를 리플렉션으로 찾지 못함 — 강제 포효 기능이 전혀 작동하지 않습니다. vanilla 버전 변경으로 시그니처가 바뀌었을 수 있음.");
            if (s_currentAttackField == null || s_attackDoneField == null)
                Plugin.Log.LogError("[GoblinKing:강제패턴] Humanoid.m_currentAttack 또는 Attack.m_attackDone 필드를 찾지 못함 — 발동 확인/취소 감지가 불가능해 강제 포효가 항상 실패로 처리됩니다.");
        }

        /// <summary>
        /// 공격 정의의 raiseSkillAmount가 마커값이면 복제된 taunt 공격으로 본다.
        /// </summary>
        public static bool IsClonedTaunt(Attack attack)
        {
            if (attack == null || s_raiseSkillField == null) return false;
            // GetValue returns a boxed object; the pattern match unboxes it only when it is a
            // float.
            return s_raiseSkillField.GetValue(attack) is float f && Mathf.Approximately(f, MarkerValue);
        }

        /// <summary>
        /// 강제 taunt 발동이 확정된 순간 발생한다.
        /// </summary>
        public static event Action<Character> OnForcedTauntTriggered;

        /// <summary>이 보스에 대해 강제 포효 시도가 진행 중인지(발동 확인·원복 전).</summary>
        public static bool IsPending(Character boss) =>
            boss != null && s_pending.ContainsKey(boss.gameObject.GetInstanceID());

        /// <summary>대기 중 스태거가 억제될 때마다 누적 카운트를 늘린다.</summary>
        internal static void NotifySuppressedStagger(Character boss)
        {
            // Calls for a boss with no pending attempt are ignored. The count lives in the attempt
            // record, so each new attempt starts at zero.
            if (!s_pending.TryGetValue(boss.gameObject.GetInstanceID(), out var p)) return;
            p.StaggerSuppressedCount++;
            Plugin.Log.LogInfo($"[GoblinKing:강제패턴] 클론 포효 대기 중 스태거 억제(면역) — 누적 {p.StaggerSuppressedCount}회 " +
                "(데미지 자체는 그대로 적용됨, 애니메이션 중단만 억제).");
        }

        /// <summary>OnAttackTrigger에서 복제 공격이 확인된 순간 호출된다.</summary>
        internal static void NotifyCloneFired(Character boss)
        {
            // Only sets the flag; restoring equipment waits for the next MonitorPending pass.
            if (s_pending.TryGetValue(boss.gameObject.GetInstanceID(), out var p))
                p.ConfirmedFired = true;
        }

        /// <summary>
        /// taunt 아이템의 SharedData를 복제본으로 교체한 뒤 MonsterAI.DoAttack을 호출한다.
        /// 공격이 시작되면 대기 목록에 등록하고 true를, 아니면 즉시 원복하고 false를 반환한다.
        /// </summary>
        public static bool TryForceTaunt(Character boss)
        {
            if (s_doAttackDelegate == null || s_currentAttackField == null || s_attackDoneField == null)
            {
                if (!s_reflectionWarnLogged)
                {
                    s_reflectionWarnLogged = true;
                    Plugin.Log.LogError("[GoblinKing:강제패턴] 필수 리플렉션 대상 누락으로 강제 포효 완전 비활성화(생성자 로그 참고).");
                }
                return false;
            }

            int bossId = boss.gameObject.GetInstanceID();
            // Example with the 0.3 s cooldown: last attempt at 10.0, so a call at 10.2 is rejected
            // and one at 10.3 is allowed. The time is recorded only once a target is found, so
            // earlier failures start no cooldown.
            if (s_pending.ContainsKey(bossId)) return false; // 직전 시도가 아직 진행 중
            if (s_lastAttemptTime.TryGetValue(bossId, out float lastTry) &&
                Time.time - lastTry < RetryCooldownSeconds)
                return false;

            // The boss may itself be a Humanoid; otherwise a Humanoid component is looked up.
            Humanoid humanoid = boss as Humanoid ?? boss.GetComponent<Humanoid>();
            if (humanoid == null) return false;
            if (humanoid.InAttack() || humanoid.InDodge()) return false; // 다른 공격/회피 중이면 시도하지 않음

            ItemDrop.ItemData tauntItem = FindTauntItem(humanoid);
            if (tauntItem == null)
            {
                if (!s_findFailWarnLogged)
                {
                    s_findFailWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:강제패턴] anim='taunt'를 쓰는 인벤토리 아이템을 찾지 못함 — 강제 포효 비활성화.");
                }
                return false;
            }

            // Built once and reused for every boss and every taunt item, so the first item found
            // decides which prefab is cloned.
            if (s_forcedTauntShared == null)
            {
                s_forcedTauntShared = CloneTauntShared(tauntItem.m_dropPrefab);
                if (s_forcedTauntShared == null) return false;
            }

            // Targets the closest living player. With none, no attempt is made and no cooldown is
            // recorded.
            Player target = FindClosestPlayer(boss.transform.position);
            if (target == null) return false;

            s_lastAttemptTime[bossId] = Time.time; // RetryCooldownSeconds 가드 기준 시각
            ItemDrop.ItemData originalEquipped = humanoid.GetCurrentWeapon();
            bool neededEquip = !humanoid.IsItemEquiped(tauntItem);
            // If equipping fails, the method returns before anything has been swapped, so there is
            // nothing to undo.
            if (neededEquip && !humanoid.EquipItem(tauntItem, triggerEquipEffects: false)) return false;

            // 원본 아이템의 SharedData를 복제본으로 잠시 교체
            ItemDrop.ItemData.SharedData originalShared = tauntItem.m_shared;
            // The swap happens before DoAttack, so while it runs the item's attack definitions are
            // the clone's marked ones.
            tauntItem.m_shared = s_forcedTauntShared;

            bool accepted;
            Attack instance;
            try
            {
                accepted = s_doAttackDelegate(boss.GetComponent<MonsterAI>(), target, false);
            }
            catch (Exception ex)
            {
                accepted = false;
                if (!s_doAttackWarnLogged)
                {
                    s_doAttackWarnLogged = true;
                    Plugin.Log.LogError("[GoblinKing:강제패턴] MonsterAI.DoAttack 호출 실패 — " + ex);
                }
            }

            // When the attack is rejected or DoAttack threw, the SharedData and the equipment are
            // restored at once and nothing is left pending.
            if (!accepted)
            {
                tauntItem.m_shared = originalShared;
                if (neededEquip)
                {
                    if (originalEquipped != null)
                        humanoid.EquipItem(originalEquipped, triggerEquipEffects: false);
                    else
                        humanoid.UnequipItem(tauntItem, triggerEquipEffects: false);
                }
                return false;
            }

            // The attack current right after acceptance; MonitorPending compares later values
            // against this instance.
            instance = s_currentAttackField.GetValue(humanoid) as Attack;
            s_pending[bossId] = new PendingAttempt
            {
                Humanoid = humanoid,
                TauntItem = tauntItem,
                OriginalEquipped = originalEquipped,
                OriginalShared = originalShared,
                NeededEquip = neededEquip,
                AttackInstance = instance,
                StartTime = Time.time,
            };

            Plugin.Log.LogInfo("[GoblinKing:강제패턴] 클론 포효 시작됨(DoAttack 성공) — 직전 장착 무기=" +
                $"{originalEquipped?.m_shared?.m_name ?? "(없음)"}" +
                $", 장비교체필요={neededEquip} — 실제 발동(OnAttackTrigger) 확인 대기 중(원복은 확인 후, 스태거 면역 적용됨).");
            return true;
        }

        /// <summary>
        /// 진행 중인 모든 시도를 점검해 발동 확인, 조기 종료, 타임아웃 중 하나에 해당하면 완료 처리한다.
        /// </summary>
        public static void MonitorPending()
        {
            if (s_pending.Count == 0) return;

            // Finished records are collected here and removed only after the loop, because a
            // Dictionary cannot be changed during foreach. The list is created only when needed.
            List<(int bossId, PendingAttempt p, bool success, string reason)> completed = null;
            foreach (var kv in s_pending)
            {
                PendingAttempt p = kv.Value;

                // Confirmation wins over the done and timeout checks in the same pass.
                if (p.ConfirmedFired)
                {
                    (completed ?? (completed = new List<(int, PendingAttempt, bool, string)>()))
                        .Add((kv.Key, p, true, "OnAttackTrigger 확인됨"));
                    continue;
                }

                // If no attack instance was captured, attackDone stays false and only the timeout
                // can end the attempt.
                bool attackDone = p.AttackInstance != null && (bool)(s_attackDoneField.GetValue(p.AttackInstance) ?? false);
                float elapsed = Time.time - p.StartTime;

                if (attackDone)
                {
                    // 확인 전에 공격이 끝난 경우 원인을 로그에 남긴다.
                    Attack current = s_currentAttackField.GetValue(p.Humanoid) as Attack;
                    // Tells apart three cases: the current attack was cleared, it was replaced by
                    // another instance, or the same instance ended.
                    string cause = current == null
                        ? "m_currentAttack이 null로 초기화됨(UnequipItem 경로로 추정)"
                        : !ReferenceEquals(current, p.AttackInstance)
                            ? "m_currentAttack이 다른 Attack 인스턴스로 교체됨(다른 공격이 새로 시작된 것으로 추정)"
                            : "동일 인스턴스지만 m_attackDone=true로 조기 종료(스태거 등 애니메이션 중단으로 추정)";
                    (completed ?? (completed = new List<(int, PendingAttempt, bool, string)>())).Add((kv.Key, p, false,
                        $"OnAttackTrigger 전에 종료됨 — {cause}, 경과 {elapsed:F2}s, " +
                        $"대기 중 스태거 억제 {p.StaggerSuppressedCount}회"));
                }
                else if (elapsed >= PendingTimeoutSeconds)
                {
                    (completed ?? (completed = new List<(int, PendingAttempt, bool, string)>())).Add((kv.Key, p, false,
                        $"안전 타임아웃({PendingTimeoutSeconds:F0}초 경과, m_attackDone 여전히 false — 비정상)"));
                }
            }

            if (completed == null) return;
            // Records leave s_pending before FinishAttempt runs, so IsPending is already false for
            // this boss when the event handlers run.
            foreach (var (bossId, _, _, _) in completed)
                s_pending.Remove(bossId);
            foreach (var (_, p, success, reason) in completed)
                FinishAttempt(p, success, reason);
        }

        /// <summary>
        /// SharedData와 장착 무기를 원복하고 결과를 기록한다. 성공이면 발동 이벤트를 알린다.
        /// </summary>
        private static void FinishAttempt(PendingAttempt p, bool success, string reason)
        {
            // The SharedData is always restored. Equipment is touched only if the attempt equipped
            // the taunt item: the previous weapon is re-equipped, or the taunt item is unequipped
            // when there was none.
            p.TauntItem.m_shared = p.OriginalShared;
            if (p.NeededEquip)
            {
                if (p.OriginalEquipped != null)
                    p.Humanoid.EquipItem(p.OriginalEquipped, triggerEquipEffects: false);
                else
                    p.Humanoid.UnequipItem(p.TauntItem, triggerEquipEffects: false);
            }

            float elapsed = Time.time - p.StartTime;
            if (success)
            {
                Plugin.Log.LogInfo($"[GoblinKing:강제패턴] 클론 포효 발동 확정 성공 — {reason} (대기 {elapsed:F2}s, " +
                    $"스태거 억제 {p.StaggerSuppressedCount}회)");
                // Raised through SafeEvent with the boss's Humanoid. A failure only logs; the
                // cooldown time was already recorded in TryForceTaunt.
                SafeEvent.Invoke(OnForcedTauntTriggered, p.Humanoid, nameof(OnForcedTauntTriggered));
                return;
            }

            Plugin.Log.LogWarning("[GoblinKing:강제패턴] 클론 포효 발동 실패 — " + reason +
                " — 안전 윈도우 재대기 후 재시도함(ZDO 미기록, 패턴 자체는 포기하지 않음).");
        }

        /// <summary>인벤토리에서 주/보조 공격 중 하나가 taunt 애니메이션을 쓰는 첫 번째 아이템을 반환한다.</summary>
        private static ItemDrop.ItemData FindTauntItem(Humanoid humanoid)
        {
            Inventory inv = humanoid.GetInventory();
            if (inv == null) return null;

            // Items are checked in inventory order, and the primary attack before the secondary,
            // so the first match wins.
            foreach (var item in inv.GetAllItems())
            {
                if (item?.m_shared == null) continue;

                if (s_attackField?.GetValue(item.m_shared) is Attack primary &&
                    s_animField?.GetValue(primary) as string == "taunt")
                    return item;
                if (s_secAttackField?.GetValue(item.m_shared) is Attack secondary &&
                    s_animField?.GetValue(secondary) as string == "taunt")
                    return item;
            }
            return null;
        }

        /// <summary>드롭 프리팹을 비활성 상태로 복제해 DontDestroyOnLoad로 보관하고, 그 SharedData의 공격 정의에
        /// 마커값을 넣어 반환한다.</summary>
        private static ItemDrop.ItemData.SharedData CloneTauntShared(GameObject weaponPrefab)
        {
            if (weaponPrefab == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:강제패턴] taunt 아이템의 드롭 프리팹이 없어 클론 불가.");
                return null;
            }

            // 비활성 상태에서 Instantiate해 복제본의 초기화 코드가 돌지 않게 한다.
            bool originallyActive = weaponPrefab.activeSelf;
            weaponPrefab.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(weaponPrefab);
            // Puts back the source prefab's own active flag right after the copy.
            weaponPrefab.SetActive(originallyActive);

            // 원본과 이름을 다르게 해 디버깅/로그 혼용 방지
            clone.name = weaponPrefab.name + "_ForcedTauntClone";
            // Keeps the clone across scene loads, because s_forcedTauntShared is never rebuilt
            // once it is set.
            UnityEngine.Object.DontDestroyOnLoad(clone);
            clone.SetActive(false);

            var itemDrop = clone.GetComponent<ItemDrop>();
            var shared = itemDrop?.m_itemData?.m_shared;
            if (shared == null)
            {
                Plugin.Log.LogWarning($"[GoblinKing:강제패턴] '{weaponPrefab.name}' SharedData 클론 실패.");
                // The clone is destroyed and the cache stays null, so the next attempt tries to
                // clone again.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // 주 공격과 보조 공격 모두에 마커값 설정
            if (s_attackField?.GetValue(shared) is Attack cloneAtk)
                s_raiseSkillField?.SetValue(cloneAtk, MarkerValue);

            if (s_secAttackField?.GetValue(shared) is Attack cloneSecAtk)
                s_raiseSkillField?.SetValue(cloneSecAtk, MarkerValue);

            Plugin.Log.LogInfo($"[GoblinKing:강제패턴] '{weaponPrefab.name}' 독립 클론 완료 — 클론 포효 준비됨 " +
                $"(마커값={MarkerValue}, AI가 평소 임의로 장착하지 않는 별도 인스턴스, ObjectDB/ZNetScene 미등록).");
            // Returns the clone's SharedData object, which the swap later assigns to the real
            // item; the clone GameObject is only kept alive.
            return shared;
        }

        private static Func<MonsterAI, Character, bool, bool> BuildDoAttackDelegate()
        {
            if (s_doAttackMethod == null) return null;
            try
            {
                // With a null target the delegate is open: its first argument is the MonsterAI
                // instance to call on, and true requests a virtual call.
                return AccessTools.MethodDelegate<Func<MonsterAI, Character, bool, bool>>(
                    s_doAttackMethod, null, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[GoblinKing:강제패턴] MonsterAI.DoAttack 델리게이트 생성 실패 — 강제 발동 확인 보조 기능 비활성화. {ex}");
                return null;
            }
        }

        private static Player FindClosestPlayer(Vector3 origin)
        {
            Player closest = null;
            float closestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                // On equal distances the earlier player is kept. With no living players, null is
                // returned.
                if (d < closestDist)
                {
                    closestDist = d;
                    closest = p;
                }
            }
            return closest;
        }

        private static ItemDrop.ItemData.SharedData s_forcedTauntShared;

        // 보스 GameObject 인스턴스 ID별 진행 중인 시도와 마지막 시도 시각
        private static readonly Dictionary<int, PendingAttempt> s_pending =
            new Dictionary<int, PendingAttempt>();
        private static readonly Dictionary<int, float> s_lastAttemptTime =
            new Dictionary<int, float>();

        /// <summary>
        /// 한 번의 강제 발동 시도를 추적하고 원복에 필요한 정보를 담는다.
        /// </summary>
        private sealed class PendingAttempt
        {
            public Humanoid Humanoid;
            public ItemDrop.ItemData TauntItem;
            /// <summary>
            /// The weapon held before the attempt; may be null.
            /// </summary>
            public ItemDrop.ItemData OriginalEquipped;
            public ItemDrop.ItemData.SharedData OriginalShared;
            /// <summary>
            /// True only when the attempt had to equip the taunt item; restoring equipment depends
            /// on this.
            /// </summary>
            public bool NeededEquip;
            public Attack AttackInstance;                 // DoAttack 직후의 m_currentAttack
            public float StartTime;
            public bool ConfirmedFired;                   // OnAttackTrigger에서 확인하면 true.
            public int StaggerSuppressedCount;
        }
    }
}
