using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/*
 * 퀸 무리 소환 공통 처리 — 체력 구간 소환과 타이머 소환이 함께 쓴다.
 */

internal static class QueenBroodSummonHelper
{
    /// <summary>
    /// 퀸 주변 2~5m 거리에 몹을 고르게 둘러 소환한다(1마리면 무작위 방향).
    /// </summary>
    /// <param name="queen">소환 기준이 되는 퀸.</param>
    /// <param name="count">소환 수(최소 1).</param>
    /// <param name="level">몹 레벨(1~5로 제한).</param>
    /// <param name="scale">크기 배율(1이면 그대로).</param>
    /// <param name="prefabName">소환할 프리팹 이름.</param>
    /// <param name="vfxName">퀸 위치에 재생할 VFX 이름(비어 있으면 생략).</param>
    /// <param name="message">소환 후 표시할 메시지(비어 있으면 생략).</param>
    public static void DoSummon(
        Character queen,
        int count,
        int level,
        float scale,
        string prefabName,
        string vfxName,
        string message)
    {
        if (ZNetScene.instance == null) return;

        // 퀸 위치에 VFX를 5초 동안 재생한다.
        if (!string.IsNullOrEmpty(vfxName))
            BossVFXManager.PlayAndDestroy(vfxName, queen.transform.position, 5f);

        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Plugin.Log.LogError($"[SeekerQueen] 프리팹 '{prefabName}' 없음");
            return;
        }

        Vector3 queenPos = queen.transform.position;
        count = Mathf.Max(1, count);

        for (int i = 0; i < count; i++)
        {
            // Several minions are spaced evenly, e.g. 4 at 0°, 90°, 180° and 270°, each 2 to 5 m
            // from the queen.
            float angle = (count > 1 ? 360f / count * i : UnityEngine.Random.Range(0f, 360f));
            float dist  = UnityEngine.Random.Range(2f, 5f);
            var offset  = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * dist, 0f,
                                      Mathf.Cos(angle * Mathf.Deg2Rad) * dist);

            // Plain Instantiate with no ZNetView ownership handling here, on whichever peer calls
            // this.
            GameObject obj = UnityEngine.Object.Instantiate(prefab, queenPos + offset, Quaternion.identity);
            if (obj == null) continue;

            // 크기·레벨을 맞추고 드롭을 없앤다.
            if (!Mathf.Approximately(scale, 1f)) obj.transform.localScale *= scale;

            obj.GetComponent<Character>()?.SetLevel(Mathf.Clamp(level, 1, 5));

            // Clearing the drop list means summoned minions give no loot.
            obj.GetComponent<CharacterDrop>()?.m_drops.Clear();
        }

        if (!string.IsNullOrEmpty(message))
            BossMessageQueue.Show(message);
    }
}
