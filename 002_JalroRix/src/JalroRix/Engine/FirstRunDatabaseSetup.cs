using System.IO;
using Microsoft.Data.Sqlite;

namespace JalroRix.Engine;

internal static class FirstRunDatabaseSetup
{
    /// <summary>
    /// Points AppPaths at root, creates the program's folders and, when it is missing, the
    /// runtime database with its Teams, Rounds and Results tables. An existing database is left
    /// as it is.
    /// </summary>
    internal static void Ensure(string root)
    {
        AppPaths.Root = root;
        foreach (var folder in new[] { AppPaths.Images, AppPaths.Audio, AppPaths.Video,
                     AppPaths.Printables, AppPaths.Results, AppPaths.PreGameSlides })
            Directory.CreateDirectory(folder);
        if (File.Exists(AppPaths.RuntimeDatabase)) return;

        using var connection = new DatabaseConnection($"Data Source={AppPaths.RuntimeDatabase};Version=3;");
        connection.Open();
        using var command = new SqliteCommand(
            "CREATE TABLE Teams (TeamID TEXT PRIMARY KEY, TeamName TEXT, TeamNumber INTEGER, TeamNumberPlayers INTEGER, TeamHide INTEGER DEFAULT 0, TeamBonus INTEGER DEFAULT 0, LeagueNumber INTEGER DEFAULT 0);" +
            "CREATE TABLE Rounds (RoundID TEXT PRIMARY KEY, RoundName TEXT, RoundNumber INTEGER, MaxScore INTEGER);" +
            "CREATE TABLE Results (ResultID TEXT PRIMARY KEY, RoundID TEXT, TeamID TEXT, Score INTEGER, Joker INTEGER DEFAULT 0, LastScore INTEGER, Answer TEXT);",
            connection);
        command.ExecuteNonQuery();
    }
}
