/*
 * After an attack starts, gives the SeekerQueen's bite the paralysis status effect when its weapon
 * has none assigned yet. It reads the private m_character and m_weapon fields of Attack by
 * reflection and returns early on any missing piece, on a different attacker or animation, or when
 * the feature is off. The warning is logged once, until ResetForSceneUnload clears the flag; the
 * ZNetScene OnDestroy postfix makes that call.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;

namespace bossadd.Patches {
  [HarmonyPatch(typeof(Attack), "Start")]
  internal static class QueenVenomParalysisBiteAttackSafetyNetPatch {
    private static bool s_logged;
    private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo s_weaponField = AccessTools.Field(typeof(Attack), "m_weapon");

    [HarmonyPostfix]
    public static void Postfix(Attack __instance) {
      if (!QueenVenomParalysisConfig.Enabled.Value) {
        return;
      }

      // If the field lookup failed or the value is not a Character, the cast yields null and the
      // postfix ends.
      var character = s_charField?.GetValue(__instance) as Character;
      if (character == null) {
        return;
      }

      if (Utils.GetPrefabName(character.gameObject) != "SeekerQueen") {
        return;
      }

      var weapon = s_weaponField?.GetValue(__instance) as ItemDrop.ItemData;
      ItemDrop.ItemData.SharedData shared = weapon?.m_shared;

      if (shared?.m_attack == null) {
        return;
      }
	// 물기(attack_bite) 공격일 때만 즉시 보정
      if (shared.m_attack.m_attackAnimation != "attack_bite") {
        return;
      }

      var effect = QueenVenomParalysisStatusEffectSetup.Instance;
      if (effect == null) {
        return;
      }

      // If any effect is already assigned, leave the shared data alone so the chance and dodge
      // flags are not written again.
      if (shared.m_attackStatusEffect != null) {
        return;
      }
      // Later bites that reach this same shared data find the effect set and return at the null
      // check above.
      shared.m_attackStatusEffect = effect;
      // A chance of 1 puts the effect on every bite; the RPC_Damage gate still decides per hit
      // whether it stays.
      shared.m_attackStatusEffectChance = 1f;
      if (shared.m_dodgeable == false) {
        shared.m_dodgeable = true;
      }
      if (s_logged == false) {
        s_logged = true;
        Plugin.Log.LogWarning("[퀸극독마비] 안전망 발동 — 물기 공격 시작 시점까지 m_attackStatusEffect가 미지정 상태였음, Attack.Start()에서 즉시 지정함(ZNetScene.Awake 설정이 이번엔 실패했었다는 뜻 — 원인 추적 필요).");
      }
    }

    internal static void ResetForSceneUnload() => s_logged = false;
  }
}
