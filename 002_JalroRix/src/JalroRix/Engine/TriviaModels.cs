/*
 * Immutable records holding one question's text, answers, media paths, round placement and
 * scoring, plus counts of regular, bonus and tiebreaker questions.
 */
namespace JalroRix.Engine;

internal sealed record GameQuestion(
    string Id,
    string Question,
    string Category,
    string[] Answers,
    string CorrectAnswer,
    string CorrectLetter,
    string Notes,
    string FunFact,
    string ImagePath,
    string AnswerImagePath,
    string VideoPath,
    string AudioPath,
    bool IsBonus,
    bool IsTiebreaker,
    int Round,
    int Number,
    int PointValue,
    string Kind = "");

internal sealed record GameInventory(
    int RegularQuestions,
    int BonusQuestions,
    int Tiebreakers);
