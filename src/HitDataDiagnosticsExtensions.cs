/*
 * Builds a one-line summary of a hit for diagnostic logs: total damage, each listed damage field
 * that is not zero, push force, and whether an attacker is set.
 */
using System.Collections.Generic;

namespace bossadd
{
    /// <summary>
    /// HitData의 피해 필드를 진단 로그용 한 줄 문자열로 만드는 확장.
    /// </summary>
    internal static class HitDataDiagnosticsExtensions
    {
        /// <summary>
        /// 총 피해, 0이 아닌 피해 필드, 밀어내기 힘, 공격자 유무를 한 줄로 요약.
        /// </summary>
        public static string DescribeForLog(this HitData hit)
        {
            var notable = new List<string>();
            if (hit.m_damage.m_damage != 0f) notable.Add($"Generic={hit.m_damage.m_damage:F1}");
            if (hit.m_damage.m_blunt != 0f) notable.Add($"Blunt={hit.m_damage.m_blunt:F1}");
            if (hit.m_damage.m_slash != 0f) notable.Add($"Slash={hit.m_damage.m_slash:F1}");
            if (hit.m_damage.m_pierce != 0f) notable.Add($"Pierce={hit.m_damage.m_pierce:F1}");
            if (hit.m_damage.m_fire != 0f) notable.Add($"Fire={hit.m_damage.m_fire:F1}");
            if (hit.m_damage.m_frost != 0f) notable.Add($"Frost={hit.m_damage.m_frost:F1}");
            if (hit.m_damage.m_lightning != 0f) notable.Add($"Lightning={hit.m_damage.m_lightning:F1}");
            if (hit.m_damage.m_poison != 0f) notable.Add($"Poison={hit.m_damage.m_poison:F1}");
            if (hit.m_damage.m_spirit != 0f) notable.Add($"Spirit={hit.m_damage.m_spirit:F1}");

            // Example: a hit with 12 slash and 3 fire gives fields "Slash=12.0,Fire=3.0". A hit
            // with every listed field at zero gets the "all zero" placeholder text instead of
            // empty brackets.
            string fields = notable.Count > 0 ? string.Join(",", notable) : "전부 0";
            return $"GetTotalDamage={hit.GetTotalDamage():F1}, 피해필드=[{fields}], " +
                   $"pushForce={hit.m_pushForce:F0}, 공격자={(hit.HaveAttacker() ? "있음" : "없음")}";
        }
    }
}
