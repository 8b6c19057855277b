/*
 * Tests the end of a game: final places from total scores, the host ordering of tied teams after a
 * tiebreaker, the flags kept in FinalStandings.json, the shares of answers and wagers in a round,
 * question stats across a restart, and queuing the game into Results. The constructor installs the
 * trivia game, creates four rounds and adds three teams before each test. Bonus sets one team's
 * bonus score for a named round through the JSON request the host operations take.
 */
using System.Reflection;
using System.Text.Json;
using JalroRix.Engine;
using Xunit;

namespace JalroRix.Tests;

/// <summary>The end of a game: final positions, the audience's answer shares, and the results queue.</summary>
public sealed class GameEndTests : ProgramFolder
{
    private readonly string _first;
    private readonly string _second;
    private readonly string _third;

    public GameEndTests()
    {
        InstallActiveGame(TriviaGame());
        Questions.CreateRuntimeRounds(4);
        _first = AddTeam("Alpha", 1);
        _second = AddTeam("Bravo", 2);
        _third = AddTeam("Charlie", 3);
    }

    private static void Bonus(string round, string team, int score) =>
        ModernHostOperations.ApplyBonus(Json(new { RoundName = round, TeamId = team, BonusScore = score }));

    /// <summary>
    /// Captures the score rows of every team; the null! round only silences the nullable warning.
    /// </summary>
    private ModernHostOperations.ScoreRow[] Scores() => ModernHostOperations.CaptureScores(Live, null!).Scores;

    [Fact]
    public void Teams_are_placed_by_total_and_tied_teams_share_a_place()
    {
        Bonus("Round 4-Bonus", _first, 30);
        Bonus("Round 4-Bonus", _second, 30);
        Bonus("Round 4-Bonus", _third, 40);

        var positions = FinalStandings.Capture(Scores());
        // With totals of 40, 30 and 30, Charlie is placed 1 and the two 30s share place 2.
        Assert.Equal([("Charlie", 1), ("Alpha", 2), ("Bravo", 2)], positions.Teams.Select(team => (team.TeamName, team.Place)));
        Assert.False(positions.ConfirmationRequired);
        // Without a tiebreaker, no confirmation is asked for and no team can be reordered.
        Assert.DoesNotContain(positions.Teams, team => team.CanOrder);
    }

    [Fact]
    public void After_a_tiebreaker_the_host_orders_tied_teams_for_the_scoreboard_shown()
    {
        Bonus("Round 4-Bonus", _first, 30);
        Bonus("Round 4-Bonus", _second, 30);
        Bonus("Round 4-Bonus", _third, 10);
        // Marks that a tiebreaker was played, so the teams still tied need ordering by the host.
        FinalStandings.MarkTiebreakerUsed();

        var raised = FinalStandings.Capture(Scores());
        Assert.True(raised.ConfirmationRequired);
        // Only Alpha and Bravo, tied at 30, can be ordered. Charlie's 10 is below them.
        Assert.Equal([true, true, false], raised.Teams.Select(team => team.CanOrder));
        // A request that names only one of the two tied teams is refused.
        Assert.Throws<InvalidOperationException>(() => FinalStandings.Confirm(Scores(),
            new FinalPositionsRequest { Signature = raised.Signature, TeamIds = [_second] }));

        // The Signature from the capture ties the confirmation to the scores it was made from. The
        // host puts Bravo ahead of Alpha.
        FinalStandings.Confirm(Scores(), new FinalPositionsRequest { Signature = raised.Signature, TeamIds = [_second, _first] });
        var confirmed = FinalStandings.Capture(Scores());
        Assert.True(confirmed.Confirmed);
        Assert.False(confirmed.ConfirmationRequired);
        // The confirmed order breaks the tie, so places run 1, 2, 3.
        Assert.Equal([("Bravo", 1), ("Alpha", 2), ("Charlie", 3)], confirmed.Teams.Select(team => (team.TeamName, team.Place)));

        // Charlie rises to 15, still below the tie. Even so, the changed scores require
        // confirmation again, and the old signature is refused.
        Bonus("Round 3-Bonus", _third, 5);
        Assert.True(FinalStandings.Capture(Scores()).ConfirmationRequired);
        Assert.Contains("scores changed", Assert.Throws<InvalidOperationException>(() => FinalStandings.Confirm(Scores(),
            new FinalPositionsRequest { Signature = raised.Signature, TeamIds = [_second, _first] })).Message);
    }

    [Fact]
    public void The_ready_and_answer_shown_flags_are_kept_until_reset()
    {
        FinalStandings.MarkReady();
        FinalStandings.MarkAnswerShown();
        Assert.True(FinalStandings.IsReady() && FinalStandings.IsAnswerShown());
        // The flags are written to FinalStandings.json in the program folder.
        Assert.True(File.Exists(Path.Combine(Root, "FinalStandings.json")));

        FinalStandings.Reset();
        Assert.False(FinalStandings.IsReady() || FinalStandings.IsAnswerShown());
    }

    [Fact]
    public void Answer_shares_come_from_the_recorded_letters_and_cleared_answers_drop_out()
    {
        var question = ShowLive(Questions.SelectQuestion(1, 1, false));
        // Picks any letter other than the correct one: B when A is correct, otherwise A.
        var wrong = question.CorrectLetter == "A" ? "B" : "A";
        foreach (var (team, letter) in new[] { (_first, question.CorrectLetter), (_second, question.CorrectLetter), (_third, wrong) })
            ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 1-1", TeamId = team, Answer = letter }));
        var round = QuestionStatsTracker.CurrentRoundName(false, 1, 1);

        var shares = AnswerDistribution.Read(round);
        Assert.Equal(3, shares.Submitted);
        // Two of three teams chose the correct letter: 2/3 = 66.7, shown as 67. Percentages are
        // indexed by the letter's place in ABCD.
        Assert.Equal(67, shares.Percentages["ABCD".IndexOf(question.CorrectLetter)]);
        // The one wrong answer gives 1/3 = 33.3, shown as 33.
        Assert.Equal(33, shares.Percentages["ABCD".IndexOf(wrong)]);

        ModernHostOperations.ClearAnswer(Json(new { RoundName = "Round 1-1", TeamId = _third }));
        // With the wrong answer cleared, 2 of 2 teams are correct, which is 100 percent.
        Assert.Equal((100, 2), (AnswerDistribution.Read(round).Percentages["ABCD".IndexOf(question.CorrectLetter)], AnswerDistribution.Read(round).Submitted));
    }

    [Fact]
    public void Wager_shares_come_from_the_recorded_bonus_scores_and_cleared_ones_drop_out()
    {
        Bonus("Round 2-Bonus", _first, 20);
        Bonus("Round 2-Bonus", _second, -10);
        Bonus("Round 2-Bonus", _third, 0);
        // Question 5 of round 2, with the last flag true, names the round that the Round 2-Bonus
        // wagers are read under.
        var round = QuestionStatsTracker.CurrentRoundName(false, 2, 5, true);

        // Wagers of 20, -10 and 0 each make up a third of the three teams, shown as 33.
        Assert.Equal([33, 33, 33], WagerDistribution.Read(round).Percentages);
        Assert.Equal(3, WagerDistribution.Read(round).Teams);
        ModernHostOperations.ClearAnswer(Json(new { RoundName = "Round 2-Bonus", TeamId = _second }));
        // Clearing the -10 wager empties the middle share, and the other two become 1 of 2 teams,
        // or 50 each.
        Assert.Equal([50, 0, 50], WagerDistribution.Read(round).Percentages);
        Assert.Equal(2, WagerDistribution.Read(round).Teams);
    }

    [Fact]
    public void Shown_questions_outlive_a_restart_and_closed_sessions_and_old_exports_are_purged()
    {
        ShowLive(Questions.SelectQuestion(1, 2, false));
        // Nulling the private static _session through reflection drops the in-memory session, as a
        // restart would. The scoring details must still come back.
        typeof(QuestionStatsTracker).GetField("_session", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // The expected letter and points are read from JalroRix.New.LegacyQuestion.
        Assert.Equal(LiveScoring(), QuestionStatsTracker.GetScoringDetails("Round 1-2"));

        File.WriteAllText(Path.Combine(Root, "QuestionStats_2024.csv"), "old");
        QuestionStatsTracker.ResetSession();
        // After ResetSession the round has no letter and zero points.
        Assert.Equal((string.Empty, 0), QuestionStatsTracker.GetScoringDetails("Round 1-2"));
        QuestionStatsTracker.RecordBonusResponse("Round 1-Bonus", _first, 5);
        // The bonus response recorded after the reset opens a new session, and only session.json
        // is expected to survive the two purges.
        QuestionStatsTracker.PurgeCompletedLocalAnalytics();
        QuestionStatsTracker.PurgeLegacyQuestionStatsExports();

        Assert.Equal(["session.json"], Directory.EnumerateFiles(Path.Combine(Root, "QuestionStats")).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(Root, "QuestionStats_2024.csv")));
    }

    private static (string, int) LiveScoring() => (JalroRix.New.LegacyQuestion.CorrectLetter, JalroRix.New.LegacyQuestion.PointValue);

    [Fact]
    public void The_current_game_is_queued_into_the_results_folder_which_then_blocks_downloads()
    {
        // With no result recorded, nothing is queued and null comes back.
        Assert.Null(ResultTransferService.QueueCurrentGame());

        Bonus("Round 1-Bonus", _first, 15);
        var queued = ResultTransferService.QueueCurrentGame();

        Assert.Equal(AppPaths.Results, Path.GetDirectoryName(queued));
        // The queued JSON holds all three teams and a single result, the 15-point bonus.
        using var file = JsonDocument.Parse(File.ReadAllText(queued!));
        Assert.Equal(3, file.RootElement.GetProperty("Teams").GetArrayLength());
        var result = Assert.Single(file.RootElement.GetProperty("Results").EnumerateArray());
        Assert.Equal(("Round 1-Bonus", 15), (result.GetProperty("RoundName").GetString(), result.GetProperty("Score").GetInt32()));
        // The queued file now blocks downloads as a pending result.
        Assert.NotNull(PendingResultsGuard.GetBlockingMessage());
    }
}
