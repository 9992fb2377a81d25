/*
 * Keeps all queen-legion state as keyed values on networked ZDOs. This covers the queen's shield
 * flag, a nest's flag, owner queen, intended max health and last spawn time, and each monster's
 * queen, source nest and brood birth time. Setters skip silently when the object, its ZNetView or
 * its ZDO is missing, and getters then return false, None, -1 or 0. The Find and Count helpers
 * scan Character.GetAllCharacters and filter by these tags, so they see only characters loaded on
 * this client.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 퀸 군단(둥지 소환) 상태는 전부 ZDO에만 둔다 — 퀸/둥지 소유권이 다른 클라이언트로
    /// 넘어가도 어디서든 같은 값이 조회되게 하기 위함.
    /// </summary>
    internal static class QueenHiveState
    {
        /// <summary>
        /// Renaming any of these keys would leave values already stored under the old name
        /// unreadable in existing ZDOs.
        /// </summary>
        private const string K_ShieldActive = "bossadd_queen_legion_shield";
        private const string K_IsNest = "bossadd_queen_hive_isnest";
        private const string K_NestOwner = "bossadd_queen_hive_nestowner"; // ZDOID(퀸)
        private const string K_NestLastSpawn = "bossadd_queen_hive_nestlastspawn"; // long
        private const string K_NestMaxHealth = "bossadd_queen_hive_nestmaxhealth"; // float
        private const string K_HiveMonsterOwner = "bossadd_queen_legion_monster_owner"; // ZDOID(퀸)
        private const string K_HiveMonsterNest = "bossadd_queen_legion_monster_nest"; // ZDOID(둥지)
        private const string K_BroodBirthTime = "bossadd_queen_legion_brood_birth"; // long(ZNet.GetTimeSeconds() 기준)

        // 군단의 방패 활성 여부(퀸 ZDO).
        public static bool GetShieldActive(Character queen)
        {
            ZDO? zdo = queen?.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null && zdo.GetBool(K_ShieldActive);
        }

        public static void SetShieldActive(Character queen, bool value)
        {
            ZDO? zdo = queen?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            zdo.Set(K_ShieldActive, value);
            // In this file only the shield setter pushes the ZDO right away. MarkNest relies on
            // CreateNest calling ForceSendZDO afterwards.
            ZDOMan.instance?.ForceSendZDO(queen.GetZDOID());
        }

        // 둥지의 의도한 최대체력(QueenHiveNest.CreateNest가 설정, EnsureDecorated가 복원에 사용).
        public static float GetNestIntendedMaxHealth(Character nest)
        {
            ZDO? zdo = nest?.GetComponent<ZNetView>()?.GetZDO();
            // The -1 default separates "never stored" from a real value. EnsureDecorated treats
            // anything not above 0 as unset.
            return zdo?.GetFloat(K_NestMaxHealth, -1f) ?? -1f;
        }

        public static void SetNestIntendedMaxHealth(Character nest, float value)
        {
            ZDO? zdo = nest?.GetComponent<ZNetView>()?.GetZDO();
            zdo?.Set(K_NestMaxHealth, value);
        }

        // 둥지 표시와 소속 퀸 기록.
        public static void MarkNest(GameObject nestObj, ZDOID ownerQueen)
        {
            ZDO? zdo = nestObj?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            zdo.Set(K_IsNest, true);
            // The owner is written together with the nest flag. Tick destroys a flagged nest whose
            // owner reads back as None.
            zdo.Set(K_NestOwner, ownerQueen);
        }

        public static bool IsNest(Character c)
        {
            ZDO? zdo = c?.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null && zdo.GetBool(K_IsNest);
        }

        public static bool TryGetNestOwner(Character nest, out ZDOID ownerQueen)
        {
            ownerQueen = ZDOID.None;
            ZDO? zdo = nest?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;
            ownerQueen = zdo.GetZDOID(K_NestOwner);
            return !ownerQueen.IsNone();
        }

        // 둥지의 마지막 소환 시각(ZDO 보관).
        public static double GetNestLastSpawnTime(Character nest)
        {
            ZDO? zdo = nest?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return 0;
            // GetLong defaults to 0 when unset. The setter below truncates to a long, so for
            // example 12.9 is stored and read back as 12.
            return zdo.GetLong(K_NestLastSpawn);
        }

        public static void SetNestLastSpawnTime(Character nest, double ticks)
        {
            ZDO? zdo = nest?.GetComponent<ZNetView>()?.GetZDO();
            zdo?.Set(K_NestLastSpawn, (long)ticks);
        }

        public static Character? ResolveByZdoid(ZDOID id)
        {
            // A None id returns null without scanning. Otherwise the first loaded character with a
            // matching ZDOID wins.
            if (id.IsNone()) return null;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && c.GetZDOID() == id) return c;
            }
            return null;
        }

        /// <summary>
        /// 지정 퀸 소속으로 살아 있는 둥지를 Character.GetAllCharacters()에서 찾는다.
        /// </summary>
        public static List<Character> FindLiveNestsOf(ZDOID ownerQueen)
        {
            List<Character> found = new List<Character>();
            // Works on a copy of the list and skips dead characters, so a nest dying right now is
            // not counted once IsDead reports true.
            foreach (Character nest in new List<Character>(Character.GetAllCharacters()))
            {
                if (nest == null || nest.IsDead()) continue;
                if (!IsNest(nest)) continue;
                if (TryGetNestOwner(nest, out ZDOID owner) && owner == ownerQueen) found.Add(nest);
            }
            return found;
        }

        /// <summary>
        /// 소환된 몬스터에 소속 퀸(군단)을 기록한다.
        /// </summary>
        public static void MarkHiveMonster(GameObject monsterObj, ZDOID ownerQueen)
        {
            ZDO? zdo = monsterObj?.GetComponent<ZNetView>()?.GetZDO();
            zdo?.Set(K_HiveMonsterOwner, ownerQueen);
        }

        public static bool IsHiveMonsterOf(Character c, ZDOID ownerQueen)
        {
            ZDO? zdo = c?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;
            return zdo.GetZDOID(K_HiveMonsterOwner) == ownerQueen;
        }

        public static ZDOID GetHiveMonsterOwner(Character c)
        {
            ZDO? zdo = c?.GetComponent<ZNetView>()?.GetZDO();
            return zdo?.GetZDOID(K_HiveMonsterOwner) ?? ZDOID.None;
        }

        public static int CountLiveHiveMonsters(ZDOID ownerQueen)
        {
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Dead characters, players and nests are excluded, so only living summoned
                // monsters tagged with this queen count.
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                if (IsNest(c)) continue; // 둥지 자체는 군단 수에서 제외
                if (IsHiveMonsterOf(c, ownerQueen)) count++;
            }

            return count;
        }

        // 둥지가 소환한 몬스터에 출처 둥지를 기록한다 — 둥지 파괴 시 그 둥지의 소환물만 찾아내기 위함.
        public static void MarkHiveMonsterNest(GameObject monsterObj, ZDOID nestId)
        {
            ZDO? zdo = monsterObj?.GetComponent<ZNetView>()?.GetZDO();
            zdo?.Set(K_HiveMonsterNest, nestId);
        }

        public static bool IsHiveMonsterOfNest(Character c, ZDOID nestId)
        {
            ZDO? zdo = c?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;
            return zdo.GetZDOID(K_HiveMonsterNest) == nestId;
        }

        /// <summary>
        /// Uses the same filters as the count above but matches the source-nest tag. This is what
        /// lets a nest's death kill only that nest's summons.
        /// </summary>
        public static List<Character> FindLiveHiveMonstersOfNest(ZDOID nestId)
        {
            List<Character> found = new List<Character>();
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                if (IsNest(c)) continue;
                if (IsHiveMonsterOfNest(c, nestId)) found.Add(c);
            }
            return found;
        }

        public static ZDOID GetHiveMonsterNest(Character c)
        {
            ZDO? zdo = c?.GetComponent<ZNetView>()?.GetZDO();
            return zdo?.GetZDOID(K_HiveMonsterNest) ?? ZDOID.None;
        }

        // 둥지가 소환한 SeekerBrood의 탄생 시각(ZNet.GetTimeSeconds() 기준).
        public static void SetBroodBirthTime(Character brood, long seconds)
        {
            ZDO? zdo = brood?.GetComponent<ZNetView>()?.GetZDO();
            zdo?.Set(K_BroodBirthTime, seconds);
        }

        public static long GetBroodBirthTime(Character brood)
        {
            ZDO? zdo = brood?.GetComponent<ZNetView>()?.GetZDO();
            // Returns 0 when no birth time was ever stored, for example for monsters not spawned
            // as larvae.
            return zdo?.GetLong(K_BroodBirthTime, 0) ?? 0;
        }
    }
}
