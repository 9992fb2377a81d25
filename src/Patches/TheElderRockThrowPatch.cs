/*
 * Makes the Elder throw bursts of rocks at nearby players once its health is low enough, and adds
 * splash damage where those rocks land. A separate patch calls TryStartBurst when the Elder fires
 * its roots. That call starts one burst coroutine, which throws the rocks one after another
 * through ThrowSequence. Each thrown Projectile is recorded in s_thrownProjectiles with its
 * thrower, so the OnHit postfix can recognise these rocks and deal the splash damage once per
 * rock. Boss death and local player death both call CancelAll, which stops the coroutines and
 * resets the shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 더엘더 바위 던지기 핸들러.
    ///
    /// 실제 뿌리(보스 바위) 발사 시 한 번에 바위 1개가 아닌 BurstCount개가
    /// 연달아 발사되는 패턴을 코루틴으로 구현.
    /// 각 발사는 Projectile.Setup(initVelocity) 으로 포물선 궤적을 적용한다.
    /// OnHit Postfix 로 착탄 시 스플래시 데미지.
    /// </summary>
    internal static class TheElderRockThrowHandler
    {
        // ── 코루틴 추적 (CancelAll 용) ──────────────────────────────────────
        private static readonly Dictionary<int, Coroutine> s_active =
            new Dictionary<int, Coroutine>();

        /// <summary>
        /// Looked up by reflection once. If the lookup fails, the null-conditional Invoke below
        /// skips Setup but the rock is still spawned and registered.
        /// </summary>
        private static readonly MethodInfo s_projectileSetupMethod =
            AccessTools.Method(typeof(Projectile), "Setup");

        /// <summary>
        /// Shared counter that hands out ids for both bursts and single throws.
        /// </summary>
        private static int _nextId = 0;

        // instanceID → 발사자 (OnHit 스플래시 패치에서 attacker 복원용)
        internal static readonly Dictionary<int, Character> s_thrownProjectiles =
            new Dictionary<int, Character>();

        // ── 진행 중 버스트 상태 (재진입 방지) ───────────────────────────────
        private static bool s_burstInProgress = false;

        // ── Tick: 별도 폴링 없음 (TryStartBurst는 이벤트 기반) ──────────────
        public static void Tick() { /* no-op: 이벤트 기반 */ }

        /// <summary>
        /// Pull 패치에서 뿌리 발사 시점에 호출.
        /// 체력 임계값 검사 후 버스트 코루틴을 시작한다.
        /// 버스트 진행 중 추가 뿌리 발사는 무시(s_burstInProgress 가드).
        /// </summary>
        public static void TryStartBurst(Character elder)
        {
            // Checks run from cheapest to most specific. While a burst is running, any further
            // root launch is dropped entirely and is not queued.
            if (!TheElderConfig.RockThrowEnabled.Value) return;
            if (s_burstInProgress) return;                          // 버스트 재진입 방지
            if (elder == null || !elder.IsOwner() || elder.IsDead()) return;

            float maxHp = elder.GetMaxHealth();
            if (maxHp <= 0f) return;

            // Health is turned into a percentage. For example, 300 of 1000 gives 30, and with a
            // threshold of 50 the burst starts. A threshold of 100 lets it start at any health.
            float hpPct = elder.GetHealth() / maxHp * 100f;
            if (hpPct > TheElderConfig.RockThrowHealthThreshold.Value) return;

            // The flag is set before the coroutine starts. Only the end of BurstSequence or
            // CancelAll clears it again.
            s_burstInProgress = true;
            Plugin.Log.LogInfo($"[Elder:돌던지기] 뿌리 발사 감지 → 버스트 시작 (체력 {hpPct:F0}%)");

            int cid = _nextId++;
            Coroutine co = Plugin.Instance.StartCoroutine(BurstSequence(elder));
            s_active[cid] = co;
        }

        private static IEnumerator BurstSequence(Character elder)
        {
            // Clamped so that a configured count of zero or less still throws one rock.
            int count = Mathf.Max(1, TheElderConfig.RockThrowBurstCount.Value);
            float interval = TheElderConfig.RockThrowBurstInterval.Value;

            for (int i = 0; i < count; i++)
            {
                // Each throw picks its target again. The burst ends early as soon as the Elder is
                // gone or no living player is within range.
                if (elder == null || elder.IsDead()) break;

                Player target = GetNearestPlayer(
                    elder.transform.position,
                    TheElderConfig.RockThrowDetectRange.Value);
                if (target == null) break;

                int throwId = _nextId++;
                // Yielding a nested IEnumerator makes Unity finish that throw, including its start
                // delay, before the loop goes on. With a delay of 0.5 and an interval of 1, three
                // rocks leave at about 0.5, 2.0 and 3.5 seconds.
                yield return ThrowSequence(elder, target, throwId);

                // The interval is waited only between throws, never after the last one.
                if (i < count - 1 && interval > 0f)
                    yield return new WaitForSeconds(interval);
            }

            // Reached only when the loop ends normally. If the coroutine is stopped instead,
            // CancelAll is what clears the flag.
            s_burstInProgress = false;
        }

        // ── 단일 바위 투사(코루틴) ───────────────────────────────────────────
        private static IEnumerator ThrowSequence(Character elder, Player target, int throwId)
        {
            // Animator trigger "shoot"
            if (elder != null && !elder.IsDead())
            {
                // The animation trigger fires before the start delay, so the wind-up plays while
                // the throw waits.
                Animator anim = elder.GetComponentInChildren<Animator>();
                if (anim != null) anim.SetTrigger("shoot");
            }

            float delay = TheElderConfig.RockThrowStartDelay.Value;
            if (delay > 0f) yield return new WaitForSeconds(delay);

            // Everything is checked again after the wait, because the scene, the Elder or the
            // target may have changed during the delay.
            if (ZNetScene.instance == null)
            {
                s_active.Remove(throwId);
                yield break;
            }
            if (elder == null || elder.IsDead())
            {
                s_active.Remove(throwId);
                yield break;
            }
            if (target == null || target.IsDead())
            {
                s_active.Remove(throwId);
                yield break;
            }

            string prefabName = TheElderConfig.RockThrowProjectilePrefab.Value;
            // The prefab name comes from config on every throw, so a wrong name logs a warning
            // each time and throws nothing.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning(
                    $"[Elder:돌던지기] 투사체 프리팹 '{prefabName}' 없음 — " +
                    "Config의 RockThrowProjectilePrefab 이름을 확인하세요");
                s_active.Remove(throwId);
                yield break;
            }

            // 타깃 중심 조준 (포물선 초기 속도 계산용)
            Vector3 targetPos = target.GetCenterPoint();
            // The rock spawns 2 m above the Elder's centre and then 3 m further toward the target,
            // so it starts just in front of the body.
            Vector3 spawnBase = elder.GetCenterPoint() + Vector3.up * 2f;
            Vector3 toTarget = (targetPos - spawnBase).normalized;
            Vector3 spawnPos = spawnBase + toTarget * 3f;

            Vector3 velocity = CalculateLaunchVelocity(
                spawnPos,
                targetPos,
                TheElderConfig.RockThrowSpeed.Value,
                TheElderConfig.RockThrowArcHeight.Value);

            // CalculateLaunchVelocity returns a vector whose length is the configured speed. This
            // branch therefore only falls back to identity when that speed is about 0.1 or less.
            Quaternion rot = velocity.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(velocity.normalized)
                : Quaternion.identity;

            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPos, rot);

            // Projectile 컴포넌트가 있으면 Setup
            Projectile proj = go.GetComponent<Projectile>();
            if (proj != null)
            {
                // This hit data is used for a direct hit. It is blunt damage and can be dodged and
                // blocked, and SetAttacker credits the Elder.
                HitData hit = new HitData();
                hit.m_damage.m_blunt = TheElderConfig.RockThrowDamageBlunt.Value;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_pushForce = TheElderConfig.RockThrowPushForce.Value;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.SetAttacker(elder);

                // Setup receives the Elder, the launch velocity, -1, the hit data and two nulls,
                // in that order.
                s_projectileSetupMethod?.Invoke(proj, new object[] {
                    elder, velocity, -1f, hit, null, null
                });
                // Registering by the GameObject instance id lets the splash postfix match this
                // rock. The splash postfix removes the entry on first contact.
                s_thrownProjectiles[go.GetInstanceID()] = elder;
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"[Elder:돌던지기] '{prefabName}'에 Projectile 컴포넌트 없음 — Rigidbody 물리로 대체 시도");
                // Without a Projectile component the object only gets an initial velocity. It is
                // not registered, so it deals no splash damage.
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = velocity;
            }

            s_active.Remove(throwId);
        }

        // ── 헬퍼 ───────────────────────────────────────────────────────────
        private static Player GetNearestPlayer(Vector3 origin, float maxRange)
        {
            Player nearest = null;
            float nearestDist = float.MaxValue;
            // Only living players within maxRange of origin count, with the range included.
            // Nearest wins, and the first player found wins a tie.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                if (d <= maxRange && d < nearestDist)
                {
                    nearestDist = d;
                    nearest = p;
                }
            }
            return nearest;
        }

        /// <summary>
        /// 수평 방향에 (높이차 + arcHeight) 만큼의 위쪽 성분을 더한 방향으로
        /// speed 크기의 발사 속도를 구한다.
        /// </summary>
        private static Vector3 CalculateLaunchVelocity(Vector3 from, Vector3 to, float speed, float arcHeight)
        {
            // Only the horizontal distance sets the forward part. For example, from (0,0,0) to
            // (6,2,8) with an arc height of 3, the horizontal distance is 10 and the raw vector is
            // (6,5,8). That vector is then scaled to the given speed, so speed 20 gives about
            // (10.7, 8.9, 14.3).
            Vector3 diff = to - from;
            Vector3 horizontal = new Vector3(diff.x, 0f, diff.z);
            float dist = horizontal.magnitude;
            // A target almost straight above or below is thrown straight up.
            if (dist < 0.01f) return Vector3.up * speed;

            Vector3 dir = horizontal.normalized;
            Vector3 vel = dir * dist + Vector3.up * (diff.y + arcHeight);
            return vel.normalized * speed;
        }

        // ── 사망/초기화 시 코루틴 취소 ──────────────────────────────────────
        public static void CancelAll()
        {
            // Stops every stored coroutine and empties the table. Clearing s_thrownProjectiles
            // means rocks already in flight no longer splash, and resetting the flag lets the next
            // root launch start a burst.
            if (s_active.Count > 0)
            {
                foreach (KeyValuePair<int, Coroutine> kv in s_active)
                    if (kv.Value != null)
                        Plugin.Instance.StopCoroutine(kv.Value);
                Plugin.Log.LogInfo($"[Elder:돌던지기] 코루틴 {s_active.Count}개 취소");
                s_active.Clear();
            }
            s_thrownProjectiles.Clear();
            s_burstInProgress = false;
        }
    }

    // ── 착탄 스플래시 데미지 (Harmony Postfix) ───────────────────────────────
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class ElderRockSplashPatch
    {
        /// <summary>
        /// Runs after the game's own OnHit for every Projectile. The lookup below limits the splash
        /// to rocks this handler threw.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, Vector3 hitPoint)
        {
            if (!TheElderConfig.RockThrowSplashEnabled.Value) return;

            int id = __instance.gameObject.GetInstanceID();
            if (!TheElderRockThrowHandler.s_thrownProjectiles.TryGetValue(id, out Character attacker))
                return;

            // Removing the entry before dealing damage means a rock splashes at most once, even if
            // OnHit fires again.
            TheElderRockThrowHandler.s_thrownProjectiles.Remove(id);

            Vector3 center = hitPoint;
            float radius = TheElderConfig.RockThrowSplashRadius.Value;
            float damageBlunt = TheElderConfig.RockThrowSplashDamage.Value;
            int hitCount = 0;

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                // Distance is measured from the impact point to each player's transform position,
                // and the radius is inclusive.
                if (Vector3.Distance(center, p.transform.position) > radius) continue;

                HitData hit = new HitData();
                hit.m_damage.m_blunt = damageBlunt;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_pushForce = TheElderConfig.RockThrowSplashPushForce.Value;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_point = center;
                // Pushes each player away from the impact. A player standing exactly on the impact
                // point gets a zero direction.
                hit.m_dir = (p.transform.position - center).normalized;
                hit.SetAttacker(attacker);

                p.Damage(hit);
                hitCount++;
            }

            // An empty VFX name turns the effect off without affecting the damage.
            string vfxName = TheElderConfig.RockThrowSplashVFX.Value;
            if (!string.IsNullOrEmpty(vfxName))
                BossVFXManager.PlayAndDestroy(vfxName, center, 5f);

            if (hitCount > 0)
                Plugin.Log.LogInfo(
                    $"[Elder:스플래시] 착탄 — 반경 {radius}m, {hitCount}명 피격, 데미지 {damageBlunt}");
        }
    }

    // ── 보스 사망 시 코루틴 취소 ─────────────────────────────────────────────
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class TheElderDeathCancelRockThrowPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // The game calls OnDeath for every Character, so the prefab name check limits this to
            // the Elder.
            if (Utils.GetPrefabName(__instance.gameObject) != "gd_king") return;
            TheElderRockThrowHandler.CancelAll();
            Plugin.Log.LogInfo("[Elder:돌던지기] 엘더 사망 — 코루틴 초기화");
        }
    }

    // ── 플레이어 사망 시 코루틴 취소 ─────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathCancelRockThrowPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the locally owned player's death cancels, and that cancels every burst and
            // splash registration at once.
            if (!__instance.IsOwner()) return;
            TheElderRockThrowHandler.CancelAll();
        }
    }
}
