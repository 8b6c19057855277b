using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using JalroRix.Engine;
using JalroRix.New;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalroRix.Tests;

/// <summary>One row of a test question database; Type is "", "bonus", "tiebreaker", "evidence", "accusation" or "screen".</summary>
internal sealed record Q(string Type, int Rank, string Question = "Question", string A4 = "Right",
    string Letter = "", string Image = "", string Mp3 = "", string Video = "", string A1 = "Wrong 1");

/// <summary>
/// A fresh program folder for each test, set up as the program sets it up at start-up, with the
/// program's static state cleared.
/// </summary>
public abstract class ProgramFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("jalrorix-").FullName;
    private protected readonly Main Live = new();
    private protected readonly QuestionRepository Questions = new();

    protected ProgramFolder()
    {
        FirstRunDatabaseSetup.Ensure(Root);
        ReloadPreferences();
        MysteryMode.Active = false;
        EventSelection.SelectedEvent = null;
        LegacyQuestion.PointValue = LegacyQuestion.Round = LegacyQuestion.Number = 0;
        LegacyQuestion.CorrectLetter = string.Empty;
    }

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>Drops the loaded preferences, as a restart does, so the next use reads the file.</summary>
    protected static void ReloadPreferences() =>
        typeof(HostPreferencesStore).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    internal static readonly string Password = QuestionRepository.QuestionPassword;

    /// <summary>Writes an RC4-encrypted question database (and, for a case, its mystery_case table).</summary>
    internal static void CreateQuestionDatabase(string path, IEnumerable<Q> rows, params (string Name, string Value)[] caseValues)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
        using var connection = new SqliteConnection($"Data Source=file:{path}?cipher=rc4&legacy=1&legacy_page_size=1024;Password={Password};Pooling=False");
        connection.Open();
        Execute(connection, "CREATE TABLE data (id INTEGER, question TEXT, category TEXT, a1 TEXT, a2 TEXT, a3 TEXT, a4 TEXT, notes TEXT, fun_fact TEXT, image_name TEXT, mp3_name TEXT, video_name TEXT, question_type TEXT, rank TEXT, used INTEGER DEFAULT 0, date_used TEXT, answer_letter TEXT)");
        var id = 0;
        foreach (var row in rows)
            Execute(connection, "INSERT INTO data (id,question,category,a1,a2,a3,a4,notes,fun_fact,image_name,mp3_name,video_name,question_type,rank,answer_letter) VALUES (@id,@q,'Category',@a1,'Wrong 2','Wrong 3',@a4,'Notes','Fun fact',@image,@mp3,@video,@type,@rank,@letter)",
                ("@id", ++id), ("@q", row.Question), ("@a1", row.A1), ("@a4", row.A4), ("@image", row.Image), ("@mp3", row.Mp3),
                ("@video", row.Video), ("@type", row.Type), ("@rank", row.Rank.ToString()), ("@letter", row.Letter));
        if (caseValues.Length == 0) return;
        Execute(connection, "CREATE TABLE mystery_case (name TEXT, value TEXT)");
        foreach (var (name, value) in caseValues)
            Execute(connection, "INSERT INTO mystery_case VALUES (@name,@value)", ("@name", name), ("@value", value));
    }

    private static void Execute(SqliteConnection connection, string sql, params (string, object)[] parameters)
    {
        using var command = new SqliteCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>A trivia game: per round four multiple-choice questions and one Ante Up, plus tiebreakers.</summary>
    internal static IEnumerable<Q> TriviaGame(int rounds = 4, int tiebreakers = 2) =>
        Enumerable.Range(1, rounds).SelectMany(round =>
                Enumerable.Range(1, 4).Select(n => new Q("", round, $"R{round} question {n}", $"Right {round}-{n}"))
                    .Append(new Q("bonus", round, $"R{round} Ante Up", $"Ante {round}")))
            .Concat(Enumerable.Range(1, tiebreakers).Select(n => new Q("tiebreaker", 99, $"Tiebreaker {n}", "1000")));

    /// <summary>
    /// A case of two trivia rounds (the fifth question of each is evidence), an opening screen and
    /// a closing one, two accusations (answers A and D) and a tiebreaker.
    /// </summary>
    internal static IEnumerable<Q> MysteryCase() =>
        new[] { new Q("screen", 1, "Opening", Image: "scene.png", Mp3: "narration.mp3") }
            .Concat(Enumerable.Range(1, 2).SelectMany(round =>
                Enumerable.Range(1, 4).Select(n => new Q("", round, $"R{round} question {n}"))
                    .Append(new Q("evidence", round, $"R{round} evidence", "The key"))))
            .Concat(new[]
            {
                new Q("accusation", 3, "Who did it?", "Gardener", "A", A1: "Butler"),
                new Q("accusation", 3, "Where?", "Library", "D"),
                new Q("screen", 3, "Closing", Image: "end.png"),
                new Q("tiebreaker", 3, "How many?", "42"),
            });

    /// <summary>Installs a database as the active game, as a download or Enable Case does.</summary>
    internal static void InstallActiveGame(IEnumerable<Q> rows, params (string, string)[] caseValues) =>
        CreateQuestionDatabase(AppPaths.QuestionDatabase, rows, caseValues);

    /// <summary>Loads and shows a question as GameEngine does, so scoring sees it as the live round.</summary>
    internal GameQuestion ShowLive(GameQuestion question)
    {
        Live.BonusQuestion = Live.BonusScoring = question.IsBonus;
        Live.TiebreakerQuestion = question.IsTiebreaker;
        Live.CurrentRound = question.Round;
        LegacyQuestion.PointValue = question.PointValue;
        LegacyQuestion.Round = question.Round;
        LegacyQuestion.Number = question.Number;
        LegacyQuestion.CorrectLetter = question.CorrectLetter;
        Questions.MarkShown(question);
        QuestionStatsTracker.RecordShownQuestion(question.Id,
            QuestionStatsTracker.CurrentRoundName(question.IsTiebreaker, question.Round, question.Number, question.IsBonus),
            "label", "multiple-choice", question.CorrectAnswer, question.PointValue, question.CorrectLetter);
        return question;
    }

    /// <summary>Adds a team through the team screen's command and returns its id.</summary>
    internal static string AddTeam(string name, int number, bool bonus = false)
    {
        ModernHostOperations.AddTeam(JsonSerializer.Serialize(new { Name = name, Number = number, Players = 4, AddBonus = bonus }));
        return ModernHostOperations.CaptureTeams().Teams.Single(team => team.Name == name).Id;
    }

    internal static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>A number from the runtime database.</summary>
    internal static long RuntimeScalar(string sql)
    {
        using var connection = QuestionRepository.OpenRuntime();
        using var command = new SqliteCommand(sql, connection);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>A number from the active question database.</summary>
    internal static long QuestionScalar(string sql)
    {
        using var connection = new DatabaseConnection($"Data Source={AppPaths.QuestionDatabase};Version=3;Password={Password};");
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    internal static void WriteFile(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', bytes).ToArray());
    }

    /// <summary>A .mfcase: a zip of the case database at the top and media in their folders.</summary>
    internal string BuildCasePackage(string caseName, bool withDatabase, params (string Entry, int Bytes)[] media)
    {
        var package = Path.Combine(Root, caseName + ".mfcase");
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        if (withDatabase)
        {
            var database = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "packing")).FullName, caseName + ".db3");
            CreateQuestionDatabase(database, MysteryCase(), ("team_sheet", "sheet.pdf"));
            zip.CreateEntryFromFile(database, caseName + ".db3");
        }
        foreach (var (entry, bytes) in media)
            using (var stream = zip.CreateEntry(entry).Open())
                stream.Write(new byte[bytes]);
        return package;
    }
}

/// <summary>The FTP server stand-in (stubs/ftp), started once for the tests that download.</summary>
public sealed class FtpServer : IDisposable
{
    internal readonly string Root = Directory.CreateTempSubdirectory("jalrorix-ftp-").FullName;
    private readonly Process _process;

    public FtpServer()
    {
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "JalroRix.slnx"))) repository = Path.GetDirectoryName(repository)!;
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            [Path.Combine(repository, "stubs", "ftp", "ftp_server.py"), Root]))!;
        for (var attempt = 0; ; attempt++)
        {
            try { using var probe = new TcpClient("127.0.0.1", 21); return; }
            catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>A file in an account's folder: trivia-host, quiz-host or casehost.</summary>
    internal string PathOf(string account, string remotePath) =>
        Path.Combine(Root, account, remotePath.TrimStart('/'));

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("ftp")]
public sealed class FtpCollection : ICollectionFixture<FtpServer>;
