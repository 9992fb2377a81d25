/*
 * Keeps two kinds of boss-summon bookkeeping: local timer state keyed by Unity instance id, and
 * networked state stored on ZDOs so other peers can read it. BossSummonState creates a
 * BossSummonTracker the first time an id is asked for and keeps it until Remove is called with
 * that id. CommonSummonMarker writes a boss's ZDOID into a summoned monster's ZDO so ownership can
 * be read back later. BossSummonZdoState records on the boss's ZDO which numbered summon steps and
 * whether the special summon have fired, forcing the ZDO to be sent after each write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // ---------- 공통 보스 소환형 몬스터: 시전자 추적 상태 ----------
    //
    // 보스 GameObject의 instanceId별 소환 추적 상태.
    internal class BossSummonTracker
    {
        /// <summary>
        /// Fields start at 0 and false; GetOrCreate hands out the same instance per id, so writes
        /// by callers persist between calls.
        /// </summary>
        public float LastTimerSummon;

        public bool TimerInitialized;

        public BossSummonTracker() { }
    }

    /// <summary>instanceId별 소환 추적 상태 저장소.</summary>
    internal static class BossSummonState
    {
        private static readonly Dictionary<int, BossSummonTracker> s_map = new Dictionary<int, BossSummonTracker>();

        public static BossSummonTracker GetOrCreate(int id)
        {
            // The chained assignment stores the new tracker in the map and in t at once, so the
            // first call for an id saves and returns the same object.
            if (!s_map.TryGetValue(id, out BossSummonTracker t)) s_map[id] = t = new BossSummonTracker();
            return t;
        }

        /// <summary>해당 instanceId의 추적 상태를 제거한다.</summary>
        public static void Remove(int id) => s_map.Remove(id);
    }

    /// <summary>
    /// 소환된 몬스터의 ZDO에 소환 보스의 ZDOID를 기록/조회한다(키 "bossadd_common_summon_owner").
    /// </summary>
    internal static class CommonSummonMarker
    {
        private const string K_OWNER = "bossadd_common_summon_owner";

        /// <summary>소환된 몬스터의 ZDO에 소환 보스의 ZDOID를 기록한다.</summary>
        public static void MarkOwner(GameObject monsterObj, ZDOID bossId)
        {
            ZNetView znv = monsterObj?.GetComponent<ZNetView>();
            ZDO zdo = znv?.GetZDO();
            zdo?.Set(K_OWNER, bossId);
        }

        /// <summary>소환물에 기록된 소환 보스의 ZDOID를 조회한다. 기록이 없으면 false.</summary>
        public static bool TryGetOwner(Character monster, out ZDOID bossId)
        {
            bossId = ZDOID.None;
            ZDO zdo = monster?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
                return false;
            bossId = zdo.GetZDOID(K_OWNER);
            // A key that was never set reads back as ZDOID.None, which is turned into false here.
            return !bossId.IsNone();
        }
    }

    /// <summary>
    /// 보스 ZDO에 발동한 소환 단계(쉼표 구분 목록)와 특수 발동 여부를 저장/조회한다.
    /// </summary>
    internal static class BossSummonZdoState
    {
        private const string K_STEPS = "bossadd_bsm_steps";
        private const string K_SPECIAL = "bossadd_bsm_special";


        public static bool HasTriggeredStep(Character boss, int step)
        {
            ZNetView znv = boss?.GetComponent<ZNetView>();
            ZDO zdo = znv?.GetZDO();
            if (zdo == null)
                return false;
            string raw = zdo.GetString(K_STEPS, "");
            return ParseSteps(raw).Contains(step);
        }

        public static void MarkTriggeredStep(Character boss, int step)
        {
            ZNetView znv = boss?.GetComponent<ZNetView>();
            ZDO zdo = znv?.GetZDO();
            if (zdo == null)
                return;
            string raw = zdo.GetString(K_STEPS, "");
            // Appends without checking for an existing entry; e.g. raw "2" and step 5 give "2,5",
            // and marking 5 again gives "2,5,5", which ParseSteps still reads as {2, 5}.
            string updated = string.IsNullOrEmpty(raw) ? step.ToString() : raw + "," + step;
            zdo.Set(K_STEPS, updated);
            // Pushes the changed ZDO at once instead of waiting for the regular sync.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        public static bool IsSpecialTriggered(Character boss)
        {
            ZNetView znv = boss?.GetComponent<ZNetView>();
            ZDO zdo = znv?.GetZDO();
            return zdo != null && zdo.GetBool(K_SPECIAL, false);
        }

        public static void MarkSpecialTriggered(Character boss)
        {
            if (boss == null)
                return;
            ZNetView znv = boss.GetComponent<ZNetView>();
            ZDO zdo = znv?.GetZDO();
            zdo?.Set(K_SPECIAL, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        private static HashSet<int> ParseSteps(string s)
        {
            var set = new HashSet<int>();
            if (string.IsNullOrEmpty(s)) return set;
            foreach (string part in s.Split(','))
            {
                // Parts that are not integers under the invariant culture, such as the empty piece
                // in "2,,5", are skipped.
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                    set.Add(v);
            }
            return set;
        }
    }
}
