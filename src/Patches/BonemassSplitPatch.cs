/*
 * Adds extra Bonemass boss behaviour by patching the game's character and projectile code. After
 * damage on the owner's copy of a Bonemass, falling to a configured health percentage spawns one
 * mini per entry in MiniBonemassVariants in a ring around the boss, 0.1 seconds apart, and a real
 * boss death removes living minis two frames later. Projectiles launched by Bonemass are re-aimed
 * and re-damaged in Projectile.Setup and given a cloned sticky status effect built when ObjectDB
 * loads. Each projectile is recorded both in a launch tracker and in a pending bonus-spawn table.
 * OnHit uses these to ignore the boss's own collider just after launch and to summon extra
 * creatures where a real hit lands. Further patches carry the sticky effect hash through a shield
 * block and scale damage dealt by minis.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // =========================================================
    // BonemassSplitTriggerPatch — RPC_Damage Postfix
    //
    // RPC_Damage Postfix — HP 임계치 도달 시 분열 트리거.
    // =========================================================
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BonemassSplitTriggerPatch
    {
        /// <summary>
        /// Resolved once by name through reflection; if ShowHud cannot be found this stays null and
        /// SpawnAllVariants skips the forced HUD display.
        /// </summary>
        private static readonly MethodInfo s_showHudMethod =
            AccessTools.Method(typeof(EnemyHud), "ShowHud");

        /// <summary>
        /// Looks up the SetTarget overload that takes one Character; a null result makes
        /// SetMiniTarget do nothing.
        /// </summary>
        private static readonly MethodInfo s_setTargetMethod =
            AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.SetTarget), new[] { typeof(Character) });

        /// <summary>
        /// Runs after RPC_Damage on every Character. Any exception from the body is logged rather
        /// than passed back into the game's damage handling.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            try
            {
                PostfixBody(__instance);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] BonemassSplitTriggerPatch.Postfix — {ex}");
            }
        }

        /// <summary>
        /// The guards go from cheapest to most specific: the config switch, ownership, alive, the
        /// prefab name, and then the once-per-boss flag. Only a boss that passes all of them
        /// reaches the health check.
        /// </summary>
        private static void PostfixBody(Character __instance)
        {
            if (!BonemassConfig.SplitEnabled.Value) return;
            // Only the instance that owns the boss's network object continues, so one peer does
            // the spawning.
            if (!__instance.IsOwner()) return; // ZNet.IsServer 대신 IsOwner() 사용
            if (__instance.IsDead() || __instance.GetHealth() <= 0f) return;
            if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return;
            if (BonemassSplitState.HasTriggered(__instance)) return;

            float maxHp = __instance.GetMaxHealth();
            // Prevents a division by zero in the percentage below.
            if (maxHp <= 0f) return;

            // Example: 1200 of 5000 HP gives 24%; with a threshold of 25 this is not above it, so
            // the split fires. A value exactly at the threshold also fires.
            float hpPercent = __instance.GetHealth() / maxHp * 100f;
            if (hpPercent > BonemassConfig.SplitHealthThreshold.Value) return;

            // The flag is set before the coroutine starts, so hits that land while the minis are
            // still spawning cannot start a second split.
            BonemassSplitState.SetTriggered(__instance);
            // The tracker gets the full variant count up front; any spawn that fails below reports
            // through OnMiniDied against that count.
            MiniBonemassKillTracker.OnSplitFired(__instance, MiniBonemassVariants.Count);
            Plugin.Log.LogInfo($"[Bonemass:분열] HP {hpPercent:F1}% → 5색 MiniBonemass 소환 발동!");
            // Runs as a coroutine on the plugin instance because spawning waits between minis.
            Plugin.Instance.StartCoroutine(SpawnAllVariants(__instance));
        }

        /// <summary>
        /// Finds the living player nearest the mini's spawn point and sets it as the mini's AI
        /// target through reflection. With no living player the AI is left as it is, and on equal
        /// distances the first player found wins.
        /// </summary>
        private static void SetMiniTarget(GameObject mini, Vector3 spawnPos)
        {
            if (s_setTargetMethod == null) return;
            var ai = mini.GetComponent<MonsterAI>();
            if (ai == null) return;

            Player nearest = null;
            float nearestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(spawnPos, p.transform.position);
                if (d < nearestDist) { nearestDist = d; nearest = p; }
            }

            if (nearest != null)
            {
                s_setTargetMethod.Invoke(ai, new object[] { nearest });
                Plugin.Log.LogDebug($"[Bonemass:분열] {mini.name} → 타겟: {nearest.GetPlayerName()} ({nearestDist:F1}m)");
            }
        }

        /// <summary>5개의 미니 본매스를 본체를 중심으로 원형 배치해 소환한다.</summary>
        private static System.Collections.IEnumerator SpawnAllVariants(Character boss)
        {
            // Without a ZNetScene no prefab can be looked up, so the whole split is abandoned.
            if (ZNetScene.instance == null) yield break;

            // The centre is taken once, so the ring stays where the boss stood when the split
            // fired even if the boss moves during the coroutine.
            Vector3 center = boss.transform.position;

            for (int i = 0; i < MiniBonemassVariants.Count; i++)
            {
                // 혹시 코루틴 도중 본체가 죽으면 남은 미니 소환을 취소
                if (boss == null || boss.IsDead()) yield break;

                // Names and Colors are read with the same index, so variant i gets colour i below.
                string prefabName = MiniBonemassVariants.Names[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogError($"[Bonemass:분열] '{prefabName}' 프리팹 없음 — MonsterDB 등록 여부 확인");
                    // 소환에 실패하면 카운트 윈도우에 갇힌다 — 즉시 취소
                    MiniBonemassKillTracker.OnMiniDied();
                    continue;
                }

                // Spreads the minis evenly on a circle of radius 5. Example: with five variants
                // the step is 72 degrees; i=0 sits along +z and i=1 at sin 72 times 5, about 4.76
                // on x, and cos 72 times 5, about 1.55 on z.
                float angle = (360f / MiniBonemassVariants.Count) * i;
                float radians = angle * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Sin(radians) * 5f, 0.5f, Mathf.Cos(radians) * 5f);
                Vector3 spawnPos = center + offset;

                // Snaps the point to the ground plus 0.5. When no zone system exists, or the
                // height is not above float.MinValue, the point stays 0.5 above the boss's height.
                if (ZoneSystem.instance != null)
                {
                    ZoneSystem.instance.GetSolidHeight(spawnPos, out float h, 1000);
                    if (h > float.MinValue) spawnPos.y = h + 0.5f;
                }

                GameObject mini = Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                // A failed instantiation is counted as a dead mini so the tracker's expected count
                // can still be met.
                if (mini == null)
                {
                    MiniBonemassKillTracker.OnMiniDied();
                    continue;
                }
                mini.SetActive(true);

                // 부모(본체) ZDOID를 영속 저장하는 키.
                ZDO miniZdo = mini.GetComponent<ZNetView>()?.GetZDO();
                // Skipped silently when the mini has no ZNetView or ZDO, in which case the mini
                // carries no parent link.
                if (miniZdo != null) miniZdo.Set(BonemassSplitState.K_PARENT_ZDOID, boss.GetZDOID());

                // 소환 직후 파티클 색상 강제 교체.
                {
                    Color c = MiniBonemassVariants.Colors[i];
                    // Passing true includes particle systems on inactive children.
                    var particles = mini.GetComponentsInChildren<ParticleSystem>(true);
                    for (int pi = 0; pi < particles.Length; pi++)
                    {
                        var ps = particles[pi];
                        var main = ps.main;
                        // The start colour takes the RGB of the variant colour and keeps the
                        // faint alpha that MonsterDB.ApplyTint gave the variant prefab.
                        main.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r, c.g, c.b, main.startColor.color.a));
                    }
                }

                // 애니메이션 속도 — ZSyncAnimation이 Animator.speed를 덮어씌우므로 래퍼로 조정한다
                ZSyncAnimation miniAnim = mini.GetComponent<ZSyncAnimation>();
                // With no ZSyncAnimation component the mini keeps its normal animation speed.
                if (miniAnim != null)
                {
                    miniAnim.SetSpeed(BonemassConfig.MiniAnimationSpeedMult.Value);
                }

                // 미니의 HP바가 바로 보이도록 EnemyHud.ShowHud를 강제 호출한다.
                if (EnemyHud.instance != null && s_showHudMethod != null)
                {
                    Character miniChar = mini.GetComponent<Character>();
                    if (miniChar != null)
                    {
                        // The second argument goes to ShowHud's second parameter. Reflection wraps
                        // errors from the called method, so the warning logs both the outer and
                        // the inner exception, and spawning carries on.
                        try { s_showHudMethod.Invoke(EnemyHud.instance, new object[] { miniChar, false }); }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning(
                                $"[Bonemass:분열] {prefabName} → EnemyHud.ShowHud 강제 호출 실패 — " +
                                $"{ex.GetType().Name}: {ex.Message} (내부: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message})");
                        }
                    }
                }

                // Targeting is done last, after the HUD, for each mini that was spawned.
                SetMiniTarget(mini, spawnPos);

                Plugin.Log.LogInfo($"[Bonemass:분열] {prefabName} 소환 ({i + 1}/5)");

                // The 0.1 second gap also means the boss-alive check at the top of the loop runs
                // again before each later mini.
                yield return new WaitForSeconds(0.1f);
            }
        }
    }

    // =========================================================
    // BonemassSplitDeathCleanupPatch
    //
    // 본체 OnDeath 시 두 프레임 뒤 미니 전체 제거.
    // =========================================================
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BonemassSplitDeathCleanupPatch
    {
        // 레벨 교체로 죽은 구(舊) 본매스를 표시해, 이 Postfix에서 정리를 건너뛰게 한다.
        private static readonly HashSet<int> s_bossBlockedIds = new HashSet<int>();
        /// <summary>
        /// Marks a GameObject instance ID so that its next OnDeath skips cleanup. The mark is
        /// removed when used, so it applies to one death only.
        /// </summary>
        public static void MarkBossBlocked(int goId) => s_bossBlockedIds.Add(goId);

        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // The cleanup only applies to Bonemass deaths, so other characters leave this postfix
            // at once.
            if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return;

            // HashSet.Remove both tests for the mark and consumes it in one step.
            if (s_bossBlockedIds.Remove(__instance.gameObject.GetInstanceID()))
            {
                return; // 레벨 교체로 죽은 구 본체 — 미니 소멸도 horde 이중정산도 처리 안 함
            }

            // 레벨 교체가 아닌 진짜 사망에서만 horde 처치 트래커 초기화.
            MiniBonemassKillTracker.Reset(__instance);
            Plugin.Log.LogInfo("[Bonemass:분열] 원본 본매스 사망 → 처치 트래커 초기화 (분열 발동 기록은 유지)");
            // DespawnAfterFrames holds no reference to the boss, so the cleanup still runs if the
            // boss object is gone by then.
            Plugin.Instance.StartCoroutine(DespawnAfterFrames());
        }

        private static System.Collections.IEnumerator DespawnAfterFrames()
        {
            // Two null yields put off the removal by two frames.
            yield return null;
            yield return null;
            DespawnAllMinis();
        }

        private static void DespawnAllMinis()
        {
            // Without a ZNetScene nothing can be destroyed through the network scene, so the
            // cleanup does nothing.
            if (ZNetScene.instance == null) return;

            int count = 0;
            // The character list is copied first so that destroying characters in the loop cannot
            // change the collection being enumerated.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                // Every living mini in the loaded scene is removed, whichever boss spawned it; the
                // stored parent ZDOID is not consulted here.
                if (c == null || c.IsDead()) continue;
                if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(c.gameObject))) continue;
                ZNetScene.instance.Destroy(c.gameObject);
                count++;
            }

            if (count > 0)
                Plugin.Log.LogInfo($"[Bonemass:분열] MiniBonemass {count}마리 제거 (원본 사망)");
        }
    }

    // =========================================================
    // BonemassStickyStatusEffectSetup — StatusEffect 복제 등록.
    //
    // 설정된 원본 StatusEffect를 Instantiate로 복제해 이름·지속시간을 덮어쓰고
    // 새 이름으로 ObjectDB에 등록한다.
    //
    // 주입: ObjectDB.Awake + CopyOtherDB 끝.
    // =========================================================
    [HarmonyPatch]
    internal static class BonemassStickyStatusEffectSetup
    {
        /// <summary>ObjectDB에 등록된 복제본. 투사체 적중 시 m_statusEffectHash 대입.</summary>
        internal static StatusEffect Instance { get; private set; }

        // 복제본의 m_nameHash를 0으로 되돌려 새 m_name 기준으로 다시 계산되게 한다.
        private static readonly FieldInfo s_nameHashField =
            AccessTools.Field(typeof(StatusEffect), "m_nameHash");

        /// <summary>
        /// Both methods are patched, so the clone gets into the status effect list whether the
        /// database was just built or had its contents copied over.
        /// </summary>
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            // When the feature is off, the postfix neither creates the clone nor registers it
            // again.
            if (!BonemassConfig.ProjectileStickyEnabled.Value) return;

            // The clone is built once per process; later calls only make sure the current list
            // still contains it.
            if (Instance != null)
            {
                // 리스트에서 빠졌으면 인스턴스는 유지하고 재등록만 한다.
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    DevLog.Info(
                        $"[Bonemass:끈적임] '{Instance.m_name}' 이 현재 ObjectDB.m_StatusEffects에서 유실돼 재등록함 " +
                        "(CopyOtherDB의 리스트 교체로 추정)");
                }

                return;
            }

            string sourceName = BonemassConfig.ProjectileStickySourceEffect.Value;
            // An empty source name leaves Instance null, so projectiles then get no sticky hash.
            if (string.IsNullOrEmpty(sourceName)) return;

            // Status effects are looked up by the stable hash of their name.
            StatusEffect sourceEffect = __instance.GetStatusEffect(sourceName.GetStableHashCode());
            if (sourceEffect == null)
            {
                // ZNetScene이 아직 없으면 로드 전 단계로 보고 경고 없이 넘어간다.
                if (ZNetScene.instance == null) return;
                Plugin.Log.LogWarning($"[Bonemass:끈적임] 원본 상태이상 '{sourceName}' 을 찾을 수 없음 — 기능 비활성화");
                return;
            }

            // The clone is kept alive across scene loads, so the cached Instance stays usable on
            // later ObjectDB calls.
            StatusEffect seEffect = Object.Instantiate(sourceEffect);
            seEffect.name = "MiniBonemassOoze";
            Object.DontDestroyOnLoad(seEffect);
            s_nameHashField?.SetValue(seEffect, 0);

            // Display name and duration come from config; all other settings are those of the
            // source effect.
            seEffect.m_name = BonemassConfig.ProjectileStickyDisplayName.Value;
            seEffect.m_ttl  = BonemassConfig.ProjectileStickyDuration.Value;

            RetintEffectList(seEffect.m_startEffects);
            RetintEffectList(seEffect.m_stopEffects);

            // Instance is set only after the clone is fully set up and registered. If anything
            // before this fails, Instance stays null and the next ObjectDB call tries again.
            __instance.m_StatusEffects.Add(seEffect);
            Instance = seEffect;

            Plugin.Log.LogInfo(
                $"[Bonemass:끈적임] '{sourceName}' 복제 → '{seEffect.m_name}' 등록 완료 " +
                $"(hash={seEffect.NameHash()}, ttl={seEffect.m_ttl}s, icon={(seEffect.m_icon != null ? seEffect.m_icon.name : "없음")})");
        }

        /// <summary>
        /// Replaces each effect prefab in the list with a green-tinted, inactive copy that lives
        /// for the whole process; null lists and null entries are skipped.
        /// </summary>
        private static void RetintEffectList(EffectList list)
        {
            if (list?.m_effectPrefabs == null) return;
            foreach (var entry in list.m_effectPrefabs)
            {
                // 원본을 비활성화한 채 복제해, 복제본의 Awake가 실행되지 않게 한다.
                if (entry?.m_prefab == null) continue;
                bool wasActive = entry.m_prefab.activeSelf;
                entry.m_prefab.SetActive(false);
                GameObject inst = Object.Instantiate(entry.m_prefab);
                // The source prefab's own active state is restored right away, so the shared asset
                // is left as it was.
                entry.m_prefab.SetActive(wasActive);
                inst.name = entry.m_prefab.name + "_MiniBonemassOoze";
                Object.DontDestroyOnLoad(inst);
                // The copy is kept inactive so it stays a template, then tinted and swapped into
                // the entry in place of the original.
                inst.SetActive(false);
                MonsterDB.ApplyTint(inst, s_tint);
                entry.m_prefab = inst;
            }
        }

        // 끈적임 이펙트 틴트색 (녹색)
        private static readonly Color s_tint = new Color(0.2f, 0.55f, 0.15f);
    }

    // =========================================================
    // BonemassBonusSpawnHandler — Bonemass 투사체 명중 시 추가 소환
    //
    // 발사 순간 (HP%, bonemass) 페어를 등록해 두고
    // OnHit 후 착탄 지점에 설정된 프리팹을 소환
    // =========================================================
    internal static class BonemassBonusSpawnHandler
    {
        /// <summary>
        /// Pending spawns keyed by projectile GameObject instance ID. An entry is added at launch
        /// and removed the first time TrySpawnOnHit sees that ID.
        /// </summary>
        private static readonly Dictionary<int, PendingSpawn> s_pending = new Dictionary<int, PendingSpawn>();

        private struct PendingSpawn
        {
            public Character Bonemass;
            public float HpPct;
        }

        public static void TryRegister(Character bonemass, Projectile proj)
        {
            if (!BonemassConfig.BonusSpawnEnabled.Value) return;
            if (bonemass == null || proj == null) return;

            // The health percentage is taken at launch, and the later spawn log reports this
            // value.
            float maxHp = bonemass.GetMaxHealth();
            if (maxHp <= 0f) return;
            float hpPct = bonemass.GetHealth() / maxHp * 100f;

            // A boss exactly at the threshold still qualifies.
            if (hpPct > BonemassConfig.BonusSpawnHealthThreshold.Value) return;

            // 확률 판정은 발사 후 1회 — 착탄 시 재판정하지 않는다
            if (Random.value * 100f > BonemassConfig.BonusSpawnChance.Value) return;

            // Example: with a chance of 30, a roll of 42 is above it and nothing is stored, while
            // a roll of 12 stores the entry. A second launch with the same ID overwrites the
            // first.
            s_pending[proj.gameObject.GetInstanceID()] = new PendingSpawn { Bonemass = bonemass, HpPct = hpPct };
        }

        public static void TrySpawnOnHit(int projInstanceId, Vector3 hitPos, Collider hitCollider)
        {
            // The entry is removed before any filter runs, so each projectile can cause at most
            // one bonus spawn even when a filter below rejects it.
            if (!s_pending.TryGetValue(projInstanceId, out PendingSpawn spawn)) return;
            s_pending.Remove(projInstanceId);

            // The Unity null check also catches a boss that has been destroyed since launch.
            if (spawn.Bonemass == null) return;

            if (hitCollider != null)
            {
                // The search through parents catches colliders on the boss's child objects.
                Character hitChar = hitCollider.GetComponentInParent<Character>();
                if (hitChar == spawn.Bonemass)
                {
                    Plugin.Log.LogInfo("[Bonemass:착탄필터] 본매스 자기 콜라이더와 충돌 — 소환 스킵");
                    return;
                }
            }

            // Example: with a minimum of 3 m, a hit 2.4 m from the boss is skipped and a hit 3.0 m
            // away spawns.
            float distFromBoss = Vector3.Distance(hitPos, spawn.Bonemass.transform.position);
            float minDist = BonemassConfig.BonusSpawnMinDistanceFromBoss.Value;
            if (distFromBoss < minDist)
            {
                Plugin.Log.LogInfo(
                    $"[Bonemass:착탄필터] 본매스로부터 {distFromBoss:F2}m — 최소거리({minDist}m) 미달, 소환 스킵");
                return;
            }

            TrySpawn(spawn.Bonemass, spawn.HpPct, hitPos);
        }

        private static void TrySpawn(Character bonemass, float hpPct, Vector3 hitPos)
        {
            if (bonemass == null || ZNetScene.instance == null) return;

            string prefabName = BonemassConfig.BonusSpawnPrefab.Value;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);

            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[Bonemass:추가소환] '{prefabName}' 프리팹 없음 — Config의 BonusSpawnPrefab 이름을 확인하세요");
                return;
            }

            // A count of zero or less spawns nothing.
            int count = BonemassConfig.BonusSpawnCount.Value;
            Vector3 center = hitPos;
            for (int i = 0; i < count; i++)
            {
                // Each creature gets its own random angle and a radius between 2 and 5 m around
                // the impact point, and is then snapped to the ground the same way as the minis.
                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = Random.Range(2f, 5f);
                Vector3 spawnPos = center + new Vector3(Mathf.Sin(angle) * dist, 0.5f, Mathf.Cos(angle) * dist);

                if (ZoneSystem.instance != null)
                {
                    ZoneSystem.instance.GetSolidHeight(spawnPos, out float h, 1000);
                    if (h > float.MinValue) spawnPos.y = h + 0.5f;
                }

                GameObject spawned = Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                if (spawned != null)
                {
                    spawned.SetActive(true);
                    // Clearing the drop list means bonus creatures drop no loot; prefabs without
                    // CharacterDrop are left alone.
                    spawned.GetComponent<CharacterDrop>()?.m_drops.Clear();
                }
            }

            Plugin.Log.LogInfo(
                $"[Bonemass:추가소환] '{prefabName}' {count}마리 착탄 지점에 소환 " +
                $"(HP {hpPct:F0}% / 확률 {BonemassConfig.BonusSpawnChance.Value:F0}%)");
        }
    }

    // =========================================================
    // BonemassProjectileLaunchTracker — 발사 직후 유예 구간 추적.
    // OnHit Prefix의 자기 콜라이더 필터는 발사 후 첫 N초(또는 N미터) 동안만 작동시켜
    // 일반 전투 히트는 vanilla OnHit(폭발·몹/오브젝트 피해)이 정상 실행되도록 한다.
    // =========================================================
    internal static class BonemassProjectileLaunchTracker
    {
        private struct LaunchInfo
        {
            public float Time;
            public Vector3 Position;
        }

        /// <summary>
        /// Launch time and position keyed by projectile instance ID; the OnHit postfix removes an
        /// entry through Forget.
        /// </summary>
        private static readonly Dictionary<int, LaunchInfo> s_launches =
            new Dictionary<int, LaunchInfo>();

        public static void Record(int projInstanceId, Vector3 spawnPos)
        {
            s_launches[projInstanceId] = new LaunchInfo
            {
                Time = Time.time,
                Position = spawnPos
            };
        }

        private const float GraceTime = 0.2f;
        private const float GraceDistance = 8f;

        /// <summary>
        /// An unrecorded projectile is never within grace, so the self-hit filter never applies to
        /// it. Example: after 0.1 s and 10 m it is within grace by time; after 0.5 s and 3 m it is
        /// within grace by distance; after 0.5 s and 10 m it is outside.
        /// </summary>
        public static bool IsWithinGrace(int projInstanceId, Vector3 currentPos)
        {
            if (!s_launches.TryGetValue(projInstanceId, out LaunchInfo info))
                return false;

            bool withinTime = (Time.time - info.Time) < GraceTime;
            bool withinDistance = Vector3.Distance(currentPos, info.Position) < GraceDistance;
            // The two tests are joined with OR, so grace lasts until both the time limit and the
            // distance limit are passed.
            return withinTime || withinDistance;
        }

        public static void Forget(int projInstanceId)
        {
            s_launches.Remove(projInstanceId);
        }
    }

    // =========================================================
    // BonemassProjectileSetupPatch — Bonemass 발사 투사체 사전 설정
    // =========================================================
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class BonemassProjectileSetupPatch
    {
        private const float BaseHorizontalSpeed = 15f;
        private const float MinFlightTime = 0.15f;

        // 투사체 히트 판정 반지름 필드
        private static readonly FieldInfo s_rayRadiusField = AccessTools.Field(typeof(Projectile), "m_rayRadius");

        /// <summary>
        /// As a prefix it can replace velocity through ref before the original Setup uses it.
        /// Non-Bonemass owners and calls without hit data are left unchanged.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(
            Projectile __instance,
            Character owner,
            ref Vector3 velocity,
            HitData hitData)
        {
            if (owner == null) return;
            if (Utils.GetPrefabName(owner.gameObject) != "Bonemass") return;
            if (hitData == null) return;

            // 발사 방향: 보스 타겟(Player) → 없으면 최근접 Player → 전방(Transform.forward)
            var ai = owner.GetComponent<MonsterAI>();
            // The cast gives null when the AI is targeting a creature that is not a player, and
            // the code then falls back to the nearest player.
            Player target = ai?.GetTargetCreature() as Player;

            if (target == null || target.IsDead()) target = FindNearestPlayer(owner.transform.position);

            Vector3 launchDir = target != null
                ? (target.transform.position - owner.transform.position)
                : owner.transform.forward;
            // The direction is flattened to horizontal. Below a squared length of 0.01, a target
            // almost straight above or below, it falls back to the boss's forward direction.
            launchDir.y = 0f;
            if (launchDir.sqrMagnitude < 0.01f) launchDir = owner.transform.forward;
            launchDir.Normalize();

            // 발사 방향으로 스폰 위치를 앞당긴다 (Y는 유지).
            float spawnOffsetDistance = BonemassConfig.ProjectileSpawnOffsetDistance.Value;
            Vector3 p = __instance.transform.position;
            // The projectile is moved before Record, so the grace distance is measured from the
            // offset position.
            __instance.transform.position = p + launchDir * spawnOffsetDistance;

            BonemassProjectileLaunchTracker.Record(
                __instance.gameObject.GetInstanceID(),
                __instance.transform.position);

            // Sets the hit radius through reflection; if the field is not found the radius stays
            // as it was.
            s_rayRadiusField?.SetValue(__instance, BonemassConfig.ProjectileHitRadius.Value);

            if (target != null)
            {
                Vector3 launchPos = __instance.transform.position;
                Vector3 targetCenter = target.GetCenterPoint() + Vector3.up * BonemassConfig.ProjectileAimHeightOffset.Value;
                // The velocity is replaced only when a target player exists; otherwise the
                // velocity passed in is kept.
                velocity = SolveExactLaunchVelocity(launchPos, targetCenter, __instance.m_gravity, out float _);
            }

            // These values overwrite the hit's blunt and poison damage rather than adding to them.
            hitData.m_damage.m_blunt  = BonemassConfig.ProjectileDamageBlunt.Value;
            hitData.m_damage.m_poison = BonemassConfig.ProjectileDamagePoison.Value;

            StatusEffect? seEffect = BonemassStickyStatusEffectSetup.Instance;
            if (BonemassConfig.ProjectileStickyEnabled.Value && seEffect != null)
                hitData.m_statusEffectHash = seEffect.NameHash();

            hitData.m_blockable = true;
            hitData.m_dodgeable = true;

            // An owner is set as attacker only when none is recorded, so an existing attacker is
            // kept.
            if (hitData.m_attacker.IsNone())
                hitData.SetAttacker(owner);

            // The fallback applies only when the push force is zero or negative.
            if (hitData.m_pushForce <= 0f)
                hitData.m_pushForce = BonemassConfig.ProjectilePushForceFallback.Value;

            Plugin.Log.LogInfo(
                $"[Bonemass:투사체개선] blunt={hitData.m_damage.m_blunt:F0} / " +
                $"poison={hitData.m_damage.m_poison:F0} / " +
                $"sticky={(seEffect != null ? seEffect.m_name : "미생성")} / " +
                $"pushForce={hitData.m_pushForce:F1}(vanilla원본 확인용) / attacker={hitData.m_attacker}");
        }

        /// <summary>
        /// Fixes the horizontal speed and solves for the vertical speed that lands on the target.
        /// With t = horizDist / speed, solving dy = vy·t − ½·g·t² for vy, gravity counted as a
        /// positive downward pull, gives vy = (dy + ½·g·t²)/t. Example: distance 30, multiplier 1,
        /// so speed 15 and t = 2; with dy = 1 and g = 5, vy = (1 + 10)/2 = 5.5.
        /// </summary>
        private static Vector3 SolveExactLaunchVelocity(Vector3 spawnPos, Vector3 targetPos, float gravity, out float flightTime)
        {
            Vector3 disp = targetPos - spawnPos;
            Vector3 horizDisp = new Vector3(disp.x, 0f, disp.z);
            float horizDist = horizDisp.magnitude;

            // The 0.01 floor stops a zero or negative multiplier from dividing by zero.
            float horizSpeed = Mathf.Max(0.01f, BaseHorizontalSpeed * BonemassConfig.ProjectileSpeedMult.Value);
            // The 0.15 s floor limits the speeds needed for very close targets.
            flightTime = Mathf.Max(MinFlightTime, horizDist / horizSpeed);

            Vector3 vel = horizDisp / flightTime;
            vel.y = (disp.y + 0.5f * gravity * flightTime * flightTime) / flightTime;
            return vel;
        }

        /// <summary>
        /// Same search as SetMiniTarget: the nearest living player from the given origin, or null
        /// when there is none.
        /// </summary>
        private static Player? FindNearestPlayer(Vector3 origin)
        {
            Player? nearest = null;
            float nearestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                if (d < nearestDist) { nearestDist = d; nearest = p; }
            }
            return nearest;
        }

        /// <summary>
        /// Runs after the original Setup, so registration sees the projectile as fully set up; only
        /// Bonemass projectiles are registered.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, Character owner)
        {
            if (owner == null) return;
            if (Utils.GetPrefabName(owner.gameObject) != "Bonemass") return;
            BonemassBonusSpawnHandler.TryRegister(owner, __instance);
        }
    }

    // =========================================================
    // BonemassProjectileOnHitPatch — 자기 콜라이더 히트 무시
    //
    // Bonemass 투사체가 발사 직후 자기 보스 콜라이더와 즉시 충돌해
    // OnHit으로 자살하던 회귀 차단. 발사 ~0.2초 또는 ~8m 동안만 필터를 활성화해
    // 일반 전투 히트는 vanilla OnHit(폭발·몹/오브젝트 피해)을 정상 실행한다.
    // =========================================================
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class BonemassProjectileOnHitPatch
    {
        /// <summary>
        /// The projectile's owner field is read through reflection.
        /// </summary>
        private static readonly FieldInfo s_ownerField =
            AccessTools.Field(typeof(Projectile), "m_owner");

        [HarmonyPrefix]
        public static bool Prefix(Projectile __instance, Collider collider, out bool __state)
        {
            // Defaults to true so that the postfix does the tracker cleanup and bonus spawn unless
            // this prefix skips the original.
            __state = true;

            var owner = s_ownerField?.GetValue(__instance) as Character;
            if (owner == null || collider == null) return true;
            if (Utils.GetPrefabName(owner.gameObject) != "Bonemass") return true;

            // The search through parents catches hits on the boss's child colliders.
            Character? hitChar = collider.GetComponentInParent<Character>();
            if (hitChar == owner)
            {
                int instanceId = __instance.gameObject.GetInstanceID();
                if (BonemassProjectileLaunchTracker.IsWithinGrace(instanceId, __instance.transform.position))
                {
                    Plugin.Log.LogInfo($"[Bonemass:착탄필터] 자기 콜라이더 히트(발사 직후 유예 구간) — OnHit 스킵");
                    // Returning false skips the original OnHit, so the projectile keeps flying.
                    // With __state false the postfix leaves both the launch record and the pending
                    // spawn in place for a later real hit.
                    __state = false;
                    return false;
                }

                Plugin.Log.LogInfo($"[Bonemass:착탄필터] 자기 콜라이더 히트지만 유예 구간 지남 — vanilla OnHit 정상 실행");
            }

            return true;
        }

        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool __state)
        {
            // A skipped self-hit leaves the tracker entries for the next collision.
            if (!__state) return;

            int instanceId = __instance.gameObject.GetInstanceID();
            // The launch record is dropped first, and then any pending bonus spawn is tried at the
            // hit point.
            BonemassProjectileLaunchTracker.Forget(instanceId);
            BonemassBonusSpawnHandler.TrySpawnOnHit(instanceId, hitPoint, collider);
        }
    }

    // =========================================================
    // BonemassStickyBlockPreservePatch — Humanoid.BlockAttack Prefix/Postfix
    //
    // 방패 블록 시 m_statusEffectHash가 0으로 초기화돼 끈적임이 무력화됐다.
    // Prefix에서 __state로 해시를 보존하고 Postfix에서 복원한다.
    // =========================================================
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BonemassStickyBlockPreservePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out int __state)
        {
            // Saves the hash before the original method runs, so the postfix can compare it with
            // the value afterwards.
            __state = hit.m_statusEffectHash;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, int __state)
        {
            StatusEffect? ooze = BonemassStickyStatusEffectSetup.Instance;
            // The hash is restored only when it was the ooze effect's hash before the block; hits
            // carrying other effects are left unchanged.
            if (ooze == null || __state != ooze.NameHash()) return;
            // The hash is restored only when the block cleared it to zero; a different non-zero
            // value is kept.
            if (hit.m_statusEffectHash == 0)
            {
                hit.m_statusEffectHash = __state;
                Plugin.Log.LogInfo("[Bonemass:끈적임] 클린 블록으로 무효화된 상태이상 복원");
            }
        }
    }

    // =========================================================
    // MiniBonemassAttackDamagePatch — Character.Damage Prefix
    //
    // 공격자가 미니 본매스일 때 최종 피해에 MiniDamageMult 배율을 적용한다.
    // =========================================================
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class MiniBonemassAttackDamagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit)
        {
            // Any exception is logged instead of reaching Character.Damage, and the hit then goes
            // on unscaled.
            try
            {
                if (hit == null) return;
                float mult = BonemassConfig.MiniDamageMult.Value;
                // A multiplier of about 1 would not change the damage, so the lookups are skipped.
                if (Mathf.Approximately(mult, 1f)) return;

                Character attacker = hit.GetAttacker();
                if (attacker == null) return;
                string prefabName = Utils.GetPrefabName(attacker.gameObject);
                if (!MiniBonemassVariants.IsMini(prefabName)) return;

                // Scales the hit's damage by the multiplier before Character.Damage handles it.
                // Example: at 0.5, a 40 blunt hit from a mini becomes 20.
                hit.m_damage.Modify(mult);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] MiniBonemassAttackDamagePatch.Prefix — {ex}");
            }
        }
    }
}
