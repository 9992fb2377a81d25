/*
 * Creates and runs queen-owned nests, which are stationary characters that spawn hive monsters.
 * CreateNest instantiates a base prefab, tags its ZDO with the queen's ZDOID and intended health,
 * and then EnsureDecorated pins the body in place, turns its AI off and replaces its visual with
 * meshes copied from a configured prefab. When Tick is called repeatedly, it walks all characters
 * and re-decorates nests that arrive from the network or a reload. On the owning client, each nest
 * then either spawns monsters on an interval up to a cap, or removes itself once its queen has
 * been missing past a grace period. The two static dictionaries hold per-nest timers for this
 * client only. A Harmony patch on Character.OnDeath reads nest facts before death and then plays
 * effects, shows messages and schedules the nest's monsters to fall.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 퀸이 세우는 '둥지 틀'. 둥지는 정적 기물(Character)이며 NestSpawnInterval마다
    /// 가중 테이블에서 고른 프리팹을 소환해 퀸 방패(군단)를 MaxHiveMonsters까지 채운다.
    /// 소속 퀸이 OrphanGrace 이상 사라져 있으면 둥지는 스스로 정리된다.
    /// </summary>
    internal static class QueenHiveNest
    {
        // 둥지 base 모델. 외형은 BuildNestVisual이 NestVisualPrefab으로 교체하며,
        // 실패 시 Deathsquito 원본 모습 그대로 기능만 유지한다.
        private const string NestBasePrefab = "Deathsquito";

        // 퀸이 이 시간보다 오래 사라져 있으면(로딩 중 잠깐인 경우는 걸러내려) 둥지도
        // 스스로 없앤다.
        private const float OrphanGrace = 10f;

        /// <summary>
        /// 지정 위치에 둥지 틀 Character를 생성하고, 소속 퀸 태그/체력/외형을 설정한다.
        /// </summary>
        public static Character CreateNest(Character queen, Vector3 pos)
        {
            // ZNetScene may not exist yet, so the lookup is null-tolerant. Every failure path
            // returns null, so callers must handle a missing nest.
            GameObject prefab = ZNetScene.instance?.GetPrefab(NestBasePrefab);
            if (prefab == null)
            {
                Plugin.Log.LogError("[퀸군단] 둥지 틀 프리팹 'Deathsquito'을 찾을 수 없음 — 둥지 생성 실패.");
                return null;
            }

            GameObject nestObj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            Character nestChar = nestObj.GetComponent<Character>();
            if (nestChar == null)
            {
                Plugin.Log.LogError("[퀸군단] 'Deathsquito'에 Character 컴포넌트가 없음 — 둥지 생성 실패.");
                // Destroys the fresh instance so that no untagged, undecorated copy of the base
                // creature stays in the world.
                UnityEngine.Object.Destroy(nestObj);
                return null;
            }

            // 생성 직후 이 ZDO를 퀸 ZDOID로 태깅한다.
            QueenHiveState.MarkNest(nestObj, queen.GetZDOID());

            // 태깅한 ZDO를 바로 내보내 다른 클라이언트에도 등록시킨다.
            ZDOMan.instance?.ForceSendZDO(nestChar.GetZDOID());

            // 최대체력을 설정하고 만피로 시작한다. 의도한 최대체력은 ZDO에도 남겨 두어
            // 재로드 시 EnsureDecorated가 복원할 수 있게 한다.
            float nestHealth = Mathf.Max(1f, QueenHiveConfig.NestHealth.Value);
            // If NestHealth is configured as 0 or negative, the Max above makes this 1, so the
            // nest never starts out dead.
            nestChar.SetMaxHealth(nestHealth);
            nestChar.SetHealth(nestHealth);
            QueenHiveState.SetNestIntendedMaxHealth(nestChar, nestHealth);
            BossSummonHelper.ClearDrops(nestObj);
            // Decorates immediately here. Tick calls this again later, but the marker turns that
            // call into a no-op.
            EnsureDecorated(nestChar);

            DevLog.Info($"[퀸군단] 둥지 생성 — 위치={pos:F1}, 체력={nestHealth:F0}");
            return nestChar;
        }

        /// <summary>
        /// 둥지 꾸미기(이름/진영/체력 복원/물리 고정/AI 정지/외형 교체). 신규 생성 직후와
        /// 재로드 후 Tick 양쪽에서 호출되며, DecoratedMarker로 한 번만 실행된다.
        /// 실패하면 소유자 쪽에서 둥지를 제거한다.
        /// </summary>
        internal static void EnsureDecorated(Character nestChar)
        {
            if (nestChar == null) return;
            GameObject go = nestChar.gameObject;
            // The marker lives on the GameObject, not the ZDO, so each client decorates each
            // loaded instance once, and a reloaded instance is decorated again.
            if (go.GetComponent<DecoratedMarker>() != null) return;
            try
            {
                nestChar.m_name = Desc("Queen.Hive.NestName");
                // The faction field is private and is set through reflection. If the field was not
                // found, the prefab's own faction stays.
                s_factionField?.SetValue(nestChar, Character.Faction.Boss);

                // 재로드 시 vanilla Awake가 최대체력을 기본값으로 덮어쓸 수 있으므로,
                // 소유자 쪽에서 ZDO에 남긴 의도값으로 복원한다.
                if (nestChar.IsOwner())
                {
                    // This returns -1 when nothing is stored, so the positive check below skips
                    // nests without a recorded value.
                    float intended = QueenHiveState.GetNestIntendedMaxHealth(nestChar);
                    // For example, with an intended value of 500 and a reset maximum that differs
                    // from it, both max and current health become 500. Current health is set to
                    // full whenever a restore happens.
                    if (intended > 0f && !Mathf.Approximately(nestChar.GetMaxHealth(), intended))
                    {
                        DevLog.Info($"[퀸군단] 둥지 최대체력 복원 — vanilla Awake() 리셋값={nestChar.GetMaxHealth():F0} → " + $"의도값={intended:F0}(재로드 전 만피 상태였음).");
                        nestChar.SetMaxHealth(intended);
                        nestChar.SetHealth(intended);
                    }
                }

                // 둥지는 공중/지면 어디서든 제자리에 고정한다.
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // The body stays non-kinematic so it still takes part in physics contacts.
                    // With gravity off and every position axis and rotation frozen, it can neither
                    // fall nor be pushed.
                    rb.isKinematic = false;
                    rb.useGravity = false;
                    rb.constraints = RigidbodyConstraints.FreezePositionX
                        | RigidbodyConstraints.FreezePositionY
                        | RigidbodyConstraints.FreezePositionZ
                        | RigidbodyConstraints.FreezeRotation;
                }

                // 둥지 = 정적 기물이므로 MonsterAI를 끈다.
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;

                // Clears this private flag through reflection. The step is skipped if the field
                // lookup failed.
                s_disableWhileSleepingField?.SetValue(nestChar, false);

                // A failed visual swap is logged but does not throw, so decoration still completes
                // and the marker is added.
                bool visualOk = BuildNestVisual(nestChar, go);
                if (!visualOk) Plugin.Log.LogWarning("[퀸군단] 외형 교체 실패/프리팹 없음 — 'Deathsquito' 원본 모습 그대로 유지(기능에는 영향 없음).");

                // The marker is added only after every step above has succeeded. A thrown
                // exception leaves the object unmarked.
                go.AddComponent<DecoratedMarker>();
                DevLog.Info($"[퀸군단] 둥지 꾸미기 완료(신규 또는 재로드 복원) — 체력={nestChar.GetHealth():F0}/{nestChar.GetMaxHealth():F0}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[퀸군단] 둥지 꾸미기 실패 — {ex}");
                // Only the owner removes the networked object. Other clients just log, and because
                // there is no marker, they try again on their next Tick.
                if (nestChar.IsOwner())
                {
                    go.GetComponent<ZNetView>()?.Destroy();
                }
            }
        }

        /// <summary>
        /// 둥지 외형 교체: 기존 렌더러를 모두 숨기고 NestVisualPrefab의 메시를 복사해 붙인 뒤,
        /// 새 외형의 범위에 맞춰 콜라이더 크기를 조정한다.
        /// </summary>
        private static bool BuildNestVisual(Character nestChar, GameObject go)
        {
            string prefabName = QueenHiveConfig.NestVisualPrefab.Value;
            GameObject sourcePrefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (sourcePrefab == null)
            {
                Plugin.Log.LogWarning($"[퀸군단] 둥지 외형 프리팹 '{prefabName}'을 찾을 수 없음.");
                return false;
            }

            // Every renderer is hidden, including those on inactive children, before any copy
            // exists. The copied parts added below therefore stay visible.
            foreach (Renderer smr in go.GetComponentsInChildren<Renderer>(true))
                smr.enabled = false; // 기존 시각 전부 숨김.

            Bounds? visualBounds = null;
            int partCount = 0;
            // Only children that have both a MeshFilter and a MeshRenderer and a non-null mesh are
            // copied. Skinned meshes use no MeshFilter and are not picked up.
            foreach (MeshFilter mf in sourcePrefab.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null)
                    continue;

                // 원본 프리팹 루트 기준의 로컬 위치/회전과 월드 스케일을 보존해 복사한다.
                Vector3 localPos = sourcePrefab.transform.InverseTransformPoint(mf.transform.position);
                Quaternion localRot = Quaternion.Inverse(sourcePrefab.transform.rotation) * mf.transform.rotation;
                Vector3 localScale = mf.transform.lossyScale;

                var newObj = new GameObject("QueenHiveNestVisualPart");
                newObj.transform.SetParent(go.transform, false);
                newObj.transform.localPosition = localPos;
                newObj.transform.localRotation = localRot;
                newObj.transform.localScale = localScale;

                MeshFilter mfCopy = newObj.AddComponent<MeshFilter>();
                // The mesh and materials are assigned by reference, so the copies render the same
                // assets as the source prefab.
                mfCopy.sharedMesh = mf.sharedMesh;
                MeshRenderer mrCopy = newObj.AddComponent<MeshRenderer>();
                mrCopy.sharedMaterials = mr.sharedMaterials;

                // These bounds are the source renderer's world bounds. Only their combined size is
                // used later, so where the source sits does not matter.
                Bounds partBounds = mr.bounds;
                if (!visualBounds.HasValue)
                {
                    visualBounds = partBounds;
                }
                else
                {
                    // Bounds is a struct, so the merged value is copied out, grown and stored
                    // back.
                    Bounds merged = visualBounds.Value;
                    merged.Encapsulate(partBounds);
                    visualBounds = merged;
                }
                partCount++;
            }

            if (partCount == 0)
            {
                Plugin.Log.LogWarning($"[퀸군단] 둥지 외형 프리팹 '{prefabName}'에서 메시를 찾지 못함.");
                return false;
            }
            if (visualBounds.HasValue) ResizeNestCollider(nestChar, go, visualBounds.Value);
            return true;
        }

        /// <summary>
        /// Character.m_collider(CapsuleCollider)를 새 외형 범위에 맞추고, 나머지 콜라이더는 끈다.
        /// </summary>
        private static void ResizeNestCollider(Character nestChar, GameObject go, Bounds visualBounds)
        {
            // The cast yields null if m_collider is missing or is not a capsule, and in that case
            // resizing is skipped.
            CapsuleCollider capsule = s_colliderField?.GetValue(nestChar) as CapsuleCollider;
            if (capsule == null)
            {
                Plugin.Log.LogWarning("[퀸군단] Character.m_collider(리플렉션)를 읽지 못해 콜라이더 크기 조정 생략.");
                return;
            }

            // For example, bounds of size (4, 3, 2) give a width of 4, a radius of 2, a height of
            // max(4, 3) = 4 and a center at y = 1.5. A tiny size such as (0.2, 0.1, 0.2) gives a
            // radius of 0.3 and a height of 0.6.
            float width = Mathf.Max(visualBounds.size.x, visualBounds.size.z);
            float height = visualBounds.size.y;
            capsule.radius = Mathf.Max(0.3f, width * 0.5f);
            capsule.height = Mathf.Max(capsule.radius * 2f, height);
            capsule.center = new Vector3(0f, height * 0.5f, 0f);

            int disabledCount = 0;
            // All other colliders, including those on inactive children, are turned off, so only
            // the resized capsule defines the nest's hit and contact volume.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col == capsule) continue;
                col.enabled = false;
                disabledCount++;
            }
            if (disabledCount > 0) DevLog.Info($"[퀸군단] Character.m_collider 외 잔여 콜라이더 {disabledCount}개 비활성화.");
        }

        // 꾸미기 완료 표시용 마커.
        private sealed class DecoratedMarker : MonoBehaviour { }

        /// <summary>
        /// Looks the key up through LocalizationManager so the nest name follows the active
        /// language.
        /// </summary>
        private static string Desc(string key) => LocalizationManager.Desc(key);

        /// <summary>
        /// These fields are looked up once, at type initialization, and are null if absent. Every
        /// use goes through ?., so a missing field only skips its own step.
        /// </summary>
        private static readonly FieldInfo? s_colliderField = AccessTools.Field(typeof(Character), "m_collider");
        private static readonly FieldInfo? s_disableWhileSleepingField = AccessTools.Field(typeof(Character), "m_disableWhileSleeping");
        private static readonly FieldInfo? s_factionField = AccessTools.Field(typeof(Character), "m_faction");

        // 둥지마다 마지막 소환 시도 시각.
        private static readonly Dictionary<Character, float> s_lastSpawn = new Dictionary<Character, float>();
        // 둥지의 소속 퀸을 찾지 못하게 된 최초 시각.
        private static readonly Dictionary<Character, float> s_orphanSince = new Dictionary<Character, float>();

        public static void Tick()
        {
            // With the feature disabled, nothing runs, not even decoration of nests already
            // loaded.
            if (!QueenHiveConfig.Enabled.Value) return;

            // Iterates a copy so that monsters spawned and nests destroyed during the loop do not
            // alter the enumeration.
            List<Character> allList = new List<Character>(Character.GetAllCharacters());
            foreach (Character nestChar in allList)
            {
                if (nestChar == null) continue;

                if (nestChar.IsPlayer()) continue;
                if (!QueenHiveState.IsNest(nestChar)) continue;

                // Decoration runs before the death and owner checks, so every client, not only the
                // owner, gets the frozen body and the new visual.
                EnsureDecorated(nestChar);

                if (nestChar.IsDead()) continue;
                // Spawning and cleanup happen only on the owner, so monsters are not spawned once
                // per connected client.
                if (!nestChar.IsOwner()) continue;

                // A nest without an owner tag is destroyed at once, with no grace period.
                if (!QueenHiveState.TryGetNestOwner(nestChar, out ZDOID ownerQueenId))
                {
                    Plugin.Log.LogWarning("[퀸군단] 소속 정보 없는 둥지 발견 — 정리.");
                    nestChar.GetComponent<ZNetView>()?.Destroy();
                    continue;
                }
                // The queen is found by scanning loaded characters, so a queen that is unloaded or
                // out of range counts as missing here.
                Character queen = QueenHiveState.ResolveByZdoid(ownerQueenId);
                if (queen == null || queen.IsDead())
                {
                    TickOrphan(nestChar);
                    continue;
                }

                // Clearing this entry means a later disappearance of the queen starts a fresh
                // grace period from zero.
                s_orphanSince.Remove(nestChar);
                TickSpawn(nestChar, queen);
            }
        }

        private static void TickOrphan(Character nest)
        {
            // The first orphaned Tick only records the time. For example, if first seen at t =
            // 100, the nest is removed on the first Tick at t = 110 or later.
            if (!s_orphanSince.TryGetValue(nest, out float firstSeenAt))
            {
                s_orphanSince[nest] = Time.time;
                return;
            }
            if (Time.time - firstSeenAt < OrphanGrace) return;

            // Both entries are dropped so that neither dictionary keeps a reference to the
            // destroyed nest.
            s_orphanSince.Remove(nest);
            s_lastSpawn.Remove(nest);
            DevLog.Info("[퀸군단] 소속 퀸을 찾을 수 없는 상태가 지속됨 — 둥지 스스로 정리.");
            nest.GetComponent<ZNetView>()?.Destroy();
        }

        private static void TickSpawn(Character nest, Character queen)
        {
            // The interval is clamped to at least 0.5 s. A newly seen nest only records the time,
            // so its first spawn comes one full interval later.
            float interval = Mathf.Max(0.5f, QueenHiveConfig.NestSpawnInterval.Value);
            if (!s_lastSpawn.TryGetValue(nest, out float lastSpawnAt))
            {
                // 처음 본 둥지는 시각만 기록하고 다음 간격부터 소환한다.
                s_lastSpawn[nest] = Time.time;
                return;
            }
            if (Time.time - lastSpawnAt < interval) return;
            // The timestamp is updated before the cap and table checks, so a blocked attempt still
            // waits a full interval before trying again.
            s_lastSpawn[nest] = Time.time;

            // 군단 수가 최대치에 도달하면 소환하지 않는다.
            int currentCount = QueenLegionShieldPatch.GetCachedHiveMonsterCount(queen);
            // The cap is checked once per batch, not per spawn. With a count of 9, a cap of 10 and
            // a NestSpawnCount of 3, all three still spawn.
            if (currentCount >= QueenHiveConfig.MaxHiveMonsters.Value) return;

            // The table is parsed from config on every attempt. An empty result skips the attempt,
            // but the interval has already restarted.
            List<(string, float)> table = WeightedPrefabTable.Parse(QueenHiveConfig.NestSpawnTable.Value, "퀸군단");
            if (table.Count == 0) return;

            int spawnCount = Mathf.Max(1, QueenHiveConfig.NestSpawnCount.Value);
            ZDOID queenId = queen.GetZDOID();
            ZDOID nestId = nest.GetZDOID();
            for (int i = 0; i < spawnCount; i++)
            {
                // 소환 시마다 새로 가중 추첨 — 동시 소환 시 다양한 종류가 섞여 나올 수 있음.
                string spawnName = WeightedPrefabTable.Pick(table);
                GameObject? prefab = ZNetScene.instance?.GetPrefab(spawnName);
                // A missing prefab skips only this draw, and the remaining iterations still run.
                if (prefab == null)
                {
                    Plugin.Log.LogWarning($"[퀸군단] 소환 프리팹 '{spawnName}' 없음 — 생략.");
                    continue;
                }

                // 둥지 주변 0.5~2.5m에서 지면 소환 위치를 찾고, 실패하면 둥지 위치에 소환한다.
                bool nearGround = BossSummonHelper.TryPickSpawnPoint(
                    nest.transform.position, 0.5f, 2.5f, out Vector3 spawnXZ);
                Vector3 spawnPos = nearGround ? spawnXZ : nest.transform.position; // 폴백: 둥지 위치
                Character spawned = BossSummonHelper.SpawnMonster(
                    prefab, spawnPos, 1, false, queenId);

                if (spawned != null)
                {
                    // The queen and source nest are written to the monster's ZDO. This lets the
                    // cached legion count and the nest-death cascade find the monster later.
                    QueenHiveState.MarkHiveMonster(spawned.gameObject, queenId);
                    QueenHiveState.MarkHiveMonsterNest(spawned.gameObject, nestId);
                    // The birth time is recorded only for the larva prefab while morphing is
                    // enabled. It is stored in whole seconds of network time.
                    if (QueenHiveConfig.BroodMorphEnabled.Value && spawnName == QueenBroodMorph.LarvaPrefab)
                        QueenHiveState.SetBroodBirthTime(spawned, (long)ZNet.instance.GetTimeSeconds());
                }
                // The logged count is the value from before this batch, not one updated per spawn.
                DevLog.Info($"[퀸군단] 둥지 소환 — 둥지위치={nest.transform.position:F1}, " + $"실제소환위치={spawnPos:F1}(바닥탐색={(nearGround ? "성공" : "실패→둥지옆")}), " + $"몬스터={spawnName}, 둥지소환몬스터수={currentCount}/{QueenHiveConfig.MaxHiveMonsters.Value}");
            }
        }

        /// <summary>
        /// 둥지 사망 처리: 파괴 VFX/메시지, 설정에 따라 그 둥지가 소환한 몬스터를 무작위
        /// 지연으로 차례로 쓰러뜨리고, 방패가 켜져 있었다면 잠시 뒤 방패 유지 여부를 알린다.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class QueenHiveNestDeathPatch
        {
            /// <summary>
            /// Runs before the original death handling so that nest status, owner and the queen's
            /// shield state are captured. Harmony passes __state on to the Postfix.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Character __instance, out DeathState __state)
            {
                bool wasNest = !__instance.IsPlayer() && QueenHiveState.IsNest(__instance);
                ZDOID ownerQueen = ZDOID.None;
                bool wasShieldActive = false;
                if (wasNest)
                {
                    // The return value is ignored. On failure ownerQueen stays None, which
                    // ResolveByZdoid maps to null.
                    QueenHiveState.TryGetNestOwner(__instance, out ownerQueen);
                    Character queen = QueenHiveState.ResolveByZdoid(ownerQueen);
                    wasShieldActive = queen != null && QueenHiveState.GetShieldActive(queen);
                }
                __state = new DeathState
                {
                    WasNest = wasNest,
                    IsOwner = __instance.IsOwner(),
                    NestId = __instance.GetZDOID(),
                    OwnerQueen = ownerQueen,
                    Pos = __instance.transform.position,
                    WasShieldActive = wasShieldActive
                };
            }

            [HarmonyPostfix]
            public static void Postfix(Character __instance, DeathState __state)
            {
                if (!__state.WasNest) return;
                // Only the owner's side continues, so the effect, the message and the cascade
                // happen once rather than on every client.
                if (!__state.IsOwner) return;

                s_lastSpawn.Remove(__instance);
                s_orphanSince.Remove(__instance);
                BossVFXManager.PlayGlobal(QueenHiveConfig.NestDestroyedVFX.Value, __state.Pos, 3f);

                // -1 marks a queen that could not be resolved, and it is logged as "?".
                int remainingNests = -1;
                Character queen = QueenHiveState.ResolveByZdoid(__state.OwnerQueen);
                if (queen != null) remainingNests = QueenHiveState.FindLiveNestsOf(queen.GetZDOID()).Count;
                DevLog.Info("[퀸군단] 둥지 파괴 — 남은 둥지 " + (remainingNests >= 0 ? remainingNests.ToString() : "?") + "개.");

                if (!string.IsNullOrEmpty(QueenHiveConfig.NestDestroyedMessage.Value))
                    BossMessageQueue.Show(QueenHiveConfig.NestDestroyedMessage.Value);

                if (!QueenHiveConfig.NestDeathKillsMonsters.Value) return;

                // Monsters are found by their source-nest tag, so the legion's monsters from other
                // nests are left alone.
                List<Character> monsters = QueenHiveState.FindLiveHiveMonstersOfNest(__state.NestId);
                float maxDelay = Mathf.Max(0f, QueenHiveConfig.NestDeathMaxDelay.Value);
                foreach (Character monster in monsters)
                    Plugin.Instance.StartCoroutine(CascadeKillRoutine(monster, UnityEngine.Random.Range(0f, maxDelay)));
                if (monsters.Count > 0)
                    DevLog.Info($"[퀸군단] 둥지 파괴 — 소환물 {monsters.Count}마리 차례로 쓰러짐 예약(0~{maxDelay:F1}s).");

                if (__state.WasShieldActive)
                {
                    // For example, with maxDelay 2 the shield check runs at 2.6 s, after every
                    // scheduled kill. Without monsters it runs at 0.6 s.
                    float waitBase = monsters.Count > 0 ? maxDelay : 0f;
                    Plugin.Instance.StartCoroutine(ShieldMaintainedCheckRoutine(__state.OwnerQueen, waitBase + 0.6f));
                }
            }

            private static IEnumerator CascadeKillRoutine(Character monster, float delay)
            {
                if (delay > 0f) yield return new WaitForSeconds(delay);
                // Re-checks after the wait because the monster may have died or been unloaded in
                // the meantime.
                if (monster == null || monster.IsDead()) yield break;
                monster.Damage(new HitData(1e10f));
            }

            private static IEnumerator ShieldMaintainedCheckRoutine(ZDOID queenId, float waitSeconds)
            {
                yield return new WaitForSeconds(waitSeconds);
                Character queen = QueenHiveState.ResolveByZdoid(queenId);
                if (queen == null || queen.IsDead()) yield break;
                // The message appears only if the queen is still alive and the shield is still on
                // after the cascade.
                if (!QueenHiveState.GetShieldActive(queen)) yield break;

                int remaining = QueenHiveState.FindLiveNestsOf(queenId).Count;
                string rawTemplate = QueenHiveConfig.ShieldMaintainedMessage.Value;
                // An empty configured template disables this message.
                if (string.IsNullOrEmpty(rawTemplate)) yield break;

                string template = QueenMessageLocalization.Resolve(rawTemplate, "다른 둥지의 군단이 방패를 유지하고 있다. (남은 둥지 {0}개)", "The Legion of another nest still holds the shield. ({0} nests remaining)");
                string msg;
                // A template with bad placeholders falls back to the raw text, so the coroutine
                // does not end with an exception.
                try
                {
                    msg = string.Format(template, remaining);
                }
                catch (FormatException)
                {
                    msg = template;
                }
                DevLog.Info($"[퀸군단] 둥지 파괴 후에도 군단의 방패 유지 확인 — 남은 둥지 {remaining}개.");
                BossMessageQueue.Show(msg);
            }

            /// <summary>
            /// Carries what the Prefix learned across to the Postfix.
            /// </summary>
            public struct DeathState
            {
                public bool WasNest;
                public bool IsOwner;
                public ZDOID NestId;
                public ZDOID OwnerQueen;
                public Vector3 Pos;
                public bool WasShieldActive;
            }
        }
    }
}
