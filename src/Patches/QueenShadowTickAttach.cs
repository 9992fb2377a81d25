using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace bossadd.Patches
{
// =====================================================================
//  1) QueenShadowTickAttach:
//     부착 감지(Attack.TryAttach)와 추적(강제 이동), 주기적 고정 피해를 담당합니다.
// =====================================================================
internal static class QueenShadowTickAttach
{
    // 공격 수신 횟수를 기록하는 ZDO 키
    internal const string K_HitCount = "bossadd_shadowtick_hitcount";
    /// <summary>
    /// All times are Time.time seconds.
    /// </summary>
    private sealed class AttachState
    {
        public Character Target;
        public float StartTime;
        public float LastDamageTime;
        public float LastDodgeCheck;
    }

    /// <summary>
    /// Keyed by tick. Holds only ticks whose TryAttach postfix ran on this peer.
    /// </summary>
    private static readonly Dictionary<Character, AttachState> s_attached = new Dictionary<Character, AttachState>();
    private static readonly FieldInfo s_attackCharacterField = AccessTools.Field(typeof(Attack), "m_character");

    // 이 패치가 Character.Damage로 직접 주는 고정 피해만 등록해 두는 집합입니다.
    // 등록된 공격은 QueenShadowTickOwnAttackNullifyPatch에서 중화되지 않습니다.
    internal static readonly HashSet<HitData> s_legitimateFixedDamageHits = new HashSet<HitData>();
    private const float DodgeCheckInterval = 0.2f; // 회피 체크 주기

    public static bool IsAttached(Character tick) => s_attached.ContainsKey(tick);

    // ------------------------------------------------------------------
    //  강제 사망 RPC: 진드기의 소유자가 아니면 소유자에게 처치를 요청합니다.
    // ------------------------------------------------------------------
    private const string RpcForceKill = "bossadd_shadowtick_forcekill";
    private static bool s_forceKillRpcRegistered;

    internal static void RegisterForceKillRpc()
    {
        // The flag is cleared on ZNetScene.OnDestroy, so registration repeats for the next
        // ZRoutedRpc instance.
        if (s_forceKillRpcRegistered || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<ZDOID>(RpcForceKill, (long _, ZDOID tickId) =>
        {
            try { MarkDyingAndKill(QueenHiveState.ResolveByZdoid(tickId)); }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickAttach RpcForceKill 핸들러 — {e}"); }
        });
        s_forceKillRpcRegistered = true;
    }

    internal static void ResetForceKillRpcForSceneUnload() => s_forceKillRpcRegistered = false;

    // 처치 확정 함수입니다. 소유자면 직접 처치하고, 아니면 소유자에게 RPC로 처치를 요청합니다.
    internal static void ForceKill(Character tick)
    {
        if (tick == null || tick.IsDead()) return;
        // Only the owner marks the ZDO and applies damage. Other peers route the request to the
        // owner.
        if (tick.IsOwner())
        {
            MarkDyingAndKill(tick);
            return;
        }
        ZDO zdo = tick.GetComponent<ZNetView>()?.GetZDO();
        long owner = zdo?.GetOwner() ?? 0L;
        // With no owner or no RPC instance, the request is dropped and the tick lives on.
        if (owner == 0L || ZRoutedRpc.instance == null) return;
        // Lazy registration covers calls made before the Awake hooks could register. If
        // registration still fails, nothing is sent.
        if (!s_forceKillRpcRegistered) RegisterForceKillRpc();
        if (!s_forceKillRpcRegistered) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcForceKill, tick.GetZDOID());
    }

    // 사망(dying) 표식을 먼저 세운 뒤 강제 피해를 적용합니다.
    // 표식이 선행되는 이유 참고: QueenShadowTickIncomingPatch.Postfix
    private static void MarkDyingAndKill(Character tick)
    {
        if (tick == null || tick.IsDead()) return;
        ZDO zdo = tick.GetComponent<ZNetView>()?.GetZDO();
        // 표식과 피해는 반드시 그 캐릭터 ZDO를 조작하는 컨텍스트에서 실행해야 함
        zdo?.Set(QueenShadowTickIncomingPatch.K_Dying, true);
        // With K_Dying already set, the ApplyDamage postfix returns early, so this lethal hit is
        // not counted and health is not reset to the per-hit fraction.
        tick.Damage(new HitData(1e10f));
    }

    /// <summary>
    /// Runs every attached tick in turn. Ticks are detached on death, target death, timeout or
    /// dodge. Otherwise each tick is snapped beside its target, and fixed damage starts when the
    /// interval has passed.
    /// </summary>
    public static void Tick()
    {
        if (s_attached.Count == 0) return;
        List<Character> toRemove = null;

        // Floors guard against zero or negative config values. The 0.05 s floor allows at most 20
        // fixed hits per second per tick.
        float damageInterval = Mathf.Max(0.05f, QueenShadowTickConfig.DamageInterval.Value);
        float maxAttachTime = Mathf.Max(0.1f, QueenShadowTickConfig.MaxAttachTime.Value);
        float now = Time.time;

        // Entries are collected in toRemove and removed after the loop, because the dictionary
        // cannot be modified while it is being enumerated.
        foreach (KeyValuePair<Character, AttachState> pair in s_attached)
        {
            Character tick = pair.Key;
            AttachState state = pair.Value;

            if (tick == null || tick.IsDead())
            {
                (toRemove ?? (toRemove = new List<Character>())).Add(tick);
                continue;
            }

            Character target = state.Target;
            if (target == null || target.IsDead())
            {
                (toRemove ?? (toRemove = new List<Character>())).Add(tick);
                continue;
            }

            if (now - state.StartTime > maxAttachTime)
            {
                DevLog.Info("[그림자진드기] 최대 부착 시간 초과 — 해제.");
                (toRemove ?? (toRemove = new List<Character>())).Add(tick);
                continue;
            }

            // The target's dodge state is sampled every 0.2 s. A roll caught in a sample detaches
            // the tick.
            if (now - state.LastDodgeCheck > DodgeCheckInterval)
            {
                state.LastDodgeCheck = now;
                if (target.IsDodgeInvincible())
                {
                    DevLog.Info("[그림자진드기] 대상 구르기 회피 — 부착 해제.");
                    (toRemove ?? (toRemove = new List<Character>())).Add(tick);
                    continue;
                }
            }

            // Horizontal direction from target to tick. If the two coincide, forward is used,
            // because a zero vector would stay zero after Normalize and give LookRotation a zero
            // vector.
            Vector3 tp = tick.transform.position - target.transform.position;
            tp.y = 0f;
            if (tp.sqrMagnitude < 0.0001f) tp = Vector3.forward;
            tp.Normalize();

            // 캡슐 단면이 맞닿는 거리에 진드기를 붙입니다.
            float overlapDist = target.GetRadius() + tick.GetRadius();
            Vector3 newPos = target.GetCenterPoint() + tp * overlapDist;
            // Keeps the tick from being placed below the target's feet.
            newPos.y = Mathf.Max(newPos.y, target.transform.position.y);
            tick.transform.position = newPos;
            // Turns the tick to face the target.
            tick.transform.rotation = Quaternion.LookRotation(-tp);

            Rigidbody rb = tick.GetComponent<Rigidbody>();
            // Clears velocity so physics does not carry the tick away between position writes.
            if (rb != null) rb.velocity = Vector3.zero;

            // 표준 피해 패킷으로 고정 피해 — 막기/회피 불가.
            if (now - state.LastDamageTime >= damageInterval)
            {
                // The timer restarts when damage is sent. Because attach sets it to the attach
                // time, the first damage comes one interval after attaching.
                state.LastDamageTime = now;
                Plugin.Instance.StartCoroutine(ApplyFixedDamageRoutine(tick, target));
            }
        }

        if (toRemove != null)
            foreach (Character t in toRemove)
                s_attached.Remove(t);
    }

    private static IEnumerator ApplyFixedDamageRoutine(Character tick, Character target)
    {
        // A configured damage of zero or less turns fixed damage off.
        float amount = Mathf.Max(0f, QueenShadowTickConfig.FixedDamage.Value);
        if (amount <= 0f) yield break;

        if (!TrySendFixedDamage(tick, target, amount, out float healthBefore, out ZDOID queenId)) yield break;

        // 실제 체력 감소는 다음 프레임에서 시작 HP와 비교해 측정합니다.
        yield return null;
        // A player owned by another peer takes the hit on that peer, and its health reaches this
        // peer with a later ZDO sync. The reading waits for it, at most until the next hit is due.
        float deadline = Time.time + Mathf.Max(0.05f, QueenShadowTickConfig.DamageInterval.Value);
        while (target != null && !target.IsOwner() && target.GetHealth() >= healthBefore && Time.time < deadline)
            yield return null;
        FinishFixedDamage(tick, target, healthBefore, queenId);
    }

    private static bool TrySendFixedDamage(
        Character tick, Character target, float amount,
        out float healthBefore, out ZDOID queenId)
    {
        healthBefore = 0f;
        queenId = ZDOID.None;
        try
        {
            // Captured before Damage so the next-frame reading can show what was actually lost.
            healthBefore = target.GetHealth();
            queenId = QueenShadowTickState.GetTickOwnerQueen(tick);

            HitData hit = new HitData();
            hit.m_damage.m_damage = amount;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_pushForce = 0f;
            hit.m_point = target.transform.position;
            hit.m_dir = (target.transform.position - tick.transform.position).normalized;
            hit.SetAttacker(tick);
            // Registered right before Damage so the nullify prefix lets this hit through. The set
            // matches by reference to this HitData object.
            s_legitimateFixedDamageHits.Add(hit);
            target.Damage(hit);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickAttach.TrySendFixedDamage — {e}");
            return false;
        }
    }

    private static void FinishFixedDamage(
        Character tick, Character target, float healthBefore, ZDOID queenId)
    {
        try
        {
            // The queen is healed only for damage dealt to a Player, and only when the tick
            // carries a queen id.
            if (target == null) return;
            bool tickAlive = tick != null && !tick.IsDead();
            float healthAfter = target.GetHealth();
            // Clamped at 0 so healing that lands in the same frame never counts as negative
            // damage.
            float actualDamageDealt = Mathf.Max(0f, healthBefore - healthAfter);
            DevLog.Info(
                $"[그림자진드기] 고정 피해 — 대상={target.GetHoverName()}, 체력 {healthBefore:F0}→{healthAfter:F0}" +
                $"(실제 {actualDamageDealt:F0}, 다음 프레임 측정값), 진드기 생존={tickAlive}.");
            // 플레이어에게 실제로 준 피해가 있을 때만 소속 퀸의 회복을 요청합니다.
            if (actualDamageDealt > 0f && target is Player && !queenId.IsNone())
                QueenShadowTickHeal.RequestHeal(queenId, actualDamageDealt);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickAttach.FinishFixedDamage — {e}");
        }
    }

    // 부착 상태가 씬을 넘어가며 남지 않도록 씬 전환 때 비웁니다
    internal static void ResetForSceneUnload() => s_attached.Clear();

    // ------------------------------------------------------------------
    //  부착 감지 패치
    //  플레이어에게 부착된 경우에만 커스텀 추적을 시작합니다.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(Attack), "TryAttach")]
    internal static class TryAttachDetectPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Attack __instance, Character hitCharacter, bool __result)
        {
            try
            {
                // Custom tracking starts only when vanilla TryAttach succeeded.
                if (!__result || !QueenShadowTickConfig.Enabled.Value) return;
                Character attacker = s_attackCharacterField?.GetValue(__instance) as Character;
                if (attacker == null || Utils.GetPrefabName(attacker.gameObject) != QueenShadowTickPrefab.PrefabName) return;

                if (!(hitCharacter is Player))
                {
                    DevLog.Info("[그림자진드기] 플레이어가 아닌 대상(" + hitCharacter?.GetHoverName() + ")에 바닐라 부착 — 커스텀 추적 생략.");
                    return;
                }

                // The indexer overwrites any earlier state for the same tick, restarting all
                // timers.
                s_attached[attacker] = new AttachState
                {
                    Target = hitCharacter,
                    StartTime = Time.time,
                    LastDamageTime = Time.time,
                    LastDodgeCheck = Time.time
                };
                DevLog.Info("[그림자진드기] 부착 시작 — 대상=" + hitCharacter.GetHoverName() + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickAttach.TryAttachDetectPatch.Postfix — {e}");
            }
        }
    }

    // ------------------------------------------------------------------
    //  진드기가 플레이어 이외의 적을 쫓지 않도록 함
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class TargetPlayerOnlyPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character a, Character b, ref bool __result)
        {
            try
            {
                if (!__result || a == null) return;
                if (!QueenShadowTickConfig.Enabled.Value) return;
                if (Utils.GetPrefabName(a.gameObject) != QueenShadowTickPrefab.PrefabName) return;
                if (b is Player) return;  // 플레이어만 대상으로
                // Only for this prefab as the attacker a: any non-player b is reported as not an
                // enemy.
                __result = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickAttach.TargetPlayerOnlyPatch.Postfix — {e}");
            }
        }
    }
}

// =====================================================================
//  2) 진드기가 가한 피해 중, 이 패치가 등록한 고정 피해(s_legitimateFixedDamageHits)를
//  제외한 모든 피해를 0으로 중화하고 밀림도 무력화합니다.
// =====================================================================
[HarmonyPatch(typeof(Character), "Damage")]
internal static class QueenShadowTickOwnAttackNullifyPatch
{
    [HarmonyPrefix]
    public static void Prefix(HitData hit)
    {
        try
        {
            if (hit == null) return;
            // 이 패치가 의도적으로 가한 공격이면 건드리지 않음
            if (QueenShadowTickAttach.s_legitimateFixedDamageHits.Remove(hit)) return;
            // The registration check above must stay before this attacker test: the fixed hit
            // names the tick as attacker and would otherwise be zeroed here. Remove also consumes
            // the entry, so one HitData object is let through only once.
            if (!hit.HaveAttacker()) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || Utils.GetPrefabName(attacker.gameObject) != QueenShadowTickPrefab.PrefabName) return;

            // default zeroes every damage type at once.
            hit.m_damage = default;   // 모든 타입 피해 0
            hit.m_pushForce = 0f;     // 밀림 무력화
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickOwnAttackNullifyPatch.Prefix — {e}");
        }
    }
}

// =====================================================================
//  3) 진드기가 받는 피해: 밀림 무력화와 정해진 횟수 타격 시 처치
// =====================================================================
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class QueenShadowTickIncomingPatch
{
    private const string K_DirectHitCount = "bossadd_shadowtick_hitcount_direct";
    private const string K_DotHitCount = "bossadd_shadowtick_hitcount_dot";
    internal const string K_Dying = "bossadd_shadowtick_dying";

    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null) return;
            if (Utils.GetPrefabName(__instance.gameObject) != QueenShadowTickPrefab.PrefabName) return;
            // Runs on every hit the tick takes, before ApplyDamage uses the push force.
            hit.m_pushForce = 0f;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickIncomingPatch.Prefix — {e}");
        }
    }

    [HarmonyPostfix]
    public static void Postfix(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null || __instance.IsDead()) return;
            if (Utils.GetPrefabName(__instance.gameObject) != QueenShadowTickPrefab.PrefabName) return;
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            if (zdo.GetBool(K_Dying, false)) return;   // 강제 사망 경로 진행 중 재진입 방지

            float totalDamage = hit.GetTotalDamage();
            // Hits of 0.1 or less, such as ones zeroed by the nullify prefix or fully resisted, do
            // not count toward hitsToDie.
            if (totalDamage <= 0.1f) return;

            bool direct = hit.HaveAttacker();
            // 공격자가 있는 직접 피해와 공격자가 없는 지속 피해를 각각 별도 ZDO 키로 세어 합산합니다.
            int directHits = zdo.GetInt(K_DirectHitCount, 0) + (direct ? 1 : 0);
            int dotHits = zdo.GetInt(K_DotHitCount, 0) + (direct ? 0 : 1);
            if (direct) zdo.Set(K_DirectHitCount, directHits);
            else zdo.Set(K_DotHitCount, dotHits);
            int hitCount = directHits + dotHits;

            int hitsToDie = Mathf.Max(1, QueenShadowTickConfig.HitsToDie.Value);
            if (hitCount < hitsToDie)
            {
                // 남은 체력을 남은 타격 수의 비율로 맞추고, 1로 하한을 둡니다.
                float maxHealthBefore = __instance.GetMaxHealth();
                // maxHealthBefore is a float, so the product is float and does not truncate. With
                // max 100 and hitsToDie 4: after hit 1 keep 75, after hit 3 keep 25. The floor of
                // 1 keeps the tick alive until the final counted hit.
                float keepHealth = maxHealthBefore * (hitsToDie - hitCount) / hitsToDie;
                __instance.SetHealth(Mathf.Max(keepHealth, 1f));
                return;
            }

            // 처치 — dying 표식을 세워 재진입을 막고 다음 프레임에 죽입니다.
            zdo.Set(K_Dying, true);
            DevLog.Info($"[그림자진드기] 처치 — {hitCount}/{hitsToDie}회(직접 {directHits}, 지속피해 {dotHits}), 마지막 피해 {totalDamage:F1}.");
            Plugin.Instance.StartCoroutine(KillNextFrame(__instance));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenShadowTickIncomingPatch.Postfix — {e}");
        }
    }

    /// <summary>
    /// Defers ForceKill to the next frame; see the Postfix above.
    /// </summary>
    private static IEnumerator KillNextFrame(Character tick)
    {
        yield return null;
        QueenShadowTickAttach.ForceKill(tick);
    }
}

// =====================================================================
//  4) 퀸 ZDO의 그림자진드기 상태와 회복
// =====================================================================
/// <summary>
/// 퀸 ZDO의 그림자진드기 교차 상태 목록을 조작합니다.
/// </summary>
internal static class QueenShadowTickState
{
    private const string K_CrossedBrackets = "bossadd_queen_shadowtick_crossed";
    private const string K_TickOwnerQueen = "bossadd_queen_shadowtick_owner";
    private const string K_TickBracket = "bossadd_queen_shadowtick_bracket";

    /// <summary>
    /// 퀸 ZDO에 기록된 bracket 목록을 읽습니다.
    /// </summary>
    /// <param name="queen">퀸 캐릭터</param>
    /// <returns>기록된 bracket 목록</returns>
    public static List<int> GetCrossedBrackets(Character queen)
    {
        ZDO zdo = queen?.GetComponent<ZNetView>()?.GetZDO();
        // An empty string gives an empty list. Unparseable or negative entries are dropped, so
        // "90,70,x" gives [90, 70].
        string raw = zdo?.GetString(K_CrossedBrackets, "") ?? "";
        if (string.IsNullOrEmpty(raw)) return new List<int>();
        return raw.Split(',')
                  .Select(s => int.TryParse(s, System.Globalization.NumberStyles.Integer,
                                            System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : -1)
                  .Where(v => v >= 0)
                  .ToList();
    }

    /// <summary>
    /// bracket이 기록되지 않은 경우에만 추가하고 ZDO에 반영합니다.
    /// </summary>
    /// <param name="queen">퀸 캐릭터</param>
    /// <param name="bracket">기록할 bracket</param>
    /// <returns>새로 기록되었는지 여부</returns>
    public static bool AddCrossedBracket(Character queen, int bracket)
    {
        ZDO zdo = queen?.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return false;
        List<int> crossed = GetCrossedBrackets(queen);
        // Duplicates are rejected. A new entry is written and pushed with ForceSendZDO so other
        // peers see it without waiting.
        if (crossed.Contains(bracket)) return false;
        crossed.Add(bracket);
        zdo.Set(K_CrossedBrackets, string.Join(",", crossed));
        ZDOMan.instance?.ForceSendZDO(queen.GetZDOID());
        return true;
    }

    /// <summary>
    /// 기록된 bracket 중 최저값(=회복 상한 산정의 기준).
    /// 기록이 없으면 100을 반환합니다.
    /// </summary>
    /// <param name="queen">퀸 캐릭터</param>
    /// <returns>기록이 없으면 100, 그 외 최저 bracket 숫자</returns>
    public static int GetLowestBracket(Character queen)
    {
        List<int> crossed = GetCrossedBrackets(queen);
        // With no record, 100 is returned, so the ceiling is always 100.
        return crossed.Count > 0 ? crossed.Min() : 100;
    }

    /// <summary>
    /// 기록된 bracket 목록을 비웁니다.
    /// </summary>
    /// <param name="queen">퀸 캐릭터</param>
    public static void ClearCrossedBrackets(Character queen)
    {
        ZDO zdo = queen?.GetComponent<ZNetView>()?.GetZDO();
        zdo?.Set(K_CrossedBrackets, "");
    }

    /// <summary>
    /// 소환한 그림자진드기의 ZDO에 bracket과 소속 퀸(queenId)을 기록합니다.
    /// </summary>
    public static void MarkTick(GameObject tickObj, ZDOID queenId, int bracket)
    {
        ZDO zdo = tickObj?.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        zdo.Set(K_TickOwnerQueen, queenId);
        zdo.Set(K_TickBracket, bracket);
    }

    /// <summary>
    /// 그림자진드기가 소속된 퀸의 ZDOID 확인 함수
    /// </summary>
    /// <param name="tick">진드기</param>
    /// <returns>진드기가 소속된 퀸의 ZDOID</returns>
    public static ZDOID GetTickOwnerQueen(Character tick)
    {
        ZDO zdo = tick?.GetComponent<ZNetView>()?.GetZDO();
        return zdo?.GetZDOID(K_TickOwnerQueen) ?? ZDOID.None;
    }

    /// <summary>
    /// 그림자진드기가 소속한 bracket 확인 함수
    /// </summary>
    /// <param name="tick">진드기</param>
    /// <returns>진드기가 소속한 bracket, 없으면 -1</returns>
    public static int GetTickBracket(Character tick)
    {
        ZDO zdo = tick?.GetComponent<ZNetView>()?.GetZDO();
        return zdo?.GetInt(K_TickBracket, -1) ?? -1;
    }

    /// <summary>
    /// 이 퀸 소속의 살아있는 그림자진드기 중 서로 다른 bracket의 개수를 셉니다. 같은 bracket은 1로 셉니다.
    /// </summary>
    public static int CountAliveBroods(ZDOID queenId)
    {
        var distinctBrackets = new HashSet<int>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsPlayer()) continue;
            if (Utils.GetPrefabName(c.gameObject) != QueenShadowTickPrefab.PrefabName) continue;
            if (GetTickOwnerQueen(c) != queenId) continue;
            int bracket = GetTickBracket(c);
            // Ticks with no recorded bracket (-1) are not counted. Several ticks sharing a bracket
            // count once.
            if (bracket >= 0) distinctBrackets.Add(bracket);
        }
        return distinctBrackets.Count;
    }

    /// <summary>
    /// 이 퀸 소속의 살아있는 그림자진드기 개체 전체 목록.
    /// </summary>
    public static List<Character> FindAliveTicksOf(ZDOID queenId)
    {
        var ticks = new List<Character>();
        // Iterates a copy, so changes to the character list do not affect this loop.
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c.IsDead() || c.IsPlayer()) continue;
            if (Utils.GetPrefabName(c.gameObject) != QueenShadowTickPrefab.PrefabName) continue;
            if (GetTickOwnerQueen(c) != queenId) continue;
            ticks.Add(c);
        }
        return ticks;
    }

    /// <summary>
    /// 이 순간 퀸에 허용되는 최대 회복 상한(%HP)을 계산합니다.
    /// cap = min(100, lowest + aliveBroods * BracketSize)
    /// </summary>
    public static float ComputeHealCeilingPercent(Character queen)
    {
        int lowest = GetLowestBracket(queen);
        int broods = CountAliveBroods(queen.GetZDOID());
        float bracketSize = Mathf.Max(1f, QueenShadowTickConfig.BracketSize.Value);
        // With lowest 70, 2 live broods and BracketSize 10, the ceiling is 90%. With 4 broods,
        // min(100, 110) gives 100. BracketSize is floored at 1.
        return Mathf.Min(100f, lowest + broods * bracketSize);
    }
}

/// <summary>
/// 진드기가 플레이어에게 준 실제 피해량에 비례해 퀸을 회복시킵니다. 회복 상한을 넘지 않습니다.
/// </summary>
internal static class QueenShadowTickHeal
{
    private const string Rpc = "BossAdd_QueenShadowTickHeal";
    private static bool s_rpcRegistered;

    internal static void RegisterRpc()
    {
        if (s_rpcRegistered || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<ZDOID, float>(Rpc, OnHealRequestRpc);
        s_rpcRegistered = true;
    }
    internal static void ResetForSceneUnload() { s_rpcRegistered = false; }

    public static void RequestHeal(ZDOID queenId, float actualDamageDealt)
    {
        // The queen's ZDO must be known on this peer to find its owner. Otherwise the heal is
        // dropped.
        if (ZRoutedRpc.instance == null || actualDamageDealt <= 0f) return;
        if (!s_rpcRegistered) RegisterRpc();
        if (!s_rpcRegistered) return;
        ZDO zdo = ZDOMan.instance?.GetZDO(queenId);
        long owner = zdo?.GetOwner() ?? 0L;
        if (owner == 0L) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, Rpc, queenId, actualDamageDealt);
    }

    // 퀸 소유자에서 실행
    private static void OnHealRequestRpc(long sender, ZDOID queenId, float actualDamageDealt)
    {
        Character queen = QueenHiveState.ResolveByZdoid(queenId);
        if (queen == null || queen.IsDead()) return;

        // 회복은 퀸 소유자에서만 실행합니다
        if (!queen.IsOwner()) return;

        float maxHealth = queen.GetMaxHealth();
        if (maxHealth <= 0f) return;
        float ceilPercent = QueenShadowTickState.ComputeHealCeilingPercent(queen);
        float beforePercent = queen.GetHealth() / maxHealth * 100f;
        float healScale = Mathf.Max(0f, QueenShadowTickConfig.HealMultiplier.Value);

        // 퀸이 이미 상한 이상이면 회복하지 않습니다.
        if (beforePercent >= ceilPercent)
        {
            DevLog.Info($"[그림자진드기] 퀸 회복 — 상한({ceilPercent:F0}%)에 막혀 회복 없음(실제 피해 {actualDamageDealt:F1} × {healScale:F1}배, 현재 {beforePercent:F1}%).");
            return;
        }

        // A multiplier of 0 gives no heal. Damage 20 × 1.5 gives 30; a queen at 500/1000 with a
        // 52% ceiling is capped at 520, so the actual heal is 20.
        float heal = actualDamageDealt * healScale;
        if (heal <= 0f) return;

        // 최종 체력은 회복 상한을 넘기지 않습니다.
        float ceilAbsolute = maxHealth * ceilPercent / 100f;
        float newHealth = Mathf.Min(queen.GetHealth() + heal, ceilAbsolute);
        float actualHeal = newHealth - queen.GetHealth();
        if (actualHeal <= 0f) return;

        queen.SetHealth(newHealth);
        float afterPercent = newHealth / maxHealth * 100f;
        DevLog.Info($"[그림자진드기] 퀸 회복 +{actualHeal:F0}(실제 피해 {actualDamageDealt:F1} × {healScale:F1}), " +
                    $"상한 {ceilPercent:F0}%, 회복 후 {afterPercent:F1}%.");
    }
}

/// <summary>
/// Registration is tried from both ZNet.Awake and ZNetScene.Awake. The first call made once
/// ZRoutedRpc.instance exists registers, and the flag turns later calls into no-ops.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class QueenShadowTickAttach_ZNetPatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { QueenShadowTickAttach.RegisterForceKillRpc(); }
        catch { /* 등록 실패는 무시 */ }
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class QueenShadowTickAttach_ZNetScenePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { QueenShadowTickAttach.RegisterForceKillRpc(); }
        catch { /* 등록 실패는 무시 */ }
    }
}

/// <summary>
/// Clears the flag so the next scene registers again.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenShadowTickAttach_ZNetScene_OnDestroy_Patch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { QueenShadowTickAttach.ResetForceKillRpcForSceneUnload(); }
        catch { /* 씬 종료 처리 실패는 무시 */ }
    }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class QueenShadowTickHeal_ZNetPatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { QueenShadowTickHeal.RegisterRpc(); }
        catch { /* 등록 실패는 무시 */ }
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class QueenShadowTickHeal_ZNetScenePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { QueenShadowTickHeal.RegisterRpc(); }
        catch { /* 등록 실패는 무시 */ }
    }
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenShadowTickHeal_OnDestroyPatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try { QueenShadowTickHeal.ResetForSceneUnload(); }
        catch { /* 씬 종료 처리 실패는 무시 */ }
    }
}
} // namespace bossadd.Patches
