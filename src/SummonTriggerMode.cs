namespace bossadd
{
    /// <summary>하위 보스 소환 방식.</summary>
    public enum SummonTriggerMode
    {
        /// <summary>체력 임계값에 닿을 때.</summary>
        Health,
        /// <summary>진입 후 시간이 흐를 때.</summary>
        Timer,
        /// <summary>둘 중 먼저 오는 쪽.</summary>
        Both,
    }
}
