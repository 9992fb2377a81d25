/*
 * Spawns one head for the boss. It instantiates the chassis prefab at a ring slot around the boss,
 * records its colour, correctness and boss link through YagluthHeadState, and pushes its ZDO. It
 * then sets its health from the boss's maximum and hands it to
 * YagluthHeadDecorator.EnsureDecorated. Null is returned when the prefab, its Character component
 * or decoration fails; on success a fireball effect plays at the spawn point.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 야글루스 머리 패턴 — 프리팹으로 머리를 생성하고 색/정답 마킹, 체력/ZDO 동기화,
    /// 꾸미기(YagluthHeadDecorator)까지를 담당한다.
    /// </summary>
    internal static class YagluthHeadSpawner
    {
        public static Character SpawnOne(Character boss, int colorIndex, Color color, bool isCorrect)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(YagluthHeadFixedValues.ChassisPrefab);
            if (prefab == null)
            {
                Plugin.Log.LogError($"[GoblinKing:머리패턴] 머리 프리팹 'Deathsquito'을 찾을 수 없음 — " +
                                   $"소환 실패(색 인덱스 {colorIndex}). 실제 1.0 프리팹 이름으로 " +
                                   $"YagluthHeadFixedValues.ChassisPrefab을 교체할 것.");
                return null;
            }

            Vector3 pos = ComputeRingPosition(boss.transform.position, colorIndex, YagluthHeadFixedValues.SpawnRadius, YagluthHeadFixedValues.HoverHeight);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            Character headChar = go.GetComponent<Character>();
            if (headChar == null)
            {
                Plugin.Log.LogError("[GoblinKing:머리패턴] 'Deathsquito'에 Character 컴포넌트가 없음 — 소환 실패.");
                Object.Destroy(go);
                return null;
            }

            // Runs before EnsureDecorated, which looks up this head's boss and colour index
            // through YagluthHeadState.
            YagluthHeadState.MarkAsHead(headChar, colorIndex, isCorrect, boss);

            ZDOMan.instance?.ForceSendZDO(headChar.GetZDOID());

            // Head health is a fraction of the boss's maximum, floored at 1; e.g. a boss maximum
            // of 5000 with ratio 0.1 gives 500.
            float maxHp = Mathf.Max(1f, boss.GetMaxHealth() * YagluthConfig.HeadMaxHealthRatio.Value);
            headChar.SetMaxHealth(maxHp);
            headChar.SetHealth(maxHp);

            // 외형/판정/무기 적용 — 실패 시 롤백
            if (!YagluthHeadDecorator.EnsureDecorated(headChar))
            {
                // When this peer owns the head, the failed decoration has already destroyed it, so
                // no cleanup happens here.
                Plugin.Log.LogError($"[GoblinKing:머리패턴] 머리 소환 실패(색 인덱스 {colorIndex}) — 꾸미기 단계 실패로 롤백됨.");
                return null;
            }

            BossVFXManager.PlayGlobal("fx_shaman_fireball_expl", pos, 3f);
            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] 머리 소환 — 색 인덱스={colorIndex}(hex=#{ColorUtility.ToHtmlStringRGB(color)}), " +
                               $"정답={isCorrect}, 최대체력={maxHp:F0}, 위치={pos}");
            return headChar;
        }

        /// <summary>보스 주변 수평 링 위치 — index*90+45도 방위.</summary>
        public static Vector3 ComputeRingPosition(Vector3 center, int index, float radius, float hoverHeight)
        {
            // Index 0 sits at 45 degrees, 1 at 135, 2 at 225 and 3 at 315, rotating
            // Vector3.forward about Y; e.g. radius 5 with index 0 gives an offset of about (3.54,
            // 0, 3.54).
            float angle = index * 90f + 45f;
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            Vector3 pos = center + dir * radius;

            // 지면 높이에 맞춰 호버 높이 유지 — 실패하면 보스와 같은 높이에서 띄움
            float groundY = pos.y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float surface, 1000))
                groundY = surface;
            // The hover is measured from ground, not from the boss; e.g. ground at 30 with hover
            // height 4 puts the head at y 34.
            pos.y = groundY + hoverHeight;
            return pos;
        }
    }
}
