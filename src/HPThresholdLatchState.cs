/*
 * Decides whether a boss has reached an HP threshold. With the latch setting on, a true
 * per-ability flag in the boss's ZDO keeps the answer true even after the boss heals.
 */
using UnityEngine;

namespace bossadd
{
    public static class HPThresholdLatchState
    {
        public static bool HasReached(Character boss, string abilityKey, float hpPct, float threshold)
        {
            bool crossed = hpPct <= threshold;
            if (!HPThresholdLatchConfig.Enabled.Value) return crossed;

            ZDO zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return crossed;
            return crossed || zdo.GetBool("bossadd_hpmsg_" + abilityKey, false);
        }
    }
}
