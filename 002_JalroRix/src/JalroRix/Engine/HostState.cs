/*
 * Carries one reply of the engine to the host window, with its properties grouped by screen: game,
 * mystery case, options, teams and event, scores, music and slideshow. MainWindow serializes each
 * reply whole into indented JSON, so a property that a screen leaves unset still appears in the
 * output as null, false or zero. Of all the properties, MainWindow itself acts only on
 * MessageType, StatusMessage, ErrorMessage and PrintablePath.
 */
namespace JalroRix.Engine;

/// <summary>
/// What one host command returns. MessageType says which screen it is for ("state", "teams",
/// "event", "scores", "music", "slideshow", "themes", "error" or "shutdown"); each screen fills
/// only its own properties.
/// </summary>
internal sealed class HostState
{
    /// <summary>
    /// Defaults to "state". MainWindow keeps one published state per MessageType, and a command
    /// reply of "shutdown" makes it stop the engine and close the window.
    /// </summary>
    public string MessageType { get; set; } = "state";
    /// <summary>
    /// When ErrorMessage is not null, the window shows it in red in place of StatusMessage; with
    /// both null, the status line is cleared to an empty string.
    /// </summary>
    public string? StatusMessage { get; set; }
    public string? ErrorMessage { get; set; }

    // Game
    public bool GameActive { get; set; }
    public string? RoundInfo { get; set; }
    public string? Category { get; set; }
    public string? Question { get; set; }
    public string? QuestionImagePath { get; set; }
    public string? GameScript { get; set; }
    public bool IsBonus { get; set; }
    public bool IsTiebreaker { get; set; }
    public bool FinalScoresReady { get; set; }
    public string[]? Answers { get; set; }
    public string? CorrectAnswer { get; set; }
    public string? CorrectLetter { get; set; }
    public string? HostNotes { get; set; }
    public string? TimerText { get; set; }
    public string? CurrentTrack { get; set; }
    public string? QuestionMediaFade { get; set; }
    public double QuestionMediaProgress { get; set; }
    public string? QuestionMediaPosition { get; set; }
    public int QuestionMediaVolume { get; set; }
    public string? LoadQuestionText { get; set; }
    public string? ShowQuestionText { get; set; }
    public string? ShowAnswerText { get; set; }
    public string? ShowScoresText { get; set; }
    public bool LoadQuestionEnabled { get; set; }
    public bool ShowQuestionEnabled { get; set; }
    public bool ShowAnswerEnabled { get; set; }
    public bool EnterScoresEnabled { get; set; }
    public string? EnterScoresText { get; set; }
    public bool QuestionMusicRepeat { get; set; }
    public bool MediaControlsVisible { get; set; }
    public string? AudienceState { get; set; }
    public FinalPositionsState? FinalPositions { get; set; }

    // Mystery case
    public bool MysteryActive { get; set; }
    public bool MysteryCaseLoaded { get; set; }
    public string? LeadButton { get; set; }
    public string? MysteryStepKind { get; set; }
    public string? MysteryAudioText { get; set; }

    // Options
    public string? AuthorizationCode { get; set; }
    public string? QuestionLength { get; set; }
    public int ScoreboardTeamsPerPage { get; set; }
    public bool ShowAnswerPercentages { get; set; }
    public string? TextScreenText { get; set; }
    public string? TextForegroundColor { get; set; }
    public string? TextBackgroundColor { get; set; }
    public int TextFontSize { get; set; }
    public string[]? ThemeSets { get; set; }
    public string? CurrentThemeSet { get; set; }
    public bool CaseLoaded { get; set; }
    /// <summary>
    /// When this is neither null nor empty after a command, MainWindow opens the path through the
    /// shell, so the file's default program handles it.
    /// </summary>
    public string? PrintablePath { get; set; }

    // Teams and event
    public TeamRow[]? TeamRows { get; set; }
    public string[]? TeamNames { get; set; }
    public int NextTeamNumber { get; set; }
    public bool EventVenueReady { get; set; }
    public string[]? HostNames { get; set; }
    public string[]? EventNames { get; set; }
    public string[]? VenueNames { get; set; }
    public string[]? RegionNames { get; set; }
    public string? SelectedEvent { get; set; }
    public string? SelectedVenue { get; set; }
    public string? SelectedRegion { get; set; }
    public string? SelectedHost { get; set; }

    // Scores
    public string[]? Rounds { get; set; }
    public string? SelectedRound { get; set; }
    public int PointValue { get; set; }
    public bool UtilityIsBonus { get; set; }
    public string? UtilityCorrectAnswer { get; set; }
    public bool UtilityIsAccusation { get; set; }
    public ScoreRow[]? ScoreRows { get; set; }

    // Music
    public string? MusicTrack { get; set; }
    public string? MusicPosition { get; set; }
    public double MusicProgress { get; set; }
    public int MusicVolume { get; set; }
    public bool RemoveWhenPlayed { get; set; }
    public string? MusicFolder { get; set; }
    public bool MusicUseSubfolders { get; set; }
    public MusicTrackRow[]? LibraryTracks { get; set; }
    public MusicTrackRow[]? PlaylistTracks { get; set; }
    public int PlaylistSelectedIndex { get; set; }
    public string? PlaylistName { get; set; }
    public string? PlaylistDuration { get; set; }

    // Slideshow
    public string? SlideshowFolder { get; set; }
    public string? SlideshowInterval { get; set; }
    public bool SlideshowLoop { get; set; }
    public string[]? SlideLibrary { get; set; }
    public string[]? SlidePlaylist { get; set; }
    public int SlideSelectedIndex { get; set; }
    public string? SlideShowingPath { get; set; }
    public string? AnteUpSlideName { get; set; }
    public bool AnteUpSlideAvailable { get; set; }
    public bool AnteUpSlideShowing { get; set; }
}

/// <summary>
/// One team as the teams screen lists it. Id and Name start as empty strings rather than null, so a
/// row that is never filled still serializes them as text.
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
/// One team's line on the scores screen, holding RoundScore and TotalScore as separate integers.
/// TeamId, TeamName and Answer start empty rather than null.
/// </summary>
internal sealed class ScoreRow
{
    public string TeamId { get; set; } = string.Empty;
    public int TeamNumber { get; set; }
    public string TeamName { get; set; } = string.Empty;
    public int RoundScore { get; set; }
    public int TotalScore { get; set; }
    public string Answer { get; set; } = string.Empty;
    public bool Entered { get; set; }
    public int BonusScore { get; set; }
    public bool WordBonusApplied { get; set; }
    public bool AnswerCorrect { get; set; }
    public int DisplayIndex { get; set; }
}

/// <summary>
/// One track in LibraryTracks or PlaylistTracks. Every descriptive field is a string, so Year,
/// Size, Length and LastPlayed reach the window as text already formatted by whoever fills the row,
/// and an unknown value stays empty rather than null.
/// </summary>
internal sealed class MusicTrackRow
{
    public string Title { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string LastPlayed { get; set; } = string.Empty;
    public int DisplayIndex { get; set; }
}
