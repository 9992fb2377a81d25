/*
 * Adds a boss curse attack. A Harmony prefix on Attack.OnAttackTrigger checks the boss prefab, the
 * configured animation and an HP threshold latch, then hands the boss position to
 * YagluthCurseHandler. The handler spawns a ring, right away or after a delay, and runs a
 * per-frame coroutine that hits each player whose distance crosses the growing ring edge, at most
 * once per ring. The hit carries the curse status hash, and a BlockAttack patch puts that hash
 * back if blocking cleared it. A StatusEffect.Setup postfix caps a cursed player's health at a
 * configured percentage, and an IsEncumbered postfix makes cursed or enervated players count as
 * encumbered.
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
    /// GoblinKing 탈력 저주: 지정 공격 애니메이션이 HP 임계치 이하에서 발동되면 보스 위치에서
    /// 확장되는 저주 링을 생성하고, 링 경계를 통과한 플레이어에게 저주 상태이상이 붙은 타격을 가한다.
    /// </summary>
    internal static class YagluthCurseHandler
    {
        // 연속 발동 방지용 최소 재발동 간격(초).
        private const float MinReTriggerGap = 2f;

        /// <summary>
        /// Returns false when the curse effect has not been created or the player is null.
        /// Otherwise it asks the player's status effect manager whether an effect with the curse's
        /// name hash is active. The encumbrance postfix below relies on this check.
        /// </summary>
        public static bool HasCurse(Player p)
        {
            StatusEffect se = YagluthCurseStatusEffectSetup.Instance;
            if (se == null || p == null) return false;
            SEMan man = p.GetSEMan();
            return man != null ? man.HaveStatusEffect(se.NameHash()) : false;
        }

        /// <summary>
        /// Time.time of the last accepted trigger. Starting at -999 lets the first call pass the
        /// gap check. The field is static and shared by every boss, so one boss's trigger also
        /// blocks any other boss for the gap.
        /// </summary>
        private static float s_lastTrigger = -999f;
        /// <summary>
        /// Layers that the jump-avoid raycast treats as ground.
        /// </summary>
        private static readonly int s_groundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid");

        /// <summary>
        /// 저주 공격 감지 시 호출된다. 설정된 지연 후 링을 발동하며, 지연이 0 이하이면 즉시 발동한다.
        /// </summary>
        public static void TriggerCurseRing(Character yagluth, Vector3 pos)
        {
            // Only the instance that owns the boss continues, so peers that do not own it neither
            // spawn a ring nor apply hits.
            if (!yagluth.IsOwner()) return;
            float now = Time.time;
            // Example: triggers at t=10.0 and t=11.5 give 1.5 < 2, so the second is dropped; a
            // trigger at t=12.0 passes. The timestamp is set before any delay, so a delayed ring
            // counts from the request time.
            if (now - s_lastTrigger < MinReTriggerGap) return;
            s_lastTrigger = now;

            float spawnDelay = YagluthConfig.CurseRingSpawnDelay.Value;
            if (spawnDelay <= 0f)
                SpawnRing(yagluth, pos);
            else
                Plugin.Instance.StartCoroutine(DelayedSpawnRing(yagluth, pos, spawnDelay));
        }

        private static IEnumerator DelayedSpawnRing(Character yagluth, Vector3 pos, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The boss can die or be destroyed during the wait, and then no ring appears. The ring
            // uses the position captured at trigger time, not the boss's current position.
            if (yagluth == null || yagluth.IsDead()) yield break;
            SpawnRing(yagluth, pos);
        }

        private static void SpawnRing(Character yagluth, Vector3 pos)
        {
            float startRadius = YagluthConfig.CurseRingStartRadius.Value;
            // Keeps the maximum radius at least 0.1 m past the start radius so the ring always
            // grows. Example: start 3 m with a configured 2 m gives a maximum of 3.1 m.
            float maxRadius = Mathf.Max(YagluthConfig.CurseRingRadius.Value, startRadius + 0.1f);
            float expandDuration = YagluthConfig.CurseRingExpandDuration.Value;
            // The visual gets the same start radius, maximum radius and duration that the judgment
            // coroutine below uses.
            YagluthCurseRingVFX.PlayGlobal(pos, maxRadius, expandDuration, startRadius);

            Plugin.Instance.StartCoroutine(
                RunRingJudgment(yagluth, pos, startRadius, maxRadius, expandDuration));

            Plugin.Log.LogInfo($"[GoblinKing:탈력] 저주 링 발동 — 시작반경={startRadius}m, 최대반경={maxRadius}m, 확산={expandDuration}s");
        }

        private static IEnumerator RunRingJudgment(
            Character yagluth, Vector3 center, float startRadius, float maxRadius, float duration)
        {
            // 시작 시점에 시작 반경 안에 있던 플레이어는 판정에서 제외하고, 나머지는 중심 거리를 기록한다.
            // 매 프레임 이전 거리가 직전 반경 바깥이고 현재 거리가 현재 반경 안쪽이면 경계를 통과한 것으로
            // 보고 한 번만 적중시킨다.
            var inside = new HashSet<long>();
            var prevDist = new Dictionary<long, float>();
            // Dead players are skipped and get no distance entry. Any player without an entry
            // later uses their current distance as the previous one.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, center);
                if (d <= startRadius)
                    inside.Add(p.GetPlayerID());
                else
                    prevDist[p.GetPlayerID()] = d;
            }

            var resolved = new HashSet<long>();
            // This is an alias of inside, not a copy; both names refer to one set.
            var excluded = inside; // 시작 시점에 startRadius 이하인 플레이어는 제외
            float elapsed = 0f;
            float prevRadius = startRadius;

            // Runs only for the expansion duration, so a duration of 0 or less judges no frame.
            // Elapsed grows by deltaTime and can overshoot the duration on the last frame.
            while (elapsed < duration)
            {
                // Judging stops once the boss dies or is destroyed; the visual was started
                // separately and is not stopped here.
                if (yagluth == null || yagluth.IsDead()) yield break;
                elapsed += Time.deltaTime;
                float currentRadius = ExpandingRingVFX.GetRadiusAtTime(
                    elapsed, duration, maxRadius, startRadius);

                ResolveCrossingPlayers(yagluth, center, prevRadius, currentRadius, prevDist, resolved, excluded);

                // This frame's radius becomes the next frame's inner edge, so each frame tests the
                // band from the previous radius to the current one.
                prevRadius = currentRadius;
                yield return null;
            }
        }

        private static void ResolveCrossingPlayers(
            Character yagluth, Vector3 center, float prevRadius, float currentRadius,
            Dictionary<long, float> prevDist, HashSet<long> resolved, HashSet<long> excluded)
        {
            // Players are listed again every frame, so a player who appears mid-ring is also
            // tracked.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                long id = p.GetPlayerID();

                if (excluded.Contains(id) || resolved.Contains(id))
                    continue;

                float currentDist = Vector3.Distance(p.transform.position, center);
                // Example: previous radius 4, current radius 5. A player at 4.6 last frame and 4.8
                // now was outside and is inside, so they are hit. A player who stays at 6 is not
                // inside. A player who was at 3.9 was not outside.
                float prev = prevDist.TryGetValue(id, out float pv) ? pv : currentDist;
                // The player was beyond the previous edge, that is, outside the ring.
                bool wasOutside = prev > prevRadius;
                bool isInside = currentDist <= currentRadius;

                if (wasOutside && isInside)
                {
                    // Marked before the hit so each player is judged at most once per ring, even
                    // when ApplyCurseHit returns early on a dodge or jump.
                    resolved.Add(id);
                    ApplyCurseHit(yagluth, p);
                }

                // Stored for every checked player each frame, hit or not, so the next frame
                // compares against a fresh distance.
                prevDist[id] = currentDist;
            }
        }

        /// <summary>
        /// 지면으로부터의 높이가 설정값 이상이면 점프로 회피한 것으로 판정한다. 설정값이 0 이하이면 비활성.
        /// </summary>
        private static bool IsJumpAvoiding(Player p)
        {
            float threshold = YagluthConfig.CurseJumpAvoidHeight.Value;
            if (threshold <= 0f) return false;

            // The ray starts 0.1 m above the feet, and the measured height includes that offset.
            // Example: threshold 1.0 with the feet 0.95 m above ground gives 1.05, which counts as
            // avoiding. With no ground within 100 m the player is not avoiding.
            Vector3 rayOrigin = p.transform.position + Vector3.up * 0.1f;
            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, 100f, s_groundMask))
                return (rayOrigin.y - hit.point.y) >= threshold;
            return false;
        }

        private static void ApplyCurseHit(Character yagluth, Player p)
        {
            // 구르기 무적 중이면 회피
            if (p.IsDodgeInvincible())
            {
                // The dodge check comes before the jump check; either one ends the hit with no
                // damage, and the player stays resolved for this ring.
                Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} 구르기 회피 성공");
                return;
            }
            if (IsJumpAvoiding(p))
            {
                Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} 점프 회피 성공");
                return;
            }

            StatusEffect se = YagluthCurseStatusEffectSetup.Instance;
            // Without the curse effect no hit is made.
            if (se == null) return;

            Vector3 dir = p.transform.position - yagluth.transform.position;
            Vector3 dirXZ = dir; dirXZ.y = 0f;
            // Uses the horizontal direction from boss to player. If that is under about 0.03 m
            // long (squared length 0.001), the player's forward is used so a near-zero vector is
            // never normalized.
            dirXZ = dirXZ.sqrMagnitude > 0.001f ? dirXZ.normalized : p.transform.forward;

            // Blunt damage comes from config, with no push and no stagger. The hit is blockable
            // and dodgeable and carries the curse's name hash as its status effect.
            HitData hit = new HitData();
            hit.m_damage.m_blunt = YagluthConfig.CurseBonusDamage.Value;
            hit.m_dir = dirXZ;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_statusEffectHash = se.NameHash();
            hit.SetAttacker(yagluth);

            p.Damage(hit);
        }
    }

    /// <summary>
    /// GoblinKing의 저주 공격 애니메이션이 타격 시점에 도달하고 HP 임계치에 도달한 상태이면 저주 링을 발동한다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class YagluthCurseNovaTriggerPatch
    {
        /// <summary>
        /// If either field lookup fails, the prefix returns without acting.
        /// </summary>
        private static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            try
            {
                if (!YagluthConfig.CurseEnabled.Value) return;
                if (s_charField == null || s_animField == null) return;

                Character boss = s_charField.GetValue(__instance) as Character;
                if (boss == null) return;
                // Only the GoblinKing prefab is handled.
                if (Utils.GetPrefabName(boss.gameObject) != "GoblinKing") return;

                // A missing animation becomes an empty string, which matches only an empty
                // configured name.
                string anim = s_animField.GetValue(__instance) as string ?? "";
                if (anim != YagluthConfig.CurseAttackAnim.Value) return;

                float maxHp = boss.GetMaxHealth();
                if (maxHp <= 0f) return;
                // Example: max 2000 and current 700 give 35%, which goes to the latch together
                // with the configured threshold under the key "yagluth_curse".
                float hpPercent = boss.GetHealth() / maxHp * 100f;
                if (!HPThresholdLatchState.HasReached(boss, "yagluth_curse", hpPercent, YagluthConfig.CurseHPThreshold.Value)) return;

                // The ring is centred on where the boss stands when the attack triggers.
                YagluthCurseHandler.TriggerCurseRing(boss, boss.transform.position);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and kept inside the prefix, so they do not leave the
                // patch.
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthCurseNovaTriggerPatch.Prefix — {ex}");
            }
        }
    }

    /// <summary>
    /// 블록 처리 중 상태이상 해시가 0으로 초기화되면 저주 해시를 복원한다.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class YagluthCurseBlockPreservePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out int __state)
        {
            // Harmony passes this out value as __state to the Postfix of the same call, so the
            // Postfix sees the hash from before blocking.
            __state = hit.m_statusEffectHash;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, int __state)
        {
            StatusEffect se = YagluthCurseStatusEffectSetup.Instance;
            // Only the curse hash is restored; other status effects pass through untouched.
            if (se == null || __state != se.NameHash()) return;

            // Acts only when blocking left the hash at 0; any other value is kept.
            if (hit.m_statusEffectHash == 0)
            {
                hit.m_statusEffectHash = __state;
                Plugin.Log.LogInfo("[GoblinKing:탈력] 클린 블록으로 무효화된 저주 상태이상 복원");
            }
        }
    }

    /// <summary>
    /// 저주 상태이상이 적용될 때 플레이어 HP가 설정 비율(<see cref="YagluthConfig.CurseHpSnapPercent"/>)을
    /// 넘으면 그 비율로 낮춘다. 이미 그 이하이면 건드리지 않는다.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffect), "Setup", new Type[] { typeof(Character) })]
    internal static class YagluthCurseHpSnapPatch
    {
        [HarmonyPostfix]
        public static void Postfix(StatusEffect __instance, Character character)
        {
            try
            {
                StatusEffect se = YagluthCurseStatusEffectSetup.Instance;
                if (se == null || __instance == null) return;
                // The postfix runs for every StatusEffect.Setup, so effects other than the curse
                // are filtered out by name hash.
                if (__instance.NameHash() != se.NameHash()) return;

                Player p = character as Player;
                if (p == null) return;

                float maxHp = p.GetMaxHealth();
                if (maxHp <= 0f) return;

                // Example: max 200 HP at 40% gives a ceiling of 80. A player at 150 is set to 80,
                // and a player at 60 is left alone. A percentage above 100 gives a ceiling above
                // max, so nothing changes.
                float ceiling = maxHp * (YagluthConfig.CurseHpSnapPercent.Value / 100f);
                float curHp = p.GetHealth();
                if (curHp <= ceiling)
                {
                    Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} 이미 상한 이하({curHp:F0} ≤ {ceiling:F0}) — 변화 없음");
                    return;
                }

                p.SetHealth(ceiling);
                Plugin.Log.LogInfo(
                    $"[GoblinKing:탈력] {p.GetPlayerName()} HP 강제 하향 — {curHp:F0} → {ceiling:F0} " +
                    $"({YagluthConfig.CurseHpSnapPercent.Value:F0}%, 실제 적용 후 확인값={p.GetHealth():F0})");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthCurseHpSnapPatch.Postfix — {ex}");
            }
        }
    }

    /// <summary>
    /// 저주 또는 탈진 상태인 플레이어를 과적 상태로 취급한다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "IsEncumbered")]
    internal static class YagluthCurseEncumberPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance, ref bool __result)
        {
            // An already encumbered result is left as it is; otherwise the curse or enervate state
            // turns it true.
            if (__result) return;
            if (YagluthCurseHandler.HasCurse(__instance)
                || YagluthHeadWrongEnervateHandler.HasEnervate(__instance))
                __result = true;
        }
    }
}
