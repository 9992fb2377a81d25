/*
 * Writes one log line summarising the SeekerQueen summon settings when ZNetScene.Awake runs,
 * reading both the shared boss config and the queen brood config. The s_logged flag limits this to
 * once per scene, and the OnDestroy postfix clears it so the next load logs again.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// 더 퀸 소환 설정 현황을 로그 1줄로 남긴다.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class QueenSummonStatusLogPatch
{
	private static bool s_logged;

	/// <summary>
	/// Awake가 씬 로드 때마다 불려도 1회만 남긴다.
	/// </summary>
	[HarmonyPostfix]
	public static void Postfix()
	{
		if (s_logged) return;
		s_logged = true;

		try
		{
			string summonInfo = "꺼짐";
			string specialInfo = "꺼짐";
			// With no SeekerQueen entry, or with that entry disabled, both summon fields keep the
			// "off" text.
			if (BossSummonConfig.All.TryGetValue("SeekerQueen", out BossConfig config))
			{
				if (config.Enabled.Value)
				{
					// Any trigger mode other than Timer is reported as health steps.
					summonInfo = config.TriggerMode.Value == SummonTriggerMode.Timer
						? $"타이머 {config.TimerInterval.Value:F0}초마다"
						: $"체력 {config.HealthStepCount.Value}구간";
					specialInfo = config.SpecialSummonEnabled.Value
						? $"체력 {config.SpecialSummonHealthThreshold.Value:F0}% 이하 1회"
						: "꺼짐";
				}
			}

			string hpInfo = QueenConfig.BroodHPEnabled.Value
				? $"{QueenConfig.BroodHPStep.Value:F0}%마다"
				: "꺼짐";
			string timerInfo = QueenConfig.BroodTimerEnabled.Value
				? $"{QueenConfig.BroodTimerInterval.Value:F0}초마다"
				: "꺼짐";

			Plugin.Log.LogInfo(
				$"[더 퀸:소환 현황] 소환({summonInfo}), 특수 소환({specialInfo}), 체력 소환({hpInfo}), 타이머 소환({timerInfo}).");
		}
		catch (Exception e)
		{
			// The flag is already set, so a failure is not retried until the scene unloads.
			Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenSummonStatusLogPatch — {e}");
		}
	}

	/// <summary>
	/// 씬 언로드 시 1회 플래그를 초기화한다.
	/// </summary>
	internal static void ResetForSceneUnload() => s_logged = false;
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenSummonStatusLog_OnDestroy_Patch
{
	[HarmonyPostfix]
	public static void Postfix() => QueenSummonStatusLogPatch.ResetForSceneUnload();
}
