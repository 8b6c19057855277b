namespace JalroRix.Engine;

/// <summary>How the teams' recorded letters split over A to D, in whole percent.</summary>
internal sealed record AnswerDistribution(int[] Percentages, int Submitted)
{
    internal static AnswerDistribution Read(string roundName)
    {
        var letters = QuestionStatsTracker.Answers(roundName)
            .Where(answer => answer is "A" or "B" or "C" or "D").ToArray();
        return new AnswerDistribution(
            "ABCD".Select(letter => Percent(letters.Count(answer => answer[0] == letter), letters.Length)).ToArray(),
            letters.Length);
    }

    internal static int Percent(int count, int total) =>
        total == 0 ? 0 : (int)Math.Round(100.0 * count / total, MidpointRounding.AwayFromZero);
}

/// <summary>
/// How the teams' recorded bonus scores came out, in whole percent: won points, lost points, and
/// neither.
/// </summary>
internal sealed record WagerDistribution(int[] Percentages, int Teams)
{
    internal static WagerDistribution Read(string roundName)
    {
        var scores = QuestionStatsTracker.BonusScores(roundName);
        return new WagerDistribution(
        [
            AnswerDistribution.Percent(scores.Count(score => score > 0), scores.Length),
            AnswerDistribution.Percent(scores.Count(score => score < 0), scores.Length),
            AnswerDistribution.Percent(scores.Count(score => score == 0), scores.Length)
        ], scores.Length);
    }
}
