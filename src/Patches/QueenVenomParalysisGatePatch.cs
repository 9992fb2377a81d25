using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches {
  // 대상: Character.RPC_Damage. Prefix에서 극독마비 상태이상을 선판정해, 조건을 만족하지 않으면
  // hit의 상태이상을 비워 적용되지 않게 하고, 만족하면 적용 사유와 공격자 체력%를 대기장에 기록한다.
  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  internal static class QueenVenomParalysisGatePatch {
    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit) {
      try {
        PrefixBody(__instance, hit);
      } catch (Exception e) {
        Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenVenomParalysisGatePatch.Prefix — {e}");
      }
    }

    private static void PrefixBody(Character __instance, HitData hit) {
      if (hit == null) {
        return;
      }

      var effect = QueenVenomParalysisStatusEffectSetup.Instance;
      // Only hits that carry this venom effect are gated, and all other status effects pass
      // through unchanged.
      if (effect == null || hit.m_statusEffectHash != effect.NameHash()) {
        return;
      }

      var player = __instance as Player;
      if (player == null) {
        // 플레이어가 아닌 대상이면 상태이상을 지운다.
        hit.m_statusEffectHash = 0;
        return;
      }

      if (player.IsDodgeInvincible()) {
        // vanilla가 무적/회피 판정으로 더 일찍 종료되므로 여기까지 올 일이 거의 없지만, 방어적 처리로 남겨둔다.
        Plugin.Log.LogInfo($"[퀸극독마비] 결과=회피로 무효 — 대상={player.GetPlayerName()}(vanilla가 상태이상 처리 전에 조기 종료).");
        return;
      }

      Character attacker = hit.GetAttacker();
      if (attacker == null) {
        hit.m_statusEffectHash = 0;
        Plugin.Log.LogInfo("[퀸극독마비] 결과=공격자(퀸)를 찾지 못해 생략.");
        return;
      }

      float maxHP = attacker.GetMaxHealth();
      // When max health is zero or below, this counts as 100% so the effect is withheld unless the
      // threshold is 100 or more. For example, 3000 of 10000 gives 30%.
      float hpPct = maxHP > 0f ? attacker.GetHealth() / maxHP * 100f : 100f;
      if (hpPct > QueenVenomParalysisConfig.HPThreshold.Value) {
        hit.m_statusEffectHash = 0;
        Plugin.Log.LogInfo($"[퀸극독마비] 결과=체력 조건 미달 — 공격자 체력({hpPct:F0}%)이 기준({QueenVenomParalysisConfig.HPThreshold.Value:F0}%)보다 높아 생략.");
        return;
      }

      // The approval is recorded here, and a later Block or Parry can only change its reason,
      // never create a new entry.
      QueenVenomParalysisApplyContext.SetPending(player, QueenVenomParalysisApplyContext.Reason.Hit, hpPct);
    }
  }
}
