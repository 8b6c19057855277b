/*
 * Runs a quiz host's game flow from a WPF window. ExecuteAsync takes each host command, trims and
 * lowercases its name, and routes it to a handler. The handler changes engine state and returns a
 * HostState snapshot for the host UI. Regular games step through five questions per round and then
 * a tiebreaker. Mystery cases walk a prepared list of steps instead: screens, questions, evidence,
 * accusations and then tiebreakers. What the audience sees goes through IAudienceClient, while a
 * 200 ms dispatcher clock expires the countdown, advances music and publishes state through
 * StatePublished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JaldaTor;
using JalroRix.New;
using New = JalroRix.New;

namespace JalroRix.Engine
{
    /// <summary>
    /// Holds all game, case, music, slideshow and overlay state in one object. InitializeAsync must
    /// run before commands so the clock starts and libraries load. DisposeAsync stops both timers,
    /// disposes both audio players, the audience client and the command lock, and returns early on
    /// a second call.
    /// </summary>
    internal sealed class GameEngine : IAsyncDisposable
    {
        /// <summary>
        /// Parent window for the prompts, confirmations, file dialog, preview window and transfer
        /// progress windows opened by command handlers.
        /// </summary>
        private readonly Window _owner;
        /// <summary>
        /// Receives every audience-screen message. When the caller passes none, the constructor
        /// builds an AudienceClient with null.
        /// </summary>
        private readonly IAudienceClient _audience;
        /// <summary>
        /// The loaded question or case step, null before the first load and after quitting.
        /// CaptureState falls back to placeholder texts while it is null.
        /// </summary>
        private GameQuestion? _current;
        private bool _gameActive;
        /// <summary>
        /// These three flags move in order: load, then show, then answer. A new load is refused
        /// while a loaded question is still unshown, and the answer needs the question shown first.
        /// </summary>
        private bool _questionLoaded;
        private bool _questionShown;
        private bool _answerShown;
        /// <summary>
        /// Switches the scoreboard to a final reveal and the button text to Show Final Scores. It
        /// is set from several places: a fully entered final Ante Up slate, bonus-for-all, an
        /// explicit mark, case completion, or a recovery at the last question.
        /// </summary>
        private bool _finalScoresReady;
        /// <summary>
        /// Keeps quit and shutdown from queueing the same game's results twice. It is reset
        /// whenever a regular game starts or is recovered.
        /// </summary>
        private bool _resultsQueued;
        private bool _disposed;
        /// <summary>
        /// 1-based position within _round. Zero means no question of the round has been loaded yet,
        /// so the next regular load increments it to 1.
        /// </summary>
        private int _questionNumber;
        /// <summary>
        /// UTC deadline of the question countdown. It is only read as meaningful while
        /// _timerRunning is true.
        /// </summary>
        private DateTime _timerEnds;
        private bool _timerRunning;
        /// <summary>
        /// Path of the slide currently sent to the audience overlay. It is cleared when the text
        /// overlay shows or the overlay closes.
        /// </summary>
        private string? _slideShowingPath;
        private bool _anteUpSlideShowing;
        /// <summary>
        /// True while a mystery case runs. Where it is set or cleared here, MysteryMode.Active is
        /// set to match.
        /// </summary>
        private bool _mystery;
        /// <summary>
        /// Per-step flags that drive the case lead hint: whether the step's audio or video was
        /// started, whether the score sheet was opened, and whether the scoreboard was sent. They
        /// are reset when a step or case question loads.
        /// </summary>
        private bool _caseAudioPlayed;
        private bool _caseScoresOpened;
        private bool _caseScoresShown;
        /// <summary>
        /// Raised by the 200 ms clock with game state and, while a track is loaded, music state.
        /// The slideshow clock also raises it after each automatic slide.
        /// </summary>
        internal event Action<HostState>? StatePublished;
        private readonly QuestionRepository _questions = new();
        /// <summary>
        /// Scoring state handed to ModernHostOperations. Load methods copy the current question's
        /// round, bonus, tiebreaker and label into it so scores are entered against the loaded
        /// question.
        /// </summary>
        private readonly New.Main _legacyState = new();
        private readonly AudioPlayer _questionAudio = new();
        private readonly AudioPlayer _musicAudio = new();
        /// <summary>
        /// Read once at construction and replaced only by SaveMusicFadeOptions. Question audio
        /// fades use its seconds as well.
        /// </summary>
        private MusicFadeOptionsState _musicFadeOptions = MusicFadeOptionsState.LoadCurrent();
        /// <summary>
        /// Admits one command at a time, so handlers that await never interleave their state
        /// changes.
        /// </summary>
        private readonly SemaphoreSlim _commandLock = new(1, 1);
        /// <summary>
        /// Case-insensitive property matching for the final-positions confirmation payload.
        /// </summary>
        private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Drives the countdown, music auto-advance and state publishing five times a second.
        /// </summary>
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Its interval is replaced from preferences each time the slideshow starts.
        /// </summary>
        private readonly DispatcherTimer _slideClock = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly Random _random = new();
        /// <summary>
        /// The host's running answer sheet, one entry per loaded question or screen. It is joined
        /// with blank lines into GameScript.
        /// </summary>
        private readonly List<string> _script = new();
        private readonly List<string> _musicLibrary = new();
        private readonly List<string> _musicPlaylist = new();
        /// <summary>
        /// Local time each playlist path last started, keyed case-insensitively by path. It is
        /// shown only in playlist rows.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastPlayed = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _slideLibrary = new();
        private readonly List<string> _slidePlaylist = new();
        /// <summary>
        /// Both counters start a fresh game at round 1. _totalRounds is replaced by a regular
        /// start, a recovery or a case's round count.
        /// </summary>
        private int _round = 1;
        private int _totalRounds = 4;
        /// <summary>
        /// What the engine believes the audience shows: blank, loaded, show_question, show_answer
        /// or scores. Overlay closing, scoreboard settings and the percentages toggle check it.
        /// </summary>
        private string _audienceState = "blank";
        /// <summary>
        /// -1 means nothing is selected in the music playlist; _slideIndex uses -1 the same way.
        /// </summary>
        private int _musicIndex = -1;
        private int _slideIndex = -1;
        private string _playlistName = "Un-named";
        /// <summary>
        /// Case steps in play order, the question count of each case round, and the loaded step
        /// index. The last round's count is treated as the number of accusations, and the index is
        /// -1 before the first step.
        /// </summary>
        private IReadOnlyList<MysteryStep> _mysterySteps = Array.Empty<MysteryStep>();
        private int[] _mysteryRoundSizes = Array.Empty<int>();
        private int _mysteryStep = -1;

        /// <summary>
        /// Wires both timer handlers but starts neither. InitializeAsync starts the game clock, and
        /// the slideshow clock starts only from SlideshowStartAsync.
        /// </summary>
        internal GameEngine(Window owner, IAudienceClient? audience = null)
        {
            _owner = owner;
            _audience = audience ?? new AudienceClient(null);
            _clock.Tick += Clock_Tick;
            _slideClock.Tick += SlideClock_Tick;
        }

        /// <summary>
        /// Restores music volume, the music library and the slide library from preferences.
        /// Question audio starts at 50 regardless of any saved setting. It then prunes stale media,
        /// starts the clock and blanks the audience screen.
        /// </summary>
        internal async Task InitializeAsync()
        {
            var preferences = HostPreferencesStore.Current;
            _questionAudio.Volume = 50;
            _musicAudio.Volume = preferences.MusicVolume;
            LoadMusicFolder(preferences.MusicFolder, preferences.MusicUseSubfolders);
            LoadSlideshowFolder(preferences.SlideshowFolder);
            // Saved playlist entries are kept only if they still have a slide extension and exist
            // on disk.
            _slidePlaylist.AddRange(preferences.SlideshowPlaylist.Where(path => IsSlide(path) && File.Exists(path)));
            // If no saved entry survives, the whole library becomes the playlist. For example,
            // three deleted saved paths and a folder of ten images give a playlist of those ten,
            // in name order.
            if (_slidePlaylist.Count == 0 && _slideLibrary.Count > 0) _slidePlaylist.AddRange(_slideLibrary);
            MediaCacheMaintenance.PruneStaleMedia();
            _clock.Start(); await _audience.BlankAsync();
        }

        /// <summary>
        /// Every command waits its turn on _commandLock, and the finally block releases it even
        /// when a handler throws. Any exception, including the InvalidOperationException validation
        /// messages below, becomes an error HostState carrying its message. Callers therefore
        /// always get a state back rather than an exception.
        /// </summary>
        internal async Task<HostState> ExecuteAsync(HostCommand request)
        {
            await _commandLock.WaitAsync();
            try
            {
                // Because names are trimmed and lowercased, " Show_Question " routes like
                // show_question. The unknown-command error still quotes the raw name.
                var command = request.Command.Trim().ToLowerInvariant();
                return command switch
                {
                    "request_state" => CaptureState(),
                    "options_set_answer_percentages" => await SetAnswerPercentagesAsync(request.Flag == true),
                    "request_music" => CaptureMusicState(),
                    "request_slideshow" => CaptureSlideshowState(),
                    "load_question" => await LoadQuestionAsync(false, request.Value),
                    "recover_game" => await RecoverGameAsync(),
                    "show_question" => await ShowQuestionAsync(),
                    "case_show_next" => await CaseShowNextAsync(),
                    "show_answer" => await ShowAnswerAsync(),
                    "show_final_scores" or "show_scores" =>
                        await ShowScoresAsync(command == "show_final_scores"),
                    "request_final_positions" => CaptureFinalPositions(),
                    "prepare_score_presentation" => PrepareScorePresentation(),
                    "confirm_final_positions" => ConfirmFinalPositions(request.Value),
                    "close_scores" => await CloseScoresAsync(),
                    "view_scores" => CaptureScoresState("scores", request.Value),
                    "quit_game" => await QuitGameAsync(),
                    "question_media_play" => await QuestionMediaPlayAsync(),
                    "question_media_pause" => await QuestionMediaPauseAsync(),
                    "question_media_stop" => await QuestionMediaStopAsync(),
                    "question_media_volume" => QuestionMediaVolume(request.Value),
                    "question_media_fade" => SaveQuestionFade(request.Value),
                    "question_media_repeat" => SaveQuestionMusicRepeat(request.Flag == true),
                    "request_teams" => CaptureTeamsState(),
                    "team_add" => TeamAction(() => ModernHostOperations.AddTeam(request.Value)),
                    "team_update" => TeamAction(() => ModernHostOperations.UpdateTeam(request.Value)),
                    "team_delete" => TeamAction(() => ModernHostOperations.DeleteTeam(request.Value)),
                    "team_library_add" => TeamAction(() => ModernHostOperations.AddTeamLibraryName(request.Value)),
                    "team_library_remove" => TeamAction(() => ModernHostOperations.RemoveTeamLibraryName(request.Value)),
                    "request_event" => CaptureEventState(),
                    "event_save" => EventSave(request.Value),
                    "request_scores" => OpenScores(request.Value),
                    "score_answer" => ScoreAction(() => ModernHostOperations.EnterAnswer(_legacyState, request.Value), request.Value),
                    "score_right" => ScoreAction(() => ModernHostOperations.EnterVerdict(_legacyState, request.Value, true), request.Value),
                    "score_wrong" => ScoreAction(() => ModernHostOperations.EnterVerdict(_legacyState, request.Value, false), request.Value),
                    "score_clear" => ScoreAction(() => ModernHostOperations.ClearAnswer(request.Value), request.Value),
                    "score_bonus" => ScoreAction(() => ModernHostOperations.ApplyBonus(request.Value), request.Value),
                    "score_bonus_all" => ScoreBonusAction(request.Value),
                    "score_corrections_all" => ScoreAction(() => ModernHostOperations.ApplyScoreCorrectionsAll(request.Value), request.Value),
                    "mark_final_scores_ready" => MarkFinalScoresReady(request.Value),
                    "music_set_folder" => MusicSetFolder(request.Value),
                    "music_set_subfolders" => MusicSetSubfolders(request.Flag == true),
                    "music_add_all" => MusicAddAll(),
                    "music_add_selected" => MusicAddSelected(request.Indexes),
                    "music_remove_selected" => MusicRemoveSelected(request.Indexes),
                    "music_clear_playlist" => MusicClear(),
                    "music_select_playlist" => MusicSelect(request.Indexes),
                    "music_move" => MusicMove(request.Indexes),
                    "music_move_up" => MusicMoveBy(request.Indexes, -1),
                    "music_move_down" => MusicMoveBy(request.Indexes, 1),
                    "music_shuffle" => MusicShuffle(),
                    "music_play" => MusicPlay(),
                    "music_pause" => MusicPause(),
                    "music_stop" => MusicStop(),
                    "music_previous" => MusicPrevious(),
                    "music_next" => MusicNext(),
                    "music_volume" => MusicVolume(request.Value),
                    "music_seek" => MusicSeek(request.Value),
                    "music_remove_when_played" => MusicRemoveWhenPlayed(request.Flag == true),
                    "music_set_playlist_name" => MusicPlaylistName(request.Value),
                    "music_open_playlist" => MusicOpenPlaylist(request.Value),
                    "music_save_playlist" => MusicSavePlaylist(request.Value),
                    "music_fade_options" => SaveMusicFadeOptions(request.Value),
                    "slideshow_set_folder" => SlideshowSetFolder(request.Value),
                    "slideshow_add_all" => SlideshowAddAll(),
                    "slideshow_add_selected" => SlideshowAddSelected(request.Indexes),
                    "slideshow_remove_selected" => SlideshowRemove(request.Indexes),
                    "slideshow_clear" => SlideshowClear(),
                    "slideshow_move_up" => SlideshowMove(request.Indexes, -1),
                    "slideshow_move_down" => SlideshowMove(request.Indexes, 1),
                    "slideshow_set_ante_up" => SlideshowSetAnteUp(request.Indexes),
                    "slideshow_select" => SlideshowSelect(request.Indexes),
                    "slideshow_previous" => await SlideshowStepAsync(-1, request.Value),
                    "slideshow_next" => await SlideshowStepAsync(1, request.Value),
                    "slideshow_random" => await SlideshowRandomAsync(),
                    "slideshow_start" => await SlideshowStartAsync(request.Value),
                    "slideshow_pause" => SlideshowPause(),
                    "slideshow_stop" => await SlideshowStopAsync(),
                    "slideshow_set_interval" => SlideshowInterval(request.Value),
                    "slideshow_set_loop" => SlideshowLoop(request.Flag == true),
                    "ante_up_slide_toggle" => await ToggleAnteUpSlideAsync(),
                    "text_save" => TextSave(request.Value),
                    "text_open" => TextOpen(),
                    "text_show" => await TextShowAsync(request.Value),
                    "text_close" => await TextCloseAsync(),
                    "text_set_foreground" => TextForeground(request.Value),
                    "text_set_background" => TextBackground(request.Value),
                    "text_set_font_size" => TextFontSize(request.Value),
                    "options_set_authorization" => Authorization(request.Value),
                    "options_set_scoreboard_rows" => await ScoreboardRowsAsync(request.Value),
                    "options_restore_audience" => await RestoreAudienceAsync(),
                    "options_set_question_length" => QuestionLength(request.Value),
                    "request_themes" => CaptureThemes(),
                    "printable_path" => PrintablePath(request.Value),
                    "options_fetch_themes" => FetchThemes(),
                    "options_enable_theme" => await EnableThemeAsync(request.Value),
                    "options_add_case" => await AddCaseAsync(request.Value),
                    "options_reset_questions" => ResetQuestions(),
                    "options_upload_results" => await UploadResultsAsync(),
                    "options_download_game" => await DownloadGameAsync(),
                    "options_preview_questions" => PreviewQuestions(),
                    "options_fetch_slides" => await FetchSlidesAsync(),
                    "options_validate_questions" => ValidateQuestions(),
                    "options_validate_media" => await ValidateMediaAsync(),
                    "options_delete_teams" => DeleteTeams(),
                    "options_delete_results" => DeleteResults(),
                    "dashboard_exit" => await ShutdownAsync(),
                    _ => Error($"The WPF engine does not recognize '{request.Command}'.")
                };
            }
            catch (Exception ex) { return Error(ex.Message); }
            finally { _commandLock.Release(); }
        }

        /// <summary>
        /// Handles Start, Load Question and Load Tiebreaker. The first call either starts a mystery
        /// case and returns without loading a step, or starts a regular game with the round count
        /// parsed from the command value. Later calls advance the question counter (or, in a case,
        /// the step index). They then select the question from the repository and copy its values
        /// into the scoring state and the script.
        /// </summary>
        private async Task<HostState> LoadQuestionAsync(bool tiebreaker, string? roundsValue = null)
        {
            // A case start prepares steps and runtime rounds and resets standings and session
            // stats. The first step is loaded later by CaseShowNextAsync.
            if (!_gameActive && _questions.IsMysteryCase())
            {
                StartMysteryCase();
                _questions.CreateMysteryRuntimeRounds(_mysteryRoundSizes);
                FinalStandings.Reset();
                QuestionStatsTracker.ResetSession();
                _gameActive = true; _resultsQueued = false;
                _round = 1; _questionNumber = 0;
                _script.Clear(); _finalScoresReady = false;
                return CaptureState();
            }

            if (!_gameActive)
            {
                // A regular game starts with the number of rounds sent as the command's value.
                if (!int.TryParse(roundsValue, out var rounds))
                    throw new InvalidOperationException(
                        "No case is loaded. On the Options tab, press Add Case and choose the case file you downloaded.");
                // Validation and round creation run before any engine flag changes. If either
                // throws, the engine stays idle and the error reaches the host.
                _questions.ValidateForNewGame(rounds);
                _questions.CreateRuntimeRounds(rounds);
                FinalStandings.Reset();
                QuestionStatsTracker.ResetSession();
                _gameActive = true; _resultsQueued = false; _totalRounds = rounds;
            }

            // Stops a second load from skipping a question that was never shown to the audience.
            if (_questionLoaded && !_questionShown)
                throw new InvalidOperationException("Show the loaded question before loading another one.");
            // In a case, a regular load takes the next step while one remains. Once the steps run
            // out, the load falls through as a tiebreaker load.
            if (_mystery && !tiebreaker)
            {
                if (MoreSteps) return LoadMysteryStep();
                tiebreaker = true;
            }

            // Example: after round 2 question 5, the counter becomes 6, which wraps to round 3
            // question 1. With four rounds, leaving round 4 question 5 makes round 5, and that
            // load turns into a tiebreaker.
            if (!tiebreaker)
            {
                _questionNumber++;
                if (_questionNumber > 5) { _questionNumber = 1; _round++; }
                if (_round > _totalRounds) tiebreaker = true;
            }
            _current = _questions.SelectQuestion(_round, _questionNumber, tiebreaker);
            // For a case tiebreaker, the lead-hint flags restart, so the hint begins again from
            // audio or answer.
            if (_mystery) _caseScoresShown = _caseScoresOpened = _caseAudioPlayed = false;
            _questionLoaded = true; _questionShown = false; _answerShown = false;
            _timerRunning = false;
            // BonusScoring follows IsBonus, so entering scores for an Ante Up question uses bonus
            // scoring. The round label is written into the legacy label text.
            _audienceState = "loaded"; _legacyState.BonusQuestion = _current.IsBonus; _legacyState.BonusScoring = _current.IsBonus; _legacyState.TiebreakerQuestion = _current.IsTiebreaker;
            _legacyState.CurrentRound = _current.Round; _legacyState.Label_round_dalvebex.Text = RoundLabel(_current);
            New.LegacyQuestion.PointValue = _current.PointValue; New.LegacyQuestion.Round = _current.Round; New.LegacyQuestion.Number = _current.Number; New.LegacyQuestion.CorrectLetter = _current.CorrectLetter;
            // The script shows the label, then the answer alone for bonus and tiebreaker
            // questions. Other questions show the letter first, as in "B) " followed by the
            // answer.
            _script.Add(RoundLabel(_current) + "\n" + ((_current.IsBonus || _current.IsTiebreaker) ? _current.CorrectAnswer : _current.CorrectLetter + ") " + _current.CorrectAnswer));
            // Stops any previous question audio, then loads the new question's file or null when
            // it has none.
            LoadQuestionAudio();
            return CaptureState();
        }

        /// <summary>
        /// Asks for three values in turn, and cancelling any prompt returns the current state
        /// unchanged. Parsing happens only after all three answers, and any non-number aborts with
        /// one error.
        /// </summary>
        private async Task<HostState> RecoverGameAsync()
        {
            var roundsText = WpfPromptService.Ask(_owner, "Recover Game", "Total rounds in this game:", "4");
            if (roundsText is null) return CaptureState();
            var roundText = WpfPromptService.Ask(_owner, "Recover Game", "Round to resume:", "1");
            if (roundText is null) return CaptureState();
            var questionText = WpfPromptService.Ask(_owner, "Recover Game", "Question to resume (1-5):", "1");
            if (questionText is null) return CaptureState();
            if (!int.TryParse(roundsText, out var totalRounds) || !int.TryParse(roundText, out var round) ||
                !int.TryParse(questionText, out var question))
                throw new InvalidOperationException("Recovery values must be numbers.");
            return await RecoverToAsync(totalRounds, round, question);
        }

        /// <summary>
        /// Resumes at a given round and question. For a case, totalRounds is not used: the step
        /// with that round and number is found, and the index is set one before it so the following
        /// load picks exactly that step. For a regular game, the counter is set to question minus
        /// one so the load's increment lands on the requested question; for example, question 3
        /// sets 2, then loads 3.
        /// </summary>
        internal async Task<HostState> RecoverToAsync(int totalRounds, int round, int question)
        {
            if (_questions.IsMysteryCase())
            {
                StartMysteryCase();
                var recoveryIndex = _mysterySteps.ToList().FindIndex(step =>
                    step.Round == round && step.Number == question);
                if (recoveryIndex < 0)
                    throw new InvalidOperationException(
                        "The recovery round and question are outside this case.");
                _mysteryStep = recoveryIndex - 1;
                _gameActive = true;
                _round = round;
                _questionNumber = question - 1;
                _questionLoaded = _questionShown = _answerShown = false;
                _finalScoresReady = false;
                QuestionStatsTracker.ResetSession();
                return await LoadQuestionAsync(false);
            }

            _mystery = false;
            MysteryMode.Active = false;
            _questions.PrepareRecovery(totalRounds, round, question);
            _totalRounds = totalRounds;
            _gameActive = true; _resultsQueued = false; _round = round; _questionNumber = question - 1;
            _questionLoaded = false; _questionShown = false; _answerShown = false;
            // Recovering to question 5 of the last round reopens final mode only when
            // FinalStandings already reports ready.
            _finalScoresReady = round == totalRounds && question == 5 && FinalStandings.IsReady();
            QuestionStatsTracker.ResetSession();
            return await LoadQuestionAsync(false);
        }

        /// <summary>
        /// Needs a loaded question and an available audience display. A case screen is shown
        /// without marking it used, timing it or logging stats. A real question is marked used,
        /// tiebreaker or final-question use is recorded in standings, the countdown restarts from
        /// the preference length, and the question is logged.
        /// </summary>
        private async Task<HostState> ShowQuestionAsync()
        {
            if (_current is null || !_questionLoaded) throw new InvalidOperationException("Load a question first.");
            if (!_audience.IsAvailable) throw new InvalidOperationException("A second display is required before a question can be shown.");
            _anteUpSlideShowing = false;
            if (_current.Kind == "screen")
            {
                _questionShown = true;
                _answerShown = false;
                _timerRunning = false;
                _audienceState = "show_question";
                await SendQuestionToAudienceAsync(false);
                // Showing the last step as a screen after the final answer was shown finishes the
                // case and enables the final scores.
                if (!MoreSteps && FinalStandings.IsAnswerShown()) MarkCaseFinished();
                return CaptureState();
            }
            _questions.MarkShown(_current);
            if (_current.IsTiebreaker) FinalStandings.MarkTiebreakerUsed();
            else if (IsFinalQuestion(_current)) FinalStandings.MarkFinalQuestionShown();
            // True only on the first show of this question. A repeated show resends without the
            // header fade but still restarts the countdown.
            var firstShown = !_questionShown;
            _questionShown = true; _answerShown = false;
            _audienceState = "show_question";
            var seconds = HostPreferencesStore.Current.QuestionLengthSeconds;
            // With a 90-second preference, a show at time T sets the deadline to T plus 90
            // seconds, and the clock tick stops it there.
            _timerEnds = DateTime.UtcNow.AddSeconds(seconds); _timerRunning = true;
            QuestionStatsTracker.RecordShownQuestion(
                _current.Id,
                QuestionStatsTracker.CurrentRoundName(
                    _current.IsTiebreaker, _current.Round, _current.Number, _current.IsBonus),
                RoundLabel(_current),
                _current.IsTiebreaker ? "tiebreaker" : _current.IsBonus ? "bonus" : "multiple-choice",
                _current.CorrectAnswer, _current.PointValue, _current.CorrectLetter);
            await SendQuestionToAudienceAsync(false, firstShown);
            return CaptureState();
        }

        /// <summary>
        /// Requires the question shown, and case screens have no answer. The answer of a final
        /// question or tiebreaker is recorded in standings, which later gates final-score reveals.
        /// The last case accusation with no steps left also finishes the case. The countdown stops
        /// and question audio fades out before the answer view is sent.
        /// </summary>
        private async Task<HostState> ShowAnswerAsync()
        {
            if (_current is null || !_questionShown) throw new InvalidOperationException("Show the question first.");
            if (_current.Kind == "screen") throw new InvalidOperationException("A case screen has no answer. Load the next step.");
            _anteUpSlideShowing = false;
            _answerShown = true;
            if (_current.IsTiebreaker || IsFinalQuestion(_current)) FinalStandings.MarkAnswerShown();
            if (_mystery && IsFinalQuestion(_current) && !MoreSteps) MarkCaseFinished();
            _timerRunning = false; StopQuestionAudioWithFade();
            _audienceState = "show_answer"; await SendQuestionToAudienceAsync(true);
            return CaptureState();
        }

        /// <summary>
        /// Builds and sends the scoreboard. In a regular game, scores become final when the current
        /// question is a bonus, the selected score round is the final Ante Up round, and every row
        /// is entered. A final reveal, requested or ready, throws before sending unless the final
        /// answer was shown and any ties were confirmed.
        /// </summary>
        private async Task<HostState> ShowScoresAsync(bool explicitlyFinal)
        {
            _anteUpSlideShowing = false;
            var scores = ModernHostOperations.CaptureScores(_legacyState, null);
            if (!_mystery) {
                var selectedFinalSlate =
                    _current?.IsBonus == true &&
                    ModernHostOperations.IsFinalAnteUpRound(_legacyState, scores.SelectedRound);
                if (selectedFinalSlate && scores.Scores.Length > 0) {
                    if (scores.Scores.All(row => row.Entered)) {
                        _finalScoresReady = true;
                        FinalStandings.MarkReady();
                    }
                }
            }
            // Final mode applies even to a plain show_scores request once final scores are ready.
            var explicitlyFinalReveal = explicitlyFinal || _finalScoresReady;
            var finalPositions = explicitlyFinalReveal ? FinalStandings.Capture(scores.Scores) : null;
            if (explicitlyFinalReveal && !FinalStandings.IsAnswerShown()) {
                throw new InvalidOperationException(
                    "Show the final question or tiebreaker answer before revealing final scores.");
            }
            if (finalPositions?.ConfirmationRequired == true) {
                throw new InvalidOperationException(
                    "Confirm the tied teams' final positions before revealing final scores.");
            }
            var teams = scores.Scores.Select(row => new AudienceTeam
            {
                Name = row.TeamName,
                Score = row.TotalScore
            }).OrderByDescending(row => row.Score).ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Equal scores share a rank, and the rank rises by one per distinct score. For
            // example, scores 30, 30 and 25 rank 1, 1 and 2. Teams with equal scores are ordered
            // by name.
            var rank = 0;
            var previousScore = int.MinValue;
            foreach (var team in teams) {
                if (team.Score != previousScore) {
                    rank++;
                    previousScore = team.Score;
                }
                team.Rank = rank;
            }
            // For a final reveal, the standings' place list replaces the computed ranking,
            // including the tie order the host confirmed.
            if (finalPositions is not null) {
                teams = finalPositions.Teams.Select(team => new AudienceTeam {
                    Name = team.TeamName,
                    Score = team.Score,
                    Rank = team.Place
                }).ToList();
            }
            // Teams per page is clamped to 6–10 whatever the stored preference holds.
            var sent = await _audience.SendAsync(new AudienceMessage
            {
                Command = "scoreboard", RoundInfo = RoundLabel(_current), Teams = teams,
                FinalReveal = explicitlyFinalReveal,
                UseFinalPositions = finalPositions?.TiebreakerUsed == true,
                ScoreboardTeamsPerPage = Math.Clamp(
                    HostPreferencesStore.Current.ScoreboardTeamsPerPage, 6, 10)
            });
            // A failed send raises an error, but ready flags set above stay set, and the audience
            // state is not changed to scores.
            if (!sent)
                throw new InvalidOperationException("The scoreboard could not reach the audience display. Check the second screen and try again.");
            _audienceState = "scores";
            // Records that the scoreboard went out, which the case lead hint uses to stop asking
            // for scores.
            _caseScoresShown = true;
            return CaptureState();
        }

        /// <summary>
        /// Game state plus the standings' final places computed from the current score totals.
        /// </summary>
        private HostState CaptureFinalPositions()
        {
            var state = CaptureState();
            var scores = ModernHostOperations.CaptureScores(_legacyState, null);
            state.FinalPositions = FinalStandings.Capture(scores.Scores);
            return state;
        }

        /// <summary>
        /// Called before a score reveal. If a game is running, the loaded question is the
        /// tiebreaker or final question, and standings are ready, it switches to final mode. When
        /// not final it returns plain state; when final it requires the final answer shown and
        /// returns positions for the host to settle ties.
        /// </summary>
        private HostState PrepareScorePresentation()
        {
            var lastQuestion = (_current?.IsTiebreaker ?? false) || IsFinalQuestion(_current);
            if (_gameActive && lastQuestion && FinalStandings.IsReady()) {
                _finalScoresReady = true;
            }
            if (!_finalScoresReady) return CaptureState();
            if (!FinalStandings.IsAnswerShown()) {
                throw new InvalidOperationException(
                    "Show the final question or tiebreaker answer before revealing final scores.");
            }
            return CaptureFinalPositions();
        }

        /// <summary>
        /// A missing payload is parsed as an empty object, and a JSON null literal also falls back
        /// to a new request. The confirmation is recorded against the current scores and the
        /// refreshed positions are returned.
        /// </summary>
        private HostState ConfirmFinalPositions(string? json)
        {
            var request = JsonSerializer.Deserialize<FinalPositionsRequest>(
                json ?? "{}", _json) ?? new FinalPositionsRequest();
            var scores = ModernHostOperations.CaptureScores(_legacyState, null);
            FinalStandings.Confirm(scores.Scores, request);
            return CaptureFinalPositions();
        }

        /// <summary>
        /// Returns the audience to what the scoreboard covered: the question or answer view if a
        /// question is shown, otherwise a blank screen. _audienceState is set to match.
        /// </summary>
        private async Task<HostState> CloseScoresAsync()
        {
            if (_current is not null && _questionShown)
            {
                await SendQuestionToAudienceAsync(_answerShown);
            }
            else
            {
                await _audience.BlankAsync();
            }
            _audienceState = _answerShown ? "show_answer" : _questionShown ? "show_question" : "blank";
            return CaptureState();
        }

        /// <summary>
        /// Two distinct failures: no separate display at all, or a display that did not accept the
        /// restore message.
        /// </summary>
        private async Task<HostState> RestoreAudienceAsync()
        {
            if (!_audience.IsAvailable)
                throw new InvalidOperationException(
                    "No separate audience display is available. Reconnect HDMI and set Windows displays to Extend, then try again.");
            if (!await _audience.SendAsync(new AudienceMessage { Command = "restore" }))
                throw new InvalidOperationException(
                    "The audience display could not be restored. Please try Restore Audience Display again.");
            return CaptureState();
        }

        /// <summary>
        /// Accepts only 6 to 10. The preference is rolled back if saving throws, so memory and disk
        /// agree. A live scoreboard is sent only the new page size, not resent.
        /// </summary>
        private async Task<HostState> ScoreboardRowsAsync(string? value)
        {
            if (!int.TryParse(value, out var rows) || rows is < 6 or > 10)
                throw new InvalidOperationException(
                    "Choose 6, 7, 8, 9, or 10 teams per scoreboard page.");
            var previous = HostPreferencesStore.Current.ScoreboardTeamsPerPage;
            HostPreferencesStore.Current.ScoreboardTeamsPerPage = rows;
            try { HostPreferencesStore.Save(); }
            catch { HostPreferencesStore.Current.ScoreboardTeamsPerPage = previous; throw; }
            if (_audienceState == "scores")
                await _audience.SendAsync(new AudienceMessage
                {
                    Command = "scoreboard-settings",
                    ScoreboardTeamsPerPage = rows
                });
            return CaptureState();
        }

        /// <summary>
        /// Uses the same save-with-rollback pattern. While the answer of a non-tiebreaker question
        /// is on screen, it pushes the choice or wager distribution at once. Turning the option off
        /// sends null percentages and zero counts.
        /// </summary>
        private async Task<HostState> SetAnswerPercentagesAsync(bool enabled)
        {
            var previous = HostPreferencesStore.Current.ShowAnswerPercentages;
            HostPreferencesStore.Current.ShowAnswerPercentages = enabled;
            try { HostPreferencesStore.Save(); }
            catch { HostPreferencesStore.Current.ShowAnswerPercentages = previous; throw; }
            if (_audienceState == "show_answer" && _current is { IsTiebreaker: false } q)
            {
                var roundName = QuestionStatsTracker.CurrentRoundName(false, q.Round, q.Number, q.IsBonus);
                // Plain questions use the answer distribution and Ante Up questions use the wager
                // distribution; only one of the two is ever read.
                var distribution = enabled && !q.IsBonus ? AnswerDistribution.Read(roundName) : null;
                var wagerDistribution = enabled && q.IsBonus ? WagerDistribution.Read(roundName) : null;
                await _audience.SendAsync(new AudienceMessage
                {
                    Command = "answer-distribution",
                    AnswerPercentages = distribution?.Percentages,
                    SubmittedAnswerCount = distribution?.Submitted ?? 0,
                    WagerPercentages = wagerDistribution?.Percentages,
                    WagerTeamCount = wagerDistribution?.Teams ?? 0
                });
            }
            return CaptureState();
        }

        /// <summary>
        /// After confirmation, queues the results of an active regular game once, stops the
        /// countdown and question audio, and resets every game, case and script field. The next
        /// load therefore starts a new game. Music and the slideshow clock are left running.
        /// </summary>
        private async Task<HostState> QuitGameAsync()
        {
            if (!WpfPromptService.Confirm(_owner, "Quit Game", "Are you sure you want to quit the current game?"))
                return CaptureState();
            string? queued = null;
            // Case games are never queued, and a game whose results were already queued is not
            // queued again.
            if (_gameActive && !_resultsQueued && !_mystery)
            {
                queued = ResultTransferService.QueueCurrentGame();
                _resultsQueued = queued is not null;
            }
            _timerRunning = false; _questionAudio.Stop();
            _current = null; _gameActive = _questionLoaded = _questionShown = _answerShown = _finalScoresReady = false;
            _mystery = false; MysteryMode.Active = false; _mysteryStep = -1;
            _round = 1; _questionNumber = 0; _script.Clear(); _audienceState = "blank";
            await _audience.BlankAsync(); _slideShowingPath = null;
            var state = CaptureState();
            state.StatusMessage = queued is null
                ? "The current game was closed."
                : "The current game was closed and its results were queued for upload.";
            return state;
        }

        /// <summary>
        /// Queues results like quit but without a prompt, stops both audio players and blanks the
        /// display. The returned message carries only the shutdown type, not game state.
        /// </summary>
        private async Task<HostState> ShutdownAsync()
        {
            if (_gameActive && !_resultsQueued && !_mystery)
                _resultsQueued = ResultTransferService.QueueCurrentGame() is not null;
            _timerRunning = false; _questionAudio.Stop(); _musicAudio.Stop(); await _audience.BlankAsync();
            return new HostState { MessageType = "shutdown" };
        }

        /// <summary>
        /// Turns the current question into the audience message. A case screen sends only its title
        /// and image. Percentages are read only on the answer view with the preference on: choice
        /// counts for plain questions and wager counts for bonus ones. Accusations reuse the bonus
        /// state names.
        /// </summary>
        private async Task SendQuestionToAudienceAsync(
            bool answer, bool fadeHeader = false)
        {
            var q = _current!;
            if (q.Kind == "screen")
            {
                await _audience.SendAsync(new AudienceMessage
                {
                    State = "case-screen", RoundInfo = q.Question, ImagePath = q.ImagePath
                });
                return;
            }
            // The choice distribution is keyed by the round name without the bonus flag, and the
            // wager distribution by the name with it.
            var distribution = answer && HostPreferencesStore.Current.ShowAnswerPercentages
                && !q.IsBonus && !q.IsTiebreaker && q.Kind != "accusation"
                ? AnswerDistribution.Read(QuestionStatsTracker.CurrentRoundName(
                    false, q.Round, q.Number))
                : null;
            var wagerDistribution = answer && HostPreferencesStore.Current.ShowAnswerPercentages
                && q.IsBonus && !q.IsTiebreaker
                ? WagerDistribution.Read(QuestionStatsTracker.CurrentRoundName(
                    false, q.Round, q.Number, true))
                : null;
            var audienceState = q.IsTiebreaker
                ? (answer ? "tiebreaker-answer" : "tiebreaker-question")
                : q.IsBonus
                    ? (answer ? "bonus-answer" : "bonus-question")
                    : q.Kind == "accusation"
                        ? (answer ? "bonus-answer" : "bonus-question")
                        : (answer ? "answer" : "question");
            // Evidence and accusation steps and case tiebreakers send no image, and plain
            // questions send their own image. Bonus questions and regular tiebreakers send the
            // video if it exists on disk, else the answer image on the answer view or the question
            // image, else nothing. The fun fact goes only with the answer, and the header fade
            // only with the question.
            await _audience.SendAsync(new AudienceMessage
            {
                State = audienceState,
                FadeQuestionHeader = fadeHeader && !answer,
                RoundInfo = RoundLabel(q), Category = q.Category, TimerText = TimerText(), TimerColor = TimerColor(),
                Question = q.Question, Answers = q.Answers,
                AnswerPercentages = distribution?.Percentages,
                SubmittedAnswerCount = distribution?.Submitted ?? 0,
                WagerPercentages = wagerDistribution?.Percentages,
                WagerTeamCount = wagerDistribution?.Teams ?? 0,
                CorrectAnswer = q.CorrectAnswer, CorrectLetter = q.CorrectLetter,
                FunFact = answer ? q.FunFact : string.Empty,
                ImagePath = q.Kind is "evidence" or "accusation" ? string.Empty :
                    _mystery && q.IsTiebreaker ? string.Empty :
                    (!q.IsBonus && !q.IsTiebreaker && q.Kind != "accusation"
                        ? q.ImagePath
                        : NonEmptyExisting(q.VideoPath,
                            answer ? q.AnswerImagePath : q.ImagePath))
            });
        }

        /// <summary>
        /// Builds the full dashboard snapshot; the 200 ms clock calls it every tick. Load is
        /// enabled when nothing waits to be shown and, mid-case, only for a ready tiebreaker. Show
        /// follows the loaded-unshown or next-step rule, and Show Answer needs anything shown that
        /// is not a screen. The image prefers an existing video, except for screens, then the
        /// answer or question image.
        /// </summary>
        private HostState CaptureState()
        {
            return new HostState
            {
                GameActive = _gameActive,
                RoundInfo = RoundLabel(_current),
                Category = _current?.Category ?? "Category",
                Question = _current?.Question ?? "Question",
                QuestionImagePath = _current is null ? string.Empty : NonEmptyExisting(
                    _current.Kind == "screen" ? string.Empty : _current.VideoPath,
                    _answerShown ? _current.AnswerImagePath : _current.ImagePath),
                GameScript = string.Join("\n\n", _script),
                IsBonus = _current?.IsBonus ?? false,
                IsTiebreaker = _current?.IsTiebreaker ?? false,
                FinalScoresReady = _finalScoresReady,
                Answers = _current?.Answers ?? new[] { "Answer 1", "Answer 2", "Answer 3", "Answer 4" },
                CorrectAnswer = _current?.CorrectAnswer ?? string.Empty,
                CorrectLetter = _current?.CorrectLetter ?? string.Empty,
                HostNotes = _current?.Notes ?? string.Empty,
                TimerText = TimerText(),
                CurrentTrack = _current is null ? "No question media" : Path.GetFileNameWithoutExtension(_current.AudioPath),
                QuestionMediaFade = HostPreferencesStore.Current.QuestionMediaFade,
                QuestionMediaProgress = _questionAudio.Progress * 100,
                QuestionMediaPosition = FormatPosition(_questionAudio.PositionSeconds, _questionAudio.DurationSeconds),
                QuestionMediaVolume = _questionAudio.Volume,
                LoadQuestionText = CaseTiebreakerReady() ? "Load Tiebreaker"
                    : _mystery && _gameActive ? "Case Running"
                    : _gameActive ? "Load Question" : "Start",
                ShowQuestionText = _mystery ? MysteryShowText() : _questionShown ? "Shown" : "Show Question",
                ShowAnswerText = _answerShown ? "Answer Shown" : "Show Answer",
                ShowScoresText = _finalScoresReady ? "Show Final Scores" : "Show Scores",
                LoadQuestionEnabled = CaseTiebreakerReady() ||
                    ((!_mystery || !_gameActive) && (!_questionLoaded || _questionShown)),
                ShowQuestionEnabled = _mystery ? CanShowNextStep() : _questionLoaded && !_questionShown,
                ShowAnswerEnabled = _questionShown && _current?.Kind != "screen",
                EnterScoresEnabled = _gameActive,
                EnterScoresText = _mystery && _gameActive && (_current is null || _current.Kind == "screen")
                    ? "Score Corrections" : "Enter Scores",
                QuestionMusicRepeat = HostPreferencesStore.Current.RepeatQuestionMusic,
                MediaControlsVisible = !string.IsNullOrWhiteSpace(_current?.AudioPath),
                AudienceState = _audienceState,
                MusicTrack = MusicTrackTitle(),
                MusicPosition = FormatPosition(_musicAudio.PositionSeconds, _musicAudio.DurationSeconds),
                MusicProgress = _musicAudio.Progress * 100,
                MusicVolume = _musicAudio.Volume,
                RemoveWhenPlayed = HostPreferencesStore.Current.RemoveWhenPlayed,
                AuthorizationCode = HostPreferencesStore.Current.AuthorizationCode,
                QuestionLength = HostPreferencesStore.Current.QuestionLengthSeconds.ToString(CultureInfo.InvariantCulture),
                ScoreboardTeamsPerPage = Math.Clamp(HostPreferencesStore.Current.ScoreboardTeamsPerPage, 6, 10),
                ShowAnswerPercentages = HostPreferencesStore.Current.ShowAnswerPercentages,
                TextScreenText = HostPreferencesStore.Current.TextScreenText,
                TextForegroundColor = HostPreferencesStore.Current.TextForeground,
                TextBackgroundColor = HostPreferencesStore.Current.TextBackground,
                TextFontSize = HostPreferencesStore.Current.TextFontSize,
                AnteUpSlideName = AnteUpSlideName(),
                AnteUpSlideAvailable = HasAnteUpSlide(),
                AnteUpSlideShowing = _anteUpSlideShowing,
                SlideShowingPath = _slideShowingPath,
                MysteryActive = _mystery,
                MysteryCaseLoaded = _mystery || (!_gameActive && _questions.IsMysteryCase()),
                LeadButton = MysteryLead(),
                MysteryStepKind = _mystery ? _current?.Kind ?? string.Empty : string.Empty,
                MysteryAudioText = _mystery && _current is not null && (_questionAudio.HasMedia || CaseVideoReady)
                    ? (_caseAudioPlayed && !_questionAudio.IsPlaying ? "Replay " : "Play ") +
                      (CaseVideoReady ? "Opening Video" : _current.Kind == "screen" ? "Narration" : "Music")
                    : string.Empty
            };
        }

        /// <summary>
        /// Copies the team rows and library names into a teams message with the next free team
        /// number.
        /// </summary>
        private HostState CaptureTeamsState()
        {
            var teams = ModernHostOperations.CaptureTeams();
            return new HostState
            {
                MessageType = "teams",
                TeamRows = teams.Teams.Select(row => new TeamRow
                {
                    Id = row.Id, Name = row.Name, Number = row.Number, Players = row.Players,
                    Hidden = row.Hidden, AddBonus = row.AddBonus, LeagueNumber = row.LeagueNumber
                }).ToArray(),
                TeamNames = teams.TeamNames,
                NextTeamNumber = teams.NextTeamNumber,
                EventVenueReady = teams.EventVenueReady
            };
        }

        /// <summary>
        /// Runs a team change and then returns the refreshed list. If the change throws,
        /// ExecuteAsync reports the error and no capture happens.
        /// </summary>
        private HostState TeamAction(Action action)
        {
            action();
            return CaptureTeamsState();
        }

        /// <summary>
        /// Packs the saved host, event, venue and region lists and current selections into an event
        /// message.
        /// </summary>
        private HostState CaptureEventState()
        {
            var eventState = ModernHostOperations.CaptureEvent();
            return new HostState
            {
                MessageType = "event",
                HostNames = eventState.HostNames, EventNames = eventState.EventNames,
                VenueNames = eventState.VenueNames, RegionNames = eventState.RegionNames,
                SelectedEvent = eventState.SelectedEvent, SelectedVenue = eventState.SelectedVenue,
                SelectedRegion = eventState.SelectedRegion, SelectedHost = eventState.SelectedHost
            };
        }

        /// <summary>
        /// Saves the event selection and returns the refreshed event lists.
        /// </summary>
        private HostState EventSave(string? value)
        {
            ModernHostOperations.SaveEvent(value);
            return CaptureEventState();
        }

        /// <summary>
        /// A blank request asks CaptureScores for an empty round name; otherwise the round is
        /// parsed from the JSON. Each row's position becomes its DisplayIndex, the accusation flag
        /// comes from IsAccusationRound, and music fields are attached so the score view shows the
        /// current track.
        /// </summary>
        private HostState CaptureScoresState(string messageType, string? requestJson)
        {
            var requestedRound = string.IsNullOrWhiteSpace(requestJson)
                ? string.Empty
                : ModernHostOperations.RequestedRound(requestJson);
            var scores = ModernHostOperations.CaptureScores(_legacyState, requestedRound);
            return new HostState
            {
                MessageType = messageType, Rounds = scores.Rounds, SelectedRound = scores.SelectedRound,
                PointValue = scores.PointValue, UtilityIsBonus = scores.IsBonus,
                UtilityCorrectAnswer = scores.CorrectAnswer,
                UtilityIsAccusation = IsAccusationRound(scores.SelectedRound),
                FinalScoresReady = _finalScoresReady,
                ShowScoresText = _finalScoresReady ? "Show Final Scores" : "Show Scores",
                ScoreRows = scores.Scores.Select((row, index) => new ScoreRow
                {
                    TeamId = row.TeamId, TeamNumber = row.TeamNumber, TeamName = row.TeamName,
                    RoundScore = row.RoundScore, TotalScore = row.TotalScore, Answer = row.Answer,
                    Entered = row.Entered, BonusScore = row.BonusScore,
                    WordBonusApplied = row.WordBonusApplied, AnswerCorrect = row.AnswerCorrect,
                    DisplayIndex = index
                }).ToArray(),
                MusicTrack = MusicTrackTitle(), CurrentTrack = MusicTrackTitle(),
                MusicPosition = FormatPosition(_musicAudio.PositionSeconds, _musicAudio.DurationSeconds),
                MusicProgress = _musicAudio.Progress * 100, MusicVolume = _musicAudio.Volume
            };
        }

        /// <summary>
        /// Runs a score change and returns the score view for the same requested round.
        /// </summary>
        private HostState ScoreAction(Action action, string? requestJson)
        {
            action();
            return CaptureScoresState("scores", requestJson);
        }

        /// <summary>
        /// Applies the bonus to every team, then in a regular game switches on final mode. That
        /// happens when the selected round is the final Ante Up round or the loaded question is the
        /// round 4 bonus.
        /// </summary>
        private HostState ScoreBonusAction(string? requestJson)
        {
            var requestedRound = ModernHostOperations.ApplyBonusAll(requestJson);
            var scores = ModernHostOperations.CaptureScores(_legacyState, requestedRound);
            if (!_mystery &&
                (ModernHostOperations.IsFinalAnteUpRound(_legacyState, scores.SelectedRound) ||
                 _current is { IsBonus: true, Round: 4 }))
            {
                _finalScoresReady = true;
                FinalStandings.MarkReady();
            }
            return CaptureScoresState("scores", requestJson);
        }

        /// <summary>
        /// Only the final Ante Up round of a regular game switches on final mode; any other round
        /// just refreshes the score view.
        /// </summary>
        private HostState MarkFinalScoresReady(string? requestJson)
        {
            var requestedRound = ModernHostOperations.RequestedRound(requestJson);
            var scores = ModernHostOperations.CaptureScores(_legacyState, requestedRound);
            if (!_mystery && ModernHostOperations.IsFinalAnteUpRound(_legacyState, scores.SelectedRound))
            {
                _finalScoresReady = true;
                FinalStandings.MarkReady();
            }
            return CaptureScoresState("scores", requestJson);
        }

        /// <summary>
        /// True only while a shown case screen has a video file on disk. The media commands then
        /// drive that video on the audience display instead of local audio.
        /// </summary>
        private bool CaseVideoReady => _mystery && _questionShown &&
                                       _current?.Kind == "screen" &&
                                       File.Exists(_current.VideoPath);

        /// <summary>
        /// Resends the case screen. With video it includes the path and the current question
        /// volume; without it the video path is null.
        /// </summary>
        private Task SendCaseScreenAsync(bool withVideo) =>
            _audience.SendAsync(new AudienceMessage
            {
                State = "case-screen", RoundInfo = _current!.Question,
                ImagePath = _current.ImagePath,
                VideoPath = withVideo ? _current.VideoPath : null,
                VideoVolume = _questionAudio.Volume
            });

        /// <summary>
        /// For a case screen with video, local audio stops and the screen is resent with its video.
        /// Otherwise loaded audio plays with the preferred fade-in. _caseAudioPlayed is set even
        /// when there was nothing to play.
        /// </summary>
        private async Task<HostState> QuestionMediaPlayAsync()
        {
            if (CaseVideoReady)
            {
                _questionAudio.Stop();
                await SendCaseScreenAsync(true);
            }
            else if (_questionAudio.HasMedia)
            {
                _questionAudio.Play(false, QuestionFadeInSeconds());
            }
            _caseAudioPlayed = true;
            return CaptureState();
        }

        /// <summary>
        /// Once a case video was started, pause resends the screen without video. Otherwise it
        /// pauses local audio with the preferred fade-out.
        /// </summary>
        private async Task<HostState> QuestionMediaPauseAsync()
        {
            if (CaseVideoReady && _caseAudioPlayed) await SendCaseScreenAsync(false);
            else _questionAudio.Pause(QuestionFadeOutSeconds());
            return CaptureState();
        }

        /// <summary>
        /// Stop follows the same rule as pause, but stops local audio instead of pausing it.
        /// </summary>
        private async Task<HostState> QuestionMediaStopAsync()
        {
            if (CaseVideoReady && _caseAudioPlayed) await SendCaseScreenAsync(false);
            else StopQuestionAudioWithFade();
            return CaptureState();
        }

        /// <summary>
        /// Non-numeric values are ignored. Unlike music volume, question volume is not saved to
        /// preferences.
        /// </summary>
        private HostState QuestionMediaVolume(string? value)
        {
            if (int.TryParse(value, out var volume))
            {
                _questionAudio.Volume = volume;
            }
            return CaptureState();
        }

        /// <summary>
        /// The stored policy is normalized first, and the fade helpers below read it on each play,
        /// pause or stop.
        /// </summary>
        private HostState SaveQuestionFade(string? value)
        {
            HostPreferencesStore.Current.QuestionMediaFade = QuestionFadePolicy.Normalize(value);
            HostPreferencesStore.Save();
            return CaptureState();
        }

        private HostState SaveQuestionMusicRepeat(bool repeat)
        {
            HostPreferencesStore.Current.RepeatQuestionMusic = repeat;
            HostPreferencesStore.Save();
            return CaptureState();
        }

        /// <summary>
        /// Runs every tick. It restarts ended question music only in a case, after the host played
        /// it, with repeat on, while a non-screen question is shown and its answer is not. This
        /// restart passes true to Play, unlike the host's first play.
        /// </summary>
        private void RepeatQuestionMusicAfterEnd()
        {
            if (!_mystery || !_questionAudio.HasEnded || !_caseAudioPlayed) return;
            if (!HostPreferencesStore.Current.RepeatQuestionMusic) return;
            if (_current is null || _current.Kind == "screen" ||
                !_questionShown || _answerShown) return;
            _questionAudio.Play(true, QuestionFadeInSeconds());
        }

        /// <summary>
        /// Only in a case with accusation steps. The number between "Round " and the first dash
        /// must equal the count of case rounds. With four case rounds, "Round 4-Q1" gives true and
        /// "Round 3-Q1" false; a name without a dash after the number gives false.
        /// </summary>
        private bool IsAccusationRound(string? roundName)
        {
            if (!_mystery || _mysteryRoundSizes.Length == 0 || string.IsNullOrWhiteSpace(roundName)) return false;
            if (!_mysterySteps.Any(step => step.Kind == "accusation")) return false;
            const string prefix = "Round ";
            var name = roundName.Trim();
            var dash = name.IndexOf('-');
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && dash > prefix.Length &&
                int.TryParse(name.Substring(prefix.Length, dash - prefix.Length), out var round))
                return round == _mysteryRoundSizes.Length;
            return false;
        }

        /// <summary>
        /// Fade-in uses the music fade seconds only when the question fade policy includes fade-in,
        /// and zero otherwise.
        /// </summary>
        private int QuestionFadeInSeconds() =>
            QuestionFadePolicy.HasFadeIn(HostPreferencesStore.Current.QuestionMediaFade)
                ? _musicFadeOptions.FadeInSeconds : 0;

        /// <summary>
        /// Fade-out follows the same rule with the fade-out seconds.
        /// </summary>
        private int QuestionFadeOutSeconds() =>
            QuestionFadePolicy.HasFadeOut(HostPreferencesStore.Current.QuestionMediaFade)
                ? _musicFadeOptions.FadeOutSeconds : 0;

        private void StopQuestionAudioWithFade() => _questionAudio.Stop(QuestionFadeOutSeconds());

        /// <summary>
        /// Reads and validates the steps before switching case mode on, so a case that fails
        /// validation leaves _mystery unchanged. The round sizes set the total rounds, and the step
        /// index restarts at -1.
        /// </summary>
        private void StartMysteryCase()
        {
            _mysterySteps = _questions.MysterySteps();
            _questions.ValidateMysteryCase(_mysterySteps);
            _mysteryRoundSizes = QuestionRepository.MysteryRoundSizes(_mysterySteps);
            _mysteryStep = -1;
            _mystery = true; MysteryMode.Active = true;
            _totalRounds = _mysteryRoundSizes.Length;
        }

        /// <summary>
        /// In a regular game, the final question is the bonus question of the last round. In a
        /// case, it is the accusation whose number equals the last round's size, meaning the last
        /// accusation. Tiebreakers never count.
        /// </summary>
        private bool IsFinalQuestion(GameQuestion? question) =>
            question is not null && !question.IsTiebreaker &&
            question.Round == _totalRounds &&
            (!_mystery ? question.IsBonus :
             question.Kind == "accusation" &&
             question.Number == _mysteryRoundSizes[^1]);

        /// <summary>
        /// Example: with 10 steps and index 8 loaded, one step remains; at index 9 none does.
        /// </summary>
        private bool MoreSteps => _mysteryStep + 1 < _mysterySteps.Count;

        /// <summary>
        /// A case offers a tiebreaker only after every step is used and an unused tiebreaker
        /// remains. The last item must also be shown: a screen qualifies at once, a question only
        /// after its answer.
        /// </summary>
        private bool CaseTiebreakerReady()
        {
            if (!_mystery || !_gameActive || MoreSteps || _current is null ||
                !_questionShown) return false;
            if (_current.Kind == "screen") return _questions.UnusedTiebreakers() > 0;
            return _answerShown && _questions.UnusedTiebreakers() > 0;
        }

        /// <summary>
        /// Enables final scores both for the engine and for standings.
        /// </summary>
        private void MarkCaseFinished()
        {
            _finalScoresReady = true;
            FinalStandings.MarkReady();
        }

        /// <summary>
        /// Button labels for case steps. Untitled screens get a generic name, and accusations read
        /// as position out of the total.
        /// </summary>
        private static string StepName(MysteryStep step, int accusations)
        {
            return step.Kind switch
            {
                "screen" when !string.IsNullOrWhiteSpace(step.Title) => step.Title,
                "screen" => "Case Screen",
                "evidence" => $"R{step.Round} Evidence Question",
                "accusation" => $"Accusation {step.Number} of {accusations}",
                _ => $"R{step.Round} Question {step.Number}"
            };
        }

        /// <summary>
        /// Names the show button after what it will reveal: the loaded unshown step, a loaded
        /// tiebreaker, the next step, or Case Complete. The accusation total is the last round's
        /// size, or zero before the case has rounds.
        /// </summary>
        private string MysteryShowText()
        {
            if (!_gameActive) return "Show Question";
            var accusations = _mysteryRoundSizes.Length == 0 ? 0 : _mysteryRoundSizes[^1];
            if (_questionLoaded && !_questionShown)
                return _current?.IsTiebreaker == true
                    ? "Show Tiebreaker"
                    : "Show " + StepName(_mysterySteps[_mysteryStep], accusations);
            return MoreSteps
                ? "Show " + StepName(_mysterySteps[_mysteryStep + 1], accusations)
                : "Case Complete";
        }

        /// <summary>
        /// Allowed when a loaded item is unshown, or when steps remain and the current item is
        /// absent, a screen, or an answered question.
        /// </summary>
        private bool CanShowNextStep()
        {
            return _gameActive && ((_questionLoaded && !_questionShown) ||
                (MoreSteps && (_current is null || _current.Kind == "screen" || _answerShown)));
        }

        /// <summary>
        /// Returns a key naming the button the host should press next, or empty for none. For a
        /// question the order is audio if pending, then enter scores, answer, scores, next step.
        /// Screens go audio, next step, then scores after the last step; tiebreakers go answer then
        /// scores.
        /// </summary>
        private string MysteryLead()
        {
            if (!_gameActive) return _questions.IsMysteryCase() ? "start" : string.Empty;
            if (!_mystery) return string.Empty;
            if (_current is null || !_questionShown) return "show";
            var caseAudioPending =
                 (_questionAudio.HasMedia || CaseVideoReady) && !_caseAudioPlayed;
            if (_current.Kind == "screen")
                return caseAudioPending ? "audio" : MoreSteps ? "show"
                    : _caseScoresShown ? string.Empty : "scores";
            if (_current.IsTiebreaker)
                return _answerShown ? (_caseScoresShown ? string.Empty : "scores")
                    : "answer";
            if (!_answerShown)
                return caseAudioPending ? "audio"
                    : _caseScoresOpened ? "answer" : "enter_scores";
            if (IsFinalQuestion(_current) && MoreSteps) return "show";
            return _caseScoresShown ? (MoreSteps ? "show" : string.Empty) : "scores";
        }

        /// <summary>
        /// Opening the score sheet on a shown case question advances the lead hint from
        /// enter_scores to answer.
        /// </summary>
        private HostState OpenScores(string? requestJson)
        {
            if (_mystery && _questionShown && _current is not null && _current.Kind != "screen")
                _caseScoresOpened = true;
            return CaptureScoresState("scores", requestJson);
        }

        /// <summary>
        /// The single case-progress button. It shows a loaded step, or requires the current
        /// question's answer to be shown, then loads and shows the next step. Past the last step,
        /// LoadMysteryStep throws the case-complete message.
        /// </summary>
        private async Task<HostState> CaseShowNextAsync()
        {
            if (!_mystery || !_gameActive)
                throw new InvalidOperationException("Press Start to begin the case.");
            if (_questionLoaded && !_questionShown) return await ShowQuestionAsync();
            if (_current is not null && _current.Kind != "screen" && !_answerShown)
                throw new InvalidOperationException(
                    "Show the answer to this question before moving on.");
            LoadMysteryStep();
            return await ShowQuestionAsync();
        }

        /// <summary>
        /// Advances one step. A screen only adds a script line and leaves round and scoring state
        /// alone. A question copies round, number and scoring flags like LoadQuestionAsync, with
        /// tiebreaker always false and accusations written to the script without a letter.
        /// </summary>
        private HostState LoadMysteryStep()
        {
            if (_mysteryStep + 1 >= _mysterySteps.Count)
                throw new InvalidOperationException(
                    "The case is complete. Show the final scores.");
            _mysteryStep++; _caseAudioPlayed = _caseScoresOpened = _caseScoresShown = false;
            _current = _questions.SelectMysteryStep(_mysteryStep, _mysterySteps);
            _questionLoaded = true; _questionShown = false; _answerShown = false;
            _timerRunning = false; _audienceState = "loaded";
            if (_current.Kind == "screen") { _script.Add(_current.Question + "\n(case screen)"); }
            else
            {
                _round = _current.Round; _questionNumber = _current.Number;
                _legacyState.BonusQuestion = _current.IsBonus; _legacyState.BonusScoring = _current.IsBonus;
                _legacyState.TiebreakerQuestion = false;
                _legacyState.CurrentRound = _current.Round;
                _legacyState.Label_round_dalvebex.Text = RoundLabel(_current);
                New.LegacyQuestion.PointValue = _current.PointValue; New.LegacyQuestion.Round = _current.Round;
                New.LegacyQuestion.Number = _current.Number; New.LegacyQuestion.CorrectLetter = _current.CorrectLetter;
                _script.Add(RoundLabel(_current) + "\n" + ((_current.IsBonus || _current.Kind == "accusation")
                    ? _current.CorrectAnswer : _current.CorrectLetter + ") " + _current.CorrectAnswer));
            }
            LoadQuestionAudio();
            return CaptureState();
        }

        /// <summary>
        /// Stops whatever was playing, then loads the current file if it exists. A missing file or
        /// a null current question loads null.
        /// </summary>
        private void LoadQuestionAudio()
        {
            _questionAudio.Stop();
            if (File.Exists(_current?.AudioPath)) _questionAudio.Load(_current.AudioPath);
            else _questionAudio.Load(null);
        }

        /// <summary>
        /// Each tick expires the countdown with a fade-out, advances music whose track ended, and
        /// repeats case music. It then publishes game state, sends the timer to the audience while
        /// a shown question counts down, and publishes music state while a track is loaded. Expiry
        /// runs before capture, so the last published state reads 00:00. The timer send is not
        /// awaited.
        /// </summary>
        private void Clock_Tick(object? sender, EventArgs e)
        {
            if (_timerRunning && DateTime.UtcNow >= _timerEnds) { _timerRunning = false; StopQuestionAudioWithFade(); }
            if (_musicAudio.HasEnded) AdvanceMusicAfterEnd();
            RepeatQuestionMusicAfterEnd();
            var state = CaptureState(); StatePublished?.Invoke(state);
            if (_questionShown && _timerRunning)
                _ = _audience.SendAsync(new AudienceMessage { Command = "timer", TimerText = state.TimerText, TimerColor = TimerColor() });
            if (_musicAudio.HasMedia) StatePublished?.Invoke(CaptureMusicState());
        }

        /// <summary>
        /// Remaining time is rounded up: 89.2 seconds left shows 01:30, and the display reaches
        /// 00:00 only at the deadline. A stopped timer reads 00:00.
        /// </summary>
        private string TimerText()
        {
            if (!_timerRunning) return "00:00";
            var remaining = Math.Max(0, (int)Math.Ceiling((_timerEnds - DateTime.UtcNow).TotalSeconds));
            return $"{remaining / 60:00}:{remaining % 60:00}";
        }

        /// <summary>
        /// A running timer with 30 or fewer seconds left gets the first color; every other case
        /// gets the second.
        /// </summary>
        private string TimerColor()
        {
            var remaining = (_timerEnds - DateTime.UtcNow).TotalSeconds;
            return _timerRunning && remaining <= 30 ? "#FFFF3B30" : "#FF00F52A";
        }

        /// <summary>
        /// The playlist duration sums each track's tag length, with unreadable files counted as
        /// zero. Building the rows opens every library and playlist file, and the clock does this
        /// each tick while music is loaded.
        /// </summary>
        private HostState CaptureMusicState()
        {
            var duration = TimeSpan.FromSeconds(_musicPlaylist.Sum(GetDuration));
            return new HostState
            {
                MessageType = "music", MusicFolder = HostPreferencesStore.Current.MusicFolder,
                LibraryTracks = _musicLibrary.Select((path, i) => TrackRow(path, i, false)).ToArray(),
                PlaylistTracks = _musicPlaylist.Select((path, i) => TrackRow(path, i, true)).ToArray(),
                PlaylistSelectedIndex = _musicIndex, PlaylistName = _playlistName,
                PlaylistDuration = duration.ToString(@"hh\:mm\:ss"), MusicTrack = MusicTrackTitle(),
                CurrentTrack = MusicTrackTitle(),
                MusicPosition = FormatPosition(_musicAudio.PositionSeconds, _musicAudio.DurationSeconds),
                MusicProgress = _musicAudio.Progress * 100, MusicVolume = _musicAudio.Volume,
                MusicUseSubfolders = HostPreferencesStore.Current.MusicUseSubfolders,
                RemoveWhenPlayed = HostPreferencesStore.Current.RemoveWhenPlayed
            };
        }

        /// <summary>
        /// Tag read failures leave year and length blank, and a zero year shows blank too. Size
        /// comes from the file length, formatted with thousands separators. Last played appears
        /// only in playlist rows, in the current culture's general date-time form.
        /// </summary>
        private MusicTrackRow TrackRow(string path, int index, bool playlist)
        {
            var year = string.Empty; var length = string.Empty;
            try { using var file = TagLib.File.Create(path); year = file.Tag.Year == 0 ? string.Empty : file.Tag.Year.ToString(); length = file.Properties.Duration.ToString(@"m\:ss"); }
            catch { }
            return new MusicTrackRow
            {
                Title = Path.GetFileNameWithoutExtension(path), Year = year,
                Size = new FileInfo(path).Length.ToString("N0", CultureInfo.InvariantCulture) + " B",
                Length = length,
                LastPlayed = playlist && _lastPlayed.TryGetValue(path, out var last) ? last.ToString("g") : string.Empty,
                DisplayIndex = index
            };
        }

        /// <summary>
        /// Unreadable or untagged files count as zero seconds in the playlist total.
        /// </summary>
        private double GetDuration(string path)
        {
            try { using var file = TagLib.File.Create(path); return file.Properties.Duration.TotalSeconds; }
            catch { return 0; }
        }

        /// <summary>
        /// Only .mp3 files, ordered by file name ignoring case, and subfolders are searched when
        /// recursive is set. A blank or missing folder leaves the library empty; the playlist is
        /// never touched here.
        /// </summary>
        private void LoadMusicFolder(string folder, bool recursive)
        {
            _musicLibrary.Clear();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            _musicLibrary.AddRange(Directory.EnumerateFiles(folder, "*.mp3", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Saves the folder and reloads the library with the saved subfolder choice; the playlist
        /// is kept.
        /// </summary>
        private HostState MusicSetFolder(string? folder)
        { HostPreferencesStore.Current.MusicFolder = folder?.Trim() ?? string.Empty; HostPreferencesStore.Save(); LoadMusicFolder(folder!, HostPreferencesStore.Current.MusicUseSubfolders); return CaptureMusicState(); }
        private HostState MusicSetSubfolders(bool flag)
        { HostPreferencesStore.Current.MusicUseSubfolders = flag; HostPreferencesStore.Save(); LoadMusicFolder(HostPreferencesStore.Current.MusicFolder, flag); return CaptureMusicState(); }
        /// <summary>
        /// Paths already in the playlist are skipped, compared ignoring case.
        /// </summary>
        private HostState MusicAddAll() { foreach (var path in _musicLibrary) if (!_musicPlaylist.Contains(path, StringComparer.OrdinalIgnoreCase)) _musicPlaylist.Add(path); return CaptureMusicState(); }
        /// <summary>
        /// Indexes outside the library and duplicates are skipped.
        /// </summary>
        private HostState MusicAddSelected(int[]? indexes) { foreach (var i in indexes ?? Array.Empty<int>()) if (i >= 0 && i < _musicLibrary.Count && !_musicPlaylist.Contains(_musicLibrary[i], StringComparer.OrdinalIgnoreCase)) _musicPlaylist.Add(_musicLibrary[i]); return CaptureMusicState(); }
        /// <summary>
        /// Removes from the highest index down, so earlier removals do not shift later targets.
        /// Removing 1 and 3 from five tracks removes 3, then 1. The selection is pulled down to the
        /// new last index, or -1 when empty.
        /// </summary>
        private HostState MusicRemoveSelected(int[]? indexes) { foreach (var i in (indexes ?? Array.Empty<int>()).Distinct().OrderByDescending(i => i)) if (i >= 0 && i < _musicPlaylist.Count) _musicPlaylist.RemoveAt(i); _musicIndex = Math.Min(_musicIndex, _musicPlaylist.Count - 1); return CaptureMusicState(); }
        private HostState MusicClear() { _musicAudio.Stop(); _musicPlaylist.Clear(); _musicIndex = -1; return CaptureMusicState(); }
        /// <summary>
        /// Only the first index counts, and an empty or out-of-range selection leaves the current
        /// one.
        /// </summary>
        private HostState MusicSelect(int[]? indexes) { var i = (indexes ?? Array.Empty<int>()).FirstOrDefault(-1); if (i >= 0 && i < _musicPlaylist.Count) _musicIndex = i; return CaptureMusicState(); }
        /// <summary>
        /// Expects a source and destination pair; shorter arrays do nothing.
        /// </summary>
        private HostState MusicMove(int[]? indexes) { if (indexes is { Length: >= 2 }) Move(_musicPlaylist, indexes[0], indexes[1]); return CaptureMusicState(); }
        /// <summary>
        /// Moving down handles the highest indexes first and moving up the lowest first, so
        /// adjacent selections keep their order. Moving 2 and 3 down moves 3 to 4, then 2 to 3. An
        /// item already at the edge stays, because Move ignores out-of-range targets.
        /// </summary>
        private HostState MusicMoveBy(int[]? indexes, int offset)
        { foreach (var i in (indexes ?? Array.Empty<int>()).OrderBy(i => offset > 0 ? -i : i)) Move(_musicPlaylist, i, i + offset); return CaptureMusicState(); }
        /// <summary>
        /// Swaps each position with a random earlier-or-same one, from the end back, then selects
        /// the first track. The track that is already playing keeps playing.
        /// </summary>
        private HostState MusicShuffle() { for (var i = _musicPlaylist.Count - 1; i > 0; i--) { var j = _random.Next(i + 1); (_musicPlaylist[i], _musicPlaylist[j]) = (_musicPlaylist[j], _musicPlaylist[i]); } _musicIndex = _musicPlaylist.Count > 0 ? 0 : -1; return CaptureMusicState(); }
        /// <summary>
        /// Plays the selected track, or the first when the selection is invalid. The pause state is
        /// read before Load, so the fade-in choice reflects the player before this call: fade from
        /// pause or fade on start. The start time is recorded for the Last Played column.
        /// </summary>
        private HostState MusicPlay()
        {
            if (_musicPlaylist.Count == 0) return CaptureMusicState();
            if (_musicIndex < 0 || _musicIndex >= _musicPlaylist.Count) _musicIndex = 0;
            var wasPaused = _musicAudio.IsPaused;
            _musicAudio.Load(_musicPlaylist[_musicIndex]);
            var fade = (wasPaused ? _musicFadeOptions.FadeInFromPause : _musicFadeOptions.FadeInOnStart)
                ? _musicFadeOptions.FadeInSeconds : 0;
            _musicAudio.Play(false, fade);
            _lastPlayed[_musicPlaylist[_musicIndex]] = DateTime.Now;
            return CaptureMusicState();
        }
        private HostState MusicPause()
        {
            _musicAudio.Pause(_musicFadeOptions.FadeOutEnabled ? _musicFadeOptions.FadeOutSeconds : 0);
            return CaptureMusicState();
        }
        private HostState MusicStop()
        {
            _musicAudio.Stop(_musicFadeOptions.FadeOutEnabled ? _musicFadeOptions.FadeOutSeconds : 0);
            return CaptureMusicState();
        }
        /// <summary>
        /// Wraps backwards: from index 0, or from no selection, it goes to the last track.
        /// </summary>
        private HostState MusicPrevious() { if (_musicPlaylist.Count > 0) { _musicIndex = (_musicIndex <= 0 ? _musicPlaylist.Count : _musicIndex) - 1; MusicPlay(); } return CaptureMusicState(); }
        private HostState MusicNext() { AdvanceMusicAfterEnd(); return CaptureMusicState(); }
        /// <summary>
        /// With remove-when-played, the finished track is removed and the same index now names the
        /// next track; otherwise the index advances. Past the end it wraps to the first track, and
        /// an empty playlist stops playback. Example: three tracks at index 2 without removal go to
        /// 3, then wrap to 0.
        /// </summary>
        private void AdvanceMusicAfterEnd()
        {
            if (_musicPlaylist.Count > 0)
            {
                if (HostPreferencesStore.Current.RemoveWhenPlayed && _musicIndex >= 0 && _musicIndex < _musicPlaylist.Count) _musicPlaylist.RemoveAt(_musicIndex);
                else _musicIndex++;
            }
            if (_musicPlaylist.Count == 0) { _musicAudio.Stop(); _musicIndex = -1; }
            else { if (_musicIndex >= _musicPlaylist.Count) _musicIndex = 0; MusicPlay(); }
        }
        /// <summary>
        /// The saved preference is the volume read back from the player after assignment.
        /// </summary>
        private HostState MusicVolume(string? value)
        { if (int.TryParse(value, out var volume)) { _musicAudio.Volume = volume; HostPreferencesStore.Current.MusicVolume = _musicAudio.Volume; HostPreferencesStore.Save(); } return CaptureMusicState(); }
        /// <summary>
        /// Expects five pipe-separated fields: fade-in seconds, fade in from pause, fade in on
        /// start, fade-out seconds, fade out enabled. An example is 3|true|false|2|true. Seconds
        /// are clamped to 1–5, and any malformed or missing field leaves the options unchanged.
        /// </summary>
        private HostState SaveMusicFadeOptions(string? value)
        {
            var parts = (value ?? string.Empty).Split('|');
            if (parts.Length == 5 &&
                int.TryParse(parts[0], out var fadeInSeconds) &&
                bool.TryParse(parts[1], out var fadeInFromPause) &&
                bool.TryParse(parts[2], out var fadeInOnStart) &&
                int.TryParse(parts[3], out var fadeOutSeconds) &&
                bool.TryParse(parts[4], out var fadeOutEnabled))
            {
                _musicFadeOptions = new MusicFadeOptionsState
                {
                    FadeInSeconds = Math.Clamp(fadeInSeconds, 1, 5),
                    FadeInFromPause = fadeInFromPause,
                    FadeInOnStart = fadeInOnStart,
                    FadeOutSeconds = Math.Clamp(fadeOutSeconds, 1, 5),
                    FadeOutEnabled = fadeOutEnabled
                };
                _musicFadeOptions.SaveCurrent();
            }
            return CaptureMusicState();
        }
        /// <summary>
        /// The value is a percent parsed with the invariant culture; 50 seeks by passing 0.5.
        /// </summary>
        private HostState MusicSeek(string? value) { if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)) _musicAudio.Seek(percent / 100); return CaptureMusicState(); }
        private HostState MusicRemoveWhenPlayed(bool flag) { HostPreferencesStore.Current.RemoveWhenPlayed = flag; HostPreferencesStore.Save(); return CaptureMusicState(); }
        /// <summary>
        /// A blank name falls back to Un-named.
        /// </summary>
        private HostState MusicPlaylistName(string? value) { _playlistName = string.IsNullOrWhiteSpace(value) ? "Un-named" : value.Trim(); return CaptureMusicState(); }
        /// <summary>
        /// Reads one path per line, trimmed, and drops lines whose file does not exist. The
        /// playlist takes the file's name and selects its first track.
        /// </summary>
        private HostState MusicOpenPlaylist(string file)
        { if (!File.Exists(file)) throw new FileNotFoundException("Playlist not found.", file); _musicPlaylist.Clear(); _musicPlaylist.AddRange(File.ReadLines(file).Select(line => line.Trim()).Where(File.Exists)); _playlistName = Path.GetFileNameWithoutExtension(file); _musicIndex = _musicPlaylist.Count > 0 ? 0 : -1; return CaptureMusicState(); }
        /// <summary>
        /// Writes one path per line and renames the playlist after the file.
        /// </summary>
        private HostState MusicSavePlaylist(string file)
        { if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("Choose a playlist file."); File.WriteAllLines(file, _musicPlaylist); _playlistName = Path.GetFileNameWithoutExtension(file); return CaptureMusicState(); }
        /// <summary>
        /// Names the selected playlist track, or a placeholder when the selection is out of range.
        /// </summary>
        private string MusicTrackTitle() => _musicIndex >= 0 && _musicIndex < _musicPlaylist.Count ? Path.GetFileNameWithoutExtension(_musicPlaylist[_musicIndex]) : "No track playing";

        /// <summary>
        /// Library and playlist are sent as file names only, while the engine keeps full paths.
        /// </summary>
        private HostState CaptureSlideshowState()
        {
            return new HostState
            {
                MessageType = "slideshow", SlideshowFolder = HostPreferencesStore.Current.SlideshowFolder,
                SlideshowInterval = HostPreferencesStore.Current.SlideshowIntervalSeconds.ToString(),
                SlideshowLoop = HostPreferencesStore.Current.SlideshowLoop,
                SlideLibrary = _slideLibrary.Select(path => Path.GetFileName(path) ?? string.Empty).ToArray(),
                SlidePlaylist = _slidePlaylist.Select(path => Path.GetFileName(path) ?? string.Empty).ToArray(),
                SlideSelectedIndex = _slideIndex, SlideShowingPath = _slideShowingPath,
                AnteUpSlideName = AnteUpSlideName(), AnteUpSlideAvailable = HasAnteUpSlide(),
                AnteUpSlideShowing = _anteUpSlideShowing
            };
        }

        /// <summary>
        /// Keeps only image extensions that IsSlide accepts, ordered by name; a blank or missing
        /// folder leaves the library empty.
        /// </summary>
        private void LoadSlideshowFolder(string folder)
        { _slideLibrary.Clear(); if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) _slideLibrary.AddRange(Directory.EnumerateFiles(folder).Where(IsSlide).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)); }
        /// <summary>
        /// Saves the folder and reloads the slide library; the playlist is kept.
        /// </summary>
        private HostState SlideshowSetFolder(string? folder)
        { HostPreferencesStore.Current.SlideshowFolder = folder?.Trim() ?? string.Empty; HostPreferencesStore.Save(); LoadSlideshowFolder(folder!); return CaptureSlideshowState(); }
        /// <summary>
        /// Every playlist edit below ends with SaveSlidePrefs, so the saved playlist and Ante Up
        /// choice follow each change.
        /// </summary>
        private HostState SlideshowAddAll() { foreach (var path in _slideLibrary) if (!_slidePlaylist.Contains(path, StringComparer.OrdinalIgnoreCase)) _slidePlaylist.Add(path); SaveSlidePrefs(); return CaptureSlideshowState(); }
        private HostState SlideshowAddSelected(int[]? indexes) { foreach (var i in indexes ?? Array.Empty<int>()) if (i >= 0 && i < _slideLibrary.Count && !_slidePlaylist.Contains(_slideLibrary[i], StringComparer.OrdinalIgnoreCase)) _slidePlaylist.Add(_slideLibrary[i]); SaveSlidePrefs(); return CaptureSlideshowState(); }
        /// <summary>
        /// Removes in descending order, like the music list, and pulls the selection down to the
        /// new last index.
        /// </summary>
        private HostState SlideshowRemove(int[]? indexes) { foreach (var i in (indexes ?? Array.Empty<int>()).Distinct().OrderByDescending(i => i)) if (i >= 0 && i < _slidePlaylist.Count) _slidePlaylist.RemoveAt(i); _slideIndex = Math.Min(_slideIndex, _slidePlaylist.Count - 1); SaveSlidePrefs(); return CaptureSlideshowState(); }
        private HostState SlideshowClear() { _slidePlaylist.Clear(); _slideIndex = -1; SaveSlidePrefs(); return CaptureSlideshowState(); }
        /// <summary>
        /// Uses the same ordering rule as music moves, so adjacent selected slides keep their
        /// order.
        /// </summary>
        private HostState SlideshowMove(int[]? indexes, int offset) { foreach (var i in (indexes ?? Array.Empty<int>()).OrderBy(i => offset > 0 ? -i : i)) Move(_slidePlaylist, i, i + offset); SaveSlidePrefs(); return CaptureSlideshowState(); }

        /// <summary>
        /// Only the first selected playlist index is used. The chosen path is saved as the Ante Up
        /// slide.
        /// </summary>
        private HostState SlideshowSetAnteUp(int[]? indexes)
        {
            var i = (indexes ?? Array.Empty<int>()).FirstOrDefault(-1);
            if (i < 0 || i >= _slidePlaylist.Count)
                throw new InvalidOperationException("Select a slide in the slideshow playlist first.");
            HostPreferencesStore.Current.AnteUpSlidePath = _slidePlaylist[i];
            HostPreferencesStore.Save();
            return CaptureSlideshowState();
        }

        private HostState SlideshowSelect(int[]? indexes) { var i = (indexes ?? Array.Empty<int>()).FirstOrDefault(-1); if (i >= 0 && i < _slidePlaylist.Count) _slideIndex = i; return CaptureSlideshowState(); }

        /// <summary>
        /// Saves the interval sent with the step first. Steps clamp at the ends instead of
        /// wrapping, so next on the last slide reshows it, and previous from no selection shows the
        /// first.
        /// </summary>
        private async Task<HostState> SlideshowStepAsync(int direction, string? interval)
        {
            SetSlideInterval(interval);
            if (_slidePlaylist.Count > 0)
            {
                _slideIndex = Math.Clamp(_slideIndex + direction, 0, _slidePlaylist.Count - 1);
                await ShowSlideAsync();
            }
            return CaptureSlideshowState();
        }

        /// <summary>
        /// Picks any playlist index, which may repeat the slide on screen.
        /// </summary>
        private async Task<HostState> SlideshowRandomAsync()
        {
            if (_slidePlaylist.Count > 0)
            {
                _slideIndex = _random.Next(_slidePlaylist.Count);
                await ShowSlideAsync();
            }
            return CaptureSlideshowState();
        }

        /// <summary>
        /// Requires slides and starts at the current slide or the first. The timer runs only when
        /// the interval is above zero, so zero means manual stepping.
        /// </summary>
        private async Task<HostState> SlideshowStartAsync(string? interval)
        {
            SetSlideInterval(interval);
            if (_slidePlaylist.Count == 0) throw new InvalidOperationException("Add slides to the playlist first.");
            if (_slideIndex < 0) _slideIndex = 0;
            await ShowSlideAsync();
            if (HostPreferencesStore.Current.SlideshowIntervalSeconds > 0)
            {
                _slideClock.Interval = TimeSpan.FromSeconds(HostPreferencesStore.Current.SlideshowIntervalSeconds);
                _slideClock.Start();
            }
            return CaptureSlideshowState();
        }

        /// <summary>
        /// Stops auto-advance but leaves the current slide on screen.
        /// </summary>
        private HostState SlideshowPause() { _slideClock.Stop(); return CaptureSlideshowState(); }

        /// <summary>
        /// Stops auto-advance and closes the overlay.
        /// </summary>
        private async Task<HostState> SlideshowStopAsync()
        {
            _slideClock.Stop();
            await CloseAudienceOverlayAsync();
            return CaptureSlideshowState();
        }

        private HostState SlideshowInterval(string? value) { SetSlideInterval(value); return CaptureSlideshowState(); }
        private HostState SlideshowLoop(bool flag) { HostPreferencesStore.Current.SlideshowLoop = flag; HostPreferencesStore.Save(); return CaptureSlideshowState(); }

        /// <summary>
        /// Non-numbers are ignored; other values are clamped to 0–3600 seconds and saved.
        /// </summary>
        private void SetSlideInterval(string? value)
        {
            if (int.TryParse(value, out var seconds))
            {
                HostPreferencesStore.Current.SlideshowIntervalSeconds = Math.Clamp(seconds, 0, 3600);
                HostPreferencesStore.Save();
            }
        }

        /// <summary>
        /// Advances one slide per tick. At the end it wraps to the first slide when looping is on,
        /// and otherwise stops the clock on the last slide. Slideshow state is published after the
        /// slide is sent.
        /// </summary>
        private async void SlideClock_Tick(object? sender, EventArgs e)
        {
            if (_slidePlaylist.Count == 0) return;
            var next = _slideIndex + 1;
            if (next >= _slidePlaylist.Count)
            {
                if (!HostPreferencesStore.Current.SlideshowLoop) { _slideClock.Stop(); return; }
                next = 0;
            }
            _slideIndex = next;
            await ShowSlideAsync();
            StatePublished?.Invoke(CaptureSlideshowState());
        }

        /// <summary>
        /// Callers set _slideIndex within the playlist before calling. The showing path is recorded
        /// only when the send succeeds.
        /// </summary>
        private async Task<bool> ShowSlideAsync()
        {
            _anteUpSlideShowing = false;
            var path = _slidePlaylist[_slideIndex];
            var sent = await _audience.SendAsync(new AudienceMessage { Command = "overlay-slide", ImagePath = path });
            if (sent) _slideShowingPath = path;
            return sent;
        }

        /// <summary>
        /// Removes and reinserts, so items between source and destination shift by one.
        /// Out-of-range or equal indexes do nothing.
        /// </summary>
        private static void Move<T>(List<T> list, int source, int destination)
        { if (source < 0 || source >= list.Count || destination < 0 || destination >= list.Count || source == destination) return; var item = list[source]; list.RemoveAt(source); list.Insert(destination, item); }
        /// <summary>
        /// Extension test ignoring case.
        /// </summary>
        private static bool IsSlide(string path) => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A second press closes the overlay. Otherwise the saved slide must exist and still be in
        /// the playlist. Auto-advance stops first so the next slideshow tick does not replace the
        /// Ante Up slide.
        /// </summary>
        private async Task<HostState> ToggleAnteUpSlideAsync()
        {
            if (_anteUpSlideShowing) { await CloseAudienceOverlayAsync(); return CaptureState(); }
            var path = HostPreferencesStore.Current.AnteUpSlidePath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) ||
                !_slidePlaylist.Contains(path, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Choose an Ante-Up slide from the slideshow playlist first.");
            _slideClock.Stop();
            if (await _audience.SendAsync(new AudienceMessage { Command = "overlay-slide", ImagePath = path })) {
                _slideShowingPath = path; _anteUpSlideShowing = true;
            }
            return CaptureState();
        }

        /// <summary>
        /// The Ante Up slide counts only when its path is set, exists on disk, and is still in the
        /// playlist.
        /// </summary>
        private bool HasAnteUpSlide()
        {
            var path = HostPreferencesStore.Current.AnteUpSlidePath;
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) &&
                   _slidePlaylist.Contains(path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// File name of the Ante Up slide when it counts, empty otherwise.
        /// </summary>
        private string AnteUpSlideName() => HasAnteUpSlide()
            ? Path.GetFileName(HostPreferencesStore.Current.AnteUpSlidePath) ?? string.Empty
            : string.Empty;

        /// <summary>
        /// Saves the playlist and clears the Ante Up path if that slide is no longer available.
        /// </summary>
        private void SaveSlidePrefs() { HostPreferencesStore.Current.SlideshowPlaylist = _slidePlaylist.ToList();
            if (!HasAnteUpSlide()) HostPreferencesStore.Current.AnteUpSlidePath = string.Empty;
            HostPreferencesStore.Save(); }

        /// <summary>
        /// A null value saves empty text.
        /// </summary>
        private HostState TextSave(string? value) { HostPreferencesStore.Current.TextScreenText = value ?? string.Empty; HostPreferencesStore.Save(); return CaptureState(); }
        /// <summary>
        /// A cancelled dialog changes nothing. Otherwise the whole file replaces the saved text.
        /// </summary>
        private HostState TextOpen()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Open Text File", Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*", CheckFileExists = true, Multiselect = false };
            if (dialog.ShowDialog(_owner) != true) return CaptureState();
            HostPreferencesStore.Current.TextScreenText = File.ReadAllText(dialog.FileName); HostPreferencesStore.Save();
            var state = CaptureState(); state.StatusMessage = "Loaded " + Path.GetFileName(dialog.FileName) + "."; return state;
        }
        /// <summary>
        /// Saves the supplied text first, while null shows the already saved text. A successful
        /// send clears the slide path because text now covers the screen.
        /// </summary>
        private async Task<HostState> TextShowAsync(string? value)
        {
            if (value is not null)
                TextSave(value);
            _anteUpSlideShowing = false;
            var preferences = HostPreferencesStore.Current;
            if (await _audience.SendAsync(new AudienceMessage
            {
                Command = "overlay-text", TextContent = preferences.TextScreenText,
                TextForeground = preferences.TextForeground, TextBackground = preferences.TextBackground,
                TextFontSize = preferences.TextFontSize
            }))
                _slideShowingPath = null;
            return CaptureState();
        }
        private async Task<HostState> TextCloseAsync()
        {
            await CloseAudienceOverlayAsync();
            return CaptureState();
        }

        /// <summary>
        /// Blanks the screen afterwards only when no question, answer or scoreboard lies behind the
        /// overlay.
        /// </summary>
        private async Task CloseAudienceOverlayAsync()
        {
            _anteUpSlideShowing = false;
            await _audience.SendAsync(new AudienceMessage { Command = "overlay-close" });
            _slideShowingPath = null;
            if (_audienceState is "blank" or "loaded") await _audience.BlankAsync();
        }
        /// <summary>
        /// A null value restores the default foreground color; the background below works the same
        /// way.
        /// </summary>
        private HostState TextForeground(string? value) { HostPreferencesStore.Current.TextForeground = value ?? "#FFFFFFFF"; HostPreferencesStore.Save(); return CaptureState(); }
        private HostState TextBackground(string? value) { HostPreferencesStore.Current.TextBackground = value ?? "#FF000000"; HostPreferencesStore.Save(); return CaptureState(); }
        /// <summary>
        /// Sizes are clamped to 12–220 and non-numbers ignored; the preferences are saved either
        /// way.
        /// </summary>
        private HostState TextFontSize(string? value) { if (int.TryParse(value, out var size)) HostPreferencesStore.Current.TextFontSize = Math.Clamp(size, 12, 220); HostPreferencesStore.Save(); return CaptureState(); }
        /// <summary>
        /// Stored trimmed; DownloadGameAsync later requires exactly eight characters.
        /// </summary>
        private HostState Authorization(string? value) { HostPreferencesStore.Current.AuthorizationCode = value?.Trim() ?? string.Empty; HostPreferencesStore.Save(); return CaptureState(); }
        /// <summary>
        /// Takes effect at the next question show, where the countdown reads it.
        /// </summary>
        private HostState QuestionLength(string? value)
        {
            if (!int.TryParse(value, out var seconds) || seconds is < 10 or > 3600)
                throw new InvalidOperationException("Question length must be between 10 and 3600 seconds.");
            HostPreferencesStore.Current.QuestionLengthSeconds = seconds;
            HostPreferencesStore.Save();
            return CaptureState();
        }
        /// <summary>
        /// The current theme is reported only when a case is loaded and that theme is among the
        /// available ones.
        /// </summary>
        private HostState CaptureThemes()
        {
            var themes = ThemeSetManager.GetAvailableThemeSets();
            var isMysteryCase = _questions.IsMysteryCase();
            var current = HostPreferencesStore.Current.CurrentThemeSet?.Trim() ?? string.Empty;
            var enabled = isMysteryCase && themes.Contains(current, StringComparer.OrdinalIgnoreCase);
            return new HostState { MessageType = "themes", ThemeSets = themes, CurrentThemeSet = enabled ? current : string.Empty, CaseLoaded = isMysteryCase };
        }

        /// <summary>
        /// Refused during a game. The import runs off the UI thread, and the new case is enabled.
        /// The status message then counts any media files still missing.
        /// </summary>
        private async Task<HostState> AddCaseAsync(string? packagePath)
        {
            if (_gameActive)
                throw new InvalidOperationException(
                    "Finish or quit the current game before adding a case.");
            var result = await Task.Run(() => CasePackage.Import(
                (packagePath ?? string.Empty).Trim(), AppPaths.Root));
            ThemeSetManager.EnableTheme(result.CaseName);
            var state = CaptureThemes();
            var missing = _questions.ValidateMedia();
            state.StatusMessage = missing.Length == 0
                ? result.CaseName + " was added and is enabled. All of its media is loaded."
                : $"{result.CaseName} was added and is enabled, but {missing.Length} of its files are missing from the case file you chose. Download the case again and press Add Case.";
            return state;
        }

        /// <summary>
        /// Looks up the printable's file name in the active case and returns its path only if it is
        /// already in the printables folder; otherwise it sets an error message.
        /// </summary>
        private HostState PrintablePath(string? which)
        {
            var state = CaptureThemes();
            if (!_questions.MysteryPrintables().TryGetValue((which ?? string.Empty).Trim(), out var file))
            { state.ErrorMessage = "The active case does not come with that printable."; return state; }
            var path = Path.Combine(AppPaths.Printables, file);
            if (File.Exists(path)) state.PrintablePath = path;
            else state.ErrorMessage = file + " is not on this computer yet. Press Enable Case to fetch the case's files, then try again.";
            return state;
        }

        /// <summary>
        /// Fetches themes and reports the result's message with the refreshed theme list.
        /// </summary>
        private HostState FetchThemes()
        {
            var result = ThemeSetManager.FetchThemes();
            var state = CaptureThemes();
            state.StatusMessage = result.Message;
            return state;
        }

        /// <summary>
        /// Refused during a game. After enabling, missing media is downloaded in a progress window.
        /// Cancellation or failure still leaves the case enabled, with a message pointing to
        /// Validate Media. The case name falls back to the typed value, then to a generic name.
        /// </summary>
        private async Task<HostState> EnableThemeAsync(string? value)
        {
            if (_gameActive)
                throw new InvalidOperationException(
                    "Finish or quit the current game first.");
            ThemeSetManager.EnableTheme(value ?? string.Empty);
            var state = CaptureThemes();
            var caseName = string.IsNullOrWhiteSpace(state.CurrentThemeSet)
                ? (value ?? string.Empty).Trim()
                : state.CurrentThemeSet.Trim();
            if (caseName.Length == 0) caseName = "The case";
            if (_questions.ValidateMedia().Length == 0)
            {
                state.StatusMessage = caseName + " is enabled and all of its media is loaded.";
                return state;
            }
            try
            {
                var download = await TransferProgressWindow.RunAsync(
                    _owner, "Download Case Media",
                    (progress, token) => MediaDownloadService.DownloadRequiredAsync(
                        progress, token));
                state.StatusMessage = caseName + " is enabled." +
                    Environment.NewLine + Environment.NewLine + download.Summary +
                    FormatMediaFailures(download.Failures);
            }
            catch (OperationCanceledException)
            {
                state.StatusMessage = caseName + " is enabled, but its media " +
                    "download was canceled. Use Validate Media to finish the " +
                    "download before the show.";
            }
            catch (Exception exception)
            {
                state.StatusMessage = caseName + " is enabled, but its media " +
                    "could not be downloaded: " + exception.GetBaseException().Message +
                    Environment.NewLine + "Use Validate Media to retry before the show.";
            }
            return state;
        }

        /// <summary>
        /// Reports the reset count; for a case, it uses the case's own question and tiebreaker
        /// counts.
        /// </summary>
        private HostState ResetQuestions()
        { var count = _questions.ResetQuestions(); var state = CaptureState();
            var caseCounts = _questions.IsMysteryCase()
                ? _questions.MysteryQuestionCounts()
                : (Questions: 0, Tiebreakers: 0);
            state.StatusMessage = count == 0
                ? "There are no questions in the current game to reset."
                : caseCounts.Questions <= 0
                    ? $"All {count} questions in the current game have been reset and are ready to use again."
                    : $"All {caseCounts.Questions} questions{(caseCounts.Tiebreakers > 0 ? $" and {caseCounts.Tiebreakers} tiebreakers" : "")} in this case have been reset and are ready to use again.";
            return state; }
        /// <summary>
        /// Completes at once with a status message and uploads nothing.
        /// </summary>
        private async Task<HostState> UploadResultsAsync()
        {
            await Task.CompletedTask;
            var state = CaptureState();
            state.StatusMessage = "The Mystery Files does not upload results.";
            return state;
        }
        /// <summary>
        /// Checks run in order: no active game, no pending results, an eight-character code, then
        /// the host's confirmation. Stale media is pruned after the download.
        /// </summary>
        private async Task<HostState> DownloadGameAsync()
        {
            if (_gameActive)
                throw new InvalidOperationException("Finish or quit the current game before downloading another game.");
            PendingResultsGuard.EnsureNoPendingResults();
            var code = HostPreferencesStore.Current.AuthorizationCode.Trim();
            if (code.Length != 8)
                throw new InvalidOperationException("Enter and save the eight-character Authorization Code first.");
            if (!WpfPromptService.Confirm(_owner, "Download Game", "Download today's game and required media now?"))
                return CaptureState();
            var result = await TransferProgressWindow.RunAsync(_owner, "Download Game",
                (progress, token) => GameDownloadService.DownloadAsync(code, progress, token));
            MediaCacheMaintenance.PruneStaleMedia();
            var state = CaptureState(); state.StatusMessage = result.Message; return state;
        }

        /// <summary>
        /// Blocks on the modal preview, then reports how many questions it showed.
        /// </summary>
        private HostState PreviewQuestions()
        { var questions = _questions.PreviewQuestions(); var preview = new QuestionPreviewWindow(_owner, questions); preview.ShowDialog(); var state = CaptureState(); state.StatusMessage = $"Previewed {questions.Count} questions."; return state; }

        /// <summary>
        /// Replaces both the slide library and the playlist with the downloaded files, points the
        /// folder preference at them, and clears the selection.
        /// </summary>
        private async Task<HostState> FetchSlidesAsync()
        {
            var result = await TransferProgressWindow.RunAsync(
                _owner, "Fetch Online Slides",
                (progress, token) => PreGameSlidesService.DownloadAsync(progress, token));
            HostPreferencesStore.Current.SlideshowFolder = AppPaths.PreGameSlides;
            _slideLibrary.Clear();
            _slideLibrary.AddRange(result.Files);
            _slidePlaylist.Clear();
            _slidePlaylist.AddRange(result.Files);
            _slideIndex = -1;
            HostPreferencesStore.Current.SlideshowPlaylist = _slidePlaylist.ToList();
            HostPreferencesStore.Save();
            var state = CaptureSlideshowState();
            state.StatusMessage = $"Pre-game slides ready: {result.Available} available, {result.Downloaded} downloaded.";
            return state;
        }
        /// <summary>
        /// For a case, steps with an empty kind count as multiple-choice. Tiebreakers come from the
        /// repository's counts, since they are not steps.
        /// </summary>
        private HostState ValidateQuestions()
        {
            if (_questions.IsMysteryCase())
            {
                var mystery = _questions.MysterySteps();
                _questions.ValidateMysteryCase(mystery);
                var mysteryState = CaptureState();
                mysteryState.StatusMessage =
                    $"Case validation complete.{Environment.NewLine}{Environment.NewLine}" +
                    $"This case has {mystery.Count(step => step.Kind == string.Empty)} multiple-choice questions, " +
                    $"{mystery.Count(step => step.Kind == "evidence")} Evidence (wager) questions, " +
                    $"{mystery.Count(step => step.Kind == "accusation")} accusations, " +
                    $"{_questions.MysteryQuestionCounts().Tiebreakers} tiebreakers and " +
                    $"{mystery.Count(step => step.Kind == "screen")} case screens.";
                return mysteryState;
            }
            var inventory = _questions.InspectInventory(6);
            var state = CaptureState();
            state.StatusMessage = $"Question validation complete.{Environment.NewLine}{Environment.NewLine}Available: {inventory.RegularQuestions} multiple-choice, {inventory.BonusQuestions} Ante Up, and {inventory.Tiebreakers} tiebreaker questions.";
            return state;
        }
        /// <summary>
        /// Skips the download window entirely when nothing is missing.
        /// </summary>
        private async Task<HostState> ValidateMediaAsync()
        {
            if (_questions.ValidateMedia().Length == 0)
            {
                var complete = CaptureState();
                complete.StatusMessage = "Media validation complete. All required images, audio tracks, and video files are present. Nothing needs to be downloaded.";
                return complete;
            }
            var result = await TransferProgressWindow.RunAsync(
                _owner, "Validate Media",
                (progress, token) => MediaDownloadService.DownloadRequiredAsync(progress, token));
            var state = CaptureState();
            state.StatusMessage = result.Summary + FormatMediaFailures(result.Failures);
            return state;
        }

        /// <summary>
        /// Lists at most 12 failures, each on its own line after a leading newline; no failures add
        /// nothing.
        /// </summary>
        private static string FormatMediaFailures(IReadOnlyList<string> failures) =>
            failures.Count == 0
                ? string.Empty
                : Environment.NewLine + string.Join(
                    Environment.NewLine, failures.Take(12));
        /// <summary>
        /// After confirmation, deletes every team and every result from the runtime SQLite
        /// database.
        /// </summary>
        private HostState DeleteTeams()
        { if (!WpfPromptService.Confirm(_owner, "Delete Teams", "Delete all teams from this game?")) return CaptureState(); using var connection = new DatabaseConnection("Data Source=" + AppPaths.RuntimeDatabase + ";Version=3;"); connection.Open(); using var command = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM Teams; DELETE FROM Results;", connection); command.ExecuteNonQuery(); return CaptureState(); }
        /// <summary>
        /// After confirmation, deletes results only and keeps teams.
        /// </summary>
        private HostState DeleteResults()
        { if (!WpfPromptService.Confirm(_owner, "Delete Results", "Delete all entered results?")) return CaptureState(); using var connection = new DatabaseConnection("Data Source=" + AppPaths.RuntimeDatabase + ";Version=3;"); connection.Open(); using var command = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM Results;", connection); command.ExecuteNonQuery(); return CaptureState(); }
        /// <summary>
        /// Examples: a regular question gives "R2-Q3 - 20 Points", a bonus gives "R2 Ante Up!", and
        /// a screen uses its own text. With no question the label reads Round 1.
        /// </summary>
        private static string RoundLabel(GameQuestion? q) => q is null ? "Round 1" : q.IsTiebreaker ? "Tiebreaker" : q.Kind == "evidence" ? $"R{q.Round} Evidence Question - Wager" : q.IsBonus ? $"R{q.Round} Ante Up!" : q.Kind == "screen" ? q.Question : q.Kind == "accusation" ? $"The Accusation - {q.PointValue} Points" : $"R{q.Round}-Q{q.Number} - {q.PointValue} Points";
        /// <summary>
        /// Returns the first argument that exists on disk, or empty; null or blank paths never
        /// match.
        /// </summary>
        private static string NonEmptyExisting(params string?[] paths) => paths.FirstOrDefault(File.Exists) ?? string.Empty;
        /// <summary>
        /// Negative values show as zero. Position 75 with duration 200 seconds reads "01:15 /
        /// 03:20".
        /// </summary>
        private static string FormatPosition(double position, double duration) => $"{TimeSpan.FromSeconds(Math.Max(0, position)):mm\\:ss} / {TimeSpan.FromSeconds(Math.Max(0, duration)):mm\\:ss}";
        private static HostState Error(string message) => new() { MessageType = "error", ErrorMessage = message };
        /// <summary>
        /// Stops both timers before disposing the players they use. The audience client is awaited
        /// before the flag is set and the lock is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed) return; _clock.Stop(); _slideClock.Stop();
            _questionAudio.Dispose(); _musicAudio.Dispose();
            await _audience.DisposeAsync(); _disposed = true; _commandLock.Dispose();
        }
    }
}
