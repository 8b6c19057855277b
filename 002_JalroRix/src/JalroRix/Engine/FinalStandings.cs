using System.IO;
using System.Text.Json;

namespace JalroRix.Engine;

/// <summary>
/// The end of a game: whether final scores are ready, whether a tiebreaker, the final question
/// and its answer were shown, and the host's order for tied teams with the scoreboard it was
/// confirmed for. Kept in a file under Root, so a recovered game still knows them.
/// </summary>
internal static class FinalStandings
{
    private static readonly object Sync = new();

    private static string FilePath => Path.Combine(AppPaths.Root, "FinalStandings.json");

    internal static void Reset() => Write(new Saved());
    internal static void MarkReady() => Update(saved => saved.Ready = true);
    internal static void MarkTiebreakerUsed() => Update(saved => saved.TiebreakerUsed = true);
    internal static void MarkFinalQuestionShown() => Update(saved => saved.FinalQuestionShown = true);
    internal static void MarkAnswerShown() => Update(saved => saved.AnswerShown = true);
    internal static bool IsReady() => Read().Ready;
    internal static bool IsAnswerShown() => Read().AnswerShown;

    /// <summary>
    /// Orders the teams by total; tied teams share the higher place (50, 50, 40 give 1, 1, 3).
    /// After a tiebreaker, tied teams may be ordered by the host, and until the host's order is
    /// confirmed for this scoreboard, confirmation is required.
    /// </summary>
    internal static FinalPositionsState Capture(IReadOnlyList<ModernHostOperations.ScoreRow> scores)
    {
        var saved = Read();
        var signature = Signature(scores);
        var confirmed = saved.TiebreakerUsed && saved.Signature == signature;
        var teams = scores
            .OrderByDescending(row => row.TotalScore)
            .ThenBy(row => confirmed ? Array.IndexOf(saved.Order, row.TeamId) : 0)
            .ThenBy(row => row.TeamName, StringComparer.OrdinalIgnoreCase)
            .Select((row, index) =>
            {
                var tied = scores.Count(other => other.TotalScore == row.TotalScore) > 1;
                var place = confirmed && tied ? index + 1 : 1 + scores.Count(other => other.TotalScore > row.TotalScore);
                return new FinalPositionTeam(row.TeamId, row.TeamNumber, row.TeamName, row.TotalScore, place,
                    saved.TiebreakerUsed && tied);
            })
            .ToArray();
        return new FinalPositionsState
        {
            TiebreakerUsed = saved.TiebreakerUsed,
            ConfirmationRequired = !confirmed && teams.Any(team => team.CanOrder),
            Confirmed = confirmed,
            Teams = teams,
            Signature = signature
        };
    }

    /// <summary>
    /// Keeps the host's order of the tied teams, which must name each of them once, for the
    /// scoreboard the request was raised for.
    /// </summary>
    internal static void Confirm(IReadOnlyList<ModernHostOperations.ScoreRow> scores, FinalPositionsRequest request)
    {
        var state = Capture(scores);
        if (request.Signature != state.Signature)
            throw new InvalidOperationException("The scores changed after these positions were shown. Review the final positions again.");
        var tied = state.Teams.Where(team => team.CanOrder).Select(team => team.TeamId).ToArray();
        if (request.TeamIds.Length != tied.Length || !tied.All(request.TeamIds.Contains))
            throw new InvalidOperationException("Place each tied team once.");
        Update(saved =>
        {
            saved.Signature = state.Signature;
            saved.Order = request.TeamIds;
        });
    }

    /// <summary>Each team's id and total, so any change to the scoreboard changes it.</summary>
    private static string Signature(IEnumerable<ModernHostOperations.ScoreRow> scores) =>
        string.Join(";", scores.OrderBy(row => row.TeamId, StringComparer.Ordinal)
            .Select(row => row.TeamId + "=" + row.TotalScore));

    private static Saved Read()
    {
        lock (Sync)
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) ?? new Saved()
                    : new Saved();
            }
            catch (JsonException)
            {
                return new Saved();
            }
        }
    }

    private static void Update(Action<Saved> change)
    {
        lock (Sync)
        {
            var saved = Read();
            change(saved);
            Write(saved);
        }
    }

    private static void Write(Saved saved)
    {
        lock (Sync) File.WriteAllText(FilePath, JsonSerializer.Serialize(saved));
    }

    private sealed class Saved
    {
        public bool Ready { get; set; }
        public bool TiebreakerUsed { get; set; }
        public bool FinalQuestionShown { get; set; }
        public bool AnswerShown { get; set; }
        public string Signature { get; set; } = string.Empty;
        public string[] Order { get; set; } = [];
    }
}
