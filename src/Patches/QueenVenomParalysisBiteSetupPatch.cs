/*
 * After ZNetScene.Awake, the SeekerQueen prefab's bite weapon is set to apply the venom paralysis
 * status effect with chance 1 and to be dodgeable. FindBiteShared reads Humanoid.m_defaultItems
 * from the queen prefab by reflection, picks the entry whose prefab name is SeekerQueen_Bite, and
 * returns its ItemDrop shared data, logging a warning at each point where the lookup fails.
 * PostfixBody will not replace a different status effect already on the bite. It reports a repeat
 * run when the same effect is already set.
 */
using System.Reflection;
using HarmonyLib;

namespace bossadd.Patches
{
    // 퀸 극독마비(SE_BossAddVenomParalysis) 적용 경로 — 퀸이 기본 장착하는
    // 바이트 무기(SeekerQueen_Bite)의 공격 상태이상을 이 상태이상으로 설정한다.
    // 바이트 무기는 퀸 프리팹의 Humanoid.m_defaultItems에서 프리팹명으로 찾는다.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class QueenVenomParalysisBiteSetupPatch
    {
        private const string QueenPrefabName = "SeekerQueen";
        internal const string BitePrefabName = "SeekerQueen_Bite";

        /// <summary>
        /// The field is read by reflection; if it cannot be resolved, FindBiteShared reports
        /// m_defaultItems as unreadable.
        /// </summary>
        private static readonly FieldInfo s_defaultItemsField = AccessTools.Field(typeof(Humanoid), "m_defaultItems");

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Exceptions are logged so that a failure here does not escape the game's
            // ZNetScene.Awake.
            try { PostfixBody(); }
            catch (System.Exception e)
            { Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenVenomParalysisBiteSetupPatch — {e}"); }
        }

        private static void PostfixBody()
        {
            if (!QueenVenomParalysisConfig.Enabled.Value) return;

            // The status effect must already exist; otherwise the bite is left untouched during
            // this Awake.
            var effect = QueenVenomParalysisStatusEffectSetup.Instance;
            if (effect == null)
            {
                Plugin.Log.LogWarning(
                    "[퀸극독마비] 상태이상이 아직 준비되지 않아 SeekerQueen_Bite 설정을 건너뜀(다음 ObjectDB 갱신에서 재시도).");
                return;
            }

            var shared = FindBiteShared(out string foundWhere);
            if (shared == null) return; // FindBiteShared 내부에 실패 이유의 경고가 이미 있다

            // Only a different effect blocks the change; an empty slot or the same instance
            // proceeds.
            if (shared.m_attackStatusEffect != null && shared.m_attackStatusEffect != effect)
            {
                Plugin.Log.LogWarning(
                    $"[퀸극독마비] 'SeekerQueen_Bite'의 m_attackStatusEffect가 이미 " +
                    $"'{shared.m_attackStatusEffect.name}'로 채워져 있어 덮어쓰지 않음(사용자 지시 — 다른 방법 제안 필요시 보고). " +
                    $"극독마비는 다른 경로로 적용해야 합니다.");
                return;
            }

            // The same instance means this setup has already run in this session, for example
            // after re-entering a world.
            bool alreadyApplied = shared.m_attackStatusEffect == effect;
            shared.m_attackStatusEffect = effect;
            // With chance 1, every bite that lands attempts to apply the effect.
            shared.m_attackStatusEffectChance = 1f;

            // 바이트가 회피 가능하도록 보장한다.
            bool dodgeableChanged = false;
            // Changed only when false, so the log can say whether the original value was modified;
            // m_blockable is never touched.
            if (!shared.m_dodgeable)
            {
                shared.m_dodgeable = true;
                dodgeableChanged = true;
            }

            Plugin.Log.LogInfo(
                $"[퀸극독마비] 'SeekerQueen_Bite' 설정 — {foundWhere}에서 찾음, " +
                $"{(alreadyApplied ? "이미 적용됨(재입장)" : "신규 적용")}, " +
                $"m_attackStatusEffectChance=1.00(원래값도 1.0), m_dodgeable={shared.m_dodgeable}" +
                (dodgeableChanged ? "(원래 false → true로 수정)" : "(원래부터 true, 변경 없음)") +
                $", m_blockable={shared.m_blockable}(원래값 그대로, 변경 안 함).");
            QueenEmoteCatalog.LogOnce();
        }

        // 퀸의 m_defaultItems에서 프리팹명이 SeekerQueen_Bite인 항목을 찾아 그 SharedData를 돌려준다.
        // 찾을 수 없으면 경고를 남기고 null.
        internal static ItemDrop.ItemData.SharedData FindBiteShared(out string foundWhere)
        {
            foundWhere = null;
            var prefab = ZNetScene.instance?.GetPrefab(QueenPrefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[퀸극독마비] '{QueenPrefabName}' 프리팹을 찾을 수 없음.");
                return null;
            }

            var humanoid = prefab.GetComponent<Humanoid>();
            var defaults = humanoid != null
                ? s_defaultItemsField?.GetValue(humanoid) as UnityEngine.GameObject[]
                : null;
            if (humanoid == null || defaults == null)
            {
                Plugin.Log.LogWarning(
                    $"[퀸극독마비] '{QueenPrefabName}'에서 Humanoid.m_defaultItems를 읽을 수 없음.");
                return null;
            }

            UnityEngine.GameObject bite = null;
            foreach (var item in defaults)
            {
                // The first matching entry wins, and null entries are skipped.
                if (item != null && Utils.GetPrefabName(item) == BitePrefabName)
                {
                    bite = item;
                    break;
                }
            }

            if (bite == null)
            {
                // The warning lists every default item name to show what the prefab does carry.
                string names = string.Join(",", System.Array.ConvertAll(defaults, g => g != null ? g.name : "null"));
                Plugin.Log.LogWarning(
                    $"[퀸극독마비] '{QueenPrefabName}'의 m_defaultItems({defaults.Length}개: {names}) 안에서 '{BitePrefabName}'를 찾지 못함.");
                return null;
            }

            var drop = bite.GetComponent<ItemDrop>();
            var shared = drop != null ? drop.m_itemData?.m_shared : null;
            if (shared == null)
            {
                Plugin.Log.LogWarning($"[퀸극독마비] '{BitePrefabName}'에서 ItemDrop.m_itemData.m_shared를 찾을 수 없음.");
                return null;
            }

            // foundWhere is set only on success; every failure path leaves it null.
            foundWhere = $"'{QueenPrefabName}'.Humanoid.m_defaultItems";
            return shared;
        }

        internal static void ResetForSceneUnload()
        {
        }
    }
}
