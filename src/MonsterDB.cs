/*
 * Builds shrunken, tinted copies of the Bonemass prefab when ZNetScene wakes. Each copy is
 * registered under a variant name from MiniBonemassVariants, both in the scene's prefab list and
 * in its private name-hash lookup. Each copy loses boss status, drops and persistence, gets speed,
 * health, resistances and attack interval scaled from BonemassConfig, and keeps only horizontal or
 * vertical attack items. Those weapons are replaced by cached, renamed clones with scaled AI range
 * and interval, and the clones must also be in ObjectDB. Because ObjectDB may not exist yet,
 * clones wait in a pending list that is flushed at once when possible and again after ObjectDB's
 * Awake and CopyOtherDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class MonsterDB
    {
        /// <summary>
        /// Inactive, load-persistent parent for the built variants: parenting under an inactive
        /// object keeps a template inactive in the hierarchy even after its own SetActive(true).
        /// </summary>
        private static GameObject s_templateHolder;

        private static readonly FieldInfo s_namedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// One slot per variant index; a filled slot lets a later ZNetScene.Awake re-add the
        /// surviving template instead of cloning Bonemass again.
        /// </summary>
        private static readonly GameObject[] s_variants = new GameObject[MiniBonemassVariants.Count];
        /// <summary>
        /// Keyed by the original weapon prefab, so variants that share a weapon share one clone.
        /// The multipliers read when that clone was first made stay in force.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> s_weaponCloneCache = new Dictionary<GameObject, GameObject>();
        private static bool s_itemsLogged = false;
        private static readonly FieldInfo s_attackRangeField = AccessTools.Field(typeof(Attack), "m_attackRange");
        /// <summary>
        /// Entries are never removed, so every flush walks the whole list and relies on its skip
        /// checks.
        /// </summary>
        private static readonly List<GameObject> s_pendingObjectDBItems = new List<GameObject>();
        /// <summary>
        /// May be null if the method is not found; the call site uses ?. and then skips the rebuild
        /// silently.
        /// </summary>
        private static readonly MethodInfo s_updateRegistersMethod = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        private static void EnsureTemplateHolder()
        {
            // Idempotent: the holder is created once and survives scene loads.
            if (s_templateHolder != null) return;
            s_templateHolder = new GameObject("MiniBonemassTemplateHolder");
            s_templateHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_templateHolder);
        }

        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            // m_namedPrefabs is not public, so it is read by reflection; without it no variant can
            // be made resolvable by hash.
            var namedPrefabs = s_namedPrefabsField.GetValue(__instance) as Dictionary<int, GameObject>;
            if (namedPrefabs == null)
            {
                Plugin.Log.LogError("[MonsterDB] m_namedPrefabs 접근 실패");
                return;
            }
            for (int i = 0; i < MiniBonemassVariants.Count; i++)
            {
                RegisterVariant(__instance, namedPrefabs, i);
            }
        }

        private static void RegisterVariant(ZNetScene zns, Dictionary<int, GameObject> namedPrefabs, int idx)
        {
            string name = MiniBonemassVariants.Names[idx];
            Color tint = MiniBonemassVariants.Colors[idx];
            // A name that already resolves means this scene instance already has the variant, so
            // nothing is added twice.
            if (zns.GetPrefab(name) != null) return;

            // The scene's lists were rebuilt, but the template kept under the persistent holder is
            // still valid, so it is only re-added.
            if (s_variants[idx] != null)
            {
                zns.m_prefabs.Add(s_variants[idx]);
                namedPrefabs[name.GetStableHashCode()] = s_variants[idx];
                Plugin.Log.LogInfo("[MonsterDB] " + name + " 재등록");
                return;
            }

            GameObject original = zns.GetPrefab("Bonemass");
            if (original == null)
            {
                Plugin.Log.LogError("[MonsterDB] Bonemass 프리팹 없음 — " + name + " 등록 실패");
                return;
            }

            LogBonemassAttackItems(original);

            // Deactivating the source before Instantiate makes the clone start inactive, so its
            // components do not wake before they are edited; the source's own state is restored
            // right after.
            bool wasActive = original.activeSelf;
            original.SetActive(false);
            GameObject mini = UnityEngine.Object.Instantiate(original);
            original.SetActive(wasActive);
            mini.name = name;
            UnityEngine.Object.DontDestroyOnLoad(mini);
            EnsureTemplateHolder();
            mini.transform.SetParent(s_templateHolder.transform, false);
            // Only activeSelf changes here; the template stays inactive under the holder, while
            // copies the game spawns from it start active.
            mini.SetActive(true);

            Character originalCharacter = original.GetComponent<Character>();
            Character character = mini.GetComponent<Character>();
            if (character != null)
            {
                character.m_boss = false;
                character.m_bossEvent = "";
                // Multipliers act on the clone's copied values; for example a multiplier of 0.5
                // halves each speed.
                character.m_runSpeed *= BonemassConfig.MiniSpeedMult.Value;
                character.m_walkSpeed *= BonemassConfig.MiniSpeedMult.Value;
                character.m_swimSpeed *= BonemassConfig.MiniSpeedMult.Value;
                character.m_acceleration *= BonemassConfig.MiniSpeedMult.Value;
                if (originalCharacter != null)
                {
                    // For example, a source health of 5000 with a multiplier of 0.1 gives 500. The
                    // floor of 1 keeps a zero or negative multiplier from producing a dead or
                    // invalid health.
                    character.m_health = Mathf.Max(originalCharacter.m_health * BonemassConfig.MiniHPMult.Value, 1f);
                }
            }

            if (character != null)
            {
                // Edited as a local copy and assigned back below, so every field change lands in
                // one write.
                HitData.DamageModifiers mods = character.m_damageModifiers;
                mods.m_blunt = ParseModifier(BonemassConfig.MiniResistBlunt.Value, mods.m_blunt);
                mods.m_slash = ParseModifier(BonemassConfig.MiniResistSlash.Value, mods.m_slash);
                mods.m_pierce = ParseModifier(BonemassConfig.MiniResistPierce.Value, mods.m_pierce);
                mods.m_fire = ParseModifier(BonemassConfig.MiniResistFire.Value, mods.m_fire);
                mods.m_frost = ParseModifier(BonemassConfig.MiniResistFrost.Value, mods.m_frost);
                mods.m_lightning = ParseModifier(BonemassConfig.MiniResistLightning.Value, mods.m_lightning);
                mods.m_poison = ParseModifier(BonemassConfig.MiniResistPoison.Value, mods.m_poison);
                mods.m_spirit = ParseModifier(BonemassConfig.MiniResistSpirit.Value, mods.m_spirit);
                character.m_damageModifiers = mods;
            }

            // Runs after the stat edits; it swaps the item arrays for filtered, cloned weapons.
            RemoveNonMeleeAttackItems(mini);

            var netView = mini.GetComponent<ZNetView>();
            if (netView != null) netView.m_persistent = false;

            var monsterAI = mini.GetComponent<MonsterAI>();
            // A multiplier of exactly 1 is skipped because it would change nothing.
            if (monsterAI != null && BonemassConfig.MiniAttackIntervalMult.Value != 1f)
            {
                monsterAI.m_minAttackInterval *= BonemassConfig.MiniAttackIntervalMult.Value;
            }

            var drop = mini.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();

            ApplyTint(mini, tint);
            // Sets an absolute scale of 0.3 instead of multiplying the source's scale.
            mini.transform.localScale = Vector3.one * 0.3f;

            // Adding to both the list and the hash map lets GetPrefab find the variant by name or
            // hash.
            zns.m_prefabs.Add(mini);
            namedPrefabs[name.GetStableHashCode()] = mini;
            s_variants[idx] = mini;
        }

        private static void LogBonemassAttackItems(GameObject original)
        {
            // Runs once across all variants; it only warns when Bonemass has no Humanoid, since
            // weapon edits depend on it.
            if (s_itemsLogged) return;
            s_itemsLogged = true;
            if (original.GetComponent<Humanoid>() == null)
            {
                Plugin.Log.LogWarning("[MonsterDB:진단] Bonemass에 Humanoid 컴포넌트 없음 — m_defaultItems 기반 접근 불가, 다른 방식 필요");
            }
        }

        private static void RemoveNonMeleeAttackItems(GameObject mini)
        {
            Humanoid humanoid = mini.GetComponent<Humanoid>();
            // Without a Humanoid, the weapon arrays are left untouched.
            if (humanoid == null) return;
            float rangeMult = BonemassConfig.MiniAttackRangeMult.Value;
            float intervalMult = BonemassConfig.MiniAttackIntervalMult.Value;
            // Filtering happens before cloning, so dropped ranged items never get a clone or an
            // ObjectDB entry.
            humanoid.m_defaultItems = FilterMeleeOnly(humanoid.m_defaultItems)
                .Select(go => CreateMiniExclusiveWeapon(go, rangeMult, intervalMult))
                .ToArray();
            humanoid.m_randomWeapon = FilterMeleeOnly(humanoid.m_randomWeapon)
                .Select(go => CreateMiniExclusiveWeapon(go, rangeMult, intervalMult))
                .ToArray();
        }

        private static GameObject CreateMiniExclusiveWeapon(GameObject weaponPrefab, float rangeMult, float intervalMult)
        {
            // Null entries pass through unchanged.
            if (weaponPrefab == null) return weaponPrefab;

            GameObject cached;
            if (s_weaponCloneCache.TryGetValue(weaponPrefab, out cached)) return cached;

            ItemDrop originalDrop = weaponPrefab.GetComponent<ItemDrop>();
            // Items without shared data are returned unmodified and uncached, so they are
            // re-checked on each call.
            if (originalDrop?.m_itemData?.m_shared == null) return weaponPrefab;

            bool wasActive = weaponPrefab.activeSelf;
            weaponPrefab.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(weaponPrefab);
            weaponPrefab.SetActive(wasActive);
            clone.name = weaponPrefab.name + "_MiniBonemass";
            UnityEngine.Object.DontDestroyOnLoad(clone);
            clone.SetActive(false);

            ItemDrop cloneDrop = clone.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = cloneDrop.m_itemData.m_shared;
            // A reference check: if the clone still points at the original SharedData, the scaling
            // below would also change the original weapon. This is only logged.
            if (shared == originalDrop.m_itemData.m_shared)
            {
                Plugin.Log.LogWarning("[MonsterDB:진단] " + clone.name + " SharedData가 원본과 공유 중 — 독립 복제 실패, 별도 조치 필요");
            }

            shared.m_aiAttackRange *= rangeMult;
            // A zero or negative minimum range is left as it is.
            if (shared.m_aiAttackRangeMin > 0f) shared.m_aiAttackRangeMin *= rangeMult;
            // The hit reach (m_attackRange) is scaled per swing by MiniBonemassAttackRangePatch.
            shared.m_aiAttackInterval *= intervalMult;

            // Registration lets the renamed clone be resolved by name like any other item.
            RegisterInObjectDB(clone);

            string secondaryRange = shared.m_secondaryAttack != null
                ? GetAttackRange(shared.m_secondaryAttack).ToString("F2")
                : "N/A";
            Plugin.Log.LogInfo("[MonsterDB] MiniBonemass 전용 무기 생성: " + clone.name + " — "
                + string.Format("aiAttackRange={0:F2} attackRange={1:F2} ", shared.m_aiAttackRange, GetAttackRange(shared.m_attack))
                + "secondaryAttackRange=" + secondaryRange + " "
                + string.Format("aiAttackInterval={0:F2} (rangeMult {1:F2} / intervalMult {2:F2})", shared.m_aiAttackInterval, rangeMult, intervalMult));

            // The clone is cached only after it is fully set up and registered.
            s_weaponCloneCache[weaponPrefab] = clone;
            return clone;
        }

        private static float GetAttackRange(Attack attack)
        {
            if (attack == null || s_attackRangeField == null) return 0f;
            // The field holds a boxed float; a missing field or null attack reads as 0.
            return (float)(s_attackRangeField.GetValue(attack) ?? 0f);
        }

        private static void RegisterInObjectDB(GameObject itemPrefab)
        {
            // The duplicate check keeps one pending entry per clone even if registration is
            // requested again.
            if (!s_pendingObjectDBItems.Contains(itemPrefab)) s_pendingObjectDBItems.Add(itemPrefab);
            TryFlushPendingObjectDBItems();
        }

        internal static void TryFlushPendingObjectDBItems()
        {
            // Without an ObjectDB the items just wait; MonsterDBObjectDBRegisterPatch calls this
            // again later.
            if (ObjectDB.instance == null) return;

            bool added = false;
            var addedItems = new List<GameObject>();
            foreach (var item in s_pendingObjectDBItems)
            {
                // Because the pending list is never cleared, this skip makes repeated flushes
                // harmless.
                if (item == null || ObjectDB.instance.m_items.Contains(item)) continue;

                // A different object with the same name blocks registration; that item stays
                // pending and warns again on every flush.
                bool nameTaken = ObjectDB.instance.m_items.Exists(existing => existing != null && existing.name == item.name);
                if (nameTaken)
                {
                    Plugin.Log.LogWarning("[MonsterDB] ObjectDB 등록 스킵(이름 중복): " + item.name);
                }
                else
                {
                    ObjectDB.instance.m_items.Add(item);
                    added = true;
                    addedItems.Add(item);
                }
            }

            // The lookup rebuild is costly, so it runs only when something new was added.
            if (!added) return;

            try
            {
                s_updateRegistersMethod?.Invoke(ObjectDB.instance, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[MonsterDB:진단] UpdateRegisters() 호출 중 예외 — " + ex.GetType().Name + ": " + ex.Message
                    + " (내부: " + ex.InnerException?.GetType().Name + ": " + ex.InnerException?.Message + ")");
                // On failure the items stay in m_items, but the lookup check is skipped.
                return;
            }

            foreach (var item in addedItems)
            {
                // The lookup must return this exact object; a different object with the same name
                // would mean the clone is unreachable by name.
                GameObject found = ObjectDB.instance.GetItemPrefab(item.name);
                if (found != item)
                {
                    Plugin.Log.LogWarning("[MonsterDB] ObjectDB 등록 후 조회 검증 실패: " + item.name + " — "
                        + (found == null ? "못찾음" : "다른 객체가 조회됨"));
                }
            }
        }

        private static GameObject[] FilterMeleeOnly(GameObject[] arr)
        {
            // Null or empty arrays are returned as they are.
            if (arr == null || arr.Length == 0) return arr;
            return arr.Where(go =>
            {
                // Null entries and items without attack data are kept; only an attack known to be
                // non-melee is removed.
                if (go == null) return true;
                Attack attack = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
                if (attack == null) return true;
                // Only Horizontal and Vertical count as melee, so any other attack type is
                // dropped.
                bool isMelee = attack.m_attackType == Attack.AttackType.Horizontal
                    || attack.m_attackType == Attack.AttackType.Vertical;
                if (!isMelee)
                {
                    Plugin.Log.LogInfo("[MonsterDB] MiniBonemass 근접외 공격 제거: " + go.name + " "
                        + string.Format("(attackType={0})", attack.m_attackType));
                }
                return isMelee;
            }).ToArray();
        }

        private static HitData.DamageModifier ParseModifier(string value, HitData.DamageModifier original)
        {
            // Empty or "Inherit" keeps the source value. Enum.TryParse is case-sensitive here and
            // also accepts numeric strings.
            if (string.IsNullOrEmpty(value) || value == "Inherit") return original;
            HitData.DamageModifier parsed;
            if (Enum.TryParse(value, out parsed)) return parsed;
            Plugin.Log.LogWarning("[MonsterDB] 알 수 없는 저항값 '" + value + "' → Inherit 처리");
            return original;
        }

        internal static void ApplyTint(GameObject go, Color tint)
        {
            // Includes inactive children, so parts hidden at build time are tinted too.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here; their systems are adjusted in the second
                // loop.
                if (renderer is ParticleSystemRenderer) continue;

                // New Material instances replace the shared ones, so the source prefab's materials
                // stay untouched. Each renderer gets its own copies even if renderers shared a
                // material.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;

                    var mat = new Material(materials[i]);
                    if (mat.HasProperty("_Color"))
                    {
                        Color current = mat.color;
                        // Only the color changes; the material's existing alpha is kept.
                        mat.color = new Color(tint.r, tint.g, tint.b, current.a);
                    }
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.EnableKeyword("_EMISSION");
                        // The whole color, alpha included, is multiplied into an HDR glow; for
                        // example (0.2, 0.8, 0.2, 1) becomes (3, 12, 3, 15).
                        mat.SetColor("_EmissionColor", tint * 15f);
                    }
                    if (mat.HasProperty("_TintColor"))
                    {
                        mat.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, 0.5f));
                    }
                    materials[i] = mat;
                    changed = true;
                }
                // True whenever at least one material slot was non-null; a renderer with only null
                // slots is left alone.
                if (changed) renderer.sharedMaterials = materials;
            }

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // These module structs write through to the particle system when their properties
                // are set.
                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.EmissionModule emission = ps.emission;
                // Cuts both emission rates to 10% and start size to 35%.
                emission.rateOverTimeMultiplier *= 0.1f;
                emission.rateOverDistanceMultiplier *= 0.1f;
                main.startSizeMultiplier *= 0.35f;
                Color startColor = main.startColor.color;
                // Reads only the single-color value, so any gradient is replaced by one color; a
                // start alpha of 1 becomes 0.06.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tint.r, tint.g, tint.b, startColor.a * 0.06f));
            }
        }
    }

    [HarmonyPatch]
    internal static class MonsterDBObjectDBRegisterPatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Covers both the creation of ObjectDB and its later repopulation, since either can
            // leave the clones unregistered.
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Flushes the pending weapon clones into the ObjectDB instance that now exists.
            MonsterDB.TryFlushPendingObjectDBItems();
        }
    }
}
