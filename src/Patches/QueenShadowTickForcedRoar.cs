/*
 * Forces a boss to perform its call (roar) attack on demand. It swaps a cloned, marked copy of the
 * call item's shared data onto the item, then starts the attack through reflected
 * MonsterAI.DoAttack or Character.StartAttack delegates, and records the attempt under the boss's
 * instance ID. While an attempt is pending, Harmony prefixes block stagger, block equipping other
 * items and, for SeekerQueen, can block the built-in spawn ability; a prefix on
 * Attack.OnAttackTrigger confirms when the marked call fires. MonitorPending must be called
 * repeatedly to resolve each attempt, restore the item and equipment, and raise
 * OnForcedRoarTriggered on confirmation. A separate RPC_Damage postfix turns crossed health
 * brackets into brood spawn requests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

internal static class QueenShadowTickForcedRoar
{
    /// <summary>
    /// Per-boss record of one running forced roar, holding what FinishAttempt needs to undo it: the
    /// item's original shared data, the weapon to re-equip, and whether an equip was done at all.
    /// </summary>
    private sealed class PendingAttempt
    {
        public Humanoid Humanoid;
        public ItemDrop.ItemData CallItem;
        public ItemDrop.ItemData OriginalEquipped;
        public ItemDrop.ItemData.SharedData OriginalShared;
        public bool NeededEquip;
        public Attack AttackInstance;
        public float StartTime;
        public bool ConfirmedFired;
    }

    /// <summary>
    /// Sentinel written into m_raiseSkillAmount of the cloned attacks; IsClonedCall compares
    /// against it with Mathf.Approximately to tell the forced call apart from the boss's ordinary
    /// call.
    /// </summary>
    private const float MarkerValue = -31338f;

    /// <summary>
    /// Reflected fields are resolved once at type initialization; when one is null, the code that
    /// needs it returns early instead of throwing.
    /// </summary>
    private static readonly FieldInfo s_raiseSkillField =
        AccessTools.Field(typeof(Attack), "m_raiseSkillAmount");
    private static readonly FieldInfo s_attackField =
        AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attack");
    private static readonly FieldInfo s_secAttackField =
        AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack");
    private static readonly FieldInfo s_animField =
        AccessTools.Field(typeof(Attack), "m_attackAnimation");
    private static readonly FieldInfo s_currentAttackField =
        AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    private static readonly FieldInfo s_attackDoneField =
        AccessTools.Field(typeof(Attack), "m_attackDone");

    // --- 시도 경로: MonsterAI.DoAttack ---
    private static readonly MethodInfo s_doAttackMethod =
        AccessTools.Method(typeof(MonsterAI), "DoAttack");

    /// <summary>
    /// Builds an open delegate to the non-public DoAttack so each attempt avoids reflection Invoke;
    /// a null result makes TryForceRoar return false before doing anything.
    /// </summary>
    private static System.Func<MonsterAI, Character, bool, bool> BuildDoAttackDelegate()
    {
        if (s_doAttackMethod == null) return null;
        try
        {
            return AccessTools.MethodDelegate<System.Func<MonsterAI, Character, bool, bool>>(
                s_doAttackMethod, null, true);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(
                $"[그림자진드기:강제포효] MonsterAI.DoAttack 델리게이트 생성 실패 — 강제 포효 비활성화. {ex}");
            return null;
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay below s_doAttackMethod, which it
    /// reads.
    /// </summary>
    private static readonly System.Func<MonsterAI, Character, bool, bool> s_doAttackDelegate =
        BuildDoAttackDelegate();

    /// <summary>
    /// Both maps are keyed by gameObject.GetInstanceID(). An entry in s_pending means an attempt is
    /// running and switches on every lock patch; s_lastAttemptTime holds the last start time for
    /// the retry cooldown.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, PendingAttempt> s_pending =
        new System.Collections.Generic.Dictionary<int, PendingAttempt>();
    private static readonly System.Collections.Generic.Dictionary<int, float> s_lastAttemptTime =
        new System.Collections.Generic.Dictionary<int, float>();

    private static readonly FieldInfo s_attackCharField =
        AccessTools.Field(typeof(Attack), "m_character");

    private static readonly FieldInfo s_startAttackCharField =
        AccessTools.Field(typeof(Attack), "m_character");

    private static readonly MethodInfo s_startAttackMethod =
        AccessTools.Method(
            typeof(Character),
            "StartAttack",
            new[] { typeof(Character), typeof(bool) });

    /// <summary>
    /// Second path, tried only when DoAttack returns false or throws.
    /// </summary>
    private static System.Func<Character, Character, bool, bool> BuildStartAttackDelegate()
    {
        if (s_startAttackMethod == null) return null;
        try
        {
            return AccessTools.MethodDelegate<System.Func<Character, Character, bool, bool>>(
                s_startAttackMethod, null, true);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(
                $"[그림자진드기:강제포효] Character.StartAttack 델리게이트 생성 실패 — DoAttack 실패 시 대체 경로 비활성화. {ex}");
            return null;
        }
    }

    /// <summary>
    /// Like s_doAttackDelegate, this must stay below s_startAttackMethod, which it reads.
    /// </summary>
    private static readonly System.Func<Character, Character, bool, bool> s_startAttackDelegate =
        BuildStartAttackDelegate();

    /// <summary>
    /// Example: an attempt started at Time.time 10.0 that is neither confirmed nor done is failed
    /// by the first MonitorPending at or after 15.0; a new start for the same boss is refused until
    /// 10.3.
    /// </summary>
    private const float PendingTimeoutSeconds = 5f;
    private const float RetryCooldownSeconds = 0.3f;

    /// <summary>
    /// The clone is built once from the first call item found and reused for every boss and
    /// attempt; the flag limits the missing-item warning to a single log line.
    /// </summary>
    private static ItemDrop.ItemData.SharedData s_forcedCallShared;
    private static bool s_findFailWarnLogged;

    /// <summary>강제 포효 발동이 확정됐을 때 발생한다.</summary>
    public static event Action<Character> OnForcedRoarTriggered;

    /// <summary>
    /// True from a successful TryForceRoar until MonitorPending or ClearState removes the entry.
    /// </summary>
    public static bool IsPending(Character boss) =>
        boss != null && s_pending.ContainsKey(boss.gameObject.GetInstanceID());

    internal static void NotifySuppressedStagger(Character boss) { }

    /// <summary>
    /// Only sets the flag; cleanup and the event happen on the next MonitorPending pass.
    /// </summary>
    internal static void NotifyFired(Character boss)
    {
        if (s_pending.TryGetValue(boss.gameObject.GetInstanceID(), out var attempt))
            attempt.ConfirmedFired = true;
    }

    /// <summary>
    /// True only for attacks carrying the marker, which only CloneCallShared writes; false whenever
    /// the field could not be resolved.
    /// </summary>
    public static bool IsClonedCall(Attack attack)
    {
        if (attack == null || s_raiseSkillField == null) return false;
        var raiseSkill = s_raiseSkillField.GetValue(attack);
        return raiseSkill is float f && Mathf.Approximately(f, MarkerValue);
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class DetectPatch
    {
        /// <summary>
        /// Filters to attacks animating attack_call first, then checks the marker so the boss's
        /// ordinary roar never confirms a forced one.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            try
            {
                if (s_attackCharField == null || s_animField == null) return;
                var ch = s_attackCharField.GetValue(__instance) as Character;
                if (ch == null) return;
                var anim = s_animField.GetValue(__instance) as string ?? "";
                if (anim != "attack_call") return;
                if (IsClonedCall(__instance))
                    NotifyFired(ch);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(QueenShadowTickForcedRoar)}.{nameof(DetectPatch)}.{nameof(Prefix)} — {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(TriggerSpawnAbility), "Setup")]
    internal static class VanillaSummonBlockPatch
    {
        /// <summary>
        /// Returning false skips the original Setup. It blocks only when all of these hold: the
        /// owner is SeekerQueen, the vanilla-summon setting is off, and a forced roar is pending.
        /// An exception falls back to running Setup.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Character owner)
        {
            try
            {
                if (owner == null) return true;
                if (Utils.GetPrefabName(owner.gameObject) != "SeekerQueen") return true;
                if (QueenShadowTickConfig.ForcedRoarVanillaSummon.Value) return true;
                if (!IsPending(owner)) return true;
                DevLog.Info("[그림자진드기:강제포효] 강제 포효 중 바닐라 소환(TriggerSpawnAbility) 차단됨(설정에서 명시적으로 끔).");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(QueenShadowTickForcedRoar)}.{nameof(VanillaSummonBlockPatch)}.{nameof(Prefix)} — {ex}");
                return true;
            }
        }
    }

    // 강제 포효 대기 중에는 포효를 끊는 비틀거림(Stagger)을 막는다.
    [HarmonyPatch(typeof(Character), "Stagger")]
    internal static class StaggerImmunityPatch
    {
        /// <summary>
        /// Skips Stagger entirely while an attempt is pending, so the roar animation is not
        /// interrupted.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            try
            {
                if (!IsPending(__instance)) return true;
                NotifySuppressedStagger(__instance);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(QueenShadowTickForcedRoar)}.{nameof(StaggerImmunityPatch)}.{nameof(Prefix)} — {ex}");
                return true;
            }
        }
    }

    /// <summary>
    /// Diagnostic state for callers; a null LastAttemptResult means no attack was tried.
    /// </summary>
    public readonly struct DiagnosticSnapshot
    {
        public readonly bool InAttack;
        public readonly bool IsStaggering;
        public readonly string CurrentWeaponName;
        public readonly bool? LastAttemptResult;
        public readonly string LastAttemptMethod;

        public DiagnosticSnapshot(
            bool inAttack, bool staggering, string weaponName, bool? result, string method)
        {
            InAttack = inAttack;
            IsStaggering = staggering;
            CurrentWeaponName = weaponName;
            LastAttemptResult = result;
            LastAttemptMethod = method;
        }
    }

    public static bool TryForceRoar(Character boss) =>
        TryForceRoar(boss, out _);

    /// <summary>
    /// Checks delegates, pending state, cooldown, and that the humanoid is neither attacking nor
    /// dodging. It then finds the call item, builds the clone once, stamps the cooldown, equips the
    /// item, swaps the shared data, and tries DoAttack then StartAttack. It rolls back on failure
    /// or registers the attempt on success.
    /// </summary>
    public static bool TryForceRoar(Character boss, out DiagnosticSnapshot snapshot)
    {
        // The snapshot is taken before any check, so early returns still report the boss's state.
        var humanoidForSnapshot = boss as Humanoid ?? boss.GetComponent<Humanoid>();
        snapshot = new DiagnosticSnapshot(
            boss.InAttack(),
            boss.IsStaggering(),
            humanoidForSnapshot?.GetCurrentWeapon()?.m_shared?.m_name ?? "(없음)",
            null,
            "시도안함");

        if (s_doAttackDelegate == null || s_currentAttackField == null || s_attackDoneField == null)
            return false;

        int id = boss.gameObject.GetInstanceID();
        if (s_pending.ContainsKey(id)) return false;
        if (s_lastAttemptTime.TryGetValue(id, out float lastTime) &&
            Time.time - lastTime < RetryCooldownSeconds)
            return false;

        var humanoid = boss as Humanoid ?? boss.GetComponent<Humanoid>();
        if (humanoid == null) return false;
        if (humanoid.InAttack() || humanoid.InDodge()) return false;

        var callItem = FindCallItem(humanoid);
        if (callItem == null)
        {
            if (!s_findFailWarnLogged)
            {
                s_findFailWarnLogged = true;
                Plugin.Log.LogWarning("[그림자진드기:강제포효] anim='attack_call'을 쓰는 인벤토리 아이템을 찾지 못함 — 강제 포효 비활성화(포효 없이 소환으로 대체됨).");
            }
            return false;
        }

        if (s_forcedCallShared == null)
        {
            s_forcedCallShared = CloneCallShared(callItem.m_dropPrefab);
            if (s_forcedCallShared == null) return false;
        }

        // Stamped before the attack, so a failed attempt also waits RetryCooldownSeconds before
        // the next try.
        s_lastAttemptTime[id] = Time.time;

        // May be null when no living player exists; it is passed through as the target as is.
        var player = FindClosestPlayer(boss.transform.position);
        var originalEquipped = humanoid.GetCurrentWeapon();
        // Remembers whether this method changed equipment, so rollback touches only what it
        // changed.
        bool neededEquip = !humanoid.IsItemEquiped(callItem);
        if (neededEquip && !humanoid.EquipItem(callItem))
            return false;

        // The original reference is kept both for the immediate rollback below and in
        // PendingAttempt for MonitorPending.
        var originalShared = callItem.m_shared;
        callItem.m_shared = s_forcedCallShared;

        bool attackResult;
        string methodName = "DoAttack";
        try
        {
            // Any exception counts as failure, so the fallback and rollback still run.
            attackResult = s_doAttackDelegate(
                humanoid.GetComponent<MonsterAI>(), player, false);
        }
        catch (Exception)
        {
            attackResult = false;
        }

        if (!attackResult && s_startAttackDelegate != null)
        {
            try
            {
                attackResult = s_startAttackDelegate(boss, player, false);
            }
            catch (Exception)
            {
                attackResult = false;
            }
            if (attackResult) methodName = "StartAttack직접";
        }

        snapshot = new DiagnosticSnapshot(
            snapshot.InAttack, snapshot.IsStaggering, snapshot.CurrentWeaponName, attackResult, methodName);

        // Rollback on failure, in the same order FinishAttempt uses.
        if (!attackResult)
        {
            callItem.m_shared = originalShared;
            if (neededEquip)
            {
                if (originalEquipped != null)
                    humanoid.EquipItem(originalEquipped);
                else
                    humanoid.UnequipItem(callItem);
            }
            return false;
        }

        // The attack just started, polled later through m_attackDone; if null, only confirmation,
        // a weapon change or the timeout ends the attempt.
        var attackInstance = s_currentAttackField.GetValue(humanoid) as Attack;
        s_pending[id] = new PendingAttempt
        {
            Humanoid = humanoid,
            CallItem = callItem,
            OriginalEquipped = originalEquipped,
            OriginalShared = originalShared,
            NeededEquip = neededEquip,
            AttackInstance = attackInstance,
            StartTime = Time.time
        };
        DevLog.Info("[그림자진드기:강제포효] 강제 포효 시작됨(" + methodName + " 성공) — 발동 확인 대기 중.");
        return true;
    }

    /// <summary>
    /// While an attempt is pending, only equipping the call item itself is let through; every other
    /// equip is skipped.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class WeaponSwapLockPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                Character ch = __instance;
                if (ch == null) return true;
                if (!s_pending.TryGetValue(ch.gameObject.GetInstanceID(), out var attempt)) return true;
                if (item == attempt.CallItem) return true;
                DevLog.Info("[그림자진드기:강제포효] 대기/진행 중 AI의 무기 교체 시도 차단 — '" +
                          (item != null ? item.m_shared?.m_name : null) + "' 장착을 막아 강제 포효를 보호함.");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(QueenShadowTickForcedRoar)}.{nameof(WeaponSwapLockPatch)}.{nameof(Prefix)} — {ex}");
                return true;
            }
        }
    }

    /// <summary>
    /// Linear scan over all players that skips null and dead ones; on equal distance the first
    /// found wins, and it returns null if none remain.
    /// </summary>
    private static Player FindClosestPlayer(Vector3 origin)
    {
        Player closest = null;
        float closestDist = float.MaxValue;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p.IsDead()) continue;
            float d = Vector3.Distance(p.transform.position, origin);
            if (d < closestDist)
            {
                closestDist = d;
                closest = p;
            }
        }
        return closest;
    }

    /// <summary>
    /// Resolution priority per attempt: confirmed fire, then weapon changed, then attack done or
    /// timeout. Resolutions are collected first because removing from a dictionary during
    /// enumeration throws.
    /// </summary>
    public static void MonitorPending()
    {
        if (s_pending.Count == 0) return;
        List<(int Id, PendingAttempt Attempt, bool Confirmed)> resolutions = null;

        foreach (var kvp in s_pending)
        {
            var p = kvp.Value;
            if (p.ConfirmedFired)
            {
                resolutions ??= new List<(int, PendingAttempt, bool)>();
                resolutions.Add((kvp.Key, p, true));
                continue;
            }
            if (p.Humanoid.GetCurrentWeapon() != p.CallItem)
            {
                // 무기가 바뀌었는데 아직 발동이 확정되지 않았다 — 바로 실패로 정리하고 재시도한다.
                DevLog.Info("[그림자진드기:강제포효] WeaponSwapLockPatch를 뚫고 무기가 바뀜 감지 — 즉시 실패 처리 후 재시도.");
                resolutions ??= new List<(int, PendingAttempt, bool)>();
                resolutions.Add((kvp.Key, p, false));
                continue;
            }
            // A null field value reads as not done, so such an attempt waits for the timeout.
            if ((p.AttackInstance != null && (bool)(s_attackDoneField.GetValue(p.AttackInstance) ?? false)) ||
                (Time.time - p.StartTime) >= PendingTimeoutSeconds)
            {
                resolutions ??= new List<(int, PendingAttempt, bool)>();
                resolutions.Add((kvp.Key, p, false));
            }
        }

        if (resolutions == null) return;
        // All entries are removed before FinishAttempt runs because it calls EquipItem, which
        // WeaponSwapLockPatch would still block while the entry exists.
        foreach (var (id, _, _) in resolutions)
            s_pending.Remove(id);
        foreach (var (_, attempt, confirmed) in resolutions)
            FinishAttempt(attempt, confirmed);
    }

    /// <summary>
    /// Restores the item's shared data, then re-equips the original weapon or unequips the call
    /// item if this feature equipped it. Only on success does it invoke OnForcedRoarTriggered
    /// through SafeEvent.
    /// </summary>
    private static void FinishAttempt(PendingAttempt p, bool success)
    {
        p.CallItem.m_shared = p.OriginalShared;
        if (p.NeededEquip)
        {
            if (p.OriginalEquipped != null)
                p.Humanoid.EquipItem(p.OriginalEquipped);
            else
                p.Humanoid.UnequipItem(p.CallItem);
        }
        if (success)
        {
            DevLog.Info("[그림자진드기:강제포효] 강제 포효 발동 확정 성공.");
            var boss = (Character)p.Humanoid;
            SafeEvent.Invoke(OnForcedRoarTriggered, boss, $"{nameof(QueenShadowTickForcedRoar)}.{nameof(OnForcedRoarTriggered)}");
        }
        else
        {
            DevLog.Info("[그림자진드기:강제포효] 강제 포효 발동 실패/타임아웃 — 포효 없이 소환으로 진행.");
        }
    }

    /// <summary>
    /// Returns the first inventory item whose primary or secondary attack uses the attack_call
    /// animation, checking the primary first for each item; null if the inventory is missing or has
    /// no match.
    /// </summary>
    private static ItemDrop.ItemData FindCallItem(Humanoid humanoid)
    {
        var inv = humanoid.GetInventory();
        if (inv == null) return null;
        foreach (var item in inv.GetAllItems())
        {
            if (item?.m_shared == null) continue;
            var attack = s_attackField?.GetValue(item.m_shared) as Attack;
            if (attack != null && s_animField?.GetValue(attack) as string == "attack_call")
                return item;
            var secAttack = s_secAttackField?.GetValue(item.m_shared) as Attack;
            if (secAttack != null && s_animField?.GetValue(secAttack) as string == "attack_call")
                return item;
        }
        return null;
    }

    // 클론은 Instantiate + DontDestroyOnLoad + 비활성화만으로 만든다.
    private static ItemDrop.ItemData.SharedData CloneCallShared(GameObject weaponPrefab)
    {
        // The prefab is deactivated around Instantiate so the clone starts inactive and its
        // components do not wake, then the prefab's own active state is restored.
        if (weaponPrefab == null) return null;
        bool prev = weaponPrefab.activeSelf;
        weaponPrefab.SetActive(false);
        var clone = UnityEngine.Object.Instantiate(weaponPrefab);
        weaponPrefab.SetActive(prev);
        clone.name = weaponPrefab.name + "_ShadowTickForcedCall";
        // Kept across scene loads because the cloned shared data is reused for the whole session.
        UnityEngine.Object.DontDestroyOnLoad(clone);
        clone.SetActive(false);

        // Unity's Instantiate copies serialized data, so the edits below land on the clone's
        // shared data, not the prefab's.
        var shared = clone.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (shared == null)
        {
            Plugin.Log.LogWarning($"[그림자진드기:강제포효] '{weaponPrefab.name}' SharedData 클론 실패.");
            return null;
        }

        // Both attacks are marked, so IsClonedCall recognizes whichever one the AI starts.
        var primaryAttack = s_attackField?.GetValue(shared) as Attack;
        if (primaryAttack != null) s_raiseSkillField?.SetValue(primaryAttack, MarkerValue);
        var secondaryAttack = s_secAttackField?.GetValue(shared) as Attack;
        if (secondaryAttack != null) s_raiseSkillField?.SetValue(secondaryAttack, MarkerValue);

        // HP 조건·던전/안개 조건을 강제 발동 클론에서만 전부 해제한다.
        Plugin.Log.LogInfo(
            $"[그림자진드기:강제포효] SeekerQueen_Call 실측 AI 사용 조건 — " +
            $"m_aiInDungeonOnly={shared.m_aiInDungeonOnly}, m_aiInMistOnly={shared.m_aiInMistOnly}, " +
            $"m_aiMinHealthPercentage={shared.m_aiMinHealthPercentage:F2}, " +
            $"m_aiMaxHealthPercentage={shared.m_aiMaxHealthPercentage:F2} — 강제 발동 클론에서만 전부 해제.");
        // A 0 to 1 health range admits any health value, and the dungeon and mist flags no longer
        // restrict use.
        shared.m_aiInDungeonOnly = false;
        shared.m_aiInMistOnly = false;
        shared.m_aiMinHealthPercentage = 0f;
        shared.m_aiMaxHealthPercentage = 1f;

        return shared;
    }

    /// <summary>
    /// Forgets both the pending attempt and the cooldown, so the next TryForceRoar for this
    /// instance is not blocked by either.
    /// </summary>
    internal static void ClearState(Character queen)
    {
        int id = queen.gameObject.GetInstanceID();
        s_pending.Remove(id);
        s_lastAttemptTime.Remove(id);
    }
}

/// <summary>
/// Runs after each damage RPC and reports health brackets the SeekerQueen has newly dropped
/// through.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class QueenShadowTickBracketPatch
{
    [HarmonyPostfix]
    public static void Postfix(Character __instance)
    {
        try
        {
            if (!QueenShadowTickConfig.Enabled.Value) return;
            if (Utils.GetPrefabName(__instance.gameObject) != "SeekerQueen") return;
            // Only the owner instance processes damage, so each bracket is counted on one machine.
            if (!__instance.IsOwner() || __instance.IsDead()) return;

            float max = __instance.GetMaxHealth();
            if (max <= 0f) return;
            // Health as a percentage, for example 730 of 1000 gives 73.
            float pct = (__instance.GetHealth() / max) * 100f;

            // Clamped to at least 1 so the loop always terminates. Example: size 25 gives
            // thresholds 90, 65, 40 and 15; at 73 percent, only 90 qualifies.
            float size = Mathf.Max(1f, QueenShadowTickConfig.BracketSize.Value);
            var crossed = new List<int>();
            for (float b = 90f; b >= size; b -= size)
            {
                int threshold = Mathf.RoundToInt(b);
                if (pct > threshold) continue;
                // Only thresholds that AddCrossedBracket accepts are collected, so one hit
                // crossing several brackets yields all of them in one request.
                if (!QueenShadowTickState.AddCrossedBracket(__instance, threshold)) continue;
                crossed.Add(threshold);
            }
            if (crossed.Count == 0) return;

            Plugin.Log.LogInfo($"[그림자진드기] 체력 구간 돌파 — [{string.Join(",", crossed)}]% (현재 {pct:F1}%).");
            QueenShadowTickSummon.RequestBroodSpawn(__instance, crossed);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] {nameof(QueenShadowTickBracketPatch)}.{nameof(Postfix)} — {ex}");
        }
    }
}
