namespace JalroRix.New;

/// <summary>The live question's points, place and answer letter, which scoring reads.</summary>
internal static class LegacyQuestion
{
    internal static int PointValue { get; set; }
    internal static int Round { get; set; }
    internal static int Number { get; set; }
    internal static string CorrectLetter { get; set; } = string.Empty;
}
