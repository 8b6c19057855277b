/*
 * Tests the downloads against the server fixture shared through the "ftp" collection: themed case
 * sets, the active case's media, pre-game slides, and the daily game unlocked by an authorization
 * code. Each test writes files through server.PathOf(account, path) to set out what the server
 * offers, and under Root or AppPaths to set out what is already local. It then calls one service
 * and checks the counts, the local files, and the authorization log read back from the server.
 */
using System.Collections.Concurrent;
using JalroRix.Engine;
using Xunit;

namespace JalroRix.Tests;

/// <summary>Downloads from the FTP server stand-in, laid out by each test in its accounts' folders.</summary>
[Collection("ftp")]
public sealed class DownloadTests(FtpServer server) : ProgramFolder
{
    private const string SlidesFolder = "/trivia-host.example/games/New Default Pre-Game Slides/pre-game slides";

    /// <summary>
    /// A ConcurrentQueue lets Report be called from any thread while the test reads All afterwards.
    /// </summary>
    private sealed class Reports : IProgress<TransferProgress>
    {
        internal readonly ConcurrentQueue<TransferProgress> All = new();
        public void Report(TransferProgress value) => All.Enqueue(value);
    }

    [Fact]
    public void Fetching_themes_downloads_new_sets_keeps_current_ones_and_skips_other_files()
    {
        CreateQuestionDatabase(server.PathOf("casehost", "themes/Castle.db3"), MysteryCase());
        CreateQuestionDatabase(server.PathOf("casehost", "themes/Harbour.db3"), MysteryCase());
        // The readme and a folder named like a set, old.db3, must both be passed over by the
        // fetch.
        WriteFile(server.PathOf("casehost", "themes/readme.txt"), 10);
        Directory.CreateDirectory(server.PathOf("casehost", "themes/old.db3"));
        Directory.CreateDirectory(Path.Combine(Root, "Cases"));
        // Harbour is already local, so only Castle is new.
        File.Copy(server.PathOf("casehost", "themes/Harbour.db3"), Path.Combine(Root, "Cases", "Harbour.db3"));

        var fetched = ThemeSetManager.FetchThemes();

        // One set is fetched out of the two .db3 files on offer. The readme and the old.db3 folder
        // count in neither field.
        Assert.Equal(new ThemeFetchResult(1, 2), fetched);
        Assert.Equal(["Castle", "Harbour"], ThemeSetManager.GetAvailableThemeSets());
        // A second fetch finds nothing new to download.
        Assert.Equal("Themed question sets are up to date.", ThemeSetManager.FetchThemes().Message);

        WriteFile(Path.Combine(AppPaths.Results, "game.json"), 2);
        // Once a result file is waiting in Results, the fetch throws with a message that points
        // the host to uploading results.
        Assert.Contains("Upload results", Assert.Throws<InvalidOperationException>(() => ThemeSetManager.FetchThemes()).Message);
    }

    [Fact]
    public async Task Case_media_downloads_what_is_missing_keeps_same_size_files_and_reports_files_not_on_the_server()
    {
        InstallActiveGame(MysteryCase(), ("team_sheet", "sheet.pdf"));
        // The server offers scene.png, end.png and narration.mp3 at 100, 50 and 70 bytes, and an
        // empty printables folder where sheet.pdf is not present.
        WriteFile(server.PathOf("quiz-host", "images/scene.png"), 100);
        WriteFile(server.PathOf("quiz-host", "images/end.png"), 50);
        WriteFile(server.PathOf("quiz-host", "audio/narration.mp3"), 70);
        Directory.CreateDirectory(server.PathOf("quiz-host", "printables"));
        // The local end.png already has the server's 50 bytes, so it is not fetched again.
        WriteFile(Path.Combine(AppPaths.Images, "end.png"), 50);
        var reports = new Reports();

        var result = await MediaDownloadService.DownloadRequiredAsync(reports, CancellationToken.None);

        // The two downloads are scene.png and narration.mp3.
        Assert.Equal((2, 2), (result.Required, result.Downloaded));
        // A file missing on the server is reported as its folder and name with a reason, and the
        // download carries on.
        Assert.Equal(["/printables / sheet.pdf (not found on server)"], result.Failures);
        Assert.Equal(100, new FileInfo(Path.Combine(AppPaths.Images, "scene.png")).Length);
        Assert.Equal(70, new FileInfo(Path.Combine(AppPaths.Audio, "narration.mp3")).Length);
        // The progress reports reach 100 percent by the end.
        Assert.Equal(100, reports.All.Max(report => report.Percent));
        // After the download only sheet.pdf is still missing.
        Assert.Equal(["sheet.pdf"], Questions.ValidateMedia());
    }

    [Fact]
    public async Task Pre_game_slides_download_once_and_every_local_slide_is_listed()
    {
        WriteFile(server.PathOf("trivia-host", SlidesFolder + "/Welcome.png"), 120);
        WriteFile(server.PathOf("trivia-host", SlidesFolder + "/Rules.jpg"), 80);
        WriteFile(server.PathOf("trivia-host", SlidesFolder + "/notes.txt"), 10);
        WriteFile(Path.Combine(AppPaths.PreGameSlides, "Rules.jpg"), 80);
        // Rules.jpg matches the server's 80 bytes, and Local.png exists only locally.
        WriteFile(Path.Combine(AppPaths.PreGameSlides, "Local.png"), 5);

        var first = await PreGameSlidesService.DownloadAsync(new Reports(), CancellationToken.None);
        // Only Welcome.png is fetched. Available is 2 because notes.txt is not counted as a slide.
        Assert.Equal((1, 2), (first.Downloaded, first.Available));
        // Files lists every slide in the local folder by name, including the local-only one.
        Assert.Equal(["Local.png", "Rules.jpg", "Welcome.png"], first.Files.Select(Path.GetFileName));
        Assert.Equal(120, new FileInfo(Path.Combine(AppPaths.PreGameSlides, "Welcome.png")).Length);

        // A second run downloads nothing because every slide is now present at its server size.
        Assert.Equal(0, (await PreGameSlidesService.DownloadAsync(new Reports(), CancellationToken.None)).Downloaded);
    }

    /// <summary>
    /// Reads the whole log afresh each time, so every assertion sees the entries written so far.
    /// </summary>
    private string Log => File.ReadAllText(server.PathOf("trivia-host", DownloadAuthorizationLog.RemotePath));

    [Fact]
    public async Task A_code_the_list_does_not_accept_is_refused_and_logged_on_the_server()
    {
        var today = DateTime.Now;
        // Each list line is code, weekday and expiry date. WRONGDAY carries tomorrow's weekday,
        // EXPIRED1 expired yesterday, and BADDATE1 has an expiry that cannot be read as a date.
        File.WriteAllLines(server.PathOf("trivia-host", GameDownloadService.AuthorizationList),
        [
            $"WRONGDAY,{today.AddDays(1).DayOfWeek},{today.AddDays(7):yyyy-MM-dd}",
            $"EXPIRED1,{today.DayOfWeek},{today.AddDays(-1):yyyy-MM-dd}",
            $"BADDATE1,{today.DayOfWeek},someday"
        ]);

        // Returns the message of the InvalidOperationException that the refused download throws.
        async Task<string> Refusal(string code) => (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GameDownloadService.DownloadAsync(code, new Reports(), CancellationToken.None))).Message;
        Assert.Contains("not recognized", await Refusal("NOPE1234"));
        // No host is selected in this test, so the user field in the log entry is empty.
        Assert.Contains("Code27 User tried to authenticate using a code which did not match. User:  Code: NOPE1234", Log);
        Assert.Contains("not for today's game", await Refusal("WRONGDAY"));
        Assert.Contains("Code19 User failed the 'day of week' check.", Log);
        Assert.Contains("expired", await Refusal("EXPIRED1"));
        // An unreadable expiry date is refused with the same "expired" message as a past date.
        Assert.Contains("expired", await Refusal("BADDATE1"));
        Assert.Contains("Code12 User failed authentication due to an expired or invalid expiry date. User:  Code: BADDATE1", Log);
        // None of the refusals installs a question database.
        Assert.False(File.Exists(AppPaths.QuestionDatabase));
    }

    [Fact]
    public async Task An_accepted_code_installs_the_days_game_as_the_active_game_with_its_media()
    {
        var today = DateTime.Now;
        File.WriteAllLines(server.PathOf("trivia-host", GameDownloadService.AuthorizationList),
            [$"GOODCODE,{today.DayOfWeek},{today:yyyy-MM-dd}"]);
        // The day's game file is named after the weekday inside GamesFolder. It is the trivia game
        // plus one picture question that needs daily.png.
        CreateQuestionDatabase(server.PathOf("trivia-host", $"{GameDownloadService.GamesFolder}/{today.DayOfWeek}.db3"),
            TriviaGame().Append(new Q("", 1, "Picture round", Image: "daily.png")));
        WriteFile(server.PathOf("quiz-host", "images/daily.png"), 60);
        HostPreferencesStore.Current.SelectedHost = "Alex";
        // A host name and a theme set are set beforehand, so the log can show the host and the
        // install can be seen clearing the theme.
        HostPreferencesStore.Current.CurrentThemeSet = "Manor";

        // The code is typed in lower case and still matches GOODCODE. The log records it as typed.
        var result = await GameDownloadService.DownloadAsync("goodcode", new Reports(), CancellationToken.None);

        Assert.Contains("Downloaded and verified 1 media files.", result.Message);
        // A fresh trivia game inspects as (16, 4, 2) in NewGameTests, so the added picture
        // question raises the first count to 17.
        Assert.Equal(new GameInventory(17, 4, 2), Questions.InspectInventory(4));
        Assert.Equal(60, new FileInfo(Path.Combine(AppPaths.Images, "daily.png")).Length);
        // Installing the daily game clears the theme set chosen before.
        Assert.Equal(string.Empty, HostPreferencesStore.Current.CurrentThemeSet);
        Assert.Contains("User passed authentication. User: Alex Code: goodcode", Log);
    }
}
