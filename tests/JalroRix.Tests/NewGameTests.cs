/*
 * Tests setting up a new game from the installed trivia game: round-count checks, runtime round
 * rows, question selection, marking questions shown and resetting them, recovery after a restart,
 * and the preview list. The constructor installs the trivia game before each test, and the preview
 * test replaces it with three rows of its own.
 */
using JalroRix.Engine;
using Xunit;

namespace JalroRix.Tests;

public sealed class NewGameTests : ProgramFolder
{
    public NewGameTests() => InstallActiveGame(TriviaGame());

    [Fact]
    public void A_new_game_needs_four_to_six_rounds_each_with_four_questions_and_an_ante_up()
    {
        Questions.ValidateForNewGame(4);
        // Three rounds falls outside the allowed 4 to 6.
        Assert.Contains("4, 5, or 6", Assert.Throws<InvalidOperationException>(() => Questions.ValidateForNewGame(3)).Message);
        // The installed game cannot fill a fifth round with four questions.
        Assert.StartsWith("Round 5 needs four", Assert.Throws<InvalidOperationException>(() => Questions.ValidateForNewGame(5)).Message);

        // Question 5 of a round is its Ante Up, so showing it leaves round 2 without an unused
        // one.
        Questions.MarkShown(Questions.SelectQuestion(2, 5, false));
        Assert.StartsWith("Round 2 needs an unused Ante Up", Assert.Throws<InvalidOperationException>(() => Questions.ValidateForNewGame(4)).Message);
    }

    [Fact]
    public void Runtime_rounds_are_five_a_round_with_the_fifth_the_bonus_and_old_results_go()
    {
        Questions.CreateRuntimeRounds(4);
        ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 1-1", TeamId = AddTeam("Quizzards", 1), BonusScore = 5 }));
        // Recreating the rounds for five rounds replaces the four-round rows and drops the bonus
        // already recorded.
        Questions.CreateRuntimeRounds(5);

        // Five rounds of five rows each make 25, and one row in each round is the bonus row.
        Assert.Equal(25, RuntimeScalar("SELECT COUNT(*) FROM Rounds"));
        Assert.Equal(5, RuntimeScalar("SELECT COUNT(*) FROM Rounds WHERE RoundName LIKE '%-Bonus'"));
        Assert.Equal(1, RuntimeScalar("SELECT COUNT(*) FROM Rounds WHERE RoundName='Round 5-4' AND RoundNumber=5"));
        Assert.Equal(0, RuntimeScalar("SELECT COUNT(*) FROM Results"));
    }

    [Fact]
    public void A_selected_question_shows_its_correct_answer_under_its_letter()
    {
        // The checks are repeated so they hold for whichever question each selection returns.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var question = Questions.SelectQuestion(3, 2, false);
            Assert.Equal(question.CorrectAnswer, question.Answers["ABCD".IndexOf(question.CorrectLetter)]);
            Assert.StartsWith("Right 3-", question.CorrectAnswer);
            // Round 3 questions are worth 15 points here.
            Assert.Equal(15, question.PointValue);
        }
        var anteUp = Questions.SelectQuestion(3, 5, false);
        // The Ante Up has the letter "Bonus" and no lettered answers.
        Assert.Equal(("Bonus", "Ante 3", true, 0), (anteUp.CorrectLetter, anteUp.CorrectAnswer, anteUp.IsBonus, anteUp.Answers.Length));
        var tiebreaker = Questions.SelectQuestion(5, 1, true);
        // Passing true selects the tiebreaker, which has no points.
        Assert.Equal(("Tiebreaker", 0), (tiebreaker.CorrectLetter, tiebreaker.PointValue));
    }

    [Fact]
    public void Shown_questions_are_not_selected_again_until_the_questions_are_reset()
    {
        // Questions 1 to 4 of round 1 are shown, then one tiebreaker.
        for (var number = 1; number <= 4; number++) Questions.MarkShown(Questions.SelectQuestion(1, number, false));
        Questions.MarkShown(Questions.SelectQuestion(1, 1, true));

        // The fresh (16, 4, 2) loses four questions and one tiebreaker.
        Assert.Equal(new GameInventory(12, 4, 1), Questions.InspectInventory(4));
        Assert.Equal("No unused Round 1 Question 1 question is available.",
            Assert.Throws<InvalidOperationException>(() => Questions.SelectQuestion(1, 1, false)).Message);

        Assert.Equal(22, Questions.ResetQuestions());
        // After the reset the inventory is back to (16, 4, 2).
        Assert.Equal(new GameInventory(16, 4, 2), Questions.InspectInventory(4));
    }

    [Fact]
    public void Recovery_reopens_the_later_rounds_the_missing_questions_and_the_ante_ups_but_no_tiebreaker()
    {
        for (var round = 1; round <= 4; round++)
            for (var number = 1; number <= 5; number++)
                Questions.MarkShown(Questions.SelectQuestion(round, number, false));
        // All 20 round questions and one of the two tiebreakers are now shown.
        Questions.MarkShown(Questions.SelectQuestion(1, 1, true));

        // Restarting at round 2 question 3 needs questions 3 and 4 of round 2.
        Questions.PrepareRecovery(4, 2, 3);

        // Round 1 stays used because it is before the restart point.
        Assert.Equal(0, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND rank='1'"));
        Assert.Equal(2, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND rank='2' AND question_type=''"));
        // The Ante Ups of rounds 2, 3 and 4 are reopened.
        Assert.Equal(3, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND question_type='bonus'"));
        // Rounds 3 and 4 reopen in full: four questions and an Ante Up each, 2 × 5 = 10.
        Assert.Equal(10, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND rank IN ('3','4')"));
        // The only unused tiebreaker is the one never shown; the shown one stays used.
        Assert.Equal(1, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND question_type='tiebreaker'"));
        // A restart point in round 5 of a four-round game is refused.
        Assert.Throws<InvalidOperationException>(() => Questions.PrepareRecovery(4, 5, 1));
    }

    [Fact]
    public void Recovery_reopens_the_questions_shown_after_the_restart_point_not_earlier_ones_of_the_same_day()
    {
        // Round 2's questions (ids 6 to 9) shown in order: 6 and 7 before the restart point.
        foreach (var id in new[] { "6", "7", "8", "9" })
            Questions.MarkShown(Questions.SelectQuestion(2, 1, false) with { Id = id });

        Questions.PrepareRecovery(4, 2, 3);
        // The first two rows shown count as round 2 questions 1 and 2 and stay used, while 8 and 9
        // reopen.
        Assert.Equal(0, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND id IN (6,7)"));
        Assert.Equal(2, QuestionScalar("SELECT COUNT(*) FROM data WHERE used=0 AND id IN (8,9)"));
    }

    [Fact]
    public void The_preview_lists_every_question_by_round_with_both_halves_of_a_dual_image()
    {
        InstallActiveGame(new[]
        {
            new Q("bonus", 1, "Ante Up"),
            new Q("", 1, "Map question", Image: "DUAL_map_A.png"),
            new Q("tiebreaker", 9, "Tiebreaker")
        });

        var rows = Questions.PreviewQuestions();
        // The preview orders the rows as round question, then Ante Up, then tiebreaker, whatever
        // order they were installed in.
        Assert.Equal(["Map question", "Ante Up", "Tiebreaker"], rows.Select(row => row.Question));
        // An image named DUAL_..._A.png gets its second half from the same name ending in _B.png.
        Assert.Equal((Path.Combine(AppPaths.Images, "DUAL_map_A.png"), Path.Combine(AppPaths.Images, "DUAL_map_B.png"), true),
            (rows[0].ImagePath, rows[0].SecondImagePath, rows[0].HasImage));
        Assert.Equal(("Right", true), (rows[1].CorrectAnswer, rows[1].IsBonus));
    }
}
