namespace bossadd
{
    /// <summary>공격에 실을 피해의 성격(저항/약점 판정에 쓰임).</summary>
    public enum SimpleDamageType
    {
        Generic,
        Blunt,
        Slash,
        Pierce,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit,
    }
}
