/*
 * Runs a dragon's landing or takeoff shockwave. Each entry point checks its config toggles, then
 * on the owning peer the ring visual is broadcast, an optional impact effect is spawned and a
 * coroutine grows a radius over the expand duration. Each living player the radius reaches is
 * handled once per shockwave and receives a blockable, dodgeable blunt hit plus a separate outward
 * and upward jump.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 착지·이륙 충격파: 링을 전파하고, 링이 퍼지는 동안 반경에 닿은 플레이어에게 1회씩 타격을 준다.
    /// </summary>
    internal static class DragonStrikeHandler
    {
        internal static void TriggerLandingShockwave(Character dragon, Vector3 pos)
        {
            if (!ModerConfig.StrikeEnabled.Value) return;
            TriggerShockwave(dragon, pos);
        }

        internal static void TriggerTakeoffShockwave(Character dragon, Vector3 pos)
        {
            if (!ModerConfig.StrikeEnabled.Value) return;
            if (!ModerConfig.StrikeTakeoffEnabled.Value) return;
            TriggerShockwave(dragon, pos);
        }

        private static void TriggerShockwave(Character dragon, Vector3 pos)
        {
            // Only the owner runs the judgment, so each player is struck by one peer; the ring
            // still reaches all clients through the RPC.
            if (!dragon.IsOwner()) return;
            float radius = ModerConfig.StrikeRadius.Value;
            float duration = ModerConfig.StrikeExpandDuration.Value;
            ModerDragonStrikeRing.PlayGlobal(pos, radius, duration);
            SpawnImpactVFX(pos);
            Plugin.Instance.StartCoroutine(RunStrikeJudgment(dragon, pos, radius, duration));
        }

        private static void SpawnImpactVFX(Vector3 pos)
        {
            string prefabName = ModerConfig.StrikeImpactVFX.Value;
            if (string.IsNullOrEmpty(prefabName)) return;

            GameObject vfx = BossVFXManager.SpawnSafe(prefabName, pos, Quaternion.identity);
            if (vfx == null)
            {
                Plugin.Log.LogWarning("[Dragon:충격파] 착지 VFX 프리팹 '" + prefabName + "' 없음 — 스킵");
                return;
            }

            float scale = ModerConfig.StrikeImpactVFXScale.Value;
            // Scaling is skipped at exactly 1 or at 0 and below; Hierarchy mode lets the particle
            // systems follow the transform scale set below.
            if (scale > 0f && !Mathf.Approximately(scale, 1f))
            {
                foreach (ParticleSystem ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                vfx.transform.localScale *= scale;
            }
            Object.Destroy(vfx, 5f);
        }

        private static IEnumerator RunStrikeJudgment(Character dragon, Vector3 center, float radius, float duration)
        {
            // Player IDs already handled in this shockwave, so the growing radius strikes each
            // player at most once.
            HashSet<long> resolved = new HashSet<long>();
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // If the dragon dies or disappears mid-wave, players the ring has not yet reached
                // are not hit.
                if (dragon == null || dragon.IsDead()) yield break;
                // Elapsed advances before the radius is read and is tested only at the loop top,
                // so the last frame reads a time past duration: duration 1 with 0.3 s frames reads
                // 0.3, 0.6, 0.9 and 1.2.
                elapsed += Time.deltaTime;
                float currentRadius = ExpandingRingVFX.GetRadiusAtTime(elapsed, duration, radius, 0f);
                ResolveReachedPlayers(dragon, center, currentRadius, resolved);
                yield return null;
            }
        }

        private static void ResolveReachedPlayers(Character dragon, Vector3 center, float currentRadius, HashSet<long> resolved)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;

                long playerId = p.GetPlayerID();
                if (resolved.Contains(playerId)) continue;

                float dist = Vector3.Distance(p.transform.position, center);
                // Distance is 3D from the impact point, so a player above or below counts that
                // height against the radius.
                if (currentRadius < dist) continue;

                // Marked before ApplyStrikeHit, so a player who is dodge-invincible at the moment
                // of contact is not checked again later in the same wave.
                resolved.Add(playerId);
                ApplyStrikeHit(dragon, p, center);
            }
        }

        private static void ApplyStrikeHit(Character dragon, Player p, Vector3 center)
        {
            if (p.IsDodgeInvincible()) return;

            Vector3 diff = p.transform.position - center;
            Vector3 dir = diff;
            dir.y = 0f;
            // A player exactly at the center has no horizontal offset, so their own facing serves
            // as the push direction.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : p.transform.forward;

            HitData hit = new HitData();
            hit.m_damage.m_blunt = ModerConfig.StrikeDamageBlunt.Value;
            hit.m_dir = dir;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_pushForce = ModerConfig.StrikePushForce.Value;
            hit.m_staggerMultiplier = ModerConfig.StrikeStaggerMult.Value;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(dragon);
            p.Damage(hit);

            float pushForce = ModerConfig.StrikePushForce.Value;
            float pushForceY = ModerConfig.StrikePushForceY.Value;
            // The jump is sent after Damage without regard to whether the hit was blocked.
            if (pushForce > 0f || pushForceY > 0f)
            {
                Vector3 jump = dir * pushForce + Vector3.up * pushForceY;
                BossVFXManager.ForceJumpPlayer(p, jump);
            }
        }
    }
}
