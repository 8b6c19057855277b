/*
 * Shows one audience screen at a time on a borderless, full-screen window, and Render picks what
 * to draw from each AudienceMessage's Command, or its State when Command is null. Four layers
 * share one grid: a video, the question panel, the scoreboard and an overlay that covers them all.
 * ShowOnly hides the video, scoreboard and overlay before each new screen, so the last screen
 * drawn replaces the one before. DrawQuestion keeps its message in _shown so later
 * answer-distribution messages can add percentages to it in place. The last scoreboard message is
 * kept in _scores and is paged by an eight-second timer while it has more than one page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JaldaTor
{
    /// <summary>
    /// The audience display on the second screen. Render shows one AudienceMessage: a question or
    /// answer state, a case screen, the scoreboard, or an overlay (slide or text) on top of them.
    /// </summary>
    internal sealed class AudienceWindow : Window
    {
        /// <summary>
        /// Only four answers can be shown: DrawQuestion stops at D, so any answers past the fourth
        /// are dropped.
        /// </summary>
        private static readonly string[] Letters = { "A", "B", "C", "D" };
        private readonly StackPanel _header = new() { Margin = new Thickness(0, 0, 0, 24) };
        private readonly TextBlock _round = Text(40, FontWeights.Bold);
        private readonly TextBlock _timer = Text(40, FontWeights.Bold);
        private readonly TextBlock _category = Text(30, FontWeights.Normal);
        private readonly TextBlock _question = Text(46, FontWeights.SemiBold);
        private readonly StackPanel _answers = new() { Margin = new Thickness(0, 24, 0, 0) };
        private readonly TextBlock _reveal = Text(36, FontWeights.Bold);
        private readonly Image _image = new() { Stretch = Stretch.Uniform, MaxHeight = 520, Margin = new Thickness(0, 16, 0, 0) };
        /// <summary>
        /// With Manual behavior the video plays only when DrawCaseScreen calls Play, and ShowOnly
        /// stops it.
        /// </summary>
        private readonly MediaElement _video = new() { LoadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform };
        private readonly StackPanel _scoreboard = new() { Visibility = Visibility.Collapsed };
        private readonly Grid _overlay = new() { Visibility = Visibility.Collapsed, Background = Brushes.Black };
        private readonly Image _overlayImage = new() { Stretch = Stretch.Uniform };
        private readonly TextBlock _overlayText = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(60) };
        /// <summary>
        /// Each tick moves to the next page and redraws, and DrawScoreboard wraps the page number
        /// back to 0. The clock runs only while the scoreboard has more than one page.
        /// </summary>
        private readonly DispatcherTimer _pageClock = new() { Interval = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// The last scoreboard message, kept so that page turns and settings changes can redraw it
        /// without a new message.
        /// </summary>
        private AudienceMessage? _scores;
        /// <summary>
        /// The question message on screen, or null after ShowOnly(null); an answer distribution
        /// that arrives while this is null is ignored.
        /// </summary>
        private AudienceMessage? _shown;
        /// <summary>
        /// Used until a scoreboard or scoreboard-settings message sets it.
        /// </summary>
        private int _teamsPerPage = 7;
        private int _page;

        internal AudienceWindow()
        {
            Title = "Audience Display";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = Brushes.Black;
            Foreground = Brushes.White;

            DockPanel top = new();
            DockPanel.SetDock(_timer, Dock.Right);
            top.Children.Add(_timer);
            top.Children.Add(_round);
            _header.Children.Add(top);
            _header.Children.Add(_category);

            StackPanel screen = new() { Margin = new Thickness(60, 40, 60, 40) };
            screen.Children.Add(_header);
            screen.Children.Add(_question);
            screen.Children.Add(_answers);
            screen.Children.Add(_reveal);
            screen.Children.Add(_image);

            _overlay.Children.Add(_overlayImage);
            _overlay.Children.Add(_overlayText);

            // Later children draw over earlier ones, so the overlay covers everything and the
            // video sits behind the question text.
            Grid layout = new();
            layout.Children.Add(_video);
            layout.Children.Add(screen);
            layout.Children.Add(_scoreboard);
            layout.Children.Add(_overlay);
            Content = layout;

            _pageClock.Tick += (_, _) => { _page++; DrawScoreboard(); };
            // Stops page turning and closes the video once the window is gone.
            Closed += (_, _) => { _pageClock.Stop(); _video.Close(); };
        }

        /// <summary>True when Windows extends the desktop over more than one screen.</summary>
        internal static bool SecondScreenAvailable =>
            SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth ||
            SystemParameters.VirtualScreenHeight > SystemParameters.PrimaryScreenHeight;

        /// <summary>Opens (or puts back) the window full screen on the screen beside the main one.</summary>
        internal void ShowOnSecondScreen()
        {
            // The window returns to Normal first so that the new Left and Top take effect, and it
            // is maximized again after Show on whichever screen it now sits on.
            WindowState = WindowState.Normal;
            // A negative virtual left means a screen lies left of the main one; otherwise the
            // second screen is taken to start at the main screen's right edge, for example at Left
            // = 1920 for a 1920-wide main screen.
            Left = SystemParameters.VirtualScreenLeft < 0 ? SystemParameters.VirtualScreenLeft : SystemParameters.PrimaryScreenWidth;
            Top = SystemParameters.VirtualScreenTop;
            Show();
            WindowState = WindowState.Maximized;
        }

        internal void Render(AudienceMessage message)
        {
            // Question messages carry only a State, which falls through to default; a message with
            // neither Command nor State also reaches default.
            switch (message.Command ?? message.State)
            {
                case "blank":
                    ShowOnly(null);
                    break;
                case "timer":
                    ShowTimer(message);
                    break;
                case "scoreboard":
                    _scores = message;
                    // A new scoreboard always starts again at its first page.
                    _teamsPerPage = message.ScoreboardTeamsPerPage;
                    _page = 0;
                    DrawScoreboard();
                    break;
                case "scoreboard-settings":
                    _teamsPerPage = message.ScoreboardTeamsPerPage;
                    _page = 0;
                    // The new page size is drawn at once only when the scoreboard is showing.
                    if (_scoreboard.Visibility == Visibility.Visible) DrawScoreboard();
                    break;
                case "answer-distribution":
                    if (_shown is null) break;
                    // The shares are copied into the stored question and the whole question is
                    // redrawn, so they appear only when its State is an answer state.
                    _shown.AnswerPercentages = message.AnswerPercentages;
                    _shown.SubmittedAnswerCount = message.SubmittedAnswerCount;
                    _shown.WagerPercentages = message.WagerPercentages;
                    _shown.WagerTeamCount = message.WagerTeamCount;
                    DrawQuestion(_shown);
                    break;
                case "case-screen":
                    DrawCaseScreen(message);
                    break;
                case "overlay-slide":
                    _overlayText.Visibility = Visibility.Collapsed;
                    // When the slide file is missing or cannot be read, Picture returns null and
                    // the overlay is plain black.
                    _overlayImage.Source = Picture(message.ImagePath);
                    _overlay.Background = Brushes.Black;
                    _overlay.Visibility = Visibility.Visible;
                    break;
                case "overlay-text":
                    _overlayImage.Source = null;
                    _overlayText.Text = message.TextContent ?? string.Empty;
                    _overlayText.Foreground = Paint(message.TextForeground, Brushes.White);
                    // A size of zero or less falls back to 40.
                    _overlayText.FontSize = message.TextFontSize > 0 ? message.TextFontSize : 40;
                    _overlayText.Visibility = Visibility.Visible;
                    _overlay.Background = Paint(message.TextBackground, Brushes.Black);
                    _overlay.Visibility = Visibility.Visible;
                    break;
                case "overlay-close":
                    // Closing the overlay shows the layer beneath it as it was left.
                    _overlay.Visibility = Visibility.Collapsed;
                    break;
                case "restore":
                    ShowOnSecondScreen();
                    Activate();
                    break;
                default:
                    // question, answer, bonus-question, bonus-answer, tiebreaker-question, tiebreaker-answer
                    DrawQuestion(message);
                    if (message.FadeQuestionHeader)
                        _header.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.5)));
                    break;
            }
        }

        private void DrawQuestion(AudienceMessage message)
        {
            // With a message, ShowOnly keeps the question fields, and the lines below overwrite
            // each of them.
            ShowOnly(message);
            _shown = message;
            // Answer states are those ending in "answer", such as "bonus-answer"; on question
            // states the correct letter, the percentages and the counts stay hidden.
            var answer = message.State?.EndsWith("answer", StringComparison.Ordinal) == true;
            _round.Text = message.RoundInfo ?? string.Empty;
            _category.Text = message.Category ?? string.Empty;
            _question.Text = message.Question ?? string.Empty;
            ShowTimer(message);
            _answers.Children.Clear();
            var answers = message.Answers ?? Array.Empty<string>();
            for (var index = 0; index < answers.Length && index < Letters.Length; index++)
            {
                var correct = answer && Letters[index] == message.CorrectLetter;
                // With shares [40, 30, 20, 10], the first line reads "A)  Paris   40%"; a missing
                // share leaves the percentage off.
                var percent = answer && message.AnswerPercentages is { } shares && index < shares.Length ? $"   {shares[index]}%" : string.Empty;
                var line = Text(34, correct ? FontWeights.Bold : FontWeights.Normal);
                line.Text = $"{Letters[index]})  {answers[index]}{percent}";
                if (correct) line.Foreground = Brushes.LimeGreen;
                _answers.Children.Add(line);
            }
            var reveal = new List<string>();
            // Questions without choices reveal the answer text itself.
            if (answer && answers.Length == 0) reveal.Add(message.CorrectAnswer ?? string.Empty);
            // The count shows whenever percentages arrived, even when it is 0.
            if (answer && message.AnswerPercentages is not null) reveal.Add($"{message.SubmittedAnswerCount} answers submitted");
            // Shares are read as Won, Lost, Even; fewer than three leaves the line out.
            if (answer && message.WagerPercentages is { Length: >= 3 } wagers)
                reveal.Add($"Won {wagers[0]}%   Lost {wagers[1]}%   Even {wagers[2]}%   ({message.WagerTeamCount} teams)");
            // The fun fact shows on question states as well as answer states.
            if (!string.IsNullOrWhiteSpace(message.FunFact)) reveal.Add(message.FunFact!);
            _reveal.Text = string.Join(Environment.NewLine, reveal);
            _image.Source = Picture(message.ImagePath);
        }

        private void DrawCaseScreen(AudienceMessage message)
        {
            // The question layer is emptied and only the round and image are filled; a playing
            // video shows behind them.
            ShowOnly(null);
            _round.Text = message.RoundInfo ?? string.Empty;
            _image.Source = Picture(message.ImagePath);
            // Without a video file on disk, the case screen shows its image alone.
            if (message.VideoPath is not null && File.Exists(message.VideoPath))
            {
                _video.Source = new Uri(message.VideoPath, UriKind.Absolute);
                // Volume is taken as 0 to 100 and mapped to 0 to 1, so 40 gives 0.4 and 150 gives
                // 1.0.
                _video.Volume = Math.Clamp(message.VideoVolume, 0, 100) / 100.0;
                _video.Visibility = Visibility.Visible;
                _video.Play();
            }
        }

        private void DrawScoreboard()
        {
            if (_scores is null) return;
            var teams = _scores.Teams ?? new List<AudienceTeam>();
            // A page size of at least 1 avoids dividing by zero, and pages rounds up with a
            // minimum of 1: 15 teams at 7 a page give (15 + 6) / 7 = 3.
            var perPage = Math.Max(1, _teamsPerPage);
            var pages = Math.Max(1, (teams.Count + perPage - 1) / perPage);
            // Wraps the page after the last one back to 0, and pulls it back into range when a new
            // page size leaves fewer pages.
            _page %= pages;
            // ShowOnly stops the page clock, and it is started again below only when there are
            // pages to turn.
            ShowOnly(null);
            _scoreboard.Visibility = Visibility.Visible;
            _scoreboard.Children.Clear();
            var title = Text(46, FontWeights.Bold);
            title.Text = (_scores.FinalReveal ? "Final Scores" : "Scores") + (pages > 1 ? $"  ({_page + 1}/{pages})" : string.Empty);
            title.Margin = new Thickness(60, 40, 60, 24);
            _scoreboard.Children.Add(title);
            // On page index 1 with 7 a page, teams 8 to 14 are shown.
            foreach (var team in teams.Skip(_page * perPage).Take(perPage))
            {
                var row = Text(38, FontWeights.Normal);
                row.Text = $"{team.Rank}.  {team.Name}   {team.Score}";
                row.Margin = new Thickness(60, 4, 60, 4);
                _scoreboard.Children.Add(row);
            }
            // Pages turn by themselves while there is more than one.
            if (pages > 1) _pageClock.Start();
        }

        private void ShowTimer(AudienceMessage message)
        {
            _timer.Text = message.TimerText ?? string.Empty;
            // A missing or unreadable colour leaves the timer white.
            _timer.Foreground = Paint(message.TimerColor, Brushes.White);
        }

        /// <summary>
        /// Clears the screen for a new one, which also closes any overlay: the scoreboard, video
        /// and overlay go, and with null the question layer is emptied too.
        /// </summary>
        private void ShowOnly(AudienceMessage? message)
        {
            // Every new screen closes the overlay and stops page turning.
            _overlay.Visibility = Visibility.Collapsed;
            _pageClock.Stop();
            _scoreboard.Visibility = Visibility.Collapsed;
            _video.Stop();
            _video.Visibility = Visibility.Collapsed;
            // With a message, the question layer is left for the caller to overwrite.
            if (message is not null) return;
            _shown = null;
            _round.Text = _timer.Text = _category.Text = _question.Text = _reveal.Text = string.Empty;
            _answers.Children.Clear();
            _image.Source = null;
        }

        private static TextBlock Text(double size, FontWeight weight) =>
            new() { FontSize = size, FontWeight = weight, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };

        /// <summary>A missing or unreadable file shows nothing.</summary>
        private static ImageSource? Picture(string? path)
        {
            // A blank path or a path to a file that does not exist shows no image and never
            // throws.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // Loaded at once, so the file is not held open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                return image;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
            {
                return null;
            }
        }

        private static Brush Paint(string? color, Brush fallback)
        {
            // BrushConverter reads colour names or hex strings; a null colour, a null result or a
            // FormatException all give the fallback brush.
            try { return color is null ? fallback : (Brush?)new BrushConverter().ConvertFromString(color) ?? fallback; }
            catch (FormatException) { return fallback; }
        }
    }
}
