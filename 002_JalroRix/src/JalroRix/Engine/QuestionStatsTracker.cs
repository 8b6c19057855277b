using System.Globalization;
using System.IO;
using System.Text.Json;

namespace JalroRix.Engine;

/// <summary>
/// The current game's shown questions and team responses, by round name. They are kept in a file
/// under Root, so a game picked up again after a restart still has them. ResetSession closes the
/// session; closed sessions' files are purged at the next start.
/// </summary>
internal static class QuestionStatsTracker
{
    private static readonly object Sync = new();
    private static Session? _session;
    private static string? _sessionFile;

    private static string Folder => Path.Combine(AppPaths.Root, "QuestionStats");
    private static string SessionFile => Path.Combine(Folder, "session.json");

    /// <summary>The Rounds-table name: "Tiebreaker", "Round 2-Bonus" or "Round 2-3".</summary>
    internal static string CurrentRoundName(bool tiebreaker, int round, int number, bool bonus = false) =>
        tiebreaker ? "Tiebreaker"
            : $"Round {round}-{(bonus ? "Bonus" : number.ToString(CultureInfo.InvariantCulture))}";

    internal static void RecordShownQuestion(string questionId, string roundName, string roundLabel,
        string kind, string correctAnswer, int pointValue, string correctLetter) =>
        Update(session => session.Questions[roundName] =
            new ShownQuestion(questionId, roundLabel, kind, correctAnswer, pointValue, correctLetter));

    /// <summary>The letter and points of a round shown earlier; ("", 0) for a round never shown.</summary>
    internal static (string CorrectLetter, int PointValue) GetScoringDetails(string roundName)
    {
        lock (Sync)
        {
            return Load().Questions.TryGetValue(roundName, out var question)
                ? (question.CorrectLetter, question.PointValue)
                : (string.Empty, 0);
        }
    }

    internal static void RecordMultipleChoiceResponse(string roundName, string teamId, string answer, int points) =>
        Update(session => Round(session.Answers, roundName)[teamId] = answer);

    internal static void RecordBonusResponse(string roundName, string teamId, int score) =>
        Update(session => Round(session.Bonuses, roundName)[teamId] = score);

    internal static void ClearResponse(string roundName, string teamId) =>
        Update(session =>
        {
            Round(session.Answers, roundName).Remove(teamId);
            Round(session.Bonuses, roundName).Remove(teamId);
        });

    /// <summary>Each team's recorded answer letter for the round.</summary>
    internal static string[] Answers(string roundName)
    {
        lock (Sync) return Round(Load().Answers, roundName).Values.ToArray();
    }

    /// <summary>Each team's recorded bonus score for the round.</summary>
    internal static int[] BonusScores(string roundName)
    {
        lock (Sync) return Round(Load().Bonuses, roundName).Values.ToArray();
    }

    /// <summary>Closes the current session and starts an empty one for a new game.</summary>
    internal static void ResetSession()
    {
        lock (Sync)
        {
            if (File.Exists(SessionFile))
                File.Move(SessionFile, Path.Combine(Folder,
                    $"session-{DateTime.Now:yyyyMMddHHmmssfff}.completed.json"), true);
            _session = new Session();
            _sessionFile = SessionFile;
        }
    }

    /// <summary>Deletes the files of sessions that ResetSession closed.</summary>
    internal static void PurgeCompletedLocalAnalytics() => Delete(Folder, "*.completed.json");

    /// <summary>Deletes the stats exports older versions wrote into the program folder.</summary>
    internal static void PurgeLegacyQuestionStatsExports() => Delete(AppPaths.Root, "QuestionStats*.csv");

    private static void Delete(string folder, string pattern)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder, pattern))
        {
            try { File.Delete(file); } catch { /* tried again at the next start */ }
        }
    }

    private static Dictionary<string, T> Round<T>(Dictionary<string, Dictionary<string, T>> rounds, string roundName)
    {
        if (!rounds.TryGetValue(roundName, out var teams)) rounds[roundName] = teams = new();
        return teams;
    }

    private static void Update(Action<Session> change)
    {
        lock (Sync)
        {
            var session = Load();
            change(session);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(session));
        }
    }

    /// <summary>Read from the file once for each Root; an unreadable file starts an empty session.</summary>
    private static Session Load()
    {
        if (_session is not null && _sessionFile == SessionFile) return _session;
        _sessionFile = SessionFile;
        try
        {
            _session = File.Exists(SessionFile)
                ? JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionFile)) ?? new Session()
                : new Session();
        }
        catch (JsonException)
        {
            _session = new Session();
        }
        return _session;
    }

    private sealed record ShownQuestion(string QuestionId, string RoundLabel, string Kind,
        string CorrectAnswer, int PointValue, string CorrectLetter);

    private sealed class Session
    {
        public Dictionary<string, ShownQuestion> Questions { get; set; } = new();
        public Dictionary<string, Dictionary<string, string>> Answers { get; set; } = new();
        public Dictionary<string, Dictionary<string, int>> Bonuses { get; set; } = new();
    }
}
