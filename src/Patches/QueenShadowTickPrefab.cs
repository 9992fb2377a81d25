using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Registers a custom ZNetScene prefab for the shadow tick (그림자진드기) summoned by
    /// SeekerQueen_ShadowTick_Summon — a small, fast melee minion (not a boss).
    ///
    /// The minion is cloned from the vanilla "Tick" prefab and re-tuned into a fast, low-HP melee.
    ///
    /// Weapon design: register a dedicated clone of the Tick paw weapon only. Do NOT add an
    /// ordinary weapon to the minion's default inventory.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class QueenShadowTickPrefab
    {
        internal const string PrefabName = "SeekerQueen_ShadowTick";

        /// <summary>The vanilla tick used as the source for cloning.</summary>
        private const string SourcePrefab = "Tick";

        /// <summary>
        /// The shared "Feasting" material used by the Tick prefab's renderer.
        /// </summary>
        private const string MaterialName = "Feasting_mat";

        /// <summary>
        /// The active prefab kept alive in a persistent, disabled holder so its in-world prefab
        /// reference survives across loads. Cleared automatically when the process restarts.
        /// </summary>
        private static GameObject s_template;

        /// <summary>Holder parent for the persistent template (kept for the process lifetime).</summary>
        private static GameObject s_templateHolder;

        /// <summary>Cached weapon clone used for the minion when the vanilla Tick has a weapon.</summary>
        private static GameObject s_weaponClone;

        private static readonly FieldInfo s_namedPrefabsField =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            try
            {
                PostfixBody(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenShadowTickPrefab — {ex}");
            }
        }

        private static void PostfixBody(ZNetScene __instance)
        {
            if (!QueenShadowTickConfig.Enabled.Value)
                return;

            // ZNetScene.Awake() fires for every scene load (login/server screen, world entry, ...).
            // The named-prefab Dictionary is a different object per scene, but our persistent
            // template keeps its in-world reference — re-register it into the new dictionary
            // instead of skipping (or rebuilding) on every load.
            Dictionary<int, GameObject> namedPrefabs = s_namedPrefabsField?.GetValue(__instance)
                as Dictionary<int, GameObject>;
            // Without the dictionary the prefab could not be found by name, so registration stops
            // here rather than half-registering.
            if (namedPrefabs == null)
            {
                Plugin.Log.LogError(
                    "[그림자진드기] m_namedPrefabs 접근 실패 — 프리팹 등록 불가.");
                return;
            }

            // Skip when the name already resolves, so a repeated Awake on the same scene never
            // adds a second entry to m_prefabs.
            if (__instance.GetPrefab(PrefabName) != null)
                return;

            // A template already built in an earlier scene is reused as is; settings changed since
            // then are not re-applied until the process restarts.
            if (s_template != null)
            {
                __instance.m_prefabs.Add(s_template);
                // The lookup is keyed by the stable hash of the name, so GetPrefab(PrefabName)
                // finds the template; m_prefabs and this dictionary are kept in step by adding to
                // both.
                namedPrefabs[PrefabName.GetStableHashCode()] = s_template;
                DevLog.Info("[그림자진드기] 씬 전환 — 기존 템플릿 재등록.");
                return;
            }

            GameObject source = __instance.GetPrefab(SourcePrefab);
            if (source == null)
            {
                Plugin.Log.LogError($"[그림자진드기] 원본 프리팹 '{SourcePrefab}'을 찾을 수 없음 — 등록 실패.");
                return;
            }

            // Deactivating the source before Instantiate keeps the copy from running Awake on its
            // components while it is still a plain Tick; the source's own active state is restored
            // right after.
            bool wasActive = source.activeSelf;
            source.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(source);
            source.SetActive(wasActive);

            clone.name = PrefabName;
            // The clone outlives scene loads, and parenting it under an inactive holder keeps it
            // inactive in the hierarchy, so setting it active below only marks it ready for future
            // Instantiate calls without spawning a live creature.
            UnityEngine.Object.DontDestroyOnLoad(clone);
            s_templateHolder = new GameObject("ShadowTickTemplateHolder");
            s_templateHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_templateHolder);
            clone.transform.SetParent(s_templateHolder.transform, worldPositionStays: false);
            clone.SetActive(true);

            Character character = clone.GetComponent<Character>();
            // Returning here leaves the clone and holder alive but unregistered, and s_template
            // stays null, so the next Awake builds another clone.
            if (character == null)
            {
                Plugin.Log.LogError("[그림자진드기] 복제본에 Character 컴포넌트가 없음 — 등록 실패.");
                return;
            }

            character.m_boss = false;
            character.m_bossEvent = string.Empty;

            // A small melee minion: modest HP, fast.
            int hp = Mathf.Max(1, QueenShadowTickConfig.HitsToDie.Value);
            character.m_health = hp;

            // The clamp keeps speeds positive; for example 1.5 turns a run speed of 6 into 9, and
            // a configured 0 or below becomes 0.01 rather than freezing or reversing the creature.
            float speedMul = Mathf.Max(0.01f, QueenShadowTickConfig.SpeedMultiplier.Value);
            character.m_runSpeed *= speedMul;
            character.m_walkSpeed *= speedMul;
            character.m_swimSpeed *= speedMul;
            character.m_acceleration *= speedMul;

            // No loot — it's a minion, not a boss drop source.
            CharacterDrop characterDrop = clone.GetComponent<CharacterDrop>();
            if (characterDrop != null)
                characterDrop.m_drops.Clear();

            // Don't persist the summoned swarm across zone saves.
            ZNetView znetView = clone.GetComponent<ZNetView>();
            if (znetView != null)
                znetView.m_persistent = false;

            ApplyMaterial(clone);

            // Set the final clone-local scale.
            clone.transform.localScale = Vector3.one * Mathf.Max(0.01f, QueenShadowTickConfig.Scale.Value);

            // Retune the inherited paw weapon rather than adding a sword/club/spear.
            Humanoid humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // Each default item goes through CreateExclusiveWeapon; since the first successful
                // clone is cached, every later non-null entry also maps to that same clone.
                humanoid.m_defaultItems = humanoid.m_defaultItems
                    .Select(CreateExclusiveWeapon)
                    .ToArray();
            }
            else
            {
                Plugin.Log.LogWarning(
                    "[그림자진드기] 복제본에 Humanoid 컴포넌트가 없음 — 공격 사거리 조정 생략.");
            }

            __instance.m_prefabs.Add(clone);
            namedPrefabs[PrefabName.GetStableHashCode()] = clone;
            // Set only after full registration, so a failed build above leaves the rebuild path
            // open on the next Awake.
            s_template = clone;

            Plugin.Log.LogInfo(
                $"[그림자진드기] 프리팹 '{PrefabName}' 등록 완료 — 원본='{SourcePrefab}', " +
                $"크기배율={QueenShadowTickConfig.Scale.Value:F2}, " +
                $"이동속도배율={speedMul:F2}, 덤벼드는사거리={QueenShadowTickConfig.AttachRange.Value:F1}m.");
        }

        // ------------------------------------------------------------------
        // Material / appearance override
        // ------------------------------------------------------------------

        /// <summary>
        /// Re-tints every renderer in the clone that still uses the shared "Feasting_mat" material
        /// with a per-instance material copy carrying a configurable base color plus emission, so
        /// giving the clone its own colored appearance doesn't recolor the real Tick prefab or any
        /// other foe that happens to use the same shared material asset.
        /// </summary>
        private static void ApplyMaterial(GameObject clone)
        {
            bool foundShared = false;
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < sharedMaterials.Length; index++)
                {
                    // Only slots using the named shared material are replaced; other slots and
                    // renderers keep their original materials.
                    if (sharedMaterials[index] == null || sharedMaterials[index].name != MaterialName)
                        continue;

                    foundShared = true;
                    // Material copy — shader carried over from the shared source, parameters
                    // configurable below. Never mutate the shared material itself.
                    Material tinted = new Material(sharedMaterials[index])
                    {
                        name = MaterialName + "_ShadowTickInstance"
                    };

                    // An unparsable color string leaves the copied base color as it was and falls
                    // back to white for the emission tint.
                    bool parsed = ColorUtility.TryParseHtmlString(QueenShadowTickConfig.Color.Value, out Color baseColor);
                    if (parsed && tinted.HasProperty("_Color"))
                        tinted.color = baseColor;

                    // _Metallic is fixed at 0.5; _Glossiness comes from the config, clamped to 0..1.
                    if (tinted.HasProperty("_Metallic"))
                        tinted.SetFloat("_Metallic", 0.5f);
                    if (tinted.HasProperty("_Glossiness"))
                        tinted.SetFloat("_Glossiness", Mathf.Clamp01(QueenShadowTickConfig.Glossiness.Value));

                    // Emission (glowing base) — intensity 0 means no self-lit glow at all (matte
                    // silhouette), and intermediate values scale a self-illuminated halo tinted the
                    // same color, since _EmissionColor is a color * intensity-multiplier, not a 0..1
                    // percentage like _Metallic/_Glossiness.
                    if (tinted.HasProperty("_EmissionColor"))
                    {
                        tinted.EnableKeyword("_EMISSION");
                        Color emissionBase = parsed ? baseColor : Color.white;
                        // Emission is color times intensity, clamped at 0; for example intensity 2
                        // on a color of 0.5 gives 1.0 per channel, and 0 gives black, meaning no
                        // glow.
                        tinted.SetColor("_EmissionColor", emissionBase * Mathf.Max(0f, QueenShadowTickConfig.GlowIntensity.Value));
                    }
                    else
                    {
                        Plugin.Log.LogWarning(
                            "[그림자진드기] 'Feasting_mat' 셰이더에 _EmissionColor 속성이 없어 발광 세기 설정이 적용되지 않습니다(색상/광택만 적용됨).");
                    }

                    // Assigning the array back is required because sharedMaterials returns a copy;
                    // editing the array alone changes nothing on the renderer.
                    sharedMaterials[index] = tinted;
                    changed = true;
                }

                if (changed)
                    renderer.sharedMaterials = sharedMaterials;
            }

            if (!foundShared)
            {
                Plugin.Log.LogWarning(
                    $"[그림자진드기] '{MaterialName}' 재질을 가진 렌더러를 찾지 못함 — 외형 재염색 생략됨.");
            }
        }

        // ------------------------------------------------------------------
        // Weapon
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns a dedicated clone of an existing weapon (or the given input unchanged if it has no
        /// item data) with its attack ranges set to the configured attach range, and registered in
        /// ObjectDB so the game's normal save/equip/hit-registration path works. Never mutate the
        /// shared source weapon prefab — only its clone — so no other enemy that uses the same base
        /// weapon is affected. The patched weapon lives only on this minion.
        /// </summary>
        private static GameObject CreateExclusiveWeapon(GameObject weaponPrefab)
        {
            // Null entries pass through unchanged so the default item array keeps its length.
            if (weaponPrefab == null)
                return weaponPrefab;

            // Reuse the already-created clone across re-instantiation/scene loads; returning the
            // same patched prefab each time keeps ObjectDB registration stable.
            if (s_weaponClone != null)
                return s_weaponClone;

            ItemDrop itemDrop = weaponPrefab.GetComponent<ItemDrop>();
            if (itemDrop?.m_itemData?.m_shared == null)
                return weaponPrefab;  // No item data — nothing to retune.

            bool wasActive = weaponPrefab.activeSelf;
            weaponPrefab.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(weaponPrefab);
            weaponPrefab.SetActive(wasActive);

            clone.name = weaponPrefab.name + "_ShadowTick";
            UnityEngine.Object.DontDestroyOnLoad(clone);
            // The clone stays inactive since it is only a prefab template for ObjectDB and
            // inventories.
            clone.SetActive(false);

            ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;

            // Melee attack ranges only — AI-relevant, no effect on ranged weapons' projectile speed.
            float range = Mathf.Max(0.1f, QueenShadowTickConfig.AttachRange.Value);
            shared.m_aiAttackRange = range;
            // A non-zero minimum range is capped at half the new range so the minimum never
            // exceeds the maximum; for example a range of 2 caps it at 1. A zero minimum stays
            // zero.
            if (shared.m_aiAttackRangeMin > 0f)
                shared.m_aiAttackRangeMin = Mathf.Min(shared.m_aiAttackRangeMin, range * 0.5f);

            ScaleAttackRange(shared.m_attack, range);
            ScaleAttackRange(shared.m_secondaryAttack, range);

            RegisterInObjectDB(clone);

            Plugin.Log.LogInfo(
                $"[그림자진드기] 전용 무기 생성: {clone.name} — 사거리={range:F1}m.");
            s_weaponClone = clone;
            return clone;
        }

        private static readonly FieldInfo s_attackRangeField =
            AccessTools.Field(typeof(Attack), "m_attackRange");

        private static void ScaleAttackRange(Attack attack, float value)
        {
            // m_attackRange is written by reflection; if the field is absent the attack keeps its
            // inherited range.
            if (attack == null || s_attackRangeField == null)
                return;
            s_attackRangeField.SetValue(attack, value);
        }

        /// <summary>
        /// Ordering-safe ObjectDB registration. A clone created only when ZNetScene.Awake first runs
        /// can miss ObjectDB startup, so keep a tiny pending queue and opportunistically flush after
        /// ObjectDB.Awake / CopyOtherDB (and call-time if ObjectDB is already live).
        /// </summary>
        private static readonly List<GameObject> s_pendingObjectDBItems = new List<GameObject>();

        private static readonly MethodInfo s_updateRegistersMethod =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        private static void RegisterInObjectDB(GameObject itemPrefab)
        {
            // The queue is never cleared, so items flushed earlier are checked again on every
            // flush and skipped by the Contains and name checks.
            if (!s_pendingObjectDBItems.Contains(itemPrefab))
                s_pendingObjectDBItems.Add(itemPrefab);

            TryFlushPendingObjectDBItems();
        }

        internal static void TryFlushPendingObjectDBItems()
        {
            try
            {
                TryFlushPendingObjectDBItemsBody();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenShadowTickPrefab.TryFlushPendingObjectDBItems — {ex}");
            }
        }

        private static void TryFlushPendingObjectDBItemsBody()
        {
            // With no ObjectDB yet, items wait in the queue until the Awake or CopyOtherDB postfix
            // flushes them.
            if (ObjectDB.instance == null)
                return;

            var added = new List<GameObject>();
            foreach (GameObject item in s_pendingObjectDBItems)
            {
                if (item == null || ObjectDB.instance.m_items.Contains(item))
                    continue;

                // Never register a duplicate by name twice if a prior scene/load already added a
                // patched clone with the same weapon name.
                if (ObjectDB.instance.m_items.Exists(e => e != null && e.name == item.name))
                    continue;

                ObjectDB.instance.m_items.Add(item);
                added.Add(item);
            }

            // UpdateRegisters rebuilds ObjectDB lookups, so it runs only when something was
            // actually added.
            if (added.Count == 0)
                return;

            try
            {
                // A failure here is logged, but the items stay in m_items, so later flushes skip
                // them and do not retry the rebuild.
                s_updateRegistersMethod?.Invoke(ObjectDB.instance, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"[그림자진드기] ObjectDB.UpdateRegisters() 호출 중 예외 — " +
                    $"{ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Flushes the pending shadow-tick weapon registrations right after ObjectDB.Awake and
    /// ObjectDB.CopyOtherDB, whose targets are enumerated with <c>[HarmonyTargetMethods]</c>.
    /// </summary>
    [HarmonyPatch]
    internal static class QueenShadowTickObjectDBRegisterPatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // CopyOtherDB is covered as well as Awake, so an ObjectDB filled by copying also
            // receives the pending weapon.
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            QueenShadowTickPrefab.TryFlushPendingObjectDBItems();
        }
    }

    /// <summary>
    /// Registers a global AnimationSpeedManager.Handler that scales the tick's attack animation
    /// speed by QueenShadowTickConfig.LungeSpeedMultiplier while it is attacking — a single
    /// multiplier for the whole attack.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Awake")]
    internal static class QueenShadowTickLungeSpeedPatch
    {
        private static bool s_registered;
        private static bool s_handlerErrorLogged;

        [HarmonyPostfix]
        public static void Postfix()
        {
            // The flag guards against Game.Awake running more than once, which would stack
            // multiplier handlers and apply the factor repeatedly.
            if (s_registered)
                return;

            // The flag is set before the attempt, so a failed registration is not retried on later
            // Game.Awake calls.
            s_registered = true;
            try
            {
                AnimationSpeedManager.Add(delegate (Character character, double speed)
                {
                    try
                    {
                        // Only non-player characters mid-attack are affected; all others get the
                        // incoming speed back untouched.
                        if (character == null || character.IsPlayer() || !character.InAttack())
                            return speed;

                        // Matching by prefab name limits the speed-up to spawned copies of this
                        // minion.
                        if (Utils.GetPrefabName(character.gameObject) != QueenShadowTickPrefab.PrefabName)
                            return speed;

                        float multiplier = QueenShadowTickConfig.LungeSpeedMultiplier.Value;
                        // A multiplier of 1 returns the speed as is; for example 1.5 turns an
                        // attack speed of 1.0 into 1.5.
                        return Mathf.Approximately(multiplier, 1f) ? speed : speed * multiplier;
                    }
                    catch (System.Exception handlerEx)
                    {
                        // Safety net: if the handler throws, the animation just keeps its normal
                        // speed and the error is logged only once.
                        if (!s_handlerErrorLogged)
                        {
                            s_handlerErrorLogged = true;
                            Plugin.Log.LogError(
                                $"[BossAdd:피해경로 안전망] QueenShadowTickLungeSpeedPatch 핸들러(이후 반복 억제) — {handlerEx}");
                        }
                        return speed;
                    }
                }, 0);
                Plugin.Log.LogInfo("[그림자진드기] AnimationSpeedManager 덤벼드는 애니메이션 속도 핸들러 등록 완료.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"[그림자진드기] AnimationSpeedManager 핸들러 등록 실패 — 덤벼드는 속도 배율 비활성화. {ex}");
            }
        }
    }
}
