/*
 * Backs the host's team, event and score screens. Each entry point takes a JSON request or a round
 * name, checks it, and then reads or writes either the Teams, Rounds and Results tables of the
 * runtime SQLite database or the name lists in NameLibrary.Settings. Every helper opens its own
 * short-lived connection through OpenConnection, and the Ensure methods add the LeagueNumber and
 * TeamBonus columns on first use so older databases still work. Round names become RoundID values
 * through the Rounds table, and the live round's name is rebuilt from Main and LegacyQuestion so
 * the current round and earlier rounds can be scored differently. Teams flagged TeamBonus get a
 * 25-point "Round 2-4" result with a blank answer; answer entry adds to it, and a marker table
 * keeps it from being awarded twice.
 */
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using JalroRix.New;
using Microsoft.Data.Sqlite;

namespace JalroRix.Engine;

/// <summary>
/// The class keeps no fields of its own. Shared state lives in the database file,
/// NameLibrary.Settings, HostPreferencesStore, EventSelection and PersistentHostSettings, so one
/// call sees another's writes only through those.
/// </summary>
internal static class ModernHostOperations
{
    /// <summary>
    /// ValidateTeamNameLength applies this limit after the name is trimmed, so surrounding spaces
    /// do not count and a 31-character trimmed name is rejected.
    /// </summary>
    const int MaximumTeamNameLength = 30;

    /// <summary>
    /// The only event offered. CaptureEvent lists just this name, and SaveEvent stores it whatever
    /// the request's SelectedEvent or EventNames contain.
    /// </summary>
    const string EventName = "The Mystery Files";
    #region Teams

    /// <summary>
    /// Builds the Teams screen state. The two column checks run first because the SELECT names
    /// LeagueNumber and TeamBonus, and EnsureSettingsCollections makes sure team_name_text is not
    /// null before it is read below.
    /// </summary>
    internal static TeamsState CaptureTeams()
    {

        EnsureSettingsCollections();
        EnsureTeamLeagueNumberColumn();
        EnsureTeamBonusColumn();
        var teams = new List<TeamRow>();
        var max = 0;
        // The sort casts TeamNumber to INTEGER so that 10 follows 9 rather than 1, and teams with
        // the same number fall back to name order.
        using (var connection = OpenConnection())
        using (var command = new SqliteCommand("SELECT TeamID, TeamName, TeamNumber, TeamNumberPlayers, TeamHide, TeamBonus, LeagueNumber FROM Teams ORDER BY CAST(TeamNumber AS INTEGER), TeamName", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // ParseInt turns a missing or non-numeric number into 0, so such rows count as
                // number 0 and never raise the maximum.
                var number = ParseInt(reader["TeamNumber"]);
                max = Math.Max(max, number);
                teams.Add(new TeamRow
                {
                    Id = Convert.ToString(reader["TeamID"]) ?? string.Empty,
                    Name = Convert.ToString(reader["TeamName"]) ?? string.Empty,
                    Number = number,
                    Players = ParseInt(reader["TeamNumberPlayers"]),
                    Hidden = ParseInt(reader["TeamHide"]) != 0,
                    AddBonus = ParseInt(reader["TeamBonus"]) != 0,
                    LeagueNumber = ParseInt(reader["LeagueNumber"])
                });
            }
        }

        var state = new TeamsState { Teams = teams.ToArray() };
        // The name picker offers the library names plus every current team's name, trimmed, with
        // blanks and case-insensitive duplicates removed, and sorted.
        state.TeamNames = NormalizeNames((NameLibrary.Settings.team_name_text?.Cast<string>() ?? Array.Empty<string>())
            .Concat(teams.Select(team => team.Name)));
        // The next number is one above the highest in use. Numbers 1, 3 and 7 give 8, an empty
        // table gives 1, and gaps are not reused.
        state.NextTeamNumber = Math.Max(1, max + 1);
        // Ready only when both an event and a venue are selected; whitespace-only values count as
        // missing.
        state.EventVenueReady = !string.IsNullOrWhiteSpace(EventSelection.SelectedEvent) && !string.IsNullOrWhiteSpace(HostPreferencesStore.Current.SelectedVenue);
        return state;
    }

    /// <summary>
    /// Inserts a new team. ValidateTeam trims request.Name in place and rejects short, long,
    /// blocked or duplicate names and numbers, so the INSERT writes the trimmed name. The id is a
    /// fresh GUID in "N" format (32 hex digits, no hyphens), and request.Id is ignored.
    /// </summary>
    internal static void AddTeam(string json)
    {
        EnsureTeamLeagueNumberColumn();
        EnsureTeamBonusColumn();
        var request = Deserialize<TeamRequest>(json);
        ValidateTeam(request, null);
        using (var connection = OpenConnection())
        using (var command = new SqliteCommand("INSERT INTO Teams (TeamID, TeamName, TeamNumber, TeamNumberPlayers, TeamHide, TeamBonus, LeagueNumber) VALUES (@id, @name, @number, @players, @hidden, @bonus, @league)", connection))
        {
            command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
            AddTeamParameters(command, request);
            command.ExecuteNonQuery();
            // The name joins the reusable library only after the row is written. A failed insert
            // throws first and leaves the library unchanged.
            AddTeamNameToLibrary(request.Name);
        }
    }

    /// <summary>
    /// Updates a team in place. Passing the team's own id to ValidateTeam lets it keep its current
    /// name and number without tripping the duplicate check.
    /// </summary>
    internal static void UpdateTeam(string json)
    {
        EnsureTeamLeagueNumberColumn();
        EnsureTeamBonusColumn();
        var request = Deserialize<TeamRequest>(json);
        if (string.IsNullOrWhiteSpace(request.Id))
            throw new InvalidOperationException("Select a team to update.");
        ValidateTeam(request, request.Id);
        using (var connection = OpenConnection())
        using (var command = new SqliteCommand("UPDATE Teams SET TeamName=@name, TeamNumber=@number, TeamNumberPlayers=@players, TeamHide=@hidden, TeamBonus=@bonus, LeagueNumber=@league WHERE TeamID=@id", connection))
        {
            command.Parameters.AddWithValue("@id", request.Id);
            AddTeamParameters(command, request);
            // No row matched, so the id is unknown. Throwing here also keeps the name out of the
            // library.
            if (command.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("The selected team could not be found.");
            AddTeamNameToLibrary(request.Name);
        }
    }

    /// <summary>
    /// Deletes a team and every result it has in any round. Both deletes share one transaction, so
    /// they take effect together at Commit; if one throws, disposing the uncommitted transaction
    /// rolls both back.
    /// </summary>
    internal static void DeleteTeam(string json)
    {
        var request = Deserialize<TeamRequest>(json);
        if (string.IsNullOrWhiteSpace(request.Id))
            throw new InvalidOperationException("Select a team to delete.");
        using (var connection = OpenConnection())
        using (var transaction = connection.BeginTransaction())
        {
            // Results are removed before the team row, so no result points at a missing TeamID
            // even inside the transaction.
            using (var scores = new SqliteCommand("DELETE FROM Results WHERE TeamID=@id", connection, transaction))
            {
                scores.Parameters.AddWithValue("@id", request.Id);
                scores.ExecuteNonQuery();
            }
            using (var team = new SqliteCommand("DELETE FROM Teams WHERE TeamID=@id", connection, transaction))
            {
                team.Parameters.AddWithValue("@id", request.Id);
                team.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Adds a name to the library without creating a team. It applies the same trimming, length and
    /// blocked-word checks as ValidateTeam but no duplicate check against Teams. A name already in
    /// the library is merged by IncludeSelected instead of added again.
    /// </summary>
    internal static void AddTeamLibraryName(string value)
    {
        EnsureSettingsCollections();
        var name = NormalizeName(value);
        ValidateName(name, "Team name");
        ValidateTeamNameLength(name);
        if (!IsTeamNameAllowed(name))
            throw new InvalidOperationException("Team name not allowed.");
        AddTeamNameToLibrary(name);
    }

    /// <summary>
    /// Removes a name from the library, matching without regard to case after trimming. A name that
    /// is not present leaves the contents as they were, but the list is still rewritten and saved.
    /// </summary>
    internal static void RemoveTeamLibraryName(string value)
    {
        EnsureSettingsCollections();
        var name = NormalizeName(value);
        SaveCollection(NameLibrary.Settings.team_name_text,
            NormalizeNames(NameLibrary.Settings.team_name_text?.Cast<string>() ?? Array.Empty<string>())
                .Where(item => !string.Equals(item, name, StringComparison.OrdinalIgnoreCase))
                .ToArray());
    }
    #endregion

    #region Event

    /// <summary>
    /// Returns the Event screen's lists and selections. The venue and region lists include the
    /// stored selection even when the library lacks it. When nothing is selected, NormalizeNames
    /// drops the appended empty string.
    /// </summary>
    internal static EventState CaptureEvent()
    {
        EnsureSettingsCollections();
        return new EventState
        {
            HostNames = PersistentHostSettings.GetHostNames(),
            EventNames = new[] { EventName },
            VenueNames = NormalizeNames((NameLibrary.Settings.venue_name_text?.Cast<string>() ?? Array.Empty<string>())
                .Append(HostPreferencesStore.Current.SelectedVenue ?? string.Empty)),
            RegionNames = NormalizeNames((NameLibrary.Settings.region_name_text?.Cast<string>() ?? Array.Empty<string>())
                .Append(HostPreferencesStore.Current.SelectedRegion ?? string.Empty)),
            SelectedEvent = EventName,
            SelectedVenue = HostPreferencesStore.Current.SelectedVenue ?? string.Empty,
            SelectedRegion = HostPreferencesStore.Current.SelectedRegion ?? string.Empty,
            SelectedHost = PersistentHostSettings.GetSelectedHost()
        };
    }

    /// <summary>
    /// Saves the Event screen. All checks run before anything is written, so a failed check leaves
    /// settings and selections untouched. Host and venue need at least two characters after
    /// trimming; region may be blank, but if given it also needs at least two.
    /// </summary>
    internal static void SaveEvent(string json)
    {
        EnsureSettingsCollections();
        var request = Deserialize<EventRequest>(json);
        var eventName = EventName;
        var venueName = NormalizeName(request.SelectedVenue);
        var regionName = NormalizeName(request.SelectedRegion);
        var hostName = NormalizeName(request.SelectedHost);
        ValidateName(hostName, "Host name");
        ValidateName(eventName, "Event name");
        ValidateName(venueName, "Venue name");
        if (!string.IsNullOrWhiteSpace(regionName) && regionName.Length < 2)
            throw new InvalidOperationException("Region name is too short.");

        // Each list is rebuilt from what the request sent plus the chosen value, so a selection
        // typed as new text is stored in its list. Entries the request leaves out are dropped from
        // the saved list.
        var events = new[] { EventName };
        var venues = IncludeSelected(request.VenueNames, venueName);
        // A blank region is not appended, so the region list is just the request's list,
        // normalized.
        var regions = string.IsNullOrWhiteSpace(regionName)
            ? NormalizeNames(request.RegionNames)
            : IncludeSelected(request.RegionNames, regionName);
        var hosts = IncludeSelected(request.HostNames, hostName);

        // SaveCollection already saves after each list. The closing NameLibrary.Settings.Save runs
        // after the selections below are assigned.
        SaveCollection(NameLibrary.Settings.event_name_text, events);
        SaveCollection(NameLibrary.Settings.venue_name_text, venues);
        SaveCollection(NameLibrary.Settings.region_name_text, regions);
        EventSelection.SelectedEvent = eventName;
        HostPreferencesStore.Current.SelectedVenue = venueName;
        HostPreferencesStore.Current.SelectedRegion = regionName;
        PersistentHostSettings.SaveHosts(hosts, hostName);
        NameLibrary.Settings.Save();
    }
    #endregion

    #region Scores

    /// <summary>
    /// Builds the score-entry view for one round. Round names come from Rounds in insertion order.
    /// The requested round is used if present (ignoring case), else the live round, else the last
    /// one. For example, "round 1-3" selects "Round 1-3", and an unknown name with no live match
    /// selects the most recent round.
    /// </summary>
    internal static ScoresState CaptureScores(Main main, string requestedRound)
    {
        var rounds = new List<string>();
        using (var connection = OpenConnection())
        using (var command = new SqliteCommand("SELECT RoundName FROM Rounds ORDER BY rowid", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var name = Convert.ToString(reader["RoundName"]) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(name)) rounds.Add(name);
            }
        }

        // Rounds exist only once the game starts. Throwing here also makes sure the last-round
        // fallback above has an element to pick.
        if (rounds.Count == 0)
            throw new InvalidOperationException("Rounds are created when the game starts. Start the game before entering scores.");

        var currentRound = ResolveCurrentRoundName(main);
        var selected = rounds.FirstOrDefault(item => string.Equals(item, requestedRound, StringComparison.OrdinalIgnoreCase))
            ?? rounds.FirstOrDefault(item => string.Equals(item, currentRound, StringComparison.OrdinalIgnoreCase))
            ?? rounds[rounds.Count - 1];
        // RoundID is looked up by the exact stored name; GetRoundId throws if the round cannot be
        // found.
        var roundId = GetRoundId(selected);
        // Uses an exact, case-insensitive name match, not the looser pattern in
        // IsRoundTwoQuestionFour.
        var isRoundTwoQuestionFour = string.Equals(selected, "Round 2-4", StringComparison.OrdinalIgnoreCase);
        var isCurrentRound = string.Equals(selected, currentRound, StringComparison.OrdinalIgnoreCase);

        // A round is a bonus round by its name, or, for the live round, when Main has a bonus
        // question or bonus scoring switched on.
        var isBonus = selected.Contains("Bonus", StringComparison.OrdinalIgnoreCase)
            || isCurrentRound && (main.BonusQuestion || main.BonusScoring);
        var correctAnswer = string.Empty;
        var storedPointValue = 0;
        // Earlier rounds take the letter and points recorded by QuestionStatsTracker. The live
        // round reads LegacyQuestion directly, trimmed and upper-cased, with negative points
        // clamped to 0.
        if (!isCurrentRound)
        {
            var scoring = QuestionStatsTracker.GetScoringDetails(selected);
            correctAnswer = scoring.CorrectLetter;
            storedPointValue = scoring.PointValue;
        }
        else
        {
            correctAnswer = (LegacyQuestion.CorrectLetter ?? string.Empty).Trim().ToUpperInvariant();
            storedPointValue = Math.Max(0, LegacyQuestion.PointValue);
        }
        // The live round always uses the current LegacyQuestion.PointValue value. An earlier round uses its
        // stored value when that is positive, and otherwise falls back to the round-number rule.
        var pointValue = isCurrentRound
            ? Math.Max(0, LegacyQuestion.PointValue)
            : storedPointValue > 0 ? storedPointValue : PointValueForRound(selected);

        var rows = new List<ScoreRow>();
        var teams = new List<(string Id, string Name, int Number)>();
        // Hidden teams are left out of the score list, which uses the same number-then-name order
        // as the Teams screen.
        using (var connection = OpenConnection())
        using (var command = new SqliteCommand("SELECT TeamID, TeamName, TeamNumber FROM Teams WHERE TeamHide=0 ORDER BY CAST(TeamNumber AS INTEGER), TeamName", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                teams.Add((Convert.ToString(reader["TeamID"]) ?? string.Empty,
                    Convert.ToString(reader["TeamName"]) ?? string.Empty,
                    ParseInt(reader["TeamNumber"])));
            }
        }

        using (var connection = OpenConnection())
        {
            foreach (var team in teams)
            {
                var row = ReadScoreRow(connection, team.Id, roundId, isRoundTwoQuestionFour);
                row.TeamId = team.Id;
                row.TeamName = team.Name;
                row.TeamNumber = team.Number;
                // A team is marked correct only when its row counts as entered and its score, less
                // any 25-point word bonus, is positive. An entered row scoring 0, or a negative
                // verdict score, is not credited.
                row.AnswerCorrect = row.Entered && IsCreditedAnswer(row, isRoundTwoQuestionFour);
                rows.Add(row);
            }
        }

        // For an earlier round with no recorded letter, the answer of the first credited team is
        // shown as the correct answer. If no team was credited, it stays empty.
        if (!isCurrentRound && string.IsNullOrWhiteSpace(correctAnswer))
            correctAnswer = rows.FirstOrDefault(row => row.AnswerCorrect)?.Answer ?? string.Empty;

        return new ScoresState
        {
            Rounds = rounds.ToArray(),
            SelectedRound = selected,
            PointValue = pointValue,
            IsBonus = isBonus,
            CorrectAnswer = correctAnswer,
            Scores = rows.ToArray()
        };
    }

    /// <summary>
    /// Records one team's multiple-choice answer. The letter must be A to D after trimming and
    /// upper-casing. The correct letter comes from the live question or the recorded stats, falling
    /// back to InferCorrectAnswer. A match earns the round's points; a miss earns 0, never a
    /// negative score.
    /// </summary>
    internal static void EnterAnswer(Main main, string json)
    {
        var request = Deserialize<ScoreRequest>(json);
        if (string.IsNullOrWhiteSpace(request.TeamId) || string.IsNullOrWhiteSpace(request.RoundName))
            throw new InvalidOperationException("Select a team and round.");

        var answer = NormalizeName(request.Answer).ToUpperInvariant();
        if (answer != "A" && answer != "B" && answer != "C" && answer != "D")
            throw new InvalidOperationException("Select answer A, B, C, or D.");

        // Runs before the lookups below so that, in Round 2-4, each bonus team already has its
        // 25-point row. The answer's points are then added on top instead of being blocked as a
        // duplicate.
        ApplyRoundTwoQuestionFourTeamBonuses(main, request.RoundName);
        var roundId = GetRoundId(request.RoundName);
        using (var connection = OpenConnection())
        {
            var isCurrentRound = string.Equals(request.RoundName, ResolveCurrentRoundName(main), StringComparison.OrdinalIgnoreCase);
            var correctAnswer = isCurrentRound
                ? LegacyQuestion.CorrectLetter ?? string.Empty
                : QuestionStatsTracker.GetScoringDetails(request.RoundName).CorrectLetter;
            // When no letter is recorded, letters other teams scored with are used, so an earlier
            // round can still be scored if any team earned points on it.
            if (string.IsNullOrWhiteSpace(correctAnswer))
                correctAnswer = InferCorrectAnswer(connection, roundId, request.RoundName);
            if (string.IsNullOrWhiteSpace(correctAnswer))
                throw new InvalidOperationException("The correct answer for this earlier question is unavailable. Its saved results can still be reviewed, but it cannot be rescored with an answer button.");

            // The letter comparison ignores case. For an earlier round, PointValueForRound prefers
            // the stored value and otherwise uses five times the round number, so a correct answer
            // on "Round 3-2" with nothing stored earns 15.
            var points = string.Equals(answer, correctAnswer, StringComparison.OrdinalIgnoreCase)
                ? Math.Max(0, isCurrentRound ? LegacyQuestion.PointValue : PointValueForRound(request.RoundName))
                : 0;

            // A row with a blank answer for this team and round, such as a word-bonus row or one
            // from ApplyBonus, is completed rather than duplicated. Without such a row, any
            // existing row blocks the entry; otherwise a new row is inserted.
            if (!TryGetUnansweredWordBonusResult(connection, roundId, request.TeamId, out var resultId, out var bonusScore))
            {
                if (ResultExists(connection, roundId, request.TeamId))
                    throw new InvalidOperationException("A result has already been entered for this team. Use Clear before entering it again.");
                InsertResult(connection, roundId, request.TeamId, points, 0, answer);
                QuestionStatsTracker.RecordMultipleChoiceResponse(request.RoundName, request.TeamId, answer, points);
                return;
            }

            using var command = new SqliteCommand("UPDATE Results SET Score=@score, Answer=@answer WHERE ResultID=@id", connection);
            // The answer's points are added to what the row already holds, so a 25-point bonus row
            // plus a correct 10-point answer becomes 35.
            command.Parameters.AddWithValue("@score", bonusScore + points);
            command.Parameters.AddWithValue("@answer", answer);
            command.Parameters.AddWithValue("@id", resultId);
            command.ExecuteNonQuery();
            QuestionStatsTracker.RecordMultipleChoiceResponse(request.RoundName, request.TeamId, answer, points);
        }
    }

    /// <summary>
    /// Records a right or wrong verdict instead of a letter. Right adds the round's points and
    /// stores the correct letter; wrong subtracts the same points and stores "X". A wrong verdict
    /// is accepted even when the correct letter is unknown, since it stores no letter.
    /// </summary>
    internal static void EnterVerdict(Main main, string json, bool right)
    {
        var request = Deserialize<ScoreRequest>(json);
        if (string.IsNullOrWhiteSpace(request.TeamId) || string.IsNullOrWhiteSpace(request.RoundName))
            throw new InvalidOperationException("Select a team and round.");

        var roundId = GetRoundId(request.RoundName);
        using (var connection = OpenConnection())
        {
            var isCurrentRound = string.Equals(request.RoundName, ResolveCurrentRoundName(main), StringComparison.OrdinalIgnoreCase);
            var storedAnswer = (isCurrentRound
                ? LegacyQuestion.CorrectLetter ?? string.Empty
                : QuestionStatsTracker.GetScoringDetails(request.RoundName).CorrectLetter)
                .Trim().ToUpperInvariant();
            var answer = storedAnswer;
            if (string.IsNullOrWhiteSpace(answer))
                answer = InferCorrectAnswer(connection, roundId, request.RoundName);
            // Only a right verdict needs a real letter to store. InferCorrectAnswer returns empty
            // when no team scored, and empty fails this test.
            if (right && answer is not ("A" or "B" or "C" or "D"))
                throw new InvalidOperationException("The answer to this earlier question is unavailable, so it cannot be rescored here. Use the Bonus / Score Correction tab.");
            // A Round 2-4 bonus team's bonus-only row takes the verdict on top of its bonus, as an
            // answer does in EnterAnswer. Any other existing row blocks a new entry.
            var bonusOnly = TryGetUnansweredWordBonusResult(connection, roundId, request.TeamId, out var resultId, out var bonusScore)
                && IsRoundTwoQuestionFourWordBonusTeam(connection, request.RoundName, request.TeamId);
            if (!bonusOnly && ResultExists(connection, roundId, request.TeamId))
                throw new InvalidOperationException("A result has already been entered for this team. Use Clear before entering it again.");

            // Example: an earlier "Round 4-3" with nothing stored gives 20, so right stores +20
            // and wrong stores -20.
            var pointValue = Math.Max(0, isCurrentRound ? LegacyQuestion.PointValue : PointValueForRound(request.RoundName));
            var score = right ? pointValue : -pointValue;
            var stored = right ? answer : "X";
            if (bonusOnly)
            {
                using var command = new SqliteCommand("UPDATE Results SET Score=@score, Answer=@answer WHERE ResultID=@id", connection);
                // The signed verdict score is added to the bonus, so a wrong 10-point verdict on a
                // 25-point bonus row leaves 15.
                command.Parameters.AddWithValue("@score", bonusScore + score);
                command.Parameters.AddWithValue("@answer", stored);
                command.Parameters.AddWithValue("@id", resultId);
                command.ExecuteNonQuery();
            }
            else InsertResult(connection, roundId, request.TeamId, score, 0, stored);
            // Stats receive the signed verdict score, not the row total, so the bonus is not
            // counted as the answer's points.
            QuestionStatsTracker.RecordMultipleChoiceResponse(request.RoundName, request.TeamId, stored, score);
        }
    }

    /// <summary>
    /// Undoes one team's entry for a round. Neither TeamId nor RoundName is checked for blank. An
    /// unknown round makes GetRoundId throw; an unknown team simply affects no rows.
    /// </summary>
    internal static void ClearAnswer(string json)
    {
        var request = Deserialize<ScoreRequest>(json);
        var roundId = GetRoundId(request.RoundName);
        using (var connection = OpenConnection())
        {
            // For a Round 2-4 bonus team, the row is reset to the bare 25-point bonus with no
            // answer instead of being deleted. The marker table is left alone, and with the score
            // at 25 ApplyRoundTwoQuestionFourTeamBonus adds nothing more, so the bonus is neither
            // lost nor doubled.
            if (IsRoundTwoQuestionFourWordBonusTeam(connection, request.RoundName, request.TeamId))
            {
                using var preserveBonus = new SqliteCommand("UPDATE Results SET Score=25, Joker=0, Answer='' WHERE RoundID=@round AND TeamID=@team", connection);
                preserveBonus.Parameters.AddWithValue("@round", roundId);
                preserveBonus.Parameters.AddWithValue("@team", request.TeamId);
                preserveBonus.ExecuteNonQuery();
                QuestionStatsTracker.ClearResponse(request.RoundName, request.TeamId);
                return;
            }
            using var command = new SqliteCommand("DELETE FROM Results WHERE RoundID=@round AND TeamID=@team", connection);
            command.Parameters.AddWithValue("@round", roundId);
            command.Parameters.AddWithValue("@team", request.TeamId);
            command.ExecuteNonQuery();
            QuestionStatsTracker.ClearResponse(request.RoundName, request.TeamId);
        }
    }

    /// <summary>
    /// Grants the 25-point bonus to every team flagged TeamBonus, but only when the round is Round
    /// 2-4. The round is the trimmed requested name if one is given, else the live round from Main.
    /// All grants share one transaction, so a failure partway through leaves no partial awards.
    /// </summary>
    internal static void ApplyRoundTwoQuestionFourTeamBonuses(Main main, string? requestedRound = null)
    {
        // The pattern accepts forms such as "Round 2-4", "2-4", "round 2 - Q4" and "Round2-Q 4",
        // ignoring case.
        if (!IsRoundTwoQuestionFour(string.IsNullOrWhiteSpace(requestedRound)
            ? ResolveCurrentRoundName(main)
            : requestedRound.Trim())) return;

        EnsureTeamBonusColumn();
        using var connection = OpenConnection();
        // The RoundID is always looked up by the exact name "Round 2-4", whichever spelling
        // matched above. GetRoundId throws if no round has that name.
        var roundId = GetRoundId("Round 2-4");

        // Team ids are collected and the reader closed before the transaction starts, so the loop
        // works from a fixed list.
        var assignedTeams = new List<string>();
        using (var command = new SqliteCommand("SELECT TeamID FROM Teams WHERE TeamBonus=1", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var teamId = Convert.ToString(reader["TeamID"]) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(teamId)) assignedTeams.Add(teamId);
            }
        }

        using var transaction = connection.BeginTransaction();
        foreach (var teamId in assignedTeams)
            ApplyRoundTwoQuestionFourTeamBonus(connection, transaction, roundId, teamId);
        transaction.Commit();
    }
    /// <summary>
    /// Adds the 25-point team bonus to a Round 2-4 entry while preserving the
    /// team's actual answered scoring.  The idempotency table keeps repeated result polls from
    /// awarding the same bonus twice.
    /// </summary>
    static void ApplyRoundTwoQuestionFourTeamBonus(DatabaseConnection connection, SqliteTransaction transaction, string roundId, string teamId)
    {
        // The marker table is created on demand. Its key of BonusKey, RoundID and TeamID allows
        // one marker per team per round for this bonus.
        using (var table = new SqliteCommand("CREATE TABLE IF NOT EXISTS ModernAppliedTeamBonuses (BonusKey TEXT NOT NULL, RoundID TEXT NOT NULL, TeamID TEXT NOT NULL, AppliedOn TEXT NOT NULL, PRIMARY KEY (BonusKey, RoundID, TeamID))", connection, transaction))
            table.ExecuteNonQuery();

        var resultId = string.Empty;
        var currentScore = 0;
        using (var lookup = new SqliteCommand("SELECT ResultID, Score FROM Results WHERE RoundID=@round AND TeamID=@team LIMIT 1", connection, transaction))
        {
            lookup.Parameters.AddWithValue("@round", roundId);
            lookup.Parameters.AddWithValue("@team", teamId);
            using var reader = lookup.ExecuteReader();
            if (reader.Read())
            {
                resultId = Convert.ToString(reader["ResultID"]) ?? string.Empty;
                currentScore = ParseInt(reader["Score"]);
            }
        }

        // Cases: with a marker and a row of at least 25, nothing changes. With a marker but the
        // row missing or below 25, the marker is dropped and the bonus given again. With no row, a
        // 25-point row with a blank answer is inserted. A row below 25 gets 25 added, so 10
        // becomes 35. A row at 25 or more without a marker only gets the marker, so 30 stays 30.
        var applied = false;
        using (var check = new SqliteCommand("SELECT COUNT(*) FROM ModernAppliedTeamBonuses WHERE BonusKey=@key AND RoundID=@round AND TeamID=@team", connection, transaction))
        {
            check.Parameters.AddWithValue("@key", "R2Q4_WORD_BONUS_25");
            check.Parameters.AddWithValue("@round", roundId);
            check.Parameters.AddWithValue("@team", teamId);
            applied = Convert.ToInt32(check.ExecuteScalar()) > 0;
        }
        if (applied && !string.IsNullOrWhiteSpace(resultId) && currentScore >= 25) return;
        if (applied)
        {
            using var removeStaleMarker = new SqliteCommand("DELETE FROM ModernAppliedTeamBonuses WHERE BonusKey=@key AND RoundID=@round AND TeamID=@team", connection, transaction);
            removeStaleMarker.Parameters.AddWithValue("@key", "R2Q4_WORD_BONUS_25");
            removeStaleMarker.Parameters.AddWithValue("@round", roundId);
            removeStaleMarker.Parameters.AddWithValue("@team", teamId);
            removeStaleMarker.ExecuteNonQuery();
        }
        if (string.IsNullOrWhiteSpace(resultId))
        {
            using var create = new SqliteCommand("INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, 25, 0, 999, '')", connection, transaction);
            create.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
            create.Parameters.AddWithValue("@round", roundId);
            create.Parameters.AddWithValue("@team", teamId);
            create.ExecuteNonQuery();
        }
        else if (currentScore < 25)
        {
            // COALESCE treats a NULL score as 0, so such a row ends at 25.
            using var add = new SqliteCommand("UPDATE Results SET Score=COALESCE(Score, 0)+25 WHERE ResultID=@id", connection, transaction);
            add.Parameters.AddWithValue("@id", resultId);
            add.ExecuteNonQuery();
        }
        // INSERT OR REPLACE refreshes AppliedOn if a marker already exists. The time is UTC in
        // round-trip "O" format.
        using var mark = new SqliteCommand("INSERT OR REPLACE INTO ModernAppliedTeamBonuses (BonusKey, RoundID, TeamID, AppliedOn) VALUES (@key, @round, @team, @time)", connection, transaction);
        mark.Parameters.AddWithValue("@key", "R2Q4_WORD_BONUS_25");
        mark.Parameters.AddWithValue("@round", roundId);
        mark.Parameters.AddWithValue("@team", teamId);
        mark.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("O"));
        mark.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches an optional "Round", then 2, a hyphen, an optional "Q", and 4, with spaces allowed
    /// between the parts and nothing before or after.
    /// </summary>
    static bool IsRoundTwoQuestionFour(string? roundName) =>
        Regex.IsMatch(roundName ?? string.Empty, @"^(?:Round\s*)?2\s*-\s*(?:Q\s*)?4$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Sets, rather than adds to, one team's score for a round, creating the row if none exists.
    /// Scores must lie between -9999 and 9999. A new row gets a blank answer, so a later
    /// EnterAnswer adds the answer's points onto it.
    /// </summary>
    internal static void ApplyBonus(string json)
    {
        var request = Deserialize<ScoreRequest>(json);
        if (string.IsNullOrWhiteSpace(request.TeamId))
            throw new InvalidOperationException("Select a team.");
        if (request.BonusScore is < -9999 or > 9999)
            throw new InvalidOperationException("Bonus scores are limited to four digits.");
        var roundId = GetRoundId(request.RoundName);
        using var connection = OpenConnection();
        using var select = new SqliteCommand("SELECT ResultID, Score FROM Results WHERE RoundID=@round AND TeamID=@team LIMIT 1", connection);
        select.Parameters.AddWithValue("@round", roundId);
        select.Parameters.AddWithValue("@team", request.TeamId);
        using var reader = select.ExecuteReader();
        // The reader must be closed before the UPDATE or INSERT runs on the same connection, so
        // both branches close it first.
        if (reader.Read())
        {
            var id = Convert.ToString(reader["ResultID"]) ?? string.Empty;
            reader.Close();
            using var update = new SqliteCommand("UPDATE Results SET Score=@score WHERE ResultID=@id", connection);
            update.Parameters.AddWithValue("@score", request.BonusScore);
            update.Parameters.AddWithValue("@id", id);
            update.ExecuteNonQuery();
            QuestionStatsTracker.RecordBonusResponse(request.RoundName, request.TeamId, request.BonusScore);
        }
        else
        {
            reader.Close();
            InsertResult(connection, roundId, request.TeamId, request.BonusScore, 0, string.Empty);
            QuestionStatsTracker.RecordBonusResponse(request.RoundName, request.TeamId, request.BonusScore);
        }
    }

    /// <summary>
    /// Sets scores for many teams in one round inside one transaction. The body is either a bare
    /// array, whose first element names the round, or an object with RoundName and Scores. Entries
    /// without a team are skipped. An entry naming another round or out of range throws, and the
    /// uncommitted transaction is rolled back on disposal.
    /// </summary>
    internal static string ApplyBonusAll(string json)
    {
        // An empty body parses as "{}", which gives a batch with no round and so fails the round
        // check.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        ScoreRequest[] requests;
        string roundName;
        if (document.RootElement.ValueKind == JsonValueKind.Array)
        {
            // These calls use default JsonSerializer options, unlike Deserialize<T>, so property
            // names must match the case of the C# names.
            requests = JsonSerializer.Deserialize<ScoreRequest[]>(document.RootElement) ?? Array.Empty<ScoreRequest>();
            roundName = requests.FirstOrDefault()?.RoundName ?? string.Empty;
        }
        else
        {
            var batch = JsonSerializer.Deserialize<BonusBatchRequest>(document.RootElement) ?? new BonusBatchRequest();
            requests = batch.Scores ?? Array.Empty<ScoreRequest>();
            roundName = batch.RoundName;
        }
        if (string.IsNullOrWhiteSpace(roundName))
            throw new InvalidOperationException("Select a round.");
        // The round is resolved before the empty check. An empty list for an unknown round still
        // throws; an empty list for a valid round returns without writing.
        var roundId = GetRoundId(roundName);
        if (requests.Length == 0) return roundName;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var request in requests)
        {
            if (string.IsNullOrWhiteSpace(request.TeamId)) continue;
            // Round names are compared ignoring case, and every row uses the batch round's
            // RoundID, so "round 1-2" entries in a "Round 1-2" batch are accepted.
            if (!string.Equals(request.RoundName, roundName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("All bonus scores must be for the same round.");
            if (request.BonusScore is < -9999 or > 9999)
                throw new InvalidOperationException("Bonus scores are limited to four digits.");
            using var select = new SqliteCommand("SELECT ResultID FROM Results WHERE RoundID=@round AND TeamID=@team LIMIT 1", connection, transaction);
            select.Parameters.AddWithValue("@round", roundId);
            select.Parameters.AddWithValue("@team", request.TeamId);
            // ExecuteScalar returns null when no row matches; Convert.ToString turns that into an
            // empty string, which takes the insert branch.
            var resultId = Convert.ToString(select.ExecuteScalar()) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(resultId))
            {
                using var insert = new SqliteCommand("INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, @score, 0, 999, '')", connection, transaction);
                insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                insert.Parameters.AddWithValue("@round", roundId);
                insert.Parameters.AddWithValue("@team", request.TeamId);
                insert.Parameters.AddWithValue("@score", request.BonusScore);
                insert.ExecuteNonQuery();
            }
            else
            {
                using var update = new SqliteCommand("UPDATE Results SET Score=@score WHERE ResultID=@id", connection, transaction);
                update.Parameters.AddWithValue("@score", request.BonusScore);
                update.Parameters.AddWithValue("@id", resultId);
                update.ExecuteNonQuery();
            }
            QuestionStatsTracker.RecordBonusResponse(request.RoundName, request.TeamId, request.BonusScore);
        }
        transaction.Commit();
        return roundName;
    }

    /// <summary>
    /// Matches an optional "R" or "Round", the digit 4, an optional hyphen, then "Bonus" or "Ante
    /// Up" with an optional "!". "Round 4-Bonus", "R4 Ante Up!" and "4Bonus" match; "Round 4-3"
    /// does not. Null gives false.
    /// </summary>
    internal static bool IsFinalAnteUpRound(string roundName) =>
        Regex.IsMatch(roundName?.Trim() ?? string.Empty,
            @"^(?:R(?:ound)?\s*)?4\s*(?:-\s*)?(?:Bonus|Ante\s*Up!?)$",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// True when the passed name or the text of main.Label_round_dalvebex matches, or when
    /// LegacyQuestion or Main is on round 4 with a bonus question or bonus scoring.
    /// </summary>
    internal static bool IsFinalAnteUpRound(Main main, string roundName)
    {
        return IsFinalAnteUpRound(roundName)
            || IsFinalAnteUpRound(main.Label_round_dalvebex.Text)
            || ((LegacyQuestion.Round == 4 || main.CurrentRound == 4) && (main.BonusQuestion || main.BonusScoring));
    }

    /// <summary>
    /// Adds a signed correction to each listed team's most recently inserted result, inside one
    /// transaction. Entries without a team or with a zero correction are skipped. The correction
    /// and the new score must both lie between -9999 and 9999: a latest score of 9990 plus 20 gives
    /// 10010, which throws and rolls back every correction. Returns the first entry's round name,
    /// even if blank.
    /// </summary>
    internal static string ApplyScoreCorrectionsAll(string json)
    {
        // Default serializer options apply here, so property names must match case exactly.
        ScoreRequest[] requests = string.IsNullOrWhiteSpace(json)
            ? Array.Empty<ScoreRequest>()
            : JsonSerializer.Deserialize<ScoreRequest[]>(json) ?? Array.Empty<ScoreRequest>();
        if (requests.Length == 0)
            throw new InvalidOperationException("Enter at least one score correction before saving.");
        var roundName = requests[0].RoundName;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var request in requests)
        {
            if (string.IsNullOrWhiteSpace(request.TeamId) || request.Correction == 0) continue;
            if (request.Correction is < -9999 or > 9999)
                throw new InvalidOperationException("Score corrections are limited to four digits.");
            // Descending rowid picks the team's last inserted row in any round, which may not be
            // the round named in the request.
            using var select = new SqliteCommand("SELECT ResultID, Score FROM Results WHERE TeamID=@team ORDER BY rowid DESC LIMIT 1", connection, transaction);
            select.Parameters.AddWithValue("@team", request.TeamId);
            using var reader = select.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException("A team must have at least one entered result before its total can be corrected.");
            var id = Convert.ToString(reader["ResultID"]) ?? string.Empty;
            // checked makes an int overflow throw OverflowException; the range check below bounds
            // any sum that fits.
            var total = checked(ParseInt(reader["Score"]) + request.Correction);
            reader.Close();
            if (total is < -9999 or > 9999)
                throw new InvalidOperationException("A corrected round score cannot exceed four digits.");
            using var update = new SqliteCommand("UPDATE Results SET Score=@score WHERE ResultID=@id", connection, transaction);
            update.Parameters.AddWithValue("@score", total);
            update.Parameters.AddWithValue("@id", id);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
        return roundName;
    }

    /// <summary>
    /// Pulls a round name out of plain text, a JSON string, a JSON object with RoundName, or an
    /// array whose first element is such an object. Text that does not start with a quote, brace or
    /// bracket is returned trimmed, and so is text that fails to parse as JSON.
    /// </summary>
    internal static string RequestedRound(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        var trimmed = json.Trim();
        if (trimmed[0] is not ('"' or '{' or '['))
            return trimmed;
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.String)
                return root.GetString() ?? string.Empty;
            if (root.ValueKind == JsonValueKind.Array)
            {
                if (root.GetArrayLength() == 0) return string.Empty;
                root = root[0];
            }
            // TryGetProperty is case-sensitive, so "roundName" gives an empty string. A RoundName
            // that is neither a string nor null makes GetString throw InvalidOperationException,
            // which is not caught here.
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("RoundName", out var value)
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException)
        {
            return trimmed;
        }
    }

    /// <summary>
    /// Fills one team's row: the round's score, joker flag and answer, plus the team's total over
    /// all rounds. With no result row, the round fields keep their defaults and Entered stays
    /// false.
    /// </summary>
    static ScoreRow ReadScoreRow(DatabaseConnection connection, string teamId, string roundId, bool isRoundTwoQuestionFour)
    {
        var row = new ScoreRow();
        using (var result = new SqliteCommand("SELECT Score, Joker, Answer FROM Results WHERE TeamID=@team AND RoundID=@round LIMIT 1", connection))
        {
            result.Parameters.AddWithValue("@team", teamId);
            result.Parameters.AddWithValue("@round", roundId);
            using var reader = result.ExecuteReader();
            if (reader.Read())
            {
                row.RoundScore = ParseInt(reader["Score"]);
                row.BonusScore = row.RoundScore;
                row.DoublePoints = ParseInt(reader["Joker"]) == 1;
                row.Answer = Convert.ToString(reader["Answer"]) ?? string.Empty;
                // In Round 2-4, a row with a blank answer is the bare word bonus and does not
                // count as entered. In other rounds any row counts.
                row.Entered = !isRoundTwoQuestionFour || !string.IsNullOrWhiteSpace(row.Answer);
                // The bonus is reported only for a flagged team whose round score is at least 25.
                row.WordBonusApplied = isRoundTwoQuestionFour
                    && row.RoundScore >= 25
                    && IsRoundTwoQuestionFourWordBonusTeam(connection, "Round 2-4", teamId);
            }
        }
        // Joker rows count double in the total: a 10 with Joker=1 plus a 5 without gives 25. A
        // team with no results totals 0.
        using (var total = new SqliteCommand("SELECT COALESCE(SUM(CASE WHEN Joker=1 THEN CAST(Score AS INTEGER)*2 ELSE CAST(Score AS INTEGER) END),0) FROM Results WHERE TeamID=@team", connection))
        {
            total.Parameters.AddWithValue("@team", teamId);
            row.TotalScore = ParseInt(total.ExecuteScalar());
        }
        return row;
    }

    /// <summary>
    /// Removes the word bonus before judging correctness. A 35 with the bonus leaves 10 and is
    /// credited; exactly 25 leaves 0 and is not. Negative verdict scores are never credited.
    /// </summary>
    static bool IsCreditedAnswer(ScoreRow row, bool isRoundTwoQuestionFour)
    {
        var points = row.RoundScore;
        if (isRoundTwoQuestionFour && row.WordBonusApplied)
            points -= 25;
        return points > 0;
    }
    /// <summary>
    /// Guesses the correct letter from saved answers: the first returned row whose score, less 25
    /// for a flagged team in Round 2-4, is positive. The query has no ORDER BY, so if teams scored
    /// with different letters, the result depends on the order SQLite returns rows. Returns empty
    /// when no answered row scored.
    /// </summary>
    static string InferCorrectAnswer(DatabaseConnection connection, string roundId, string roundName)
    {
        var answered = new List<(string TeamId, string Answer, int Score)>();
        using (var command = new SqliteCommand("SELECT TeamID, Answer, Score FROM Results WHERE RoundID=@round AND COALESCE(Answer, '')<>''", connection))
        {
            command.Parameters.AddWithValue("@round", roundId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                answered.Add((Convert.ToString(reader["TeamID"]) ?? string.Empty,
                    (Convert.ToString(reader["Answer"]) ?? string.Empty).Trim().ToUpperInvariant(),
                    ParseInt(reader["Score"])));
        }

        var skipWordBonus = IsRoundTwoQuestionFour(roundName);
        foreach (var item in answered)
        {
            var score = item.Score;
            if (skipWordBonus && IsRoundTwoQuestionFourWordBonusTeam(connection, roundName, item.TeamId))
                score -= 25;
            if (score > 0) return item.Answer;
        }
        return string.Empty;
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Checks a team request and trims request.Name in place, so callers store the trimmed form.
    /// Duplicates are found by lower-cased name or numeric team number against all other teams;
    /// excludeId skips the team being updated.
    /// </summary>
    static void ValidateTeam(TeamRequest request, string? excludeId)
    {
        request.Name = NormalizeName(request.Name);
        ValidateName(request.Name, "Team name");
        ValidateTeamNameLength(request.Name);
        if (!IsTeamNameAllowed(request.Name))
            throw new InvalidOperationException("Team name not allowed.");
        if (request.Number < 0 || request.Players < 0)
            throw new InvalidOperationException("Team number and player count cannot be negative.");
        if (request.LeagueNumber < 0)
            throw new InvalidOperationException("League number cannot be negative.");
        using var connection = OpenConnection();
        // With no excludeId, @exclude is '' and the second clause holds for every row. SQLite's
        // LOWER folds only ASCII letters.
        using var command = new SqliteCommand("SELECT COUNT(*) FROM Teams WHERE (LOWER(TeamName)=LOWER(@name) OR CAST(TeamNumber AS INTEGER)=@number) AND (@exclude='' OR TeamID<>@exclude)", connection);
        command.Parameters.AddWithValue("@name", request.Name);
        command.Parameters.AddWithValue("@number", request.Number);
        command.Parameters.AddWithValue("@exclude", excludeId ?? string.Empty);
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            throw new InvalidOperationException("That team name or team number is already in use.");
    }

    /// <summary>
    /// Checks a name against the words in a database file under AppPaths.Root; if the file is
    /// absent, every name is allowed. Entries ending in '*' block any name containing the stem;
    /// other entries block only an exact match; both ignore case. "abc*" rejects "xabcx", while
    /// "abc" rejects only "abc". A lone "*" has an empty stem and blocks every name.
    /// </summary>
    static bool IsTeamNameAllowed(string name)
    {
        var file = Path.Combine(AppPaths.Root, "bltn.db3");
        if (!File.Exists(file)) return true;
        using var connection = new DatabaseConnection("data source=" + file + "; Version=3;");
        connection.Open();
        using var command = new SqliteCommand("SELECT word FROM Data", connection);
        using var reader = command.ExecuteReader();
        var candidate = name.ToLowerInvariant();
        while (reader.Read())
        {
            var word = (Convert.ToString(reader["word"]) ?? string.Empty).ToLowerInvariant();
            if (word.EndsWith("*", StringComparison.Ordinal))
            {
                if (candidate.Contains(word.TrimEnd('*'), StringComparison.Ordinal))
                    return false;
            }
            else if (candidate == word)
                return false;
        }
        return true;
    }

    static void AddTeamParameters(SqliteCommand command, TeamRequest request)
    {
        command.Parameters.AddWithValue("@name", request.Name);
        command.Parameters.AddWithValue("@number", request.Number);
        command.Parameters.AddWithValue("@players", request.Players);
        command.Parameters.AddWithValue("@hidden", request.Hidden ? 1 : 0);
        command.Parameters.AddWithValue("@bonus", request.AddBonus ? 1 : 0);
        command.Parameters.AddWithValue("@league", request.LeagueNumber);
    }

    /// <summary>
    /// Older databases did not contain a dedicated league column. Create it once and let
    /// teams default to zero.
    /// </summary>
    internal static void EnsureTeamLeagueNumberColumn()
    {
        // The column check comes first because ALTER TABLE ADD COLUMN fails when the column
        // already exists. Existing rows then read the default of 0.
        using var connection = OpenConnection();
        if (ColumnExists(connection, "Teams", "LeagueNumber")) return;
        using var command = new SqliteCommand("ALTER TABLE Teams ADD COLUMN LeagueNumber INTEGER DEFAULT 0", connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same pattern for TeamBonus, which marks the Round 2-4 bonus teams. It runs before queries
    /// that name this column.
    /// </summary>
    internal static void EnsureTeamBonusColumn()
    {
        using var connection = OpenConnection();
        if (ColumnExists(connection, "Teams", "TeamBonus")) return;
        using var command = new SqliteCommand("ALTER TABLE Teams ADD COLUMN TeamBonus INTEGER DEFAULT 0", connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds the team's row for the round when its Answer is blank or NULL, and returns the row's
    /// id and score. It ignores the TeamBonus flag, so a row from ApplyBonus also qualifies. No
    /// row, or a non-blank answer, gives false.
    /// </summary>
    static bool TryGetUnansweredWordBonusResult(DatabaseConnection connection, string roundId, string teamId, out string resultId, out int score)
    {
        resultId = string.Empty;
        score = 0;
        using var command = new SqliteCommand("SELECT ResultID, Score, Answer FROM Results WHERE RoundID=@round AND TeamID=@team LIMIT 1", connection);
        command.Parameters.AddWithValue("@round", roundId);
        command.Parameters.AddWithValue("@team", teamId);
        using var reader = command.ExecuteReader();
        if (!reader.Read() || !string.IsNullOrWhiteSpace(Convert.ToString(reader["Answer"]))) return false;
        resultId = Convert.ToString(reader["ResultID"]) ?? string.Empty;
        score = ParseInt(reader["Score"]);
        return !string.IsNullOrWhiteSpace(resultId);
    }

    /// <summary>
    /// True only for the exact name "Round 2-4", ignoring case, and a team with TeamBonus set.
    /// EnsureTeamBonusColumn runs first on its own connection, so the query can rely on the column
    /// existing.
    /// </summary>
    static bool IsRoundTwoQuestionFourWordBonusTeam(DatabaseConnection connection, string roundName, string teamId)
    {
        if (!string.Equals(roundName, "Round 2-4", StringComparison.OrdinalIgnoreCase)) return false;
        EnsureTeamBonusColumn();
        using var command = new SqliteCommand("SELECT COUNT(*) FROM Teams WHERE TeamID=@team AND TeamBonus=1", connection);
        command.Parameters.AddWithValue("@team", teamId);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// table_info returns one row per column, and each row's "name" is compared ignoring case.
    /// </summary>
    static bool ColumnExists(DatabaseConnection connection, string tableName, string columnName)
    {
        using var command = new SqliteCommand("PRAGMA table_info(" + tableName + ")", connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(Convert.ToString(reader["name"]), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Merges one name into the library and saves it. If the name is already present in another
    /// case, the stored spelling is kept, because Distinct keeps the first occurrence.
    /// </summary>
    static void AddTeamNameToLibrary(string name)
    {
        EnsureSettingsCollections();
        var values = NormalizeNames(NameLibrary.Settings.team_name_text?.Cast<string>() ?? Array.Empty<string>());
        values = IncludeSelected(values, name);
        SaveCollection(NameLibrary.Settings.team_name_text, values);
    }

    /// <summary>
    /// Creates any missing list so that later reads and SaveCollection calls find no null.
    /// </summary>
    static void EnsureSettingsCollections()
    {
        if (NameLibrary.Settings.event_name_text == null) NameLibrary.Settings.event_name_text = new StringCollection();
        if (NameLibrary.Settings.venue_name_text == null) NameLibrary.Settings.venue_name_text = new StringCollection();
        if (NameLibrary.Settings.region_name_text == null) NameLibrary.Settings.region_name_text = new StringCollection();
        if (NameLibrary.Settings.team_name_text == null) NameLibrary.Settings.team_name_text = new StringCollection();
    }

    /// <summary>
    /// Replaces a list's contents with the normalized values and saves settings at once. A null
    /// collection is skipped without saving.
    /// </summary>
    static void SaveCollection(StringCollection? collection, IEnumerable<string> values)
    {
        if (collection == null) return;
        collection.Clear();
        collection.AddRange(NormalizeNames(values));
        NameLibrary.Settings.Save();
    }

    /// <summary>
    /// Appends the chosen value and normalizes, so a blank choice is dropped and one already
    /// present in another case is not added twice.
    /// </summary>
    static string[] IncludeSelected(IEnumerable<string> values, string selected) =>
        NormalizeNames((values ?? Array.Empty<string>()).Append(selected));

    /// <summary>
    /// Trims, drops blanks, removes case-insensitive duplicates keeping the first spelling, and
    /// sorts ignoring case: " Bob", "bob", "" and "al" give "al", "Bob". Null input gives an empty
    /// array.
    /// </summary>
    static string[] NormalizeNames(IEnumerable<string> values) =>
        (values ?? Array.Empty<string>())
            .Select(NormalizeName)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Null becomes empty; only leading and trailing whitespace is removed.
    /// </summary>
    static string NormalizeName(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Requires at least two characters. An empty or one-letter value throws with the label in the
    /// message, as in "Team name is too short."
    /// </summary>
    static void ValidateName(string value, string label)
    {
        if (value.Length < 2)
            throw new InvalidOperationException(label + " is too short.");
    }

    static void ValidateTeamNameLength(string name)
    {
        if (name.Length > MaximumTeamNameLength)
            throw new InvalidOperationException($"Team names may be up to {MaximumTeamNameLength} characters.");
    }

    /// <summary>
    /// Rebuilds the live round's name as stored in Rounds. A tiebreaker overrides everything.
    /// Questions 5, 10, 15, 20, 25 and 30 are bonus questions unless MysteryMode is active, and so
    /// is any question while Main has a bonus question or bonus scoring on. Round 2, question 10
    /// gives "Round 2-Bonus"; question 7 gives "Round 2-7".
    /// </summary>
    static string ResolveCurrentRoundName(Main main)
    {
        if (main.TiebreakerQuestion) return "Tiebreaker";
        var bonus = main.BonusQuestion || main.BonusScoring || (!MysteryMode.Active && LegacyQuestion.Number is 5 or 10 or 15 or 20 or 25 or 30);
        return $"Round {LegacyQuestion.Round}-{(bonus ? "Bonus" : LegacyQuestion.Number.ToString())}";
    }

    /// <summary>
    /// Used by EnterAnswer and EnterVerdict for rounds that are not live, and by CaptureScores when
    /// no positive stored value exists.
    /// </summary>
    static int PointValueForRound(string roundName)
    {
        // A round shown earlier keeps the points it was shown with, as the score view shows them.
        var stored = QuestionStatsTracker.GetScoringDetails(roundName).PointValue;
        if (stored > 0) return stored;
        var match = Regex.Match(roundName, @"Round\s+(\d+)", RegexOptions.IgnoreCase);
        // Otherwise points are five times the round number. "Round 3-2" gives 15. A name without
        // "Round n" gives 0.
        return match.Success && int.TryParse(match.Groups[1].Value, out var round) ? Math.Max(0, round * 5) : 0;
    }

    /// <summary>
    /// Looks up the RoundID on its own connection. A missing or blank id throws, so no result is
    /// written under an empty round.
    /// </summary>
    static string GetRoundId(string roundName)
    {
        using var connection = OpenConnection();
        using var command = new SqliteCommand("SELECT RoundID FROM Rounds WHERE RoundName=@name LIMIT 1", connection);
        command.Parameters.AddWithValue("@name", roundName);
        var id = Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidOperationException("The selected round could not be found.");
        return id;
    }

    /// <summary>
    /// Counts every row for the team and round, answered or not, so a bonus-only row also counts.
    /// </summary>
    static bool ResultExists(DatabaseConnection connection, string roundId, string teamId)
    {
        using var command = new SqliteCommand("SELECT COUNT(*) FROM Results WHERE RoundID=@round AND TeamID=@team", connection);
        command.Parameters.AddWithValue("@round", roundId);
        command.Parameters.AddWithValue("@team", teamId);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Writes one result with a new GUID id and LastScore 999; every caller here passes joker 0.
    /// </summary>
    static void InsertResult(DatabaseConnection connection, string roundId, string teamId, int score, int joker, string answer)
    {
        using var command = new SqliteCommand("INSERT INTO Results (ResultID, RoundID, TeamID, Score, Joker, LastScore, Answer) VALUES (@id, @round, @team, @score, @joker, 999, @answer)", connection);
        command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("@round", roundId);
        command.Parameters.AddWithValue("@team", teamId);
        command.Parameters.AddWithValue("@score", score);
        command.Parameters.AddWithValue("@joker", joker);
        command.Parameters.AddWithValue("@answer", answer);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a new connection on each call; the caller owns it and must dispose it. Several helpers
    /// open a second connection while a caller's connection is still open.
    /// </summary>
    static DatabaseConnection OpenConnection()
    {
        var connection = new DatabaseConnection($"Data Source={AppPaths.RuntimeDatabase};Version=3;");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Any value whose text is not a plain integer, including null, DBNull, "12.5" or "abc",
    /// becomes 0.
    /// </summary>
    static int ParseInt(object? value) => int.TryParse(Convert.ToString(value), out var result) ? result : 0;

    /// <summary>
    /// A blank body or JSON null gives a default T, and property names match regardless of case.
    /// Malformed JSON throws JsonException to the caller.
    /// </summary>
    static T Deserialize<T>(string json) where T : class, new() =>
        string.IsNullOrWhiteSpace(json)
            ? new T()
            : JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new T();

    #endregion

    #region Result models

    /// <summary>
    /// AddBonus mirrors the TeamBonus column and Hidden mirrors TeamHide, both read as nonzero
    /// flags.
    /// </summary>
    internal sealed class TeamRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public int Players { get; set; }
        public bool Hidden { get; set; }
        public bool AddBonus { get; set; }
        public int LeagueNumber { get; set; }
    }

    /// <summary>
    /// NextTeamNumber suggests a number for a new team, and EventVenueReady reports whether an
    /// event and a venue are both chosen.
    /// </summary>
    internal sealed class TeamsState
    {
        public TeamRow[] Teams { get; set; } = Array.Empty<TeamRow>();
        public string[] TeamNames { get; set; } = Array.Empty<string>();
        public int NextTeamNumber { get; set; } = 1;
        public bool EventVenueReady { get; set; }
    }

    internal sealed class EventState
    {
        public string[] HostNames { get; set; } = Array.Empty<string>();
        public string[] EventNames { get; set; } = Array.Empty<string>();
        public string[] VenueNames { get; set; } = Array.Empty<string>();
        public string[] RegionNames { get; set; } = Array.Empty<string>();
        public string SelectedEvent { get; set; } = string.Empty;
        public string SelectedVenue { get; set; } = string.Empty;
        public string SelectedRegion { get; set; } = string.Empty;
        public string SelectedHost { get; set; } = string.Empty;
    }

    /// <summary>
    /// RoundScore and BonusScore hold the same stored value, and TotalScore spans all rounds with
    /// joker rows doubled. Answer is the stored letter, "X" for a wrong verdict, or blank.
    /// </summary>
    internal sealed class ScoreRow
    {
        public string TeamId { get; set; } = string.Empty;
        public string TeamName { get; set; } = string.Empty;
        public int TeamNumber { get; set; }
        public int RoundScore { get; set; }
        public int TotalScore { get; set; }
        public bool Entered { get; set; }
        public bool DoublePoints { get; set; }
        public int BonusScore { get; set; }
        public string Answer { get; set; } = string.Empty;
        public bool WordBonusApplied { get; set; }
        public bool AnswerCorrect { get; set; }
    }

    /// <summary>
    /// CorrectAnswer may be empty when no letter is known for the round.
    /// </summary>
    internal sealed class ScoresState
    {
        public string[] Rounds { get; set; } = Array.Empty<string>();
        public string SelectedRound { get; set; } = string.Empty;
        public int PointValue { get; set; }
        public bool IsBonus { get; set; }
        public string CorrectAnswer { get; set; } = string.Empty;
        public ScoreRow[] Scores { get; set; } = Array.Empty<ScoreRow>();
    }

    /// <summary>
    /// AddTeam ignores Id; UpdateTeam and DeleteTeam require it.
    /// </summary>
    sealed class TeamRequest
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public int Players { get; set; }
        public bool Hidden { get; set; }
        public bool AddBonus { get; set; }
        public int LeagueNumber { get; set; }
    }

    sealed class EventRequest
    {
        public string[] HostNames { get; set; } = Array.Empty<string>();
        public string[] EventNames { get; set; } = Array.Empty<string>();
        public string[] VenueNames { get; set; } = Array.Empty<string>();
        public string[] RegionNames { get; set; } = Array.Empty<string>();
        public string SelectedEvent { get; set; } = string.Empty;
        public string SelectedVenue { get; set; } = string.Empty;
        public string SelectedRegion { get; set; } = string.Empty;
        public string SelectedHost { get; set; } = string.Empty;
    }

    /// <summary>
    /// ApplyBonus and ApplyBonusAll use BonusScore as a replacement score, while
    /// ApplyScoreCorrectionsAll adds Correction as a signed amount.
    /// </summary>
    sealed class ScoreRequest
    {
        public string RoundName { get; set; } = string.Empty;
        public string TeamId { get; set; } = string.Empty;
        public string Answer { get; set; } = string.Empty;
        public int BonusScore { get; set; }
        public int Correction { get; set; }
    }

    /// <summary>
    /// The object form accepted by ApplyBonusAll. Its JSON names must match case exactly, because
    /// that call uses default serializer options.
    /// </summary>
    sealed class BonusBatchRequest
    {
        public string RoundName { get; set; } = string.Empty;
        public ScoreRequest[] Scores { get; set; } = Array.Empty<ScoreRequest>();
    }
    #endregion
}
