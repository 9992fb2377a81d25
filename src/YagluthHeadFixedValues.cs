namespace bossadd
{
    /// <summary>플러그인 설정으로 노출하지 않는 고정 수치.</summary>
    public static class YagluthHeadFixedValues
    {
        /// <summary>오답 페널티 탐색 반경.</summary>
        public const float WrongPenaltyRadius = 100f;

        /// <summary>당김/밀침 빔의 물리 반력.</summary>
        public const float BeamPushForce = 15f;
        /// <summary>당김/밀침 빔의 경직 배율.</summary>
        public const float BeamStaggerMult = 0.15f;

        public const string Color1 = "#3060FF";
        public const string Color2 = "#30C040";
        public const string Color3 = "#F0D020";
        public const string Color4 = "#A030C0";

        /// <summary>소환 반경(보스 본체 주변).</summary>
        public const float SpawnRadius = 20f;
        public const float HoverHeight = 2f;
        public const string ChassisPrefab = "Deathsquito";
        public const string TrophyPrefab = "TrophyGoblinKing";

        public const float EngageRange = 20f;
        public const float ApproachSpeed = 4.5f;
        public const float BeamMaxRange = 20f;
        public const float MinSeparation = 4f;
    }
}
