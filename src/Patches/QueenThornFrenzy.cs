using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// Queen ability "가시 난무". A short delay after the Queen's bite attack starts, warning circles are placed
/// around each nearby player over the cast's duration. After the warning time a thorn erupts at each circle
/// and hurts enemies standing close enough to it. A hit carries a pierce-foot status effect, which lets
/// <see cref="QueenThornFrenzyJumpDodgePatch"/> cancel it for a player who is airborne at that moment.
/// </summary>
internal static class QueenThornFrenzy
{
    /// <summary>RPC name for showing the warning circles and thorns on every client.</summary>
    private const string RpcShowCircles = "bossadd_thornfrenzy_show";

    /// <summary>
    /// RPC name for a dodge report, handled by the owner of the queen's ZDO (see <see cref="QueenThornFrenzyDodgeTally"/>).
    /// </summary>
    internal const string RpcDodgeReport = "bossadd_thornfrenzy_dodge_report";

    private static bool s_registered;

    private const float GroundRaycastHeightAbove = 1.5f;
    private const float GroundRaycastMaxDistance = 4f;
    private const int MaxAttemptsPerCircle = 10;
    private const float HitHeightTolerance = 2f;
    private const float KnockbackCooldown = 0.2f;
    private const float BucketSize = 0.1f;
    private const float PopInDuration = 0.1f;

    private static readonly int s_groundMask = LayerMask.GetMask("terrain", "Default", "static_solid");
    private static readonly int s_wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    /// <summary>
    /// Keyed by Character and cleared only on scene unload, so entries for despawned characters
    /// stay until then.
    /// </summary>
    private static readonly Dictionary<Character, float> s_lastDamageTime = new();
    private static readonly Dictionary<Character, float> s_lastKnockbackTime = new();

    public static void RegisterRpc()
    {
        // Guards against registering the same RPC names twice. ResetForSceneUnload clears the flag
        // so the next scene registers again.
        if (s_registered) return;
        if (ZRoutedRpc.instance == null) return;

        ZRoutedRpc.instance.Register<ZPackage>(RpcShowCircles, (_, pkg) =>
        {
            try { OnReceiveCircles(pkg); }
            catch (System.Exception ex) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenThornFrenzy RpcShowCircles 핸들러 — {ex}"); }
        });
        // Dodge reports arrive at the owner of the queen's ZDO, which keeps the count for the cast.
        ZRoutedRpc.instance.Register<ZDOID>(RpcDodgeReport, (_, queenId) =>
        {
            try { QueenThornFrenzyDodgeTally.OnDodgeReportRpc(queenId); }
            catch (System.Exception ex) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenThornFrenzy RpcDodgeReport 핸들러 — {ex}"); }
        });

        s_registered = true;
        Plugin.Log.LogInfo("[퀸가시난무] RPC 등록 완료.");
    }

    public static void ResetForSceneUnload()
    {
        s_registered = false;
        s_lastDamageTime.Clear();
        s_lastKnockbackTime.Clear();
        QueenThornFrenzyDetector.ClearState();
        QueenThornFrenzyVfx.ResetForSceneUnload();
        QueenThornFrenzyDodgeTally.ResetForSceneUnload();
        Plugin.Log.LogInfo("[퀸가시난무] 씬 언로드 — 등록 초기화.");
    }

    /// <summary>
    /// Wait up to <paramref name="startDelay"/> seconds after the Queen's bite attack starts, then take the ability.
    /// </summary>
    internal static IEnumerator WaitAndTrigger(Character queen, float startDelay,
        Animator animator, int watchStateHash, bool usedFallback)
    {
        float elapsed = 0f;
        while (elapsed < startDelay)
        {
            if (queen == null || queen.IsDead())
            {
                Plugin.Log.LogInfo("[퀸가시난무] 대기 중 퀸 사망 — 취소.");
                yield break;
            }
            if (queen.IsStaggering())
            {
                Plugin.Log.LogInfo("[퀸가시난무] 대기 중 경직 — 취소.");
                yield break;
            }
            // The animation-state check runs only when the start was not a fallback. Leaving the
            // watched bite state, for example when it is interrupted, cancels the cast.
            if (!usedFallback && animator != null)
            {
                var info = animator.GetCurrentAnimatorStateInfo(0);
                if (info.fullPathHash != watchStateHash)
                {
                    Plugin.Log.LogInfo("[퀸가시난무] 대기 중 공격 애니메이션이 바뀜(끊김) — 취소.");
                    yield break;
                }
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        // The queen may have died on the last frame of the wait.
        if (queen == null || queen.IsDead()) yield break;

        DoThornFrenzy(queen);
    }

    /// <summary>Take the actual ability — called by <see cref="WaitAndTrigger"/> once the delay is up.</summary>
    private static void DoThornFrenzy(Character queen)
    {
        // Reset the per-cast peaks and the dodge count before this cast starts.
        QueenThornFrenzyVfx.ResetCastPeak();
        // Must run before any routine starts, because dodge reports from this cast add to this
        // count.
        QueenThornFrenzyDodgeTally.ResetCount(queen);

        float rainDuration = Mathf.Max(0.05f, QueenThornFrenzyConfig.RainDuration.Value);
        float warnTime = Mathf.Max(0.05f, QueenThornFrenzyConfig.WarnTime.Value);

        var tally = new HitTally();
        // Each player in range gets an independent routine running concurrently.
        var targetNames = new List<string>();
        float detectRange = Mathf.Max(0f, QueenThornFrenzyConfig.ChaseDetectRange.Value);
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            if (Vector3.Distance(player.transform.position, queen.transform.position) > detectRange) continue;
            targetNames.Add(player.GetPlayerName());
            Plugin.Instance.StartCoroutine(PlayerAimRoutine(queen, player, tally));
        }
        int minCount = Mathf.Min(QueenThornFrenzyConfig.CountMin.Value, QueenThornFrenzyConfig.CountMax.Value);
        int maxCount = Mathf.Max(QueenThornFrenzyConfig.CountMin.Value, QueenThornFrenzyConfig.CountMax.Value);
        Plugin.Log.LogInfo(
            $"[퀸가시난무] 시전 — 체력={queen.GetHealth() / Mathf.Max(1f, queen.GetMaxHealth()) * 100f:F0}%, " +
            $"조준 대상={(targetNames.Count > 0 ? string.Join(",", targetNames) : "없음")}(각 {minCount}~{maxCount}개).");
        // Runs after the last possible eruption (rainDuration + warnTime) plus 0.5 s. A further
        // 0.3 s is added inside the routine, so next-frame stagger logs are counted. Example: 3 +
        // 1 + 0.5 = 4.5 s, then +0.3 s.
        Plugin.Instance.StartCoroutine(LogFinalTallyRoutine(queen, rainDuration + warnTime + 0.5f, tally));
    }

    /// <summary>
    /// One player's circles over the ability's duration: eruption times are picked upfront and sorted, then handled
    /// in buckets of <see cref="BucketSize"/> seconds. Min spacing only applies against circles still live.
    /// </summary>
    private static IEnumerator PlayerAimRoutine(Character queen, Player player, HitTally tally)
    {
        int minCount = Mathf.Min(QueenThornFrenzyConfig.CountMin.Value, QueenThornFrenzyConfig.CountMax.Value);
        int maxCount = Mathf.Max(QueenThornFrenzyConfig.CountMin.Value, QueenThornFrenzyConfig.CountMax.Value);
        // The max is +1 because the int overload of Random.Range excludes its upper bound. Min and
        // max are swapped into order above, so a reversed config still works.
        int count = Random.Range(minCount, maxCount + 1);
        float rainDuration = Mathf.Max(0.05f, QueenThornFrenzyConfig.RainDuration.Value);
        float warnTime = Mathf.Max(0.05f, QueenThornFrenzyConfig.WarnTime.Value);
        float radiusMin = Mathf.Min(QueenThornFrenzyConfig.PlayerRadiusMin.Value,
            QueenThornFrenzyConfig.PlayerRadiusMax.Value);
        float radiusMax = Mathf.Max(QueenThornFrenzyConfig.PlayerRadiusMin.Value,
            QueenThornFrenzyConfig.PlayerRadiusMax.Value);
        float minSpacing = Mathf.Max(0f, QueenThornFrenzyConfig.MinSpacing.Value);

        var spikeTimes = new List<float>(count);
        // Times are drawn over [0, rainDuration). Each thorn then erupts warnTime after its circle
        // goes out, so the last one lands before rainDuration + warnTime.
        for (int i = 0; i < count; i++) spikeTimes.Add(Random.Range(0f, rainDuration));
        spikeTimes.Sort();

        // (Position, the elapsed time it stops being "live" at) for spacing checks only.
        var livePositions = new List<(Vector3 Pos, float ExpireTime)>();
        int nextSpike = 0;
        float elapsed = 0f, nextCheckAt = 0f;
        int skipped = 0;

        while (nextSpike < count)
        {
            // Waits frame by frame until the next bucket starts. Elapsed time grows by deltaTime,
            // so a bucket can be handled a little after its nominal start.
            while (elapsed < nextCheckAt)
            {
                if (queen == null || queen.IsDead() || player == null || player.IsDead()) yield break;
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (queen == null || queen.IsDead() || player == null || player.IsDead()) yield break;

            // Circles whose thorn has already erupted no longer block new circles for spacing.
            livePositions.RemoveAll(p => p.ExpireTime <= elapsed);
            var batchCircles = new List<Vector3>();
            // A spike is sent in the bucket that starts at or before its time. With BucketSize
            // 0.1, a spike drawn at 0.23 s goes out when nextCheckAt is 0.2. Spike times are
            // sorted, so the loop can stop at the first time past the bucket.
            while (nextSpike < count && spikeTimes[nextSpike] < nextCheckAt + BucketSize)
            {
                if (TryPickPointNearPlayer(player, radiusMin, radiusMax, minSpacing, livePositions,
                        out Vector3 pos, out bool spacingIgnored))
                {
                    batchCircles.Add(pos);
                    // Expiry is counted from when the circle is placed, not from its drawn spike
                    // time. Spacing is then checked only against circles whose thorn has not
                    // erupted yet.
                    livePositions.Add((pos, elapsed + warnTime));
                    if (spacingIgnored) tally.SpacingIgnoredCount++;
                }
                else
                {
                    skipped++;
                }
                nextSpike++;
            }

            if (batchCircles.Count > 0)
            {
                SendCirclesRpc(batchCircles, queen.transform.position);
                foreach (Vector3 pos in batchCircles)
                    Plugin.Instance.StartCoroutine(SpikeDamageRoutine(queen, pos, warnTime, tally, queen.transform.position));
            }

            nextCheckAt += BucketSize;
        }

        if (skipped > 0)
            Plugin.Log.LogInfo($"[퀸가시난무] '{player.GetPlayerName()}' 주변 원 배치 실패 {skipped}개(바닥/벽 조건 미충족 — 간격 문제는 무시하고 배치하므로 포함 안 됨).");
    }

    private static IEnumerator LogFinalTallyRoutine(Character queen, float delay, HitTally tally)
    {
        yield return new WaitForSeconds(Mathf.Max(0f, delay));
        yield return new WaitForSeconds(0.3f);
        int peakSpikes = QueenThornFrenzyVfx.GetCastPeak();
        int peakCircles = QueenThornFrenzyVfx.GetCastCirclePeak();
        int dodgeCount = QueenThornFrenzyDodgeTally.GetCount(queen);
        Plugin.Log.LogInfo(
            $"[퀸가시난무] 시전 종료 — 솟은 가시 전체={tally.SpikeCount}개, 그중 대상 판정범위 안={tally.InRangeCount}개, " +
            $"실제 피해={tally.Count}회, 넉백 적용={tally.KnockbackCount}회, 점프로 피함={dodgeCount}회, " +
            $"경직 발생={tally.StaggerCount}회, 간격 무시하고 배치={tally.SpacingIgnoredCount}개, " +
            $"시전 중 최대 동시 가시={peakSpikes}개/원={peakCircles}개.");
    }

    /// <summary>
    /// Tries random points around the player's feet: each must land on ground (raycast down from above the player's
    /// height) and must not have a wall between the player and it. The first one that also keeps
    /// <paramref name="minSpacing"/> from the pending circles wins; failing that, the first one on valid ground is used
    /// with spacing ignored.
    /// </summary>
    private static bool TryPickPointNearPlayer(Player player, float radiusMin, float radiusMax, float minSpacing,
        List<(Vector3 Pos, float ExpireTime)> pending, out Vector3 result, out bool spacingIgnored)
    {
        Vector3 feet = player.transform.position;
        Vector3? fallback = null;
        for (int i = 0; i < MaxAttemptsPerCircle; i++)
        {
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float r = Random.Range(radiusMin, radiusMax);
            // Y is left at 0 here. TrySnapToGround casts from the player's feet height, not from
            // this Y.
            var candidate = new Vector3(feet.x + Mathf.Sin(angle) * r, 0f, feet.z + Mathf.Cos(angle) * r);
            if (!TrySnapToGround(candidate, feet.y, out Vector3 ground)) continue;

            Vector3 from = feet + Vector3.up;
            Vector3 to = ground + Vector3.up;
            // Rejects a point with a wall between the player and it, so circles are not placed
            // behind cover. Both ends are raised 1 unit so the ground itself does not block the
            // line.
            if (Physics.Linecast(from, to, s_wallMask)) continue;

            // The first point on valid ground is kept. If no point in all attempts meets the
            // spacing rule, this one is used with spacing ignored.
            fallback ??= ground;

            bool spacingOk = true;
            foreach ((Vector3 other, float _) in pending)
            {
                if (Vector3.Distance(other, ground) < minSpacing) { spacingOk = false; break; }
            }
            if (!spacingOk) continue;

            result = ground;
            spacingIgnored = false;
            return true;
        }

        if (fallback.HasValue)
        {
            result = fallback.Value;
            spacingIgnored = true;
            return true;
        }
        result = Vector3.zero;
        spacingIgnored = false;
        return false;
    }

    private static bool TrySnapToGround(Vector3 posXZ, float feetY, out Vector3 ground)
    {
        // The ray starts 1.5 above the player's feet and reaches 4 down, so only ground from about
        // 1.5 above to 2.5 below the feet is found. A point on a cliff below that is rejected.
        var skyStart = new Vector3(posXZ.x, feetY + GroundRaycastHeightAbove, posXZ.z);
        if (Physics.Raycast(skyStart, Vector3.down, out RaycastHit hit, GroundRaycastMaxDistance, s_groundMask))
        {
            ground = hit.point;
            return true;
        }
        ground = Vector3.zero;
        return false;
    }

    private static void SendCirclesRpc(List<Vector3> circles, Vector3 queenPos)
    {
        if (ZRoutedRpc.instance == null) return;
        // Registers on demand if the send comes before RegisterRpc has run, for example after a
        // scene reset.
        if (!s_registered) RegisterRpc();
        if (!s_registered) return;

        var pkg = new ZPackage();
        pkg.Write(queenPos);
        pkg.Write(circles.Count);
        foreach (Vector3 pos in circles)
        {
            pkg.Write(pos);
            // Appear delay — always 0.
            pkg.Write(0f);
        }

        // Target 0 sends the routed RPC to every peer, so every client draws the circles.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShowCircles, pkg);
    }

    private static void OnReceiveCircles(ZPackage pkg)
    {
        Vector3 queenPos = pkg.ReadVector3();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Vector3 pos = pkg.ReadVector3();
            float appearTime = pkg.ReadSingle();
            // Only the first circle of a batch logs VFX diagnostics, to keep the log short.
            Plugin.Instance.StartCoroutine(ShowCircleRoutine(pos, appearTime, queenPos, logDiagnostics: i == 0));
        }
    }

    /// <summary>
    /// One spike's life on the client: optional appear delay, the warning circle for the warning time, then the thorn.
    /// </summary>
    private static IEnumerator ShowCircleRoutine(Vector3 pos, float appearTime, Vector3 queenPos, bool logDiagnostics)
    {
        if (appearTime > 0f) yield return new WaitForSeconds(appearTime);

        float warnTime = Mathf.Max(0.05f, QueenThornFrenzyConfig.WarnTime.Value);
        float circleRadius = Mathf.Max(0.05f, QueenThornFrenzyConfig.CircleRadius.Value);
        string color = QueenThornFrenzyConfig.CircleColor.Value;

        QueenThornFrenzyVfx.SpawnCircle(pos, circleRadius, warnTime, color, PopInDuration, logDiagnostics);

        yield return new WaitForSeconds(warnTime);

        QueenThornFrenzyVfx.SpawnAt(pos, queenPos);
    }

    /// <summary>Wait for the eruption, then hurt every enemy of the queen close enough to it.</summary>
    private static IEnumerator SpikeDamageRoutine(Character queen, Vector3 pos, float delay, HitTally tally,
        Vector3 queenPosForDir)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        if (queen == null || queen.IsDead()) yield break;

        tally.SpikeCount++;

        float warnCircleRadius = Mathf.Max(0.05f, QueenThornFrenzyConfig.CircleRadius.Value);
        float damage = QueenThornFrenzyConfig.Damage.Value;
        SimpleDamageType damageType = QueenThornFrenzyConfig.DamageType.Value;
        float knockbackDistance = Mathf.Max(0f, QueenThornFrenzyConfig.KnockbackDistance.Value);
        float staggerMultiplier = Mathf.Max(0f, QueenThornFrenzyConfig.StaggerMultiplier.Value);
        float hitCooldown = Mathf.Max(0f, QueenThornFrenzyConfig.HitCooldown.Value);
        // Status effect that marks the hit for `QueenThornFrenzyJumpDodgePatch`; looked up once per spike.
        StatusEffect? pierceFoot = QueenThornFrenzyPierceFootStatusEffectSetup.Instance;
        // A spike counts once as "in range", however many targets are inside it.
        bool playerTargetCounted = false;
        // Iterates over a copy, because Damage can change the character list while the loop runs.
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (target == null || target.IsDead() || target == queen) continue;
            Vector3 flat = target.transform.position - pos;
            flat.y = 0f;
            if (flat.magnitude > warnCircleRadius) continue;
            // The horizontal radius check alone would also hit targets on a ledge above or below
            // the circle.
            if (Mathf.Abs(target.transform.position.y - pos.y) > HitHeightTolerance) continue;
            if (!BaseAI.IsEnemy(queen, target)) continue;

            if (!playerTargetCounted)
            {
                playerTargetCounted = true;
                tally.InRangeCount++;
            }

            // Per-target damage cooldown.
            float now = Time.time;
            // A target still inside its cooldown is skipped entirely. It gets no damage and its
            // timestamp is not renewed, so overlapping thorns hit it once per cooldown.
            if (hitCooldown > 0f && s_lastDamageTime.TryGetValue(target, out float lastHit) && now - lastHit < hitCooldown)
                continue;
            s_lastDamageTime[target] = now;

            // Per-target knockback cooldown — damage still lands, only the push force is skipped.
            bool applyKnockback = !s_lastKnockbackTime.TryGetValue(target, out float lastKnockback) || now - lastKnockback >= KnockbackCooldown;
            if (applyKnockback) s_lastKnockbackTime[target] = now;

            Vector3 direction = target.transform.position - pos;
            direction.y = 0f;
            // A target standing on the thorn's centre has no outward direction. The push is then
            // taken away from the queen, and Vector3.forward is the last resort.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = target.transform.position - queenPosForDir;
                direction.y = 0f;
            }
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;

            var body = target.GetComponent<Rigidbody>();
            float equipMod = target is Player targetPlayer ? targetPlayer.GetEquipmentMovementModifier() : 0f;
            float push = applyKnockback ? ComputePushForceForDistance(knockbackDistance, body, equipMod) : 0f;

            var hit = new HitData();
            SimpleDamageTypeExtensions.ApplyTo(damageType, ref hit.m_damage, damage);
            hit.m_blockable = true;
            // Dodgeable and blockable follow the game's usual hit rules. The jump dodge is
            // separate, keyed on the status-effect hash set below.
            hit.m_dodgeable = true;
            hit.m_pushForce = push;
            hit.m_point = target.transform.position;
            hit.m_dir = direction;
            hit.m_staggerMultiplier = staggerMultiplier;
            // This hash is the only marker QueenThornFrenzyJumpDodgePatch uses to spot thorn hits.
            // Without the effect, jumping dodges nothing.
            if (pierceFoot != null) hit.m_statusEffectHash = pierceFoot.NameHash();
            hit.SetAttacker(queen);

            bool targetIsLocalPlayer = ReferenceEquals(target, Player.m_localPlayer);
            // Health is sampled only for the local player, whose health this client can read right
            // away.
            float healthBefore = targetIsLocalPlayer ? target.GetHealth() : 0f;
            bool staggeredBefore = target.IsStaggering();
            Plugin.Log.LogInfo(
                $"[퀸가시난무] 전송 직전 HitData — 대상={target.GetHoverName()}, {hit.DescribeForLog()}.");
            target.Damage(hit);
            tally.Count++;
            if (applyKnockback) tally.KnockbackCount++;

            // A stagger not seen on this frame is checked once more next frame. Each hit is
            // counted at most once, by one path or the other.
            bool staggerStartedImmediately = !staggeredBefore && target.IsStaggering();
            if (staggerStartedImmediately)
            {
                tally.StaggerCount++;
                Plugin.Log.LogInfo($"[퀸가시난무] 경직 발생(같은 프레임) — 대상={target.GetHoverName()}.");
            }
            else
            {
                Plugin.Instance.StartCoroutine(LogStaggerNextFrame(target, tally));
            }

            if (targetIsLocalPlayer)
            {
                float healthAfterSameFrame = target.GetHealth();
                if (!Mathf.Approximately(healthBefore, healthAfterSameFrame))
                {
                    Plugin.Log.LogInfo(
                        $"[퀸가시난무] 피해 — 설정 피해={damage:F1}({damageType}), " +
                        $"체력 {healthBefore:F1} → {healthAfterSameFrame:F1}(감소 {healthBefore - healthAfterSameFrame:F1}).");
                }
                else
                {
                    Plugin.Instance.StartCoroutine(LogHealthNextFrame(target, damage, damageType, healthBefore));
                }
            }
        }
    }

    /// <summary>A stagger may not show on the frame <see cref="Character.Damage"/> returns — re-check one frame later for the log.</summary>
    private static IEnumerator LogStaggerNextFrame(Character target, HitTally tally)
    {
        yield return null;
        if (target == null) yield break;
        if (target.IsStaggering())
        {
            tally.StaggerCount++;
            Plugin.Log.LogInfo($"[퀸가시난무] 경직 발생(다음 프레임) — 대상={target.GetHoverName()}.");
        }
    }

    /// <summary>Sample the local player's health one frame later when the same-frame check showed no change.</summary>
    private static IEnumerator LogHealthNextFrame(Character target, float damage, SimpleDamageType damageType,
        float healthBefore)
    {
        yield return null;
        if (target == null) yield break;
        float healthAfter = target.GetHealth();
        Plugin.Log.LogInfo(
            $"[퀸가시난무] 피해 — 설정 피해={damage:F1}({damageType}), " +
            $"체력 {healthBefore:F1} → {healthAfter:F1}(감소 {healthBefore - healthAfter:F1}, " +
            $"같은 프레임에는 반영 안 됨 — 다음 프레임 값).");
    }

    /// <summary>
    /// Push force for a knockback of about <paramref name="targetDistance"/>: scaled by the body's mass (10 without
    /// a rigidbody) and divided by the equipment movement factor.
    /// </summary>
    private static float ComputePushForceForDistance(float targetDistance, Rigidbody? body, float equipMod)
    {
        // Without a rigidbody the mass is taken as 10. The 0.01 floor stops a zero-mass body from
        // getting no push at all.
        float mass = body != null ? Mathf.Max(0.01f, body.mass) : 10f;
        // Clamp01 caps speedScale at 1, so a positive equipment modifier never lowers the force.
        // The 0.0001 floor keeps the division finite when the modifier is -1 or lower.
        float speedScale = Mathf.Max(0.0001f, Mathf.Clamp01(1f + equipMod));
        // Worked example: distance 3, mass 10 and equipMod -0.2 give speedScale 0.8, so the force
        // is 2 * 3 * 10 / 0.8 = 75. A heavier body or a slower equipment load both raise the
        // force, so the push lands at about the same distance.
        return 2f * targetDistance * mass / speedScale;
    }

    private sealed class HitTally
    {
        public int SpikeCount;
        public int InRangeCount;
        public int Count;
        public int KnockbackCount;
        public int StaggerCount;
        public int SpacingIgnoredCount;
    }
}
