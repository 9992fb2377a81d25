/*
 * Builds the curse status effect as a copy of the vanilla encumbered effect and adds it to
 * ObjectDB.m_StatusEffects after ObjectDB.Awake and CopyOtherDB. The copy gets new name, tooltip
 * and start message keys, a cleared name hash and a duration from config. Instance caches the
 * copy, so later passes only add it back when it is missing from the list. OriginalIcon keeps the
 * untinted icon for the tint patch. Nothing runs while CurseEnabled is false.
 */
using bossadd;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace bossadd.Patches
{
    [HarmonyPatch]
    internal static class YagluthCurseStatusEffectSetup
    {
        /// <summary>
        /// Localization keys; fields below store them with a leading "$" and the localization patch
        /// registers their text.
        /// </summary>
        internal const string NameLocKey    = "bossadd_yagluth_curse_name";
        internal const string TooltipLocKey = "bossadd_yagluth_curse_tooltip";
        internal const string StartMessageLocKey = "bossadd_yagluth_curse_startmsg";

        /// <summary>
        /// Null until the first successful clone; after that every pass reuses it.
        /// </summary>
        internal static StatusEffect Instance { get; private set; }

        // 클론 시점의 틴트 전 원본 아이콘.
        internal static UnityEngine.Sprite OriginalIcon { get; private set; }

        // 대상은 ObjectDB.Awake + ObjectDB.CopyOtherDB. 멱등성은 Instance 캐시가 보장한다.
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            if (!YagluthConfig.CurseEnabled.Value) return;
            // 이미 만든 클론이 m_StatusEffects에서 빠졌으면 다시 추가한다.
            if (Instance != null)
            {
                // Adds the cached copy to whichever ObjectDB instance lacks it, without building a
                // new one.
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    DevLog.Info("[GoblinKing:탈력] '" + Instance.name + "' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함");
                }
                return;
            }

            StatusEffect vanilla = YagluthCurseEncumberedIconSuppressPatch.GetVanillaEncumbered(__instance);
            if (vanilla == null)
            {
                // 메인 메뉴 첫 패스에는 아직 없을 수 있음 — 월드 로드 시 재시도된다.
                if (ZNetScene.instance == null)
                    Plugin.Log.LogInfo("[GoblinKing:탈력] vanilla 중량초과(Encumbered) 상태이상 미발견(메인 메뉴 첫 패스로 추정) — 월드 로드 시 재시도됨");
                else
                    Plugin.Log.LogWarning("[GoblinKing:탈력] vanilla 중량초과(Encumbered) 상태이상을 찾을 수 없음 — 저주 비활성화");
                return;
            }

            // Instantiate copies the vanilla effect, so the changes below leave the original
            // untouched.
            StatusEffect clone = UnityEngine.Object.Instantiate(vanilla);
            clone.name = "YagluthCurse";
            UnityEngine.Object.DontDestroyOnLoad(clone);

            // Clears the m_nameHash value copied from the vanilla effect before m_name is changed;
            // skipped when the field handle is null.
            s_nameHashField?.SetValue(clone, 0);
            clone.m_name    = "$" + NameLocKey;
            clone.m_tooltip = "$" + TooltipLocKey;

            // 탈력 지속시간은 Config에서 읽어 반영한다.
            clone.m_ttl = YagluthConfig.CurseDuration.Value;

            Plugin.Log.LogInfo("[GoblinKing:탈력] vanilla 원본 메시지 확인 — start='" + clone.m_startMessage + "', " +
                $"stop='{clone.m_stopMessage}', repeat='{clone.m_repeatMessage}'(interval={clone.m_repeatInterval}s) " +
                "— start는 탈력 전용 문구로 교체, stop/repeat는 비움.");
            clone.m_startMessage = "$" + StartMessageLocKey;
            // Stop and repeat messages are emptied, so only the new start message is shown.
            clone.m_stopMessage  = "";
            clone.m_repeatMessage = "";

            __instance.m_StatusEffects.Add(clone);
            Instance      = clone;
            // Captured before any tint, so rebuilds always start from the untinted icon.
            OriginalIcon  = clone.m_icon;

            Plugin.Log.LogInfo("[GoblinKing:탈력] vanilla 중량초과 복제 → 로컬라이즈드 이름/설명/메시지 등록 완료 " +
                $"(hash={clone.NameHash()}, ttl={clone.m_ttl}s, " +
                "icon=" + (clone.m_icon != null ? clone.m_icon.name : "없음") + "(틴트 전 원본, ZNetScene.Awake에서 적용 예정), " +
                "원본타입=" + vanilla.GetType().Name + ")");
        }

        /// <summary>
        /// Declared last but initialized before Postfix can run, as static field initializers run
        /// before first use of the class.
        /// </summary>
        private static readonly FieldInfo s_nameHashField =
            AccessTools.Field(typeof(StatusEffect), "m_nameHash");
    }
}
