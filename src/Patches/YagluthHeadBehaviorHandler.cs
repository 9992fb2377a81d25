/*
 * Runs the Yagluth (GoblinKing) head pattern each frame and guards the boss's damage and death
 * paths with Harmony patches. Tick first runs the repair and sync passes: softlock recovery,
 * debris cleanup, stun, time limit, colour hints and message relays. It then moves, aims and fires
 * every head this peer owns, and finally pushes apart heads that crowd each other. The per-boss
 * dictionaries are keyed by GameObject instance id and keep their entries between frames. The
 * patches make the boss immune to damage while the phase is Active and decide each head kill as
 * right or wrong. They also carry beam fire damage through blocks and clean up heads when the boss
 * dies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthHeadBehaviorHandler
    {
        /// <summary>
        /// Stable hash put into each head beam's HitData.m_statusEffectHash. The BlockAttack patch
        /// below uses it to recognise beam hits.
        /// </summary>
        internal static readonly int FireMarkerHash = StringExtensionMethods.GetStableHashCode("BossAdd_YagluthHeadBeamFireMarker");

        /// <summary>
        /// Reflection handles for the weapon's Attack, its projectile prefab and its projectile
        /// speed. Each one is null if the field lookup fails, and the static constructor logs that
        /// case.
        /// </summary>
        private static readonly FieldInfo s_attackField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attack");
        private static readonly FieldInfo s_projectilePrefabField = AccessTools.Field(typeof(Attack), "m_attackProjectile");
        private static readonly FieldInfo s_velField = AccessTools.Field(typeof(Attack), "m_projectileVel");

        /// <summary>
        /// One-shot flags, so the missing-weapon and missing-projectile warnings are logged once
        /// per session instead of on every attempt to fire.
        /// </summary>
        private static bool s_weaponWarnLogged;
        private static bool s_projectileWarnLogged;
        /// <summary>
        /// Earliest Time.time at which each head may fire again, keyed by the head's instance id.
        /// </summary>
        private static readonly Dictionary<int, float> s_nextAttackTime = new Dictionary<int, float>();

        /// <summary>
        /// How long a boss may sit in the Active phase with no living heads before
        /// CheckSoftlockRecovery forces it to Resolved.
        /// </summary>
        private const float ZeroHeadsGraceSeconds = 5f;
        /// <summary>
        /// Time.time at which each Active boss was first seen with zero living heads. The entry is
        /// cleared as soon as a head is alive again.
        /// </summary>
        private static readonly Dictionary<int, float> s_zeroHeadsSince = new Dictionary<int, float>();

        /// <summary>
        /// Last message sequence value seen for each boss and each message kind. A change in the
        /// value triggers one on-screen message on this peer.
        /// </summary>
        private static readonly Dictionary<int, int> s_lastWrongMsgSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_lastCorrectMsgSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_lastTimeoutMsgSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_lastCorrectNoStunMsgSeq = new Dictionary<int, int>();

        private const float MaxTargetSearchRange = 100f;

        /// <summary>
        /// Runs for every living GoblinKing on every peer, with no ownership check, so each client
        /// shows its own messages. The first time a boss is seen, each counter is only recorded as
        /// a baseline, so an existing count does not pop a message. Later, any change in a counter
        /// (not only an increase) shows that kind's configured text once. Empty text is never
        /// shown.
        /// </summary>
        private static void CheckMessageBroadcasts()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "GoblinKing") continue;

                int id = c.gameObject.GetInstanceID();

                int wrongSeq = YagluthHeadState.GetWrongMsgSeq(c);
                if (!s_lastWrongMsgSeq.TryGetValue(id, out int lastWrong))
                    s_lastWrongMsgSeq[id] = wrongSeq;
                else if (wrongSeq != lastWrong)
                {
                    s_lastWrongMsgSeq[id] = wrongSeq;
                    string msg = YagluthConfig.HeadWrongMessage.Value;
                    if (!string.IsNullOrEmpty(msg)) BossMessageQueue.Show(msg);
                }

                int correctSeq = YagluthHeadState.GetCorrectMsgSeq(c);
                if (!s_lastCorrectMsgSeq.TryGetValue(id, out int lastCorrect))
                    s_lastCorrectMsgSeq[id] = correctSeq;
                else if (correctSeq != lastCorrect)
                {
                    s_lastCorrectMsgSeq[id] = correctSeq;
                    string msg = YagluthConfig.HeadCorrectMessage.Value;
                    if (!string.IsNullOrEmpty(msg)) BossMessageQueue.Show(msg);
                }

                int timeoutSeq = YagluthHeadState.GetTimeoutMsgSeq(c);
                if (!s_lastTimeoutMsgSeq.TryGetValue(id, out int lastTimeout))
                    s_lastTimeoutMsgSeq[id] = timeoutSeq;
                else if (timeoutSeq != lastTimeout)
                {
                    s_lastTimeoutMsgSeq[id] = timeoutSeq;
                    string msg = YagluthConfig.HeadTimeoutMessage.Value;
                    if (!string.IsNullOrEmpty(msg)) BossMessageQueue.Show(msg);
                }

                int correctNoStunSeq = YagluthHeadState.GetCorrectNoStunMsgSeq(c);
                if (!s_lastCorrectNoStunMsgSeq.TryGetValue(id, out int lastCorrectNoStun))
                    s_lastCorrectNoStunMsgSeq[id] = correctNoStunSeq;
                else if (correctNoStunSeq != lastCorrectNoStun)
                {
                    s_lastCorrectNoStunMsgSeq[id] = correctNoStunSeq;
                    string msg = YagluthConfig.HeadCorrectNoStunMessage.Value;
                    if (!string.IsNullOrEmpty(msg)) BossMessageQueue.Show(msg);
                }
            }
        }

        /// <summary>
        /// Checks all three reflection handles once. If any is null, TryFireBeamDirect later skips
        /// firing and logs its own warning.
        /// </summary>
        static YagluthHeadBehaviorHandler()
        {
            if (s_attackField == null || s_projectilePrefabField == null || s_velField == null)
                Plugin.Log.LogError("[GoblinKing:머리패턴] Attack 필드 리플렉션 실패 — 머리가 빔을 쏘지 못합니다.");
        }

        /// <summary>
        /// The repair and sync passes run before the head loop, so heads removed as debris or
        /// orphans are already dead or gone when the loop filters them out.
        /// </summary>
        public static void Tick()
        {
            CheckSoftlockRecovery();
            CheckHeadDebris();
            SyncStunState();
            SyncTimeLimit();
            YagluthEnervateVfxHandler.SyncTick();
            SyncVisualHints();
            CheckMessageBroadcasts();

            foreach (Character head in Character.GetAllCharacters())
            {
                if (head == null || head.IsDead()) continue;
                if (!YagluthHeadState.IsHead(head)) continue;

                // Decoration and the timer display run on every peer. Movement and firing below
                // run only on the head's owner, so only one peer drives each head.
                YagluthHeadDecorator.EnsureDecorated(head);
                Character boss = YagluthHeadState.ResolveBoss(head);
                YagluthHeadTimeLimitHandler.UpdateTimerDisplay(head, boss);

                if (!head.IsOwner()) continue;

                // A head whose boss cannot be resolved is treated as an orphan. It gets an
                // explosion effect and its network object is destroyed.
                if (boss == null)
                {
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 소속 보스를 찾을 수 없는 고아 머리 감지 — 자가 정리(제거).");
                    YagluthHeadWrongEffectHandler.PlayLavaExplosionVfx(head.GetCenterPoint());
                    head.GetComponent<ZNetView>()?.Destroy();
                    continue;
                }

                Player closest = FindClosestPlayer(head.transform.position);
                // With no living player within MaxTargetSearchRange the head neither moves nor
                // fires this frame.
                if (closest == null) continue;

                MoveTowardFollowPosition(head, boss, closest);
                UpdateHeadAim(head, closest);
                TryFireBeamDirect(head, closest);
            }

            // Runs after every head has moved, so the separation push works on this frame's final
            // positions.
            ApplySeparationForAllBosses();
        }

        /// <summary>
        /// Runs only on the boss's owner and only in the Active phase. For example, if the heads
        /// first reach zero at t=10, the time is recorded. At t=14 the gap of 4 is below 5, so the
        /// pass skips. At t=15 the gap of 5 is no longer below the grace time, so the phase is
        /// forced to Resolved, the ZDO is sent at once and the boss colour is restored.
        /// </summary>
        private static void CheckSoftlockRecovery()
        {
            foreach (Character boss in Character.GetAllCharacters())
            {
                if (boss == null || boss.IsDead()) continue;
                if (Utils.GetPrefabName(boss.gameObject) != "GoblinKing") continue;
                if (!boss.IsOwner()) continue;
                if (YagluthHeadState.GetPhase(boss) != YagluthHeadState.PhaseActive) continue;

                int id = boss.gameObject.GetInstanceID();
                int living = YagluthHeadState.GetLivingHeads(boss).Count;

                if (living > 0)
                {
                    s_zeroHeadsSince.Remove(id);
                    continue;
                }

                if (!s_zeroHeadsSince.TryGetValue(id, out float sinceTime))
                {
                    s_zeroHeadsSince[id] = Time.time;
                    continue;
                }

                if (Time.time - sinceTime < ZeroHeadsGraceSeconds) continue;

                s_zeroHeadsSince.Remove(id);
                YagluthHeadState.SetPhase(boss, YagluthHeadState.PhaseResolved);
                ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
                YagluthHeadColorHint.Restore(boss.gameObject);
                Plugin.Log.LogWarning(
                    "[GoblinKing:머리패턴] 소프트락 자가치유 — phase=Active인데 소속 살아있는 머리가 "
                    + $"{ZeroHeadsGraceSeconds:F0}초 이상 0마리(과거 세션의 정답 미인식 등으로 남은 상태로 추정) — "
                    + "phase 강제 Resolved 전환, 본체 무적 해제/색 복원.");
            }
        }

        /// <summary>
        /// Runs for every living GoblinKing with no ownership check, so each peer keeps its stun
        /// state and stun effects up to date.
        /// </summary>
        private static void SyncStunState()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "GoblinKing") continue;

                YagluthHeadStunHandler.SyncTick(c);
                YagluthHeadStunHandler.SyncStunVfx(c);
            }
        }

        /// <summary>
        /// Only the boss's owner checks whether the time limit has run out, so expiry is handled
        /// once and not by every peer.
        /// </summary>
        private static void SyncTimeLimit()
        {
            foreach (Character boss in Character.GetAllCharacters())
            {
                if (boss == null || boss.IsDead()) continue;
                if (Utils.GetPrefabName(boss.gameObject) != "GoblinKing") continue;
                if (!boss.IsOwner()) continue;

                YagluthHeadTimeLimitHandler.CheckExpiry(boss);
            }
        }

        /// <summary>
        /// Groups the living heads this peer owns by their boss's ZDOID. A boss fails the check if
        /// it has more than 4 such heads, or if two of its heads share a colour index (negative
        /// indices are ignored). All heads of a failing boss are destroyed and the boss goes back
        /// to Inactive.
        /// </summary>
        private static void CheckHeadDebris()
        {
            var headsByBoss = new Dictionary<ZDOID, List<Character>>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !YagluthHeadState.IsHead(c)) continue;
                if (!c.IsOwner()) continue;

                Character boss = YagluthHeadState.ResolveBoss(c);
                if (boss == null) continue;

                ZDOID key = boss.GetZDOID();
                if (!headsByBoss.TryGetValue(key, out var list)) headsByBoss[key] = list = new List<Character>();
                list.Add(c);
            }

            foreach (var kv in headsByBoss)
            {
                List<Character> heads = kv.Value;
                bool tooMany = heads.Count > 4;

                bool duplicateColor = false;
                var seen = new HashSet<int>();
                foreach (Character h in heads)
                {
                    int idx = YagluthHeadState.GetHeadColorIndex(h);
                    if (idx < 0) continue;
                    if (!seen.Add(idx)) { duplicateColor = true; break; }
                }

                if (!tooMany && !duplicateColor) continue;

                // heads[0] resolved to a boss while being grouped. The result is still
                // null-checked before the boss's state is reset.
                Character boss = YagluthHeadState.ResolveBoss(heads[0]);
                Plugin.Log.LogWarning(
                    $"[GoblinKing:머리패턴] 잔해 감지 — 소속 머리 {heads.Count}개(4개 초과={tooMany}, 색 인덱스 중복={duplicateColor}) "
                    + "— 정상적으로 발생할 수 없는 상태라 해당 보스의 머리를 전부 제거하고 패턴 상태를 비활성으로 되돌림.");

                foreach (Character h in heads)
                    h.GetComponent<ZNetView>()?.Destroy();

                if (boss != null)
                {
                    YagluthHeadState.SetPhase(boss, YagluthHeadState.PhaseInactive);
                    ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
                    YagluthHeadColorHint.Restore(boss.gameObject);
                }
            }
        }

        /// <summary>
        /// Applies the colour tints on every peer. Heads use their own colour index, which must be
        /// 0 to 3 to index the four-entry palette. A boss in the Active phase shows the correct
        /// head's colour. The Active case is checked before stun, so an Active boss never turns
        /// grey. Otherwise a stunned boss turns grey and any other boss gets its original colours
        /// back. The palette is fetched at most once per call, and only if something needs it.
        /// </summary>
        private static void SyncVisualHints()
        {
            Color[] colors = null;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;

                if (YagluthHeadState.IsHead(c))
                {
                    if (c.IsDead()) continue;
                    int ci = YagluthHeadState.GetHeadColorIndex(c);
                    if (ci < 0 || ci > 3) continue;
                    if (colors == null) colors = YagluthHeadColors.Get();
                    YagluthHeadColorHint.Apply(c.gameObject, colors[ci]);
                    continue;
                }

                if (Utils.GetPrefabName(c.gameObject) != "GoblinKing") continue;

                if (YagluthHeadState.GetPhase(c) == YagluthHeadState.PhaseActive)
                {
                    int ai = YagluthHeadState.GetCorrectColor(c);
                    if (ai < 0 || ai > 3) continue;
                    if (colors == null) colors = YagluthHeadColors.Get();
                    YagluthHeadColorHint.Apply(c.gameObject, colors[ai]);
                }
                else if (YagluthHeadStunHandler.IsStunned(c))
                {
                    YagluthHeadColorHint.Apply(c.gameObject, StunHintColor);
                }
                else
                {
                    YagluthHeadColorHint.Restore(c.gameObject);
                }
            }
        }

        /// <summary>
        /// Mid-grey tint for a stunned boss, used when no Active colour applies.
        /// </summary>
        private static readonly Color StunHintColor = new Color(0.5f, 0.5f, 0.5f);
        /// <summary>
        /// Moves only in the horizontal plane, and only while the target is farther than
        /// EngageRange. The step is ApproachSpeed times deltaTime, so the speed holds whatever the
        /// frame rate. For example, a speed of 10 with a 0.02 s frame moves the head 0.2 units. The
        /// height is then set to the solid ground under the new position plus HoverHeight. If the
        /// ground lookup fails, the head's current y is used in place of the ground height.
        /// </summary>
        private static void MoveTowardFollowPosition(Character head, Character boss, Player target)
        {
            float distance = Vector3.Distance(head.transform.position, target.transform.position);
            Vector3 pos = head.transform.position;
            if (distance > YagluthHeadFixedValues.EngageRange)
            {
                Vector3 dir = target.transform.position - head.transform.position;
                dir.y = 0f;
                // A direction shorter than 0.1 units could not be normalised safely, so in that
                // case the head keeps its x and z.
                if (dir.sqrMagnitude > 0.01f)
                {
                    dir.Normalize();
                    Vector3 delta = dir * (YagluthHeadFixedValues.ApproachSpeed * Time.deltaTime);
                    pos = new Vector3(pos.x + delta.x, pos.y, pos.z + delta.z);
                }
            }

            float height = pos.y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float solidHeight, 1000))
                height = solidHeight;
            Vector3 finalPos = new Vector3(pos.x, height + YagluthHeadFixedValues.HoverHeight, pos.z);
            MoveHeadRigidbody(head, finalPos, out _, out _);
        }

        /// <summary>
        /// Makes the body kinematic before MovePosition, so physics forces do not fight the
        /// scripted position. The velocity setter patches also depend on this kinematic state.
        /// Heads without a Rigidbody have their transform set directly. The out values report which
        /// path was taken; both callers in this file discard them.
        /// </summary>
        private static void MoveHeadRigidbody(Character head, Vector3 pos, out bool movePositionCalled, out Rigidbody rb)
        {
            rb = head.GetComponent<Rigidbody>();
            movePositionCalled = false;
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.MovePosition(pos);
                movePositionCalled = true;
            }
            else
            {
                head.transform.position = pos;
            }
        }

        /// <summary>
        /// Only the boss's owner moves its heads apart, and the processed set keeps a boss from
        /// being handled twice in one frame. Each overlapping pair is pushed apart along the line
        /// between them by half the shortfall each. For example, with a minimum of 3 and a distance
        /// of 2, each head moves 0.5 away and they end exactly 3 apart.
        /// </summary>
        private static void ApplySeparationForAllBosses()
        {
            float minDistance = YagluthHeadFixedValues.MinSeparation;

            var processed = new HashSet<ZDOID>();

            foreach (Character anchor in Character.GetAllCharacters())
            {
                if (anchor == null || anchor.IsDead()) continue;
                if (Utils.GetPrefabName(anchor.gameObject) != "GoblinKing") continue;
                if (!anchor.IsOwner()) continue;
                if (!processed.Add(anchor.GetZDOID())) continue;

                List<Character> heads = YagluthHeadState.GetLivingHeads(anchor);

                for (int i = 0; i < heads.Count; i++)
                for (int j = i + 1; j < heads.Count; j++)
                {
                    Character a = heads[i];
                    Character b = heads[j];

                    Vector3 diff = b.transform.position - a.transform.position;
                    float dist = diff.magnitude;
                    // Pairs closer than 0.01 are skipped because they have no usable direction to
                    // push along. Pairs already far enough apart are left alone.
                    if (dist >= minDistance || dist < 0.01f) continue;

                    Vector3 half = diff.normalized * ((minDistance - dist) * 0.5f);
                    Vector3 newA = a.transform.position - half;
                    Vector3 newB = b.transform.position + half;

                    MoveHeadRigidbody(a, newA, out bool _, out Rigidbody _);
                    MoveHeadRigidbody(b, newB, out bool _, out Rigidbody _);
                }
            }
        }
        /// <summary>
        /// Turns the head only around the vertical axis toward the player. The head does not turn
        /// when the player is almost directly above or below it.
        /// </summary>
        private static void UpdateHeadAim(Character head, Player target)
        {
            Vector3 toTarget = target.GetCenterPoint() - head.transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.01f) return;
            head.transform.rotation = Quaternion.LookRotation(toTarget.normalized);
        }

        /// <summary>
        /// Only Humanoid heads can fire, because the projectile comes from the equipped weapon's
        /// Attack. The cooldown is set before the weapon checks, so a head that fails them still
        /// waits a full HeadBeamAttackInterval before trying again.
        /// </summary>
        private static void TryFireBeamDirect(Character head, Player target)
        {
            if (!(head is Humanoid humanoid)) return;

            float distance = Vector3.Distance(head.transform.position, target.transform.position);
            if (distance > YagluthHeadFixedValues.BeamMaxRange) return;

            int id = head.gameObject.GetInstanceID();
            float now = Time.time;
            if (s_nextAttackTime.TryGetValue(id, out float nextAt) && now < nextAt) return;
            s_nextAttackTime[id] = now + YagluthConfig.HeadBeamAttackInterval.Value;

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon?.m_shared == null)
            {
                if (!s_weaponWarnLogged)
                {
                    s_weaponWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 머리에 장착된 무기가 없어 발사 생략.");
                }
                return;
            }

            Attack attack = s_attackField?.GetValue(weapon.m_shared) as Attack;
            GameObject projectilePrefab = attack != null ? s_projectilePrefabField?.GetValue(attack) as GameObject : null;
            if (attack == null || projectilePrefab == null)
            {
                if (!s_projectileWarnLogged)
                {
                    s_projectileWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 발사체 프리팹(m_attackProjectile)을 찾지 못해 발사 생략.");
                }
                return;
            }

            object velValue = s_velField?.GetValue(attack);
            // If the speed field cannot be read or is not a float, 20 is used as the projectile
            // speed.
            float baseSpeed = velValue is float f ? f : 20f;
            // The configured burst count is raised to at least 1, so a value of 0 or below still
            // fires one shot.
            int burstCount = Mathf.Max(1, YagluthConfig.HeadBeamProjectileCount.Value);

            // The burst runs as a coroutine on the plugin instance, so shots can be spread out in
            // time without blocking Tick.
            Plugin.Instance.StartCoroutine(FireBurstCoroutine(head, target, weapon, projectilePrefab, baseSpeed, burstCount));
        }

        /// <summary>
        /// Re-aims at the target's centre before every shot. The burst stops early if the head or
        /// the target dies or is destroyed. The wait comes only between shots. For example, a count
        /// of 3 with an interval of 0.2 fires at 0, 0.2 and 0.4 seconds.
        /// </summary>
        private static IEnumerator FireBurstCoroutine(Character head, Player target, ItemDrop.ItemData weapon, GameObject projectilePrefab, float speed, int count)
        {
            float interval = YagluthConfig.HeadBeamBurstInterval.Value;
            for (int i = 0; i < count; i++)
            {
                if (head == null || head.IsDead() || target == null || target.IsDead()) yield break;

                Vector3 spawnPos = head.GetCenterPoint();
                Vector3 toTarget = target.GetCenterPoint() - spawnPos;
                // If the target's centre is almost at the spawn point, the shot goes along the
                // head's facing to avoid normalising a zero vector.
                Vector3 aimDir = toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : head.transform.forward;
                FireSingleProjectile(head, weapon, projectilePrefab, spawnPos, aimDir, speed);

                if (i < count - 1) yield return new WaitForSeconds(interval);
            }
        }

        /// <summary>
        /// Fire and blunt damage are the beam damage settings times the head multiplier. For
        /// example, 50 fire with a multiplier of 0.5 gives 25. The marker hash goes into
        /// m_statusEffectHash, which lets the block patch find this hit. The projectile is set up
        /// only if the spawned prefab has an IProjectile component.
        /// </summary>
        private static void FireSingleProjectile(Character head, ItemDrop.ItemData weapon, GameObject projectilePrefab, Vector3 spawnPos, Vector3 aimDir, float speed)
        {
            HitData hit = new HitData();
            hit.m_damage.m_fire = YagluthConfig.BeamDamageFire.Value * YagluthConfig.HeadBeamDamageMultiplier.Value;
            hit.m_damage.m_blunt = YagluthConfig.BeamDamageBlunt.Value * YagluthConfig.HeadBeamDamageMultiplier.Value;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_staggerMultiplier = YagluthHeadFixedValues.BeamStaggerMult;
            hit.m_pushForce = YagluthHeadFixedValues.BeamPushForce;
            hit.m_statusEffectHash = FireMarkerHash;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(head);

            Quaternion rot = Quaternion.LookRotation(aimDir);
            GameObject proj = UnityEngine.Object.Instantiate(projectilePrefab, spawnPos, rot);

            IProjectile iProj = proj.GetComponent<IProjectile>();
            if (iProj == null) return;
            iProj.Setup(head, aimDir * speed, 0f, hit, weapon, null);
        }

        /// <summary>
        /// Starts the best distance at MaxTargetSearchRange, so only players within 100 units can
        /// be chosen. The comparison is &lt;=, so when two players are equally close, the one
        /// listed later wins.
        /// </summary>
        private static Player FindClosestPlayer(Vector3 origin)
        {
            Player best = null;
            float bestDist = MaxTargetSearchRange;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                if (d <= bestDist) { bestDist = d; best = p; }
            }
            return best;
        }
    }

    /// <summary>
    /// Saves the fire damage of a head beam hit before BlockAttack runs and writes it back
    /// afterwards. Blocking can still reduce the other damage types, but fire damage passes through
    /// unchanged. A state of -1 marks hits that are not beams, and the postfix leaves those
    /// untouched.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class YagluthHeadBeamFireBlockBypassPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out float __state)
        {
            __state = -1f;
            if (hit == null || hit.m_statusEffectHash != YagluthHeadBehaviorHandler.FireMarkerHash) return;
            __state = hit.m_damage.m_fire;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, float __state)
        {
            if (__state < 0f) return;
            hit.m_damage.m_fire = __state;
        }
    }

    /// <summary>
    /// Skips the velocity setter for head bodies that are kinematic, the state MoveHeadRigidbody
    /// puts them in. Any other code that writes velocity has no effect on those heads. Every other
    /// Rigidbody, and any non-kinematic head, goes through as normal.
    /// </summary>
    [HarmonyPatch(typeof(Rigidbody), nameof(Rigidbody.velocity), MethodType.Setter)]
    internal static class YagluthHeadVelocitySuppressPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Rigidbody __instance)
        {
            if (!__instance.isKinematic) return true;
            Character character = __instance.GetComponent<Character>();
            return character == null || !YagluthHeadState.IsHead(character);
        }
    }

    /// <summary>
    /// Same rule as the linear velocity patch, applied to the angularVelocity setter.
    /// </summary>
    [HarmonyPatch(typeof(Rigidbody), nameof(Rigidbody.angularVelocity), MethodType.Setter)]
    internal static class YagluthHeadAngularVelocitySuppressPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Rigidbody __instance)
        {
            if (!__instance.isKinematic) return true;
            Character character = __instance.GetComponent<Character>();
            return character == null || !YagluthHeadState.IsHead(character);
        }
    }

    /// <summary>
    /// Cancels Character.Damage on a GoblinKing while its head phase is Active. The log line and
    /// the on-screen message are each limited to one per 3 seconds. Starting both timers at -99
    /// lets the first blocked hit report at once. If the prefix throws, it returns true, so the hit
    /// goes through instead of breaking the damage path.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class YagluthHeadBossInvulnPatch
    {
        private static float s_lastMsgTime = -99f;
        private static float s_lastLogTime = -99f;

        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            try
            {
                if (!YagluthConfig.HeadPatternEnabled.Value) return true;
                if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing") return true;
                if (YagluthHeadState.GetPhase(__instance) != YagluthHeadState.PhaseActive) return true;

                if (Time.time - s_lastLogTime > 3f)
                {
                    s_lastLogTime = Time.time;
                    Plugin.Log.LogInfo("[GoblinKing:머리패턴] 본체 무적 — 피격 취소됨(정답 머리 처치 전).");
                }

                if (Time.time - s_lastMsgTime > 3f)
                {
                    s_lastMsgTime = Time.time;
                    BossMessageQueue.Show(YagluthConfig.HeadInvulnMessage.Value);
                }

                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthHeadBossInvulnPatch.Prefix — {e}");
                return true;
            }
        }
    }

    /// <summary>
    /// Applies the same Active-phase immunity at ApplyDamage, with no message or log. It also lets
    /// damage through if the check throws.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class YagluthHeadBossInvulnApplyDamagePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            try
            {
                if (!YagluthConfig.HeadPatternEnabled.Value) return true;
                if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing") return true;
                if (YagluthHeadState.GetPhase(__instance) != YagluthHeadState.PhaseActive) return true;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthHeadBossInvulnApplyDamagePatch.Prefix — {e}");
                return true;
            }
        }
    }

    /// <summary>
    /// After damage is applied, decides the outcome when a head's health reaches zero. The body is
    /// wrapped so an exception is logged and not passed into the game's damage code.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class YagluthHeadDeathJudgmentPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            try { PostfixBody(__instance); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] YagluthHeadDeathJudgmentPatch.Postfix — {e}");
            }
        }

        /// <summary>
        /// Exits if the target is not a head, still has health or was already resolved, or if its
        /// boss is missing or not Active. A wrong head is marked resolved, the boss's wrong flag is
        /// set and the wrong event is raised, while the boss stays Active. A correct head moves the
        /// boss to Resolved, sends its ZDO at once, restores its colour and raises the correct
        /// event.
        /// </summary>
        private static void PostfixBody(Character __instance)
        {
            if (!YagluthHeadState.IsHead(__instance)) return;
            if (__instance.GetHealth() > 0f) return;
            if (YagluthHeadState.IsHeadResolved(__instance)) return;

            Character boss = YagluthHeadState.ResolveBoss(__instance);
            if (boss == null) return;
            if (YagluthHeadState.GetPhase(boss) != YagluthHeadState.PhaseActive) return;

            int deadColorIndex = YagluthHeadState.GetHeadColorIndex(__instance);
            bool isCorrect = YagluthHeadState.IsHeadCorrect(__instance);

            // Marking the head resolved first stops a later damage pass on the same dead head from
            // counting it again.
            if (!isCorrect)
            {
                YagluthHeadState.MarkHeadResolved(__instance);
                YagluthHeadState.SetWrongOccurred(boss, true);
                Plugin.Log.LogInfo(
                    $"[GoblinKing:머리패턴] 오답 처치 — 색 인덱스={deadColorIndex}, 머리 소멸, "
                    + $"남은 머리(자신 포함, 아직 사망 처리 전 스냅샷)={YagluthHeadState.GetLivingHeads(boss).Count}");
                YagluthHeadPatternHandler.RaiseWrongResolved(boss, __instance, deadColorIndex);
                return;
            }

            YagluthHeadState.MarkHeadResolved(__instance);
            YagluthHeadState.SetPhase(boss, YagluthHeadState.PhaseResolved);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            YagluthHeadColorHint.Restore(boss.gameObject);

            bool wrongOccurred = YagluthHeadState.GetWrongOccurred(boss);
            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 정답 처치 확정 — 정답 색 인덱스={deadColorIndex}, 오답이력={wrongOccurred}, "
                + $"무력화={(wrongOccurred ? "생략" : "적용")}, 본체 무적 해제/색 복원, "
                + "남은 머리는 그대로 유지(일반 몬스터로 계속 활동)");
            YagluthHeadPatternHandler.RaiseCorrectResolved(boss);
        }
    }

    /// <summary>
    /// Backup route for a correct head that reaches OnDeath while its boss is still Active. If the
    /// ApplyDamage postfix has already resolved the boss, the phase check returns early, so the
    /// correct event is not raised twice.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class YagluthHeadCorrectAnswerDeathPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!YagluthHeadState.IsHead(__instance) || !YagluthHeadState.IsHeadCorrect(__instance)) return;

            Character boss = YagluthHeadState.ResolveBoss(__instance);
            if (boss == null) return;
            if (YagluthHeadState.GetPhase(boss) != YagluthHeadState.PhaseActive) return;

            YagluthHeadState.MarkHeadResolved(__instance);
            YagluthHeadState.SetPhase(boss, YagluthHeadState.PhaseResolved);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            YagluthHeadColorHint.Restore(boss.gameObject);
            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] (OnDeath 안전망 경로) 정답 처치 확정 — 오답이력={YagluthHeadState.GetWrongOccurred(boss)}");
            YagluthHeadPatternHandler.RaiseCorrectResolved(boss);
        }
    }

    /// <summary>
    /// Cleans up the heads left behind when a GoblinKing dies.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class YagluthHeadBossDeathCleanupPatch
    {
        /// <summary>
        /// Snapshot taken before OnDeath runs, so the postfix still has the phase and head list
        /// even if OnDeath tears down the boss.
        /// </summary>
        public struct DeathState
        {
            public int Phase;
            public List<Character> LivingHeads;
        }

        /// <summary>
        /// Runs for every Character that dies. The prefab filter is applied only in the postfix.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Character __instance, out DeathState __state)
        {
            __state = new DeathState
            {
                Phase = YagluthHeadState.GetPhase(__instance),
                LivingHeads = YagluthHeadState.GetLivingHeads(__instance)
            };
        }

        [HarmonyPostfix]
        public static void Postfix(Character __instance, DeathState __state)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing") return;
            // Runs only for a boss whose pattern had started. The cleanup happens only when the
            // boss's ZNetView is missing or no longer valid after OnDeath. The heads from the
            // snapshot are destroyed if they are still alive, and the colour hint and its cache
            // are cleared.
            if (__state.Phase == YagluthHeadState.PhaseInactive) return;

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) return;

            foreach (Character head in __state.LivingHeads)
            {
                if (head == null || head.IsDead()) continue;
                head.GetComponent<ZNetView>()?.Destroy();
            }
            YagluthHeadColorHint.Restore(__instance.gameObject);
            YagluthHeadColorHint.ForgetCache(__instance.gameObject);
            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] 보스 사망 — 남은 머리 정리 완료 ({__state.LivingHeads.Count}개)");
        }
    }
}
