using System;

namespace bossadd;

/// <summary>
/// 퀸 메시지(Queen*Message) 언어별(ko/en) 문구 쌍 + 표시용 해석.
///
/// 저장값(saved)이 ko 또는 en 문구와 일치하면 현재 언어의 문구로 바꾼다. 값이 그 외
/// (다른 언어나 사용자 커스텀 값)이면 saved 그대로(무변환).
/// </summary>
internal static class QueenMessageLocalization
{
    /// <summary>
    /// Each Ko/En pair is matched by exact string equality in Resolve, so editing either text stops
    /// previously saved values in that language from being translated.
    /// </summary>
    public const string ShieldActivateKo = "우린 군단이다.";
    public const string ShieldActivateEn = "We are the Legion.";
    public const string ShieldDeactivateKo = "군단의 방패가 깨졌다.";
    public const string ShieldDeactivateEn = "The Legion's shield has shattered.";
    /// <summary>
    /// The {0} placeholder must appear in both languages, since whichever text is chosen gets the
    /// same format argument.
    /// </summary>
    public const string ShieldMaintainedKo = "다른 둥지의 군단이 방패를 유지하고 있다. (남은 둥지 {0}개)";
    public const string ShieldMaintainedEn = "The Legion of another nest still holds the shield. ({0} nests remaining)";

    /// <summary>
    /// ko/en 두 쌍과 정확히 일치할 때만 현재 언어에 맞춰 변환한다.
    /// 일치하지 않으면(다른 언어 또는 사용자 커스텀 값) saved 그대로.
    /// </summary>
    public static string Resolve(string saved, string ko, string en)
    {
        try
        {
            // Null or empty is passed through unchanged, so an unset message stays unset rather
            // than becoming a default text.
            if (string.IsNullOrEmpty(saved)) return saved;

            // 쌍이 아니면(다른 언어/커스텀 등) 원본 그대로.
            if (saved != ko && saved != en) return saved;

            // Only the exact Korean or English default reaches this line; any other saved text has
            // already been returned as is.
            return LocalizationManager.IsKorean ? ko : en;
        }
        catch (System.Exception e)
        {
            // On any exception the saved value is returned, so a localization failure still shows
            // the user's stored text.
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenMessageLocalization.Resolve — {e}");
            return saved;
        }
    }

    // (라벨, 저장값 getter, ko, en) — 언어 전환 로그에 쓰는 퀸멘션 항목.
    private static readonly (string Label, Func<string> Saved, string Ko, string En)[]
        s_entries = new (string Label, Func<string> Saved, string Ko, string En)[]
    {
        ("(Legion) ShieldActivateMessage",   () => QueenHiveConfig.ShieldActivateMessage.Value,   ShieldActivateKo,   ShieldActivateEn),
        ("(Legion) ShieldDeactivateMessage", () => QueenHiveConfig.ShieldDeactivateMessage.Value, ShieldDeactivateKo, ShieldDeactivateEn),
        ("(Legion) ShieldMaintainedMessage", () => QueenHiveConfig.ShieldMaintainedMessage.Value, ShieldMaintainedKo, ShieldMaintainedEn),
        ("(Legion) NestDestroyedMessage",    () => QueenHiveConfig.NestDestroyedMessage.Value,    "",                 ""),
        ("(HP Summon) PhaseMessage",                () => QueenConfig.BroodHPMessage.Value,                "",                 ""),
        ("(Shadow Tick) SummonMessage",             () => QueenShadowTickConfig.SummonMessage.Value,      "",                 ""),
        ("(Undermine) HPThresholdMessage", () => QueenAdditionsConfig.UndermineHPThresholdMessage.Value,   "",                 ""),
        ("(Acid Pool) HPThresholdMessage", () => QueenAdditionsConfig.AcidPoolHPThresholdMessage.Value,    "",                 ""),
        ("(Roar Knockback) HPThresholdMessage", () => QueenAdditionsConfig.RoarKnockbackHPThresholdMessage.Value, "", ""),
        ("(Acid Scatter) HPThresholdMessage",   () => QueenAdditionsConfig.AcidScatterHPThresholdMessage.Value,   "", ""),
        ("(Thorn Frenzy) HPThresholdMessage",   () => QueenThornFrenzyConfig.HPThresholdMessage.Value,     "", ""),
        ("(Venom Paralysis) HPThresholdMessage", () => QueenVenomParalysisConfig.HPThresholdMessage.Value,  "", ""),
    };

    /// <summary>
    /// 퀸멘션 일괄 로그 — 라벨 + 퀸멘트(저장값 → 현재 언어로 해석한 표시값)를
    /// 로그에 짝지어 남겨 언어 전환 검증. 정보는 [퀸멘트:언어] 한 줄.
    /// </summary>
    public static void LogAllForCurrentLanguage()
    {
        try
        {
            string lang = LocalizationManager.IsKorean ? "한국어" : "영어(그 외 포함)";
            // Entries with empty ko and en can only match an empty saved value, and that returns
            // early, so those messages are always shown exactly as stored.
            foreach (var (label, savedGetter, ko, en) in s_entries)
            {
                // A null getter result is logged as an empty string, which Resolve then passes
                // through unchanged.
                string saved = savedGetter() ?? "";
                string shown = Resolve(saved, ko, en);
                DevLog.Info($"[퀸멘트:언어] {label} — 현재 언어={lang}, 저장값='{saved}' → 표시='{shown}'.");
            }
        }
        catch (System.Exception e)
        {
            // The exception is logged and swallowed, so a single failing getter ends this
            // diagnostic pass but is never propagated to the caller.
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenMessageLocalization.LogAllForCurrentLanguage — {e}");
        }
    }
}
