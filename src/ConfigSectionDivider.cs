/*
 * Inserts a dummy boolean entry that ConfigurationManager draws as a thin horizontal line instead
 * of a setting, placed between two entries by Order. Draw builds one shared texture and style on
 * first use and reuses them for every divider.
 */
namespace bossadd
{
    using BepInEx.Configuration;
    using UnityEngine;

    internal static class ConfigSectionDivider
    {
        private static Texture2D s_lineTex;
        private static GUIStyle s_lineStyle;

        public static void Insert(ConfigFile cfg, string section, string dividerKey, int orderAbove, int orderBelow)
        {
            // Integer midpoint: orders 10 and 20 give 15. Adjacent orders 10 and 11 give 10, which
            // equals the entry above, so the divider's position then depends on how ties are
            // sorted.
            int order = (orderAbove + orderBelow) / 2;
            cfg.Bind(section, dividerKey, false, new ConfigDescription(
                LocalizationManager.Desc("General.SectionDivider"),
                null,
                new object[]
                {
                    new ConfigurationManagerAttributes
                    {
                        Order = order,
                        HideSettingName = true,
                        HideDefaultButton = true,
                        CustomDrawer = Draw,
                    },
                }));
        }

        private static void Draw(ConfigEntryBase _)
        {
            EnsureStyle();
            GUILayout.BeginVertical();
            GUILayout.Space(6f);
            GUILayout.Box(GUIContent.none, s_lineStyle, GUILayout.Height(2f), GUILayout.ExpandWidth(true));
            GUILayout.Space(6f);
            GUILayout.EndVertical();
        }

        private static void EnsureStyle()
        {
            if (s_lineStyle != null)
            {
                return;
            }
            s_lineTex = new Texture2D(1, 1);
            s_lineTex.SetPixel(0, 0, new Color(1f, 1f, 1f, 0.35f));
            s_lineTex.Apply();
            s_lineStyle = new GUIStyle { normal = { background = s_lineTex } };
        }
    }
}
