/*
 * Reduces a free-text fade setting to one of four fixed labels and tells whether that setting
 * fades in, fades out, or both.
 */
namespace JalroRix.Engine;

internal static class QuestionFadePolicy
{
    internal const string NoFade = "No fade";
    internal const string FadeStart = "Fade start";
    internal const string FadeEnd = "Fade end";
    internal const string FadeStartAndEnd = "Fade start & end";

    /// <summary>
    /// Matching trims the text and ignores case, so " fade END " becomes FadeEnd. Null, empty or
    /// unknown text becomes NoFade.
    /// </summary>
    internal static string Normalize(string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        if (normalized.Equals(FadeStart, StringComparison.OrdinalIgnoreCase))
            return FadeStart;
        if (normalized.Equals(FadeEnd, StringComparison.OrdinalIgnoreCase))
            return FadeEnd;
        if (normalized.Equals(FadeStartAndEnd, StringComparison.OrdinalIgnoreCase))
            return FadeStartAndEnd;
        return NoFade;
    }

    internal static bool HasFadeIn(string? value)
    {
        return Normalize(value) is FadeStart or FadeStartAndEnd;
    }

    internal static bool HasFadeOut(string? value)
    {
        return Normalize(value) is FadeEnd or FadeStartAndEnd;
    }
}
