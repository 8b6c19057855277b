/*
 * Plain mutable data holders with no logic. AudienceMessage gathers optional display fields, most
 * nullable so unset ones stay null, and holds a list of AudienceTeam entries, each a name with a
 * score and a rank.
 */
using System.Collections.Generic;

namespace JaldaTor
{
    internal sealed class AudienceMessage
    {
        public string? Command { get; set; }
        public string? State { get; set; }
        public bool FadeQuestionHeader { get; set; }
        public string? RoundInfo { get; set; }
        public string? Category { get; set; }
        public string? TimerText { get; set; }
        public string? TimerColor { get; set; }
        public string? Question { get; set; }
        public string[]? Answers { get; set; }
        /// <summary>
        /// Nothing here ties this array's length to Answers; keeping them matched is left to
        /// whoever fills both.
        /// </summary>
        public int[]? AnswerPercentages { get; set; }
        public int SubmittedAnswerCount { get; set; }
        public int[]? WagerPercentages { get; set; }
        public int WagerTeamCount { get; set; }
        public string? CorrectAnswer { get; set; }
        public string? CorrectLetter { get; set; }
        public string? FunFact { get; set; }
        public string? ImagePath { get; set; }
        public string? VideoPath { get; set; }
        public string? TextContent { get; set; }
        public string? TextForeground { get; set; }
        public string? TextBackground { get; set; }
        public double TextFontSize { get; set; }
        public bool FinalReveal { get; set; }
        public bool UseFinalPositions { get; set; }
        /// <summary>
        /// Starts at 100 rather than zero, so a message that never sets it still reports 100.
        /// </summary>
        public int VideoVolume { get; set; } = 100;
        /// <summary>
        /// Defaults to 7, and zero or negative values are not rejected here.
        /// </summary>
        public int ScoreboardTeamsPerPage { get; set; } = 7;
        public List<AudienceTeam>? Teams { get; set; }
    }

    internal sealed class AudienceTeam
    {
        public string? Name { get; set; }
        public int Score { get; set; }
        public int Rank { get; set; }
    }
}
