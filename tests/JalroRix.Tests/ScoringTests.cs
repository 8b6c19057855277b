/*
 * Tests scoring through the host operations: letter answers, right or wrong verdicts, clearing a
 * result, bonus and bonus-for-all entries, corrections, and the extra 25 points for a bonus team
 * on round 2 question 4. The constructor installs the trivia game, creates four rounds and adds
 * two teams, the second with bonus: true. Each test shows a question through ShowLive, sends JSON
 * requests to ModernHostOperations, and reads one team's row back through Row.
 */
using JalroRix.Engine;
using Xunit;

namespace JalroRix.Tests;

/// <summary>Scores entered through ModernHostOperations for the question GameEngine has live.</summary>
public sealed class ScoringTests : ProgramFolder
{
    private readonly string _first;
    private readonly string _second;

    public ScoringTests()
    {
        InstallActiveGame(TriviaGame());
        Questions.CreateRuntimeRounds(4);
        _first = AddTeam("Quizzards", 1);
        _second = AddTeam("Brainiacs", 2, bonus: true);
    }

    /// <summary>
    /// Single throws if the team has no row, or more than one, in the captured round.
    /// </summary>
    private ModernHostOperations.ScoreRow Row(string round, string team) =>
        ModernHostOperations.CaptureScores(Live, round).Scores.Single(row => row.TeamId == team);

    private static string WrongLetter(GameQuestion question) => question.CorrectLetter == "A" ? "B" : "A";

    [Fact]
    public void A_right_letter_scores_the_points_and_a_wrong_one_scores_nothing_once_per_team()
    {
        var question = ShowLive(Questions.SelectQuestion(1, 1, false));
        // The correct letter is sent in lower case and still scores.
        ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 1-1", TeamId = _first, Answer = question.CorrectLetter.ToLowerInvariant() }));
        ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 1-1", TeamId = _second, Answer = WrongLetter(question) }));

        var scores = ModernHostOperations.CaptureScores(Live, "Round 1-1");
        // A round 1 question is worth 5 points.
        Assert.Equal((question.CorrectLetter, 5), (scores.CorrectAnswer, scores.PointValue));
        Assert.Equal((5, true), (Row("Round 1-1", _first).RoundScore, Row("Round 1-1", _first).AnswerCorrect));
        Assert.Equal((0, false), (Row("Round 1-1", _second).RoundScore, Row("Round 1-1", _second).AnswerCorrect));
        // A second entry for the same team and round is refused.
        Assert.Contains("already been entered", Assert.Throws<InvalidOperationException>(() =>
            ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 1-1", TeamId = _first, Answer = "C" }))).Message);
        // An E answer for Round 1-2, whose question has not been shown, is refused.
        Assert.Throws<InvalidOperationException>(() =>
            ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 1-2", TeamId = _first, Answer = "E" })));
    }

    [Fact]
    public void An_earlier_round_is_scored_with_the_letter_and_points_it_was_shown_with()
    {
        // The first question is shown with its points changed to 12, and another question is shown
        // after it.
        var earlier = ShowLive(Questions.SelectQuestion(2, 1, false) with { PointValue = 12 });
        ShowLive(Questions.SelectQuestion(2, 2, false));

        ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 2-1", TeamId = _first, Answer = earlier.CorrectLetter }));
        ModernHostOperations.EnterVerdict(Live, Json(new { RoundName = "Round 2-1", TeamId = _second }), false);
        // A right letter scores the 12 it was shown with, while a wrong verdict takes 12 off,
        // unlike a wrong letter, which scores 0.
        Assert.Equal((12, -12), (Row("Round 2-1", _first).RoundScore, Row("Round 2-1", _second).RoundScore));
        Assert.Equal(12, ModernHostOperations.CaptureScores(Live, "Round 2-1").PointValue);
        Assert.Equal(earlier.CorrectLetter, ModernHostOperations.CaptureScores(Live, "Round 2-1").CorrectAnswer);
    }

    [Fact]
    public void A_right_verdict_scores_the_points_and_a_wrong_one_takes_them_off()
    {
        var question = ShowLive(Questions.SelectQuestion(3, 1, false));
        ModernHostOperations.EnterVerdict(Live, Json(new { RoundName = "Round 3-1", TeamId = _first }), true);
        ModernHostOperations.EnterVerdict(Live, Json(new { RoundName = "Round 3-1", TeamId = _second }), false);

        // A right verdict scores 15 and records the correct letter as the team's answer.
        Assert.Equal((15, question.CorrectLetter), (Row("Round 3-1", _first).RoundScore, Row("Round 3-1", _first).Answer));
        // A wrong verdict scores -15 and records the answer as X.
        Assert.Equal((-15, "X"), (Row("Round 3-1", _second).RoundScore, Row("Round 3-1", _second).Answer));
    }

    [Fact]
    public void Clear_removes_a_result_so_it_can_be_entered_again()
    {
        var question = ShowLive(Questions.SelectQuestion(1, 1, false));
        var request = Json(new { RoundName = "Round 1-1", TeamId = _first, Answer = WrongLetter(question) });
        ModernHostOperations.EnterAnswer(Live, request);
        ModernHostOperations.ClearAnswer(request);
        // Once cleared, the row is no longer entered, so the same team can be entered again.
        Assert.False(Row("Round 1-1", _first).Entered);

        ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 1-1", TeamId = _first, Answer = question.CorrectLetter }));
        // The new correct entry scores the full 5.
        Assert.Equal(5, Row("Round 1-1", _first).RoundScore);
    }

    [Fact]
    public void A_bonus_sets_the_round_score_within_four_digits()
    {
        ShowLive(Questions.SelectQuestion(1, 5, false));
        ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 1-Bonus", TeamId = _first, BonusScore = 20 }));
        ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 1-Bonus", TeamId = _first, BonusScore = -8 }));

        var scores = ModernHostOperations.CaptureScores(Live, "Round 1-Bonus");
        Assert.True(scores.IsBonus);
        // A second bonus replaces the first instead of adding to it: 20 then -8 leaves a total of
        // -8.
        Assert.Equal(-8, scores.Scores.Single(row => row.TeamId == _first).TotalScore);
        Assert.Throws<InvalidOperationException>(() =>
            ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 1-Bonus", TeamId = _first, BonusScore = 10000 })));
    }

    [Fact]
    public void Bonus_for_all_takes_both_request_shapes_and_refuses_a_batch_with_another_round()
    {
        // The array form returns the round name shared by its entries.
        Assert.Equal("Round 1-Bonus", ModernHostOperations.ApplyBonusAll(Json(new[]
        {
            new { RoundName = "Round 1-Bonus", TeamId = _first, BonusScore = 10 },
            new { RoundName = "Round 1-Bonus", TeamId = _second, BonusScore = -10 }
        })));
        // The object form gives RoundName beside a Scores array.
        ModernHostOperations.ApplyBonusAll(Json(new
        {
            RoundName = "Round 2-Bonus",
            Scores = new[] { new { RoundName = "Round 2-Bonus", TeamId = _first, BonusScore = 7 } }
        }));
        // The first team's total is 10 from round 1 plus 7 from round 2, which is 17.
        Assert.Equal(17, Row("Round 2-Bonus", _first).TotalScore);
        Assert.Equal(-10, Row("Round 1-Bonus", _second).RoundScore);

        Assert.Equal("All bonus scores must be for the same round.", Assert.Throws<InvalidOperationException>(() =>
            ModernHostOperations.ApplyBonusAll(Json(new[]
            {
                new { RoundName = "Round 3-Bonus", TeamId = _first, BonusScore = 30 },
                new { RoundName = "Round 4-Bonus", TeamId = _second, BonusScore = 30 }
            }))).Message);
        // The refused batch leaves even its first entry unapplied.
        Assert.False(Row("Round 3-Bonus", _first).Entered);
    }

    [Fact]
    public void A_correction_changes_the_teams_latest_result()
    {
        ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 1-Bonus", TeamId = _first, BonusScore = 20 }));
        ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 2-Bonus", TeamId = _first, BonusScore = 40 }));
        ModernHostOperations.ApplyScoreCorrectionsAll(Json(new[] { new { RoundName = "Round 2-Bonus", TeamId = _first, Correction = -15 } }));

        // The correction goes on the latest result, round 2: 40 - 15 = 25. The total is then 20 +
        // 25 = 45.
        Assert.Equal((20, 25, 45), (Row("Round 1-Bonus", _first).RoundScore, Row("Round 2-Bonus", _first).RoundScore, Row("Round 2-Bonus", _first).TotalScore));
        // The second team has no result to correct, so the correction is refused.
        Assert.Throws<InvalidOperationException>(() => ModernHostOperations.ApplyScoreCorrectionsAll(
            Json(new[] { new { RoundName = "Round 2-Bonus", TeamId = _second, Correction = 5 } })));
    }

    [Fact]
    public void In_round_2_question_4_a_bonus_team_gets_25_on_top_of_its_answer_or_verdict_and_keeps_it_when_cleared()
    {
        var question = ShowLive(Questions.SelectQuestion(2, 4, false));
        ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 2-4", TeamId = _second, Answer = question.CorrectLetter }));
        ModernHostOperations.EnterAnswer(Live, Json(new { RoundName = "Round 2-4", TeamId = _first, Answer = WrongLetter(question) }));

        var bonusTeam = Row("Round 2-4", _second);
        // The bonus team scores the question's 10 points plus 25, which is 35.
        Assert.Equal((35, true, true), (bonusTeam.RoundScore, bonusTeam.WordBonusApplied, bonusTeam.AnswerCorrect));
        // The other team is not a bonus team and its answer is wrong, so it gets 0.
        Assert.Equal(0, Row("Round 2-4", _first).RoundScore);

        ModernHostOperations.ClearAnswer(Json(new { RoundName = "Round 2-4", TeamId = _second }));
        // Clearing removes the 10 for the answer but keeps the 25, and the row reads as not
        // entered.
        Assert.Equal((25, false), (Row("Round 2-4", _second).RoundScore, Row("Round 2-4", _second).Entered));
        ModernHostOperations.ApplyRoundTwoQuestionFourTeamBonuses(Live);
        // Applying the team bonuses again leaves 25, not 50.
        Assert.Equal(25, Row("Round 2-4", _second).RoundScore);
        ModernHostOperations.EnterVerdict(Live, Json(new { RoundName = "Round 2-4", TeamId = _second }), true);
        // A right verdict adds the 10 back to make 35 and records the correct letter.
        Assert.Equal((35, question.CorrectLetter), (Row("Round 2-4", _second).RoundScore, Row("Round 2-4", _second).Answer));
    }
}
