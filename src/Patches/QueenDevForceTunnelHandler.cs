using System.Collections.Generic;

namespace bossadd.Patches
{
    // 개발용 강제 터널링. 설정한 시간 간격마다 퀸의 현재 위치에
    // 터널링과 똑같이 둥지를 강제로 생성해 테스트를 편하게 한다.
    // 프리팹명으로 찾은 모든 퀸(소유권이 있는 개체)에 적용한다. 간격이 0 이하면 비활성.
    internal static class QueenDevForceTunnelHandler
    {
        /// <summary>
        /// Per-queen time of the last forced nest; entries stay until ClearState.
        /// </summary>
        private static readonly Dictionary<Character, float> s_lastForce = new Dictionary<Character, float>();

        public static void Tick()
        {
            float interval = QueenHiveConfig.DevForceTunnelInterval.Value;
            if (interval <= 0f) return;
            if (!QueenHiveConfig.Enabled.Value) return;

            // Copies the character list before looping, because spawning a nest may add a
            // character to the original list.
            var list = new List<Character>(Character.GetAllCharacters());
            foreach (Character q in list)
            {
                if (q == null || q.IsDead()) continue;
                if (Utils.GetPrefabName(q.gameObject) != "SeekerQueen") continue;
                if (!q.IsOwner()) continue;

                float now = UnityEngine.Time.time;
                // The interval is checked here as well as the debounce inside SpawnNestAt, so the
                // slower of the two wins.
                if (s_lastForce.TryGetValue(q, out float last) && now - last < interval) continue;
                s_lastForce[q] = now;

                // Uses the queen's current position, since no tunnel move is involved.
                QueenTunnelPatch.SpawnNestAt(q, q.transform.position, "개발용 강제 터널링");
            }
        }

        internal static void ClearState(Character queen) => s_lastForce.Remove(queen);
    }
}
