/*
 * Builds a shock debuff by cloning the "Tared" status effect and giving it the "Lightning"
 * visuals, keeps that debuff on hits the player blocks, and runs two dragon attacks. The air
 * breath starts when a dragon's projectile is set up: FireBreath checks several conditions and
 * stores a Session, and each Tick call advances all sessions through TickSessions and DoTickHit
 * until a session ends. The fear attack records player positions in OnFear, waits FearDelay in a
 * coroutine, then spawns VFX and calls StrikeArea. StrikeArea and the block patch share the static
 * clone in DragonFearShockStatusEffectSetup.Instance. Until that clone exists, strikes carry no
 * status effect and the block patch does nothing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// 원본 상태이상 'Tared'를 복제하고 'Lightning'의 아이콘/이펙트/메시지를 이식한 감전 상태이상을 ObjectDB에 등록합니다.
/// </summary>
[HarmonyPatch]
internal static class DragonFearShockStatusEffectSetup
{
    /// <summary>
    /// The clone takes its stats from this effect. Both names are looked up by their stable string
    /// hash, not by object name.
    /// </summary>
    private const string SourceEffectName = "Tared";
    private const string VisualSourceEffectName = "Lightning";

    /// <summary>
    /// AccessTools.Field returns null if the field is not found. Both uses check for null, so a
    /// missing field only skips the hash reset or the slow setup.
    /// </summary>
    private static readonly System.Reflection.FieldInfo s_nameHashField =
        AccessTools.Field(typeof(StatusEffect), "m_nameHash");
    private static readonly System.Reflection.FieldInfo s_speedModifierField =
        AccessTools.Field(typeof(SE_Stats), "m_speedModifier");

    /// <summary>
    /// Set once, on the first successful build. The clone is static and DontDestroyOnLoad, so later
    /// ObjectDB instances only get this same object added again.
    /// </summary>
    internal static StatusEffect Instance { get; private set; }

    /// <summary>
    /// Both targets are patched so the clone reaches a newly awoken ObjectDB and also one whose
    /// contents were replaced by CopyOtherDB.
    /// </summary>
    [HarmonyTargetMethods]
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), "Awake");
        yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
    }

    [HarmonyPostfix]
    public static void Postfix(ObjectDB __instance)
    {
        // While this is disabled, no clone is made, so Instance stays null and the strike and
        // block code skip the shock.
        if (!ModerConfig.FearEnabled.Value) return;

        // Once the clone exists it is never rebuilt, so changes to the duration or slow config
        // made later are not picked up here.
        if (Instance != null)
        {
            // 이미 만든 복제본이 리스트에서 빠졌으면 다시 등록합니다.
            if (!__instance.m_StatusEffects.Contains(Instance))
            {
                __instance.m_StatusEffects.Add(Instance);
                DevLog.Info(
                    $"[Dragon:감전] '{Instance.m_name}' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함 (CopyOtherDB의 리스트 교체로 추정)");
            }
            return;
        }

        StatusEffect source = __instance.GetStatusEffect(SourceEffectName.GetStableHashCode());
        if (source == null)
        {
            // When ZNetScene is absent this returns without a warning. Instance is still null, so
            // a later Awake or CopyOtherDB call tries again.
            if (ZNetScene.instance == null) return;
            Plugin.Log.LogWarning("[Dragon:감전] 원본 상태이상 'Tared' 을 찾을 수 없음 — 감전 이동저하 비활성화");
            return;
        }

        // Instantiate makes a separate ScriptableObject, so the edits below leave the original
        // "Tared" entry unchanged.
        StatusEffect clone = UnityEngine.Object.Instantiate(source);
        clone.name = "DragonFearShock";
        UnityEngine.Object.DontDestroyOnLoad(clone);
        // Clears the m_nameHash copied from the source. The clone's NameHash() is the value that
        // StrikeArea writes into hits and that both patches compare against.
        s_nameHashField?.SetValue(clone, 0);
        clone.m_name = "Shocked";
        // The duration in seconds comes from config once, when the clone is built.
        clone.m_ttl = ModerConfig.FearShockDuration.Value;

        float appliedSlow = 0f;
        if (clone is SE_Stats stats && s_speedModifierField != null)
        {
            // Example: a config of 30 stores -0.3, 150 is clamped to 100 and stores -1.0, and a
            // negative value stores 0.
            float slowPercent = Mathf.Clamp(ModerConfig.FearShockSlowPercent.Value, 0f, 100f);
            s_speedModifierField.SetValue(stats, -(slowPercent / 100f));
            // The stored value is read back so the log shows what is really stored. For -0.3 the
            // log prints "30%" through -appliedSlow:P0.
            appliedSlow = (float)(s_speedModifierField.GetValue(stats) ?? 0f);
        }
        else
        {
            Plugin.Log.LogWarning(
                $"[Dragon:감전] SE_Stats 타입 캐스트 실패 또는 m_speedModifier 리플렉션 필드 못 찾음 (clone 실제 타입={clone.GetType().Name}) — 이동속도 저하 설정 자체가 적용되지 않음");
        }

        // If the visual source is missing, the clone keeps the icon, effects and messages of
        // "Tared", and only a warning is logged.
        StatusEffect visual = __instance.GetStatusEffect(VisualSourceEffectName.GetStableHashCode());
        if (visual != null)
        {
            clone.m_icon              = visual.m_icon;
            clone.m_startEffects      = visual.m_startEffects;
            clone.m_stopEffects       = visual.m_stopEffects;
            clone.m_startMessageType  = visual.m_startMessageType;
            clone.m_startMessage      = visual.m_startMessage;
            clone.m_stopMessageType   = visual.m_stopMessageType;
            clone.m_stopMessage       = visual.m_stopMessage;
            clone.m_repeatMessageType = visual.m_repeatMessageType;
            clone.m_repeatMessage     = visual.m_repeatMessage;
            clone.m_repeatInterval    = visual.m_repeatInterval;
        }
        else
        {
            Plugin.Log.LogWarning(
                "[Dragon:감전] 시각 소스 'Lightning' 을 찾을 수 없음 — 'Tared'의 원본 아이콘/이펙트/메시지를 그대로 사용");
        }

        // The clone is added to the list before Instance is set. The re-add branch above relies on
        // Instance pointing to an object that was already registered once.
        __instance.m_StatusEffects.Add(clone);
        Instance = clone;

        Plugin.Log.LogInfo(
            "[Dragon:감전] 'Tared' 복제(+'Lightning' 시각/메시지 이식) → " +
            $"'{clone.m_name}' 등록 완료 (hash={clone.NameHash()}, ttl={clone.m_ttl}s, " +
            $"설정값slow={ModerConfig.FearShockSlowPercent.Value}% 실제반영값={-appliedSlow:P0}, " +
            "icon=" + (clone.m_icon != null ? clone.m_icon.name : "없음") +
            ", startMessage=\"" + clone.m_startMessage + "\")");
    }
}

/// <summary>
/// 막기 처리 중 감전 상태이상의 `m_statusEffectHash`가 0으로 지워지지 않도록 보존하는 Prefix/Postfix.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class DragonFearShockBlockPreservePatch
{
    /// <summary>
    /// Harmony passes __state from the prefix to the postfix. This captures the hash before
    /// BlockAttack can change it.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(HitData hit, out int __state)
    {
        __state = hit.m_statusEffectHash;
    }

    [HarmonyPostfix]
    public static void Postfix(HitData hit, int __state)
    {
        StatusEffect instance = DragonFearShockStatusEffectSetup.Instance;
        // Only a cleared shock hash is restored. Other status effects that a block clears stay
        // cleared, and nothing happens while Instance is null.
        if (instance == null || __state != instance.NameHash()) return;

        // 막기 처리로 해시가 0이 되었으면 원래 값으로 복원합니다.
        if (hit.m_statusEffectHash == 0)
            hit.m_statusEffectHash = __state;
    }
}

/// <summary>
/// 드래곤의 투사체 발사(Projectile.Setup)를 감지해 공중 브레스 세션을 시작시키는 Harmony 패치.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
public static class DragonIceProjectileBreathTrigger
{
    /// <summary>
    /// This runs for every projectile the game sets up. The owner null check and the prefab name
    /// filter limit it to dragons.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Projectile __instance, Character owner)
    {
        if (owner == null) return;
        if (Utils.GetPrefabName(owner.gameObject) != "Dragon") return;

        // Several projectiles in one volley still start at most one session, because FireBreath
        // returns early while a session is active or the cooldown is running.
        ModerAirBreathHandler.FireBreath(owner);
    }
}

/// <summary>
/// 모더의 공중 브레스 - 비행 중 전방 부채꼴 범위에 일정 간격으로 냉기/타격 피해를 주는 다단히트 세션.
/// </summary>
internal static class ModerAirBreathHandler
{
    /// <summary>
    /// Sessions only advance when this is called. All timing inside them uses Time.time.
    /// </summary>
    public static void Tick()
    {
        BossPhaseMessageHandler.Tick();
        TickSessions();
    }

    // 드래곤별 진행 중인 다단히트 세션. Key=드래곤 InstanceID.
    private static readonly System.Collections.Generic.Dictionary<int, Session> s_activeSessions
        = new System.Collections.Generic.Dictionary<int, Session>();

    /// <summary>
    /// One Session exists per dragon for as long as its breath lasts. It is removed in TickSessions
    /// when an end condition is met.
    /// </summary>
    private sealed class Session
    {
        public Character Dragon;
        /// <summary>
        /// FireBreath sets this to the start time, so the first hit lands on the first TickSessions
        /// call.
        /// </summary>
        public float NextTick; // 다음 틱 발동 시각 (= Time.time 기준)
        public bool FirstTick; // 첫 틱에서만 VFX 재생
        public float StartTime;
        public int TickCount;
        // 판정 방향은 세션 시작 순간의 수평 forward로 고정합니다.
        public Vector3 StartForward;

        // 세션 종료 시 한 줄 요약 로그용 집계값.
        public int TotalHits;
        /// <summary>
        /// Adds up the configured frost and blunt values for each hit. It does not measure the
        /// damage the player actually took after dodging, blocking or resistances.
        /// </summary>
        public float TotalDamageAttempted;
    }

    private static void TickSessions()
    {
        if (s_activeSessions.Count == 0) return;
        float now = Time.time;
        // Finished keys are collected and removed after the loop, because removing from a
        // Dictionary while it is being enumerated throws InvalidOperationException. The list is
        // only allocated when a session ends.
        System.Collections.Generic.List<int> finished = null;

        foreach (var kv in s_activeSessions)
        {
            Session s = kv.Value;
            Character dragon = s.Dragon;

            string endReason = null;
            // End conditions are checked before the tick. A session that expires on the same frame
            // a tick is due gets no final hit.
            if (dragon == null) endReason = "dragon=null";
            else if (dragon.IsDead()) endReason = "IsDead";
            else if (!dragon.IsFlying()) endReason = "IsFlying=false(착지)";
            else if (now - s.StartTime >= ModerConfig.AirBreathDuration.Value) endReason = "DurationExpired";

            if (endReason != null)
            {
                Plugin.Log.LogInfo(
                        $"[Dragon:공중브레스] 세션 종료 — 사유={endReason}, " +
                        $"틱 {s.TickCount}회 적용, 명중 {s.TotalHits}회, " +
                        $"시도 데미지 합계 {s.TotalDamageAttempted:F0}, " +
                        $"경과={now - s.StartTime:F2}s");
                (finished ??= new System.Collections.Generic.List<int>()).Add(kv.Key);
                continue;
            }

            // Example: with an interval of 0.5 and a duration of 3, hits land near t=0, 0.5, 1.0
            // and so on up to 2.5, which is at most six ticks. At t≥3 the session ends before it
            // would tick.
            if (now >= s.NextTick)
            {
                DoTickHit(dragon, s);
                s.TickCount++;
                s.FirstTick = false; // 첫 틱 처리 후 VFX 재생 중단
                // The next tick is scheduled from the current frame time, not from the previous
                // NextTick. A late frame therefore pushes later ticks back instead of firing extra
                // hits to catch up.
                s.NextTick = now + ModerConfig.AirBreathTickInterval.Value;
            }
        }

        if (finished != null)
        {
            foreach (int key in finished)
                s_activeSessions.Remove(key);
        }
    }

    // 드래곤별 마지막 공중 브레스 사용 시각 (쿨타임 관리용)
    private static readonly System.Collections.Generic.Dictionary<int, float> s_lastBreathTime
        = new System.Collections.Generic.Dictionary<int, float>();

    public static void FireBreath(Character dragon)
    {
        if (dragon == null || dragon.IsDead()) return;
        if (!ModerConfig.AirBreathEnabled.Value) return;
        if (!dragon.IsFlying()) return;
        if (!dragon.IsOwner()) return;  // owner 클라이언트만 반응

        // The key is the GameObject's instance ID and is used for both the session map and the
        // cooldown map.
        int resolvedDragonId = dragon.gameObject.GetInstanceID();
        if (s_activeSessions.ContainsKey(resolvedDragonId)) return;

        // 쿨타임 체크
        float now = Time.time;
        // A cooldown of zero or less disables the check. The cooldown is measured from the start
        // of the last session. Example: with a cooldown of 20 and a start 5 s ago, the call is
        // skipped.
        float cooldown = ModerConfig.AirBreathCooldown.Value;
        if (cooldown > 0f && s_lastBreathTime.TryGetValue(resolvedDragonId, out float last)
            && (now - last) < cooldown)
        {
            Plugin.Log.LogDebug(
                $"[Dragon:공중브레스] 쿨타임 중 ({now - last:F1}s / {cooldown}s) → 스킵");
            return;
        }

        // If max health is zero or less, the HP gate is skipped entirely and the breath can start.
        float maxHealth = dragon.GetMaxHealth();
        if (maxHealth > 0f)
        {
            // Example: 3000 of 6000 HP gives 50. This percentage is compared against
            // AirBreathHPThreshold under the key "moder_airbreath".
            float hpPct = dragon.GetHealth() / maxHealth * 100f;
            if (!HPThresholdLatchState.HasReached(dragon, "moder_airbreath",
                    hpPct, ModerConfig.AirBreathHPThreshold.Value))
                return;
        }

        // 발사 순간의 수평 forward를 고정합니다.
        Vector3 lockedForward = dragon.transform.forward;
        lockedForward.y = 0f;
        // If forward points almost straight up or down, the flattened vector is near zero. The raw
        // forward, including its y part, is used instead.
        lockedForward = lockedForward.sqrMagnitude < 0.001f
            ? dragon.transform.forward : lockedForward.normalized;

        // The cooldown time is only recorded when a session really starts. Calls rejected above do
        // not reset it.
        s_lastBreathTime[resolvedDragonId] = now;
        s_activeSessions[resolvedDragonId] = new Session
        {
            Dragon = dragon,
            NextTick = now,
            FirstTick = true,
            StartTime = now,
            TickCount = 0,
            StartForward = lockedForward,
            TotalHits = 0,
            TotalDamageAttempted = 0f,
        };

        Plugin.Log.LogInfo(
                $"[Dragon:공중브레스] 다단히트 세션 시작 " +
                $"(범위={ModerConfig.AirBreathRange.Value}m / " +
                $"각도={ModerConfig.AirBreathAngle.Value}° / 틱간격={ModerConfig.AirBreathTickInterval.Value}s / " +
                $"지속시간={ModerConfig.AirBreathDuration.Value}s / 고정방향={lockedForward:F2})");
    }

    private static void DoTickHit(Character dragon, Session session)
    {
        bool firstTick = session.FirstTick;
        Vector3 dragonPos = dragon.transform.position;

        // 각도 판정은 세션 시작 시 고정한 수평 forward 기준입니다.
        Vector3 dragonForward = session.StartForward;

        // The configured angle is the full width of the cone. Example: 60 means players up to 30°
        // either side of StartForward are hit.
        float halfAngle = ModerConfig.AirBreathAngle.Value * 0.5f;
        float range = ModerConfig.AirBreathRange.Value;

        Player firstHitPlayer = null;

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;

            Vector3 toPlayer = player.transform.position - dragonPos;
            // The range check uses full 3D distance, height included, but the angle check below
            // uses only the horizontal part.
            if (toPlayer.magnitude > range) continue;

            Vector3 horizontal = toPlayer;
            horizontal.y = 0f;
            // A player almost directly under the dragon has no usable horizontal direction and is
            // skipped.
            if (horizontal.sqrMagnitude < 0.001f) continue;
            if (Vector3.Angle(dragonForward, horizontal.normalized) > halfAngle) continue;

            // Each player in range gets a fresh HitData on every tick. Push direction points from
            // the dragon to that player.
            HitData hit = new HitData
            {
                m_damage =
                {
                    m_frost = ModerConfig.AirBreathDamageFrost.Value,
                    m_blunt = ModerConfig.AirBreathDamageBlunt.Value
                },
                m_dir                   = toPlayer.normalized,
                m_point                 = player.transform.position + Vector3.up,
                m_dodgeable             = true,
                m_blockable             = true,
                m_hitType               = HitData.HitType.EnemyHit,
                m_staggerMultiplier     = ModerConfig.AirBreathStaggerMult.Value
            };
            hit.SetAttacker(dragon);

            player.Damage(hit); // m_dodgeable=true 이므로 구르기로 회피 가능

            session.TotalHits++;
            // Counts the configured total per hit, whether or not the hit was dodged or blocked.
            session.TotalDamageAttempted += ModerConfig.AirBreathDamageFrost.Value
                                           + ModerConfig.AirBreathDamageBlunt.Value;

            // The first player in GetAllPlayers order who is inside the cone on this tick decides
            // where the VFX is aimed.
            if (firstHitPlayer == null)
                firstHitPlayer = player;
        }

        // VFX: 첫 틱에서 한 번만 재생
        if (firstTick)
        {
            // An empty config string turns the VFX off without affecting the damage.
            string vfx = ModerConfig.AirBreathVFX.Value;
            if (!string.IsNullOrEmpty(vfx))
            {
                // With no hit, the effect points along the dragon's current forward, not the
                // forward locked at the start of the session.
                Vector3 dir = firstHitPlayer != null
                    ? (firstHitPlayer.transform.position - dragonPos).normalized
                    : dragon.transform.forward;
                // The effect is placed 4 m ahead along the aim direction and 1.5 m up from the
                // dragon's position.
                Vector3 origin = dragonPos + dir * 4f + Vector3.up * 1.5f;

                GameObject go = BossVFXManager.SpawnSafe(vfx, origin,
                    Quaternion.LookRotation(dir));
                if (go != null) UnityEngine.Object.Destroy(go, 5f);
            }
        }
    }
}

/// <summary>
/// 드래곤의 공포(피어) 낙뢰 공격 처리기.
/// 포효 시점에 주변 플레이어 위치를 기록하고, 설정된 지연 뒤 각 위치에
/// "lightningAOE"와 "fx_eikthyr_stomp" VFX를 띄우며 범위 피해와 감전을 적용합니다.
/// </summary>
public static class DragonFearHandler
{
    private const string ImpactVfxLightning = "lightningAOE";
    private const string ImpactVfxStomp     = "fx_eikthyr_stomp";
    private const float  VfxLifetime        = 5f;
    // 같은 공포가 연속 프레임에서 재진입하지 않도록 두는 최소 간격(초).
    private const float MinReTriggerGap     = 2.0f;

    // 스톰프 VFX 반경 측정값이 정상으로 간주되는 범위.
    private const float StompMinSaneRadius       = 0.05f;
    /// <summary>
    /// MeasureHorizontalRadius returns 0 when no renderer counts, so the lower bound also covers
    /// that case.
    /// </summary>
    private const float StompMaxSaneRadius       = 100f;
    // 생성 지점에서 이 거리보다 멀리 떨어진 Renderer는 반경 측정에서 제외합니다.
    private const float StompMaxOffsetFromSpawn  = 20f;

    /// <summary>
    /// If max health is zero, the percentage is 0. That value is then checked against
    /// FearHPThreshold under the key "moder_fear".
    /// </summary>
    internal static bool IsHpEligible(Character dragon, out float hpPct)
    {
        hpPct = dragon.GetMaxHealth() > 0f
            ? dragon.GetHealth() / dragon.GetMaxHealth() * 100f : 0f;
        return HPThresholdLatchState.HasReached(dragon, "moder_fear", hpPct,
            ModerConfig.FearHPThreshold.Value);
    }

    // 드래곤별 마지막 공포 캐스팅 시작 시각. Key=드래곤 InstanceID.
    private static readonly System.Collections.Generic.Dictionary<int, float> s_lastCastTime
        = new System.Collections.Generic.Dictionary<int, float>();
    // ── 낙뢰 공격 ───────────────────────────────────────────────
    public static void OnFear(Character dragon)
    {
        if (!ModerConfig.FearEnabled.Value) return;

        if (!IsHpEligible(dragon, out float hpPct)) return;

        // This key is the Character component's instance ID. The breath code uses the GameObject's
        // ID, but the two dictionaries are separate.
        int resolvedDragonId = dragon.GetInstanceID();

        // 같은 공포가 짧은 간격으로 재진입해 이중 발동되지 않도록 막습니다.
        float now = Time.time;
        // Example: triggers at 10.0 s and 11.5 s leave the second one ignored, while one at 12.1 s
        // goes through.
        if (s_lastCastTime.TryGetValue(resolvedDragonId, out float last)
            && now - last < MinReTriggerGap)
            return;
        // The time is stored before targets are gathered, so a fear with no players in range still
        // blocks another one for 2 s.
        s_lastCastTime[resolvedDragonId] = now;

        // Targets are chosen by 3D distance from the dragon at the moment it roars.
        float radius = ModerConfig.FearTargetRadius.Value;
        Vector3 dragonPos = dragon.transform.position;

        var snapshots = new System.Collections.Generic.List<Vector3>();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            if (Vector3.Distance(dragonPos, player.transform.position) > radius) continue;

            // 낙뢰는 예고 시점의 플레이어 위치에 떨어집니다.
            snapshots.Add(player.transform.position);
        }

        // With no targets there is no strike, no message and no log.
        if (snapshots.Count == 0) return;

        // Unity runs a coroutine right away up to its first yield. With no delay, the strikes
        // happen before the message below is shown.
        Plugin.Instance.StartCoroutine(DelayedLightning(dragon, snapshots));

        if (!string.IsNullOrEmpty(ModerConfig.FearMessage.Value))
            BossMessageQueue.Show(ModerConfig.FearMessage.Value);

        Plugin.Log.LogInfo(
                $"[Dragon:피어] 낙뢰 예고 — HP:{hpPct:F0}%, 대상 {snapshots.Count}명, " +
                $"{ModerConfig.FearDelay.Value:F1}s 후 발동");
    }

    private static System.Collections.IEnumerator DelayedLightning(
            Character dragon, System.Collections.Generic.List<Vector3> snapshots)
    {
        // The delay is read when the coroutine starts. A value of zero or less strikes in the same
        // frame.
        float delay = ModerConfig.FearDelay.Value;
        if (delay > 0f)
            yield return new WaitForSeconds(delay);
        // If the dragon is destroyed or dies during the wait, every strike is cancelled.
        if (dragon == null || dragon.IsDead()) yield break;

        // Each recorded position is struck on its own. Two players standing close together can
        // each be inside both impact circles and be hit twice.
        foreach (Vector3 pos in snapshots)
        {
            SpawnVFX(ImpactVfxLightning, pos);
            SpawnStompVFX(pos);
            StrikeArea(dragon, pos);
        }
    }

    // ──────────────────────────────────────────────
    // 범위 타격
    // ──────────────────────────────────────────────
    private static void StrikeArea(Character dragon, Vector3 center)
    {
        // Players are chosen by 3D distance from each recorded point, not from where the players
        // were aimed at.
        float radius = ModerConfig.FearImpactRadius.Value;

        StatusEffect shockEffect = DragonFearShockStatusEffectSetup.Instance;

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            if (Vector3.Distance(player.transform.position, center) > radius) continue;

            Vector3 dir = player.transform.position - center;
            dir.y = 0f;
            // The push goes horizontally away from the impact point. A player standing on the
            // point is pushed along their own forward.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : player.transform.forward;

            HitData hit = new HitData();
            hit.m_damage.m_lightning    = ModerConfig.FearDamageLightning.Value;
            hit.m_damage.m_pierce = ModerConfig.FearDamagePierce.Value;
            hit.m_point                 = player.transform.position + Vector3.up;
            hit.m_dir                   = dir;
            hit.m_blockable             = true;
            hit.m_dodgeable             = true;
            hit.m_pushForce             = ModerConfig.FearPushForce.Value;
            hit.m_staggerMultiplier     = ModerConfig.FearStaggerMult.Value;
            hit.m_hitType               = HitData.HitType.EnemyHit;
            // The shock hash is only set when the clone exists. Otherwise the hit deals damage
            // with no debuff.
            if (shockEffect != null)
                hit.m_statusEffectHash  = shockEffect.NameHash();
            hit.SetAttacker(dragon);

            player.Damage(hit);
        }
    }

    // ── VFX 유틸 ────────────────────────────────────────────────
    private static void SpawnVFX(string prefabName, Vector3 pos)
    {
        GameObject go = BossVFXManager.SpawnSafe(prefabName, pos, Quaternion.identity);
        if (go == null) return;
        UnityEngine.Object.Destroy(go, VfxLifetime);
    }

    // 스톰프 VFX를 띄우고, 한 프레임 뒤 피해 반경에 맞춰 크기를 조절합니다.
    private static void SpawnStompVFX(Vector3 pos)
    {
        GameObject go = BossVFXManager.SpawnSafe(ImpactVfxStomp, pos, Quaternion.identity);
        if (go == null) return;

        // Destroy is scheduled before scaling, so the coroutine must handle the object already
        // being gone.
        UnityEngine.Object.Destroy(go, VfxLifetime);
        Plugin.Instance.StartCoroutine(ApplyStompScaleNextFrame(go, pos));
    }

    // 한 프레임 기다린 뒤 실측한 기준 반경으로 스케일을 계산해 적용합니다.
    private static System.Collections.IEnumerator ApplyStompScaleNextFrame(GameObject go, Vector3 pos)
    {
        yield return null;
        // Unity's null check is also true for a destroyed object, so this stops the coroutine if
        // the object is gone.
        if (go == null) yield break;

        float baseRadius = MeasureHorizontalRadius(go, pos);
        float target = ModerConfig.FearImpactRadius.Value;

        // Out-of-range values, including the 0 returned when nothing was measured, leave the
        // effect at its prefab size.
        if (baseRadius < StompMinSaneRadius || baseRadius > StompMaxSaneRadius)
        {
            Plugin.Log.LogWarning(
                $"[Dragon:피어] {ImpactVfxStomp} 반경 측정값 비정상({baseRadius:F2}m, " +
                $"정상범위 {StompMinSaneRadius}~{StompMaxSaneRadius}m) — 스케일 조정 스킵, 기본 크기로 재생");
            yield break;
        }

        // Example: a base radius of 2, a target of 6 and a multiplier of 1 give a scale of 3. The
        // current localScale is multiplied by this, not replaced.
        float scale = target / baseRadius * ModerConfig.FearImpactVFXScaleMultiplier.Value;

        // 루트 스케일이 파티클에 반영되도록 모든 파티클 시스템을 Hierarchy 스케일 모드로 바꿉니다.
        var systems = go.GetComponentsInChildren<ParticleSystem>(true);
        // Includes inactive children, because the components were gathered with includeInactive
        // true.
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem ps = systems[i];
            var main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        // Particle systems are switched to Hierarchy mode first so that this transform scale also
        // resizes their particles.
        go.transform.localScale *= scale;
        Plugin.Log.LogInfo(
            $"[Dragon:피어] {ImpactVfxStomp} 크기 조절 — 기준반경(1프레임 뒤 실측)={baseRadius:F2}m " +
            $"→ 목표(FearImpactRadius)={target:F1}m × 보정배율={ModerConfig.FearImpactVFXScaleMultiplier.Value:F2} " +
            $"= 최종 scale={scale:F2}");
    }

    // 루트와 모든 자식 Renderer bounds의 수평(XZ) 최대 extent를 측정합니다.
    // 생성 지점에서 StompMaxOffsetFromSpawn 이상 떨어진 Renderer는 제외하며,
    // 자식 Renderer가 있으면 자식만으로, 없으면 루트를 포함한 값으로 계산합니다.
    private static float MeasureHorizontalRadius(GameObject go, Vector3 expectedPos)
    {
        // Inactive renderers are included. Every bounds value is in world space.
        Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return 0f;

        var sb = new System.Text.StringBuilder(
            $"[Dragon:피어:VFX측정breakdown] {ImpactVfxStomp} renderer {renderers.Length}개 — ");

        // 자식 Renderer만 합친 바운즈.
        Bounds? childOnlyUnion = null;
        // 루트를 포함한 전체 바운즈 (자식이 없을 때의 폴백).
        Bounds? allUnion = null;
        foreach (Renderer r in renderers)
        {
            Bounds b = r.bounds;
            float offset = Vector3.Distance(b.center, expectedPos);
            // Extents are half sizes, so the larger of the x and z half widths serves as the
            // radius.
            float extent = Mathf.Max(b.extents.x, b.extents.z);
            bool withinRange = offset <= StompMaxOffsetFromSpawn;
            bool isSelf = r.gameObject == go; // 프리팹 루트 자신에 달린 Renderer

            sb.Append(
                $"[{r.gameObject.name}({r.GetType().Name}){(isSelf ? "<루트>" : "")} " +
                $"offset={offset:F2}m extentsXZ={extent:F2}m {(withinRange ? "포함" : "제외(오프셋초과)")}] ");

            // A renderer out of range goes into neither union.
            if (!withinRange) continue;
            if (allUnion.HasValue)
            {
                Bounds union = allUnion.Value;
                union.Encapsulate(b);
                allUnion = union;
            }
            else
            {
                allUnion = b;
            }
            // The root's own renderer only goes into allUnion. It counts only when no child
            // renderer is in range.
            if (isSelf) continue;
            if (childOnlyUnion.HasValue)
            {
                Bounds union = childOnlyUnion.Value;
                union.Encapsulate(b);
                childOnlyUnion = union;
            }
            else
            {
                childOnlyUnion = b;
            }
        }

        Bounds? effective = childOnlyUnion ?? allUnion;
        sb.Append(childOnlyUnion.HasValue ? "(자식만 사용)" : "(자식 없어 루트 포함 폴백)");
        Plugin.Log.LogInfo(sb.ToString());

        if (!effective.HasValue) return 0f;
        // Example: union extents of (3.2, 1, 2.5) give 3.2. The y extent is always ignored.
        return Mathf.Max(effective.Value.extents.x, effective.Value.extents.z);
    }
}
