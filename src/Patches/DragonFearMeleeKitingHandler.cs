using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // ── 근접 플레이어 회피(카이팅) 시 강제 피어 발동 ──
    //
    // [강제 발동 조건]
    //  - ModerConfig.FearEnabled
    //  - 소유자(OWNER)에서만 판정, Dragon 프리팹만 대상
    //  - 체력 상태는 DragonFearHandler.IsHpEligible 단독 판정
    //  - 지상에서 FearMeleeRangeThreshold 안에 플레이어가 없는 상태가 FearNoMeleeCastInterval 이상 지속
    //  - 직전 강제 발동 이후 FearForcedTriggerMinInterval 경과
    //  - 강제 발동 시: attack_taunt 트리거 + DragonFearHandler.OnFear() 호출

    /// <summary>
    /// 근접 플레이어가 오래 없을 때 피어를 강제로 발동시킨다.
    /// </summary>
    public static class DragonFearMeleeKitingHandler
    {
        /// <summary>
        /// Keyed by Unity instance ID, so state is per dragon object; entries are never removed
        /// here, so a recreated dragon starts with a new key.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastMeleeContactTime = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_lastForcedTriggerTime = new Dictionary<int, float>();
        private static readonly FieldInfo s_zanimField = AccessTools.Field(typeof(Character), "m_zanim");

        /// <summary>
        /// Expected to be called once per frame; timing uses Time.time, so intervals are in scaled
        /// game seconds.
        /// </summary>
        public static void Tick()
        {
            if (!ModerConfig.FearEnabled.Value) return;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Dragon") continue;
                // Only the owning client runs the check, so the taunt and fear fire once per
                // dragon rather than once per connected client.
                if (!c.IsOwner()) continue;   // 소유자에서만 판정

                float hpRatio;
                if (!DragonFearHandler.IsHpEligible(c, out hpRatio)) continue;

                int id = c.gameObject.GetInstanceID();
                float now = Time.time;

                // Flying counts as contact: the kiting clock restarts on landing, so time spent in
                // the air never builds up toward a forced fear.
                if (c.IsFlying())
                {
                    s_lastMeleeContactTime[id] = now;
                    continue;
                }

                float meleeR = ModerConfig.FearMeleeRangeThreshold.Value;
                Vector3 dragonCenterPoint = c.GetCenterPoint();
                float dragonRadius = c.GetRadius();
                bool hasMeleePlayer = false;
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    // Distance is measured to the dragon's surface, not its center. For example, a
                    // player 12 m from center with radius 5 and threshold 8 gives 7, which counts
                    // as melee.
                    float pd = Vector3.Distance(p.transform.position, dragonCenterPoint) - dragonRadius;
                    if (pd <= meleeR) { hasMeleePlayer = true; break; }
                }

                // The first sighting of a dragon only seeds the timer, so a dragon that is already
                // being kited when first seen still waits a full interval.
                if (hasMeleePlayer || !s_lastMeleeContactTime.ContainsKey(id))
                {
                    s_lastMeleeContactTime[id] = now;
                    continue;
                }

                float noCastDur = now - s_lastMeleeContactTime[id];
                // Example: with interval 10 and last contact at t=100, nothing fires until t>=110.
                if (noCastDur < ModerConfig.FearNoMeleeCastInterval.Value) continue;

                float lastFTrigger;
                if (s_lastForcedTriggerTime.TryGetValue(id, out lastFTrigger))
                {
                    // Checked only after the no-melee interval, so the effective gap is the larger
                    // of the two settings.
                    if (now - lastFTrigger < ModerConfig.FearForcedTriggerMinInterval.Value) continue;
                }
                // Both clocks reset together, so the next forced fear needs a fresh no-melee
                // interval as well as the minimum gap.
                s_lastMeleeContactTime[id] = now;
                s_lastForcedTriggerTime[id] = now;
                Plugin.Log.LogInfo("[Dragon:피어] 근접 회피(카이팅) 감지 — " + noCastDur.ToString("F1") + "s간 근접 플레이어 없음, 강제 발동");

                // attack_taunt 애니메이션 재생 (전조 연출)
                var anim = s_zanimField?.GetValue(c) as ZSyncAnimation;
                // The trigger is only a visual tell. A missing field or animator skips the
                // animation, but fear still fires.
                anim?.SetTrigger("attack_taunt");

                // 피어 발동
                DragonFearHandler.OnFear(c);
            }
        }
    }

    /// <summary>
    /// 비행↔지상 전환 감지: 착지·이륙 시 충격파 발동.
    /// Character.CustomFixedUpdate 후위에서 비행/접지 상태 스냅샷을 비교한다.
    /// 비행 상태 전환 시각을 armed 플래그로 보관하고, 이후 접지 상태가 바뀌는 순간에 충격파를 발동한다.
    /// MaxArmedWaitSeconds 안에 접지 상태 변화가 없으면 플래그를 폐기한다.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    public static class DragonFlyingStateSnapshot
    {
        /// <summary>armed 플래그 최대 보존 시간(초). 초과 시 감지 실패로 간주해 폐기하고 WARNING을 남긴다.</summary>
        private const float MaxArmedWaitSeconds = 3.0f;

        /// <summary>
        /// A struct with one field. Storing it in a dictionary copies it by value, so it is
        /// replaced rather than mutated.
        /// </summary>
        private struct ArmedTransition { public float ArmedAt; }

        private static readonly Dictionary<int, bool> s_prevFlying = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_prevOnGround = new Dictionary<int, bool>();
        private static readonly Dictionary<int, ArmedTransition> s_armedLanding = new Dictionary<int, ArmedTransition>();
        private static readonly Dictionary<int, ArmedTransition> s_armedTakeoff = new Dictionary<int, ArmedTransition>();

        [HarmonyPostfix]
        static void Postfix(Character __instance)
        {
            // Runs on every character's fixed update, so the prefab name filter comes first to
            // keep the cost low for other characters.
            if (Utils.GetPrefabName(__instance.gameObject) != "Dragon") return;

            int id = __instance.gameObject.GetInstanceID();
            bool curFlying = __instance.IsFlying();
            bool curOnGround = __instance.IsOnGround();

            // The first frame only records a baseline. Without it, a dragon that spawns mid-air or
            // on the ground could look like a transition.
            if (!s_prevFlying.ContainsKey(id))
            {
                s_prevFlying[id] = curFlying;
                s_prevOnGround[id] = curOnGround;
                return;
            }

            bool prevFlying = s_prevFlying[id];
            bool prevOnGround = s_prevOnGround[id];

            // 비행→비비행 전환 시 해당 시각을 착지 armed 플래그로 기록
            if (prevFlying && !curFlying) s_armedLanding[id] = new ArmedTransition { ArmedAt = Time.time };

            // 착지 감지: armed 상태에서 비접지 → 접지로 바뀌는 순간 충격파 발동.
            ArmedTransition landingArmed;
            // Landing is two-phase: flying turns off first, then ground contact arrives a few
            // frames later. The shockwave waits for the contact edge.
            if (s_armedLanding.TryGetValue(id, out landingArmed))
            {
                // The dragon is flying again before it touched down, so the pending landing is
                // dropped with no shockwave.
                if (curFlying)
                {
                    // 다시 비행 중 — 착지 취소
                    s_armedLanding.Remove(id);
                }
                else if (Time.time - landingArmed.ArmedAt > MaxArmedWaitSeconds)
                {
                    // 접지 감지 실패 타임아웃 — stale 플래그 폐기, 발동 취소
                    s_armedLanding.Remove(id);
                    Plugin.Log.LogWarning("[Dragon:충격파] 착지 armed 타임아웃(" + MaxArmedWaitSeconds + "s) — 접지 감지 실패, 발동 취소");
                }
                else if (!prevOnGround && curOnGround)
                {
                    s_armedLanding.Remove(id);
                    DragonStrikeHandler.TriggerLandingShockwave(__instance, __instance.transform.position);
                }
            }

            // 비비행 → 비행 전환 시 이륙 armed 플래그로 기록
            if (!prevFlying && curFlying) s_armedTakeoff[id] = new ArmedTransition { ArmedAt = Time.time };

            // 이륙 감지: armed 상태에서 접지 → 비접지로 바뀌는 순간 충격파 발동.
            ArmedTransition takeoffArmed;
            // Takeoff mirrors landing: flying turns on first, then ground contact is lost. The
            // order of the checks matches the landing block.
            if (s_armedTakeoff.TryGetValue(id, out takeoffArmed))
            {
                if (!curFlying)
                {
                    s_armedTakeoff.Remove(id);
                }
                else if (Time.time - takeoffArmed.ArmedAt > MaxArmedWaitSeconds)
                {
                    s_armedTakeoff.Remove(id);
                    Plugin.Log.LogWarning("[Dragon:충격파] 이륙 armed 타임아웃(" + MaxArmedWaitSeconds + "s) — 이탈 감지 실패, 발동 취소");
                }
                else if (prevOnGround && !curOnGround)
                {
                    s_armedTakeoff.Remove(id);
                    DragonStrikeHandler.TriggerTakeoffShockwave(__instance, __instance.transform.position);
                }
            }

            // Snapshots update last so that every check above compares against the previous
            // physics frame.
            s_prevFlying[id] = curFlying;
            s_prevOnGround[id] = curOnGround;
        }
    }
}
