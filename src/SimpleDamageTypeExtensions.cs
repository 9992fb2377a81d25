namespace bossadd
{
    /// <summary>
    /// 설정에서 고른 SimpleDamageType을 HitData.DamageTypes의 해당 피해 필드에 대응시키는 확장.
    /// </summary>
    internal static class SimpleDamageTypeExtensions
    {
        /// <summary>amount를 해당 enum label에 대응하는 피해 필드에 대입. 그 밖의 값은 Generic(m_damage).</summary>
        public static void ApplyTo(this SimpleDamageType type, ref HitData.DamageTypes damage, float amount)
        {
            switch (type)
            {
                // Only the chosen field is set. The other fields keep whatever the caller put in
                // damage.
                case SimpleDamageType.Blunt: damage.m_blunt = amount; break;
                case SimpleDamageType.Slash: damage.m_slash = amount; break;
                case SimpleDamageType.Pierce: damage.m_pierce = amount; break;
                case SimpleDamageType.Fire: damage.m_fire = amount; break;
                case SimpleDamageType.Frost: damage.m_frost = amount; break;
                case SimpleDamageType.Lightning: damage.m_lightning = amount; break;
                case SimpleDamageType.Poison: damage.m_poison = amount; break;
                case SimpleDamageType.Spirit: damage.m_spirit = amount; break;
                default: damage.m_damage = amount; break; // None 또는 정의되지 않은 값 → Generic.
            }
        }
    }
}
