using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalroRix.Engine;

internal static class ResultTransferService
{
    /// <summary>
    /// Writes the current game's teams and entered results as one file into the Results folder,
    /// where it waits for upload, and returns its path. With no results there is nothing to queue
    /// and null is returned.
    /// </summary>
    internal static string? QueueCurrentGame()
    {
        using var runtime = QuestionRepository.OpenRuntime();
        var results = Rows(runtime, "SELECT Rounds.RoundName, Results.TeamID, Results.Score, Results.Joker, Results.Answer FROM Results JOIN Rounds ON Rounds.RoundID=Results.RoundID ORDER BY Rounds.rowid, Results.rowid");
        if (results.Count == 0) return null;
        var teams = Rows(runtime, "SELECT * FROM Teams ORDER BY CAST(TeamNumber AS INTEGER), TeamName");

        Directory.CreateDirectory(AppPaths.Results);
        var path = Path.Combine(AppPaths.Results, $"Results_{DateTime.Now:yyyyMMdd_HHmmssfff}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { Teams = teams, Results = results },
            new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    private static List<Dictionary<string, object?>> Rows(DatabaseConnection connection, string sql)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var command = new SqliteCommand(sql, connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>();
            for (var index = 0; index < reader.FieldCount; index++)
                row[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
            rows.Add(row);
        }
        return rows;
    }
}
