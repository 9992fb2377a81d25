/*
 * Fixed table of five mini variants. Names, KoreanNames and Colors are parallel arrays that share
 * one index, and IndexOf turns a prefab name into that index.
 */
using System;
using UnityEngine;

namespace bossadd
{
    internal static class MiniBonemassVariants
    {
        public const int Count = 5;

        public static readonly string[] Names =
        {
            "MiniBonemass_Red",
            "MiniBonemass_Orange",
            "MiniBonemass_Yellow",
            "MiniBonemass_Green",
            "MiniBonemass_Blue"
        };

        public static readonly string[] KoreanNames =
        {
            "빨강",
            "주황",
            "노랑",
            "초록",
            "파랑"
        };

        public static readonly Color[] Colors =
        {
            new Color(1f, 0.05f, 0.05f),
            new Color(1f, 0.45f, 0f),
            new Color(1f, 1f, 0f),
            new Color(0f, 0.9f, 0.8f),
            new Color(0.05f, 0.3f, 1f)
        };

        /// <summary>
        /// Tests only the prefix, so a name starting with MiniBonemass_ that is not in Names still
        /// counts. Null gives false.
        /// </summary>
        public static bool IsMini(string prefabName)
        {
            return prefabName != null && prefabName.StartsWith("MiniBonemass_");
        }

        /// <summary>
        /// Uses an exact, case-sensitive match. Returns -1 for null or unknown names, so check the
        /// result before indexing Colors or KoreanNames.
        /// </summary>
        public static int IndexOf(string prefabName)
        {
            for (var i = 0; i < Names.Length; i++)
            {
                if (Names[i] == prefabName) return i;
            }
            return -1;
        }
    }
}
