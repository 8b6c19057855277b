using System.Globalization;
using System.IO;

namespace JalroRix.Engine;

internal sealed record GameDownloadResult(string Message);

/// <summary>
/// Downloads the day's game from the games server, once the server's authorization list accepts
/// the host's code, and installs it as the active question database with its media.
/// </summary>
internal static class GameDownloadService
{
    internal const string GamesFolder = "/trivia-host.example/games";

    /// <summary>One line a code: "CODE,Weekday,yyyy-MM-dd" (the day the code is for, its expiry).</summary>
    internal const string AuthorizationList = "/AuthorizationCodes.txt";

    internal static async Task<GameDownloadResult> DownloadAsync(
        string code,
        IProgress<TransferProgress> progress,
        CancellationToken token)
    {
        var logWarning = await Task.Run(() => InstallGame(code, progress, token), token);
        var media = await MediaDownloadService.DownloadRequiredAsync(progress, token);
        return new GameDownloadResult("Today's game was downloaded and installed." +
            Environment.NewLine + Environment.NewLine + media.Summary +
            (logWarning is null ? string.Empty : Environment.NewLine + logWarning));
    }

    private static string? InstallGame(string code, IProgress<TransferProgress> progress, CancellationToken token)
    {
        progress.Report(new TransferProgress(0, "Checking the Authorization Code...", string.Empty));
        using var ftp = new ModernFtpConnection(
            PreGameSlidesService.FtpRoot, PreGameSlidesService.FtpUsername, PreGameSlidesService.FtpPassword);
        var today = DateTime.Now;
        var outcome = Authorize(ReadList(ftp), code, today);
        var logWarning = DownloadAuthorizationLog.TryRecord(
            ftp, today, code, HostPreferencesStore.Current.SelectedHost, outcome);
        if (outcome != DownloadAuthorizationOutcome.Accepted)
        {
            var refusal = outcome switch
            {
                DownloadAuthorizationOutcome.UnknownCode => "The Authorization Code was not recognized. Check the code and try again.",
                DownloadAuthorizationOutcome.WrongDay => "This Authorization Code is not for today's game.",
                _ => "This Authorization Code has expired. Contact support for a new code."
            };
            throw new InvalidOperationException(logWarning is null ? refusal : refusal + Environment.NewLine + logWarning);
        }

        token.ThrowIfCancellationRequested();
        var gameFile = today.DayOfWeek + ".db3";
        progress.Report(new TransferProgress(0, "Downloading today's game...", gameFile));
        // The game is checked in a holding file, so a bad download never replaces the active game.
        var holding = AppPaths.QuestionDatabase + ".download";
        try
        {
            ftp.DownloadFile(GamesFolder + "/" + gameFile, holding);
            QuestionRepository.ValidateQuestionFile(holding);
            File.Move(holding, AppPaths.QuestionDatabase, true);
        }
        finally
        {
            if (File.Exists(holding)) File.Delete(holding);
        }
        ThemeSetManager.MarkDailyGameInstalled();
        return logWarning;
    }

    private static string[] ReadList(ModernFtpConnection ftp)
    {
        using var reader = new StreamReader(ftp.OpenRead(AuthorizationList));
        return reader.ReadToEnd().Split('\n');
    }

    /// <summary>
    /// An unlisted code is unknown; a listed one must be for today's weekday and have an expiry
    /// date that reads and has not passed.
    /// </summary>
    private static DownloadAuthorizationOutcome Authorize(IEnumerable<string> list, string code, DateTime today)
    {
        var fields = list.Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
            .FirstOrDefault(entry => entry.Length == 3 && string.Equals(entry[0], code.Trim(), StringComparison.OrdinalIgnoreCase));
        if (fields is null) return DownloadAuthorizationOutcome.UnknownCode;
        if (!Enum.TryParse<DayOfWeek>(fields[1], true, out var day) || day != today.DayOfWeek)
            return DownloadAuthorizationOutcome.WrongDay;
        if (!DateTime.TryParseExact(fields[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
            || expiry < today.Date)
            return DownloadAuthorizationOutcome.Expired;
        return DownloadAuthorizationOutcome.Accepted;
    }
}
