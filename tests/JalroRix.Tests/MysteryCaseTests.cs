/*
 * Tests how a mystery case is split into numbered steps and rounds, how a step is loaded with its
 * answer and points, how the case appears in the preview, and which malformed cases are refused.
 * The constructor installs the case before each test, and the refusal test reinstalls edited
 * copies of it.
 */
using JalroRix.Engine;
using Xunit;

namespace JalroRix.Tests;

public sealed class MysteryCaseTests : ProgramFolder
{
    public MysteryCaseTests() => InstallActiveGame(MysteryCase(), ("team_sheet", "sheet.pdf"));

    [Fact]
    public void The_case_becomes_steps_in_rounds_of_five_with_the_accusations_last()
    {
        var steps = Questions.MysterySteps();

        Assert.True(Questions.IsMysteryCase());
        // Screens take number 0 in their round. Here step 0 is the opening screen in round 1.
        Assert.Equal(new MysteryStep("screen", 1, 0, "Opening"), steps[0]);
        // Steps 1 to 5 are round 1, and the fifth of them is the evidence step.
        Assert.Equal(new MysteryStep("evidence", 1, 5, ""), steps[5]);
        Assert.Equal(new MysteryStep("", 2, 1, ""), steps[6]);
        // The two accusations form round 3, and the closing screen comes after them.
        Assert.Equal([new MysteryStep("accusation", 3, 1, ""), new MysteryStep("accusation", 3, 2, ""), new MysteryStep("screen", 3, 0, "Closing")], steps.Skip(11));
        // Screens are not counted, so the sizes are 5, 5 and 2.
        Assert.Equal([5, 5, 2], QuestionRepository.MysteryRoundSizes(steps));
        Questions.ValidateMysteryCase(steps);
    }

    [Fact]
    public void Case_rounds_give_a_bonus_row_to_every_round_but_the_accusations()
    {
        // Rounds 1 and 2 each have five rows including their bonus row, and round 3 has just its
        // two accusations: 5 + 5 + 2 = 12.
        Questions.CreateMysteryRuntimeRounds([5, 5, 2]);

        Assert.Equal(12, RuntimeScalar("SELECT COUNT(*) FROM Rounds"));
        Assert.Equal(2, RuntimeScalar("SELECT COUNT(*) FROM Rounds WHERE RoundName IN ('Round 1-Bonus','Round 2-Bonus')"));
        Assert.Equal(2, RuntimeScalar("SELECT COUNT(*) FROM Rounds WHERE RoundName IN ('Round 3-1','Round 3-2')"));
    }

    [Fact]
    public void Steps_load_with_the_accusation_letter_the_evidence_answer_and_the_trivia_letter()
    {
        var steps = Questions.MysterySteps();

        var accusation = Questions.SelectMysteryStep(11, steps);
        // The accusation loads with the letter A, Butler as its first answer, and 15 points.
        Assert.Equal(("A", "Butler", "Butler", 15), (accusation.CorrectLetter, accusation.CorrectAnswer, accusation.Answers[0], accusation.PointValue));
        var evidence = Questions.SelectMysteryStep(10, steps);
        // Step 10 is round 2's evidence step. It loads as a bonus with the letter "Bonus" and the
        // text answer.
        Assert.Equal(("Bonus", "The key", true, 10), (evidence.CorrectLetter, evidence.CorrectAnswer, evidence.IsBonus, evidence.PointValue));
        var trivia = Questions.SelectMysteryStep(7, steps);
        // The correct answer sits at the index of its letter within ABCD.
        Assert.Equal(trivia.CorrectAnswer, trivia.Answers["ABCD".IndexOf(trivia.CorrectLetter)]);
        var screen = Questions.SelectMysteryStep(0, steps);
        // A screen's image and audio names resolve into the Images and Audio folders.
        Assert.Equal(("screen", Path.Combine(AppPaths.Images, "scene.png"), Path.Combine(AppPaths.Audio, "narration.mp3")),
            (screen.Kind, screen.ImagePath, screen.AudioPath));
    }

    [Fact]
    public void The_preview_skips_screens_and_shows_an_accusation_with_its_lettered_answer()
    {
        var rows = Questions.PreviewQuestions();

        Assert.Equal(13, rows.Count);
        var accusation = rows.Single(row => row.Question == "Who did it?");
        // The preview shows its own answer order: Answer1 is Wrong 2 and Answer3 is Gardener,
        // while the loaded accusation puts Butler first.
        Assert.Equal(("Butler", "Wrong 2", "Gardener"), (accusation.CorrectAnswer, accusation.Answer1, accusation.Answer3));
        Assert.True(rows.Single(row => row.Question == "R1 evidence").IsBonus);
    }

    [Fact]
    public void A_case_that_breaks_the_rules_is_refused()
    {
        InstallActiveGame(MysteryCase().Where(row => row.Question != "R2 question 1"), ("team_sheet", "sheet.pdf"));
        // With one round 2 question removed, the round falls short of five and building the steps
        // throws.
        Assert.Contains("must each contain five questions", Assert.Throws<InvalidOperationException>(() => Questions.MysterySteps()).Message);

        InstallActiveGame(MysteryCase().Select(row => row.Question == "Who did it?" ? row with { Rank = 1 } : row), ("team_sheet", "sheet.pdf"));
        // Rank 1 moves the accusation into round 1, ahead of the other questions.
        Assert.Contains("accusation question comes before", Assert.Throws<InvalidOperationException>(() => Questions.MysterySteps()).Message);

        InstallActiveGame(MysteryCase().Select(row => row.Question == "Opening" ? row with { Image = "" } : row), ("team_sheet", "sheet.pdf"));
        var steps = Questions.MysterySteps();
        // The steps still build without the opening image, but validation refuses them. Step index
        // 0 is reported as step 1.
        Assert.Contains("check step 1 (Opening)", Assert.Throws<InvalidOperationException>(() => Questions.ValidateMysteryCase(steps)).Message);
    }
}
