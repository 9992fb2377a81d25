using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/* =====================================================================
 * 퀸 유충 변태 — SeekerBrood(퀸 유충)이 생성 후 설정 시간이 지나면 다른 몹으로 변태한다.
 *
 * 주기 틱(0.5초 간격)이 유충을 훑는다.
 * 예고: 변태 시각에서 예고 시간을 뺀 시점부터 유충을 표시색으로 칠하고, 머리 위에 점멸 경고 광원을 단다.
 *       점멸 속도는 변태 시각에 가까울수록 빨라진다.
 * 변태: ZNetView 소유자에서만 결과 확률표로 몹을 스폰하고, VFX를 재생한 뒤 유충을 파괴한다.
 * ===================================================================== */

internal static class QueenBroodMorph
{
	/// <summary>퀸 유충 프리팹 이름.</summary>
	public const string LarvaPrefab = "SeekerBrood";

	/// <summary>주기 틱 간격(초).</summary>
	private const float TickInterval = 0.5f;

	/// <summary>다음 틱 시각.</summary>
	private static float s_nextTick;

	/// <summary>변태 예고 광원으로 켜져 있는 유충(정리를 위한 추적).</summary>
	private static readonly HashSet<Character> s_glowApplied = new HashSet<Character>();

	/// <summary>변태 진행 중(중첩 예방).</summary>
	private static readonly HashSet<Character> s_morphing = new HashSet<Character>();

	/// <summary>예고 시작 로그를 유충당 1줄 남겼는지.</summary>
	private static readonly HashSet<Character> s_glowLogged = new HashSet<Character>();

	/// <summary>예고 구간인 유충에 붙은 경고 광원.</summary>
	private static readonly Dictionary<Character, QueenBroodMorphWarnLight> s_warnLights = new Dictionary<Character, QueenBroodMorphWarnLight>();

	/// <summary>재질 진단 로그 1회 플래그.</summary>
	private static bool s_materialDiagnosticsLogged;

	/// <summary>진단 시 조사할 후보 색 프로퍼티(존재하는 것만 쓴다).</summary>
	private static readonly string[] s_colorPropertyCandidates =
		{ "_Color", "_NoiseGlowColor", "_EmissionColor", "_TintColor" };

	/// <summary>진단 시 조사할 후보 실수/토글 프로퍼티.</summary>
	private static readonly string[] s_floatPropertyCandidates =
		{ "_NoiseGlowEnabled", "_NoiseGlowSize", "_Hue", "_Saturation", "_Value" };

	/// <summary>
	/// 주기 틱 본체 — 0.5초마다 유충을 훑어 예고 광원을 맞추고,
	/// 소유자인 유충은 유지 시간이 지나면 변태시킨다.
	/// </summary>
	public static void Tick()
	{
		// The whole pass is skipped while disabled, so glow already applied stays on until the
		// larva dies, morphs or the scene unloads.
		if (!QueenHiveConfig.BroodMorphEnabled.Value) return;
		if (Player.m_localPlayer == null || ZNetScene.instance == null || ZNet.instance == null) return;

		float now = Time.time;
		// Per-frame callers are throttled here; s_nextTick is static and never reset on scene
		// unload, which only delays the first tick at most 0.5 s.
		if (now < s_nextTick) return;
		s_nextTick = now + TickInterval;

		// Morph time is floored at 0.1 s and warn time at 0, so the glow window starts at
		// morphTime - warnTime; e.g. 30 and 10 give glow from 20 s of age.
		float morphTime = Mathf.Max(0.1f, QueenHiveConfig.BroodMorphTime.Value);
		float warnTime = Mathf.Max(0f, QueenHiveConfig.BroodMorphWarnTime.Value);
		// Larva age is measured on the network clock in whole seconds, so every client compares
		// against the same birth stamp; Time.time would differ per peer.
		long nowSec = (long)ZNet.instance.GetTimeSeconds();
		// Iterates a copy because DoMorph destroys larvae and spawns characters, which would
		// change the live list mid-loop.
		foreach (Character c in new List<Character>(Character.GetAllCharacters()))
		{
			if (c == null) continue; // 런타임 파괴돼도 Unity fake-null로 걸러진다.
			if (Utils.GetPrefabName(c.gameObject) != LarvaPrefab) continue;

			long birth = QueenHiveState.GetBroodBirthTime(c);
			if (birth <= 0L) continue; // 생성 시각이 아직 붙기 전.

			if (c.IsDead()) // 죽은 유충은 즉시 해제.
			{
				ClearWarnState(c);
				continue;
			}

			// Elapsed is whole seconds, so a fractional morphTime such as 12.5 is truncated to 12
			// in the check below.
			long elapsed = nowSec - birth;
			bool wantGlow = elapsed >= morphTime - warnTime;
			// Glow runs on every client, not only the owner, so each peer sees the warning.
			UpdateGlow(c, wantGlow, birth, morphTime, warnTime);
			if (!c.IsOwner()) continue; // 변태(스폰·파괴)는 소유자 로컬로만 — 한 번만 실행.
			if (elapsed < (long)morphTime) continue;
			// 중복 변태를 막는다.
			if (!s_morphing.Add(c)) continue;
			DoMorph(c);
		}
	}

	/// <summary>
	/// 예고 광원 상태를 목표(wantGlow)에 맞춘다 — 변화(진입/이탈)가 있을 때만 작업한다.
	/// 진입 시 유충을 표시색으로 칠하고 머리 위에 점멸 경고 광원(QueenBroodMorphWarnLight)을 단다.
	/// </summary>
	private static void UpdateGlow(Character c, bool wantGlow, long birth, float morphTime, float warnTime)
	{
		bool applied = s_glowApplied.Contains(c);
		// Only transitions do work; a tick with no change costs one set lookup.
		if (wantGlow == applied) return;

		if (wantGlow)
		{
			Color color = CreatureColorGlow.ParseColor(QueenHiveConfig.BroodMorphMarkColor.Value, "퀸유충변태");
			float intensity = Mathf.Max(0.1f, QueenHiveConfig.BroodMorphMarkIntensity.Value);
			CreatureColorGlow.Apply(c, color, intensity);
			s_glowApplied.Add(c);
			EnsureWarnLight(c, birth, morphTime, warnTime, color, intensity);
			// 재질 진단 — 처음 예고가 시작될 때 한 번만 남긴다.
			if (!s_materialDiagnosticsLogged)
			{
				s_materialDiagnosticsLogged = true;
				LogMaterialDiagnosticsOnce(c);
			}
			// Add returns false for a larva already logged, so each larva logs its warning start
			// once until its state is cleared.
			if (s_glowLogged.Add(c))
			{
				List<string> names = CreatureColorGlow.GetRendererNames(c);
				Plugin.Log.LogInfo("[퀸유충변태] 예고 시작 — 대상=1마리, 경고 조명 부착(범위="
					+ $"{QueenHiveConfig.BroodMorphLightRange.Value:F1}m), 보조 색입힘 렌더러={names.Count}개"
					+ (names.Count > 0 ? "(" + string.Join(",", names) + ")" : "(없음)") + ".");
			}
		}
		else
		{
			ClearWarnState(c);
		}
	}

	/// <summary>유충 머리 위치에 경고 라이트를 부착한다(이미 있으면 재부착 없음).</summary>
	private static void EnsureWarnLight(Character c, long birth, float morphTime, float warnTime, Color color, float intensity)
	{
		// A destroyed light (Unity fake-null) counts as missing and gets recreated.
		if (s_warnLights.TryGetValue(c, out QueenBroodMorphWarnLight existing) && existing != null) return;

		var go = new GameObject("QueenBroodMorphWarnLight");
		go.transform.SetParent(c.transform, false);
		go.transform.localPosition = Vector3.up * 0.3f; // 유충 머리 높이 고정 오프셋.
		var warn = go.AddComponent<QueenBroodMorphWarnLight>();
		warn.Init(c, birth, morphTime, warnTime, color, intensity, QueenHiveConfig.BroodMorphLightRange.Value);
		s_warnLights[c] = warn;
	}

	/// <summary>유충에서 광원·경고 라이트를 제거하고 추적을 정리한다(이탈·사망·파괴).</summary>
	private static void ClearWarnState(Character c)
	{
		CreatureColorGlow.Clear(c);
		s_glowApplied.Remove(c);
		s_glowLogged.Remove(c);
		// The light removes its own GameObject on death, so the entry may already be fake-null;
		// the key is dropped either way.
		if (s_warnLights.TryGetValue(c, out QueenBroodMorphWarnLight warn) && warn != null)
			UnityEngine.Object.Destroy(warn.gameObject); // GameObject째 파괴한다.
		s_warnLights.Remove(c);
	}

	/// <summary>
	/// 씬 언로드(ZNetScene.OnDestroy) 시 부른다 — 유충 Character 참조가 살아남지 않도록 추적 상태를 비운다.
	/// </summary>
	public static void ResetForSceneUnload()
	{
		// Warn lights are children of larvae destroyed with the scene, so only the maps need
		// clearing, not the GameObjects.
		s_glowApplied.Clear();
		s_morphing.Clear();
		s_glowLogged.Clear();
		s_warnLights.Clear();
		s_materialDiagnosticsLogged = false; // 다음 씬에서 진단을 한 번 더 한다.
	}

	/// <summary>
	/// 재질 진단 — 유충 렌더러의 재질·셰이더·후보 프로퍼티 값을 로그로 남긴다.
	/// </summary>
	private static void LogMaterialDiagnosticsOnce(Character larva)
	{
		try
		{
			Renderer[] rendererList = larva.GetComponentsInChildren<Renderer>(true);
			Plugin.Log.LogInfo($"[퀸유충변태:재질진단] 렌더러 {rendererList.Length}개 발견.");
			foreach (Renderer r in rendererList)
			{
				Material mat = r.sharedMaterial;
				if (mat == null)
				{
					Plugin.Log.LogInfo($"[퀸유충변태:재질진단]  - 렌더러='{r.name}'({r.GetType().Name}), 재질 없음.");
					continue;
				}

				string shaderName = mat.shader != null ? mat.shader.name : "(셰이더 없음)";
				var colorProps = new List<string>();
				foreach (string p in s_colorPropertyCandidates)
					if (mat.HasProperty(p)) colorProps.Add($"{p}={mat.GetColor(p)}");
				var floatProps = new List<string>();
				foreach (string p in s_floatPropertyCandidates)
					if (mat.HasProperty(p)) floatProps.Add($"{p}={mat.GetFloat(p):F2}");

				Plugin.Log.LogInfo($"[퀸유충변태:재질진단]  - 렌더러='{r.name}'({r.GetType().Name}), 재질='{mat.name}', 셰이더='{shaderName}', 색속성=[{(colorProps.Count > 0 ? string.Join(", ", colorProps) : "없음")}], 실수속성=[{(floatProps.Count > 0 ? string.Join(", ", floatProps) : "없음")}].");
			}
		}
		catch (Exception e) { Plugin.Log.LogWarning($"[퀸유충변태:재질진단] 조사 실패 — {e.Message}"); }
	}

	/// <summary>
	/// 변태 실행(owner 로컬) — 위치·부모·둥지를 읽고 결과 몹을 스폰한 뒤 유충을 파괴한다.
	/// </summary>
	private static void DoMorph(Character larva)
	{
		Vector3 pos = larva.transform.position;
		ZDOID parentOwner = QueenHiveState.GetHiveMonsterOwner(larva);
		ZDOID parentNest = QueenHiveState.GetHiveMonsterNest(larva);

		// 결과 프리팹을 확률표로 고른다. 유효한 항목이 없으면 스킵.
		List<(string prefab, float chance)> weighted = WeightedPrefabTable.Parse(QueenHiveConfig.BroodMorphResultTable.Value, "퀸유충변태");
		string resultPrefab = WeightedPrefabTable.Pick(weighted);
		// A null pick or an unknown prefab name both end in the skip below.
		GameObject resultGO = resultPrefab != null ? ZNetScene.instance?.GetPrefab(resultPrefab) : null;
		if (resultGO == null)
		{
			Plugin.Log.LogError($"[퀸유충변태] 결과 확률표에서 유효한 프리팹을 찾지 못해 변태 생략(위치={pos:F1}).");
			s_morphing.Remove(larva); // 재시도 차단 해제.
			return;
		}

		// The result inherits the larva's hive owner and nest, so it counts as part of the same
		// hive.
		Character result = BossSummonHelper.SpawnMonster(resultGO, pos, 1, false, parentOwner);
		if (result != null)
		{
			QueenHiveState.MarkHiveMonster(result.gameObject, parentOwner);
			QueenHiveState.MarkHiveMonsterNest(result.gameObject, parentNest);
		}

		string vfx = QueenHiveConfig.BroodMorphVFX.Value;
		if (!string.IsNullOrEmpty(vfx)) BossVFXManager.PlayGlobal(vfx, pos, 3f); // 3초 동안 재생.

		// Tracking is cleared before the network destroy so no entry keeps a reference to a
		// destroyed larva.
		ClearWarnState(larva); // 광원 상태 정리(파괴된 유충을 추적 안 하게).
		s_morphing.Remove(larva);
		larva.GetComponent<ZNetView>()?.Destroy();
		Plugin.Log.LogInfo($"[퀸유충변태] 변태 — 위치={pos:F1}, 결과={resultPrefab}.");
	}
}

/* =====================================================================
 * 예고 구간 유충의 경고 광원 — 유충 머리 위의 점광원이 점멸하며 "곧 변태한다"를 경고한다.
 * 점멸 속도는 예고 구간 안에서 1Hz → 4Hz로 빨라지고, 변태 시각이 되면 계속 켜진다.
 * 대상이 사라지거나 죽으면 스스로 파괴된다.
 * ===================================================================== */

internal sealed class QueenBroodMorphWarnLight : MonoBehaviour
{
	public void Init(Character target, long birth, float morphTime, float warnTime, Color color, float intensity, float range)
	{
		_target = target;
		_birth = birth;
		_morphTime = morphTime;
		// Floor avoids division by zero in Update when the configured warn time is 0.
		_warnTime = Mathf.Max(0.01f, warnTime);
		_warnLight = gameObject.AddComponent<Light>();
		_warnLight.type = LightType.Point;
		_warnLight.shadows = LightShadows.None;
		_warnLight.color = color;
		_warnLight.range = Mathf.Max(0.1f, range);
		_warnLight.intensity = Mathf.Max(0.1f, intensity);
	}

	private Character _target;
	private Light _warnLight;

	private long _birth;
	private float _morphTime;
	private float _warnTime;

	private void Update()
	{
		if (_target == null || _target.IsDead() || ZNet.instance == null)
		{
			Destroy(gameObject);
			return;
		}

		// Same whole-second network clock as the tick, so the light reaches its solid state in
		// step with the morph check.
		long elapsed = (long)ZNet.instance.GetTimeSeconds() - _birth;
		float secondsLeft = _morphTime - elapsed;
		if (secondsLeft <= 0f)
		{
			_warnLight.enabled = true; // 변태 시각 도달 — 계속 켜 둔다.
			return;
		}

		// 예고 구간 진행 비율(0~1)에 따라 점멸 속도를 1Hz → 4Hz로 올린다.
		float frac = Mathf.Clamp01(1f - secondsLeft / _warnTime);
		float hz = Mathf.Lerp(1f, 4f, frac);
		_warnLight.enabled = Mathf.PingPong(Time.time * hz, 1f) < 0.5f;
	}
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenBroodMorph_ZNetScene_OnDestroy_Patch
{
	[HarmonyPostfix]
	public static void Postfix() => QueenBroodMorph.ResetForSceneUnload();
}
