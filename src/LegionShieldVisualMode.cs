namespace bossadd
{
    public enum LegionShieldVisualMode
    {
        /// <summary>비주얼 없음.</summary>
        Off,
        /// <summary>색상으로 방벽 표시.</summary>
        Color,
    }
}
