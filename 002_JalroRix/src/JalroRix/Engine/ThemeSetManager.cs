/*
 * Manages downloadable question databases: it lists local .db3 files in a Cases folder, downloads
 * new or changed ones from an FTP server, and copies a chosen one over the single active database
 * file. Downloads and activation each go through a temporary file, which is validated before it
 * replaces the target. Validation opens the file with the question password and counts the rows of
 * its data table. FetchThemesCore and EnableTheme both call PendingResultsGuard before touching
 * any file.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace JalroRix.Engine;

internal static class ThemeSetManager
{
    private const string ThemeFolderName = "Cases";
    private const string ActiveDatabaseName = "ActiveCase.db3";
    private const string ThemeFtpUrl = "ftp://ftp.casehost.example/themes/";
    private const string ThemeFtpUser = "uploads@casehost.example";
    private const string ThemeFtpPassword = "<ftp-password>";

    /// <summary>
    /// Returns names without the .db3 extension, sorted ignoring case; a missing Cases folder gives
    /// an empty array rather than an error.
    /// </summary>
    internal static string[] GetAvailableThemeSets()
    {
        string folder = GetThemeFolder();
        if (!Directory.Exists(folder)) return [];

        return Directory
            .EnumerateFiles(folder, "*.db3", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static ThemeFetchResult FetchThemes()
    {
        return FetchThemesCore(
            () => new ModernFtpConnection(ThemeFtpUrl, ThemeFtpUser, ThemeFtpPassword));
    }

    /// <summary>
    /// The connection factory is a parameter, so the listing and download loop can run against any
    /// ModernFtpConnection. An exception on one file stops the loop but keeps the files already
    /// downloaded.
    /// </summary>
    internal static ThemeFetchResult FetchThemesCore(
        Func<ModernFtpConnection> connect)
    {
        PendingResultsGuard.EnsureNoPendingResults();
        string themeFolder = GetThemeFolder();
        Directory.CreateDirectory(themeFolder);
        int downloaded = 0;
        int available = 0;

        using ModernFtpConnection ftp = connect();
        string remoteFolder = ModernFtpConnection.GetRemotePath(ThemeFtpUrl);
        foreach (ModernFtpItem item in ftp.GetListing(remoteFolder))
        {
            // Directories, and names with path parts or invalid characters, are skipped and not
            // counted as available.
            if (item.IsDirectory || !IsSafeThemeFileName(item.Name)) continue;
            available++;

            string localPath = Path.Combine(themeFolder, item.Name);
            // A local copy counts as current only when its size matches the listing and it opens
            // as a valid database; a negative listed size never matches, so such files are fetched
            // on every run.
            bool upToDate = File.Exists(localPath) &&
                new FileInfo(localPath).Length == item.Size &&
                IsValidDatabase(localPath);
            if (upToDate) continue;

            string partialPath = localPath + ".download";
            try
            {
                using Stream source = ftp.OpenRead(CombineRemotePath(remoteFolder, item.Name));
                using (FileStream output = new(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    source.CopyTo(output);
                // A negative size is treated as unknown and skips this check; otherwise a short
                // file throws before it can replace the existing copy.
                if (item.Size >= 0 && new FileInfo(partialPath).Length != item.Size)
                    throw new InvalidDataException($"{item.Name} did not download completely.");
                ValidateDatabase(partialPath);
                File.Move(partialPath, localPath, true);
                downloaded++;
            }
            finally
            {
                // Runs after a successful move, when the file is already gone, and after any
                // failure, so no .download file is left behind.
                TryDelete(partialPath);
            }
        }

        return new ThemeFetchResult(downloaded, available);
    }

    internal static void EnableTheme(string themeName)
    {
        PendingResultsGuard.EnsureNoPendingResults();
        string normalized = NormalizeThemeName(themeName);
        string source = Path.Combine(GetThemeFolder(), normalized + ".db3");
        if (!File.Exists(source)) throw new FileNotFoundException("The selected case file is not in the Cases folder.", source);
        ValidateDatabase(source);

        string baseFolder = GetBaseFolder();
        string active = Path.Combine(baseFolder, ActiveDatabaseName);
        string stage = Path.Combine(baseFolder, ActiveDatabaseName + ".theme-stage");
        string rollback = Path.Combine(baseFolder, ActiveDatabaseName + ".theme-rollback");

        try
        {
            File.Copy(source, stage, true);
            ValidateDatabase(stage);
            // The current active file is backed up before it is overwritten, so the catch block
            // can restore it if copying, validating or saving the setting fails.
            if (File.Exists(active)) File.Copy(active, rollback, true);
            File.Copy(stage, active, true);
            ValidateDatabase(active);
            PersistentHostSettings.SaveCurrentThemeSet(normalized);
        }
        catch
        {
            // If no backup was made, whatever was already copied to the active path stays there
            // while the error is rethrown.
            if (File.Exists(rollback)) File.Copy(rollback, active, true);
            throw;
        }
        finally
        {
            TryDelete(stage);
            TryDelete(rollback);
        }
    }

    /// <summary>
    /// Stores an empty string as the saved theme name, so no themed set is recorded as current.
    /// </summary>
    internal static void MarkDailyGameInstalled()
    {
        try
        {
            PersistentHostSettings.SaveCurrentThemeSet(string.Empty);
        }
        catch
        {
            // The game should still open if the marker cannot be updated.
        }
    }

    private static string GetBaseFolder()
    {
        // The trailing separator is trimmed so the fallback matches a Root given without
        // one.
        return !string.IsNullOrWhiteSpace(AppPaths.Root)
            ? AppPaths.Root
            : AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string GetThemeFolder() => Path.Combine(GetBaseFolder(), ThemeFolderName);

    /// <summary>
    /// A listed name such as 'sub/a.db3' fails because Path.GetFileName returns 'a.db3', which
    /// differs from the full name.
    /// </summary>
    private static bool IsSafeThemeFileName(string fileName)
    {
        return fileName.EndsWith(".db3", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal) &&
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private static string NormalizeThemeName(string value)
    {
        string normalized = (value ?? string.Empty).Trim();
        if (normalized.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
        {
            normalized = Path.GetFileNameWithoutExtension(normalized);
        }

        // These are the same rules as IsSafeThemeFileName, applied after the extension is removed,
        // but a bad name throws instead of returning false; for example ' Harbor.db3 ' becomes
        // 'Harbor'.
        if (string.IsNullOrWhiteSpace(normalized) ||
            !string.Equals(Path.GetFileName(normalized), normalized, StringComparison.Ordinal) ||
            normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException("Select a valid case.");
        }

        return normalized;
    }

    private static string CombineRemotePath(string folder, string fileName)
    {
        // Trimming first avoids a double slash: '/themes/' and 'a.db3' give '/themes/a.db3'.
        return folder.TrimEnd('/') + "/" + fileName;
    }

    /// <summary>
    /// Turns any failure from ValidateDatabase into false, so an unreadable local copy is
    /// downloaded again.
    /// </summary>
    private static bool IsValidDatabase(string path)
    {
        try
        {
            ValidateDatabase(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ValidateDatabase(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            throw new InvalidDataException("The themed question database is empty or missing.");

        string connectionString = "data source=" + path + "; Version=3;Password=" + QuestionRepository.QuestionPassword + ";";
        using DatabaseConnection connection = new(connectionString);
        connection.Open();
        using SqliteCommand command = new("SELECT COUNT(*) FROM data", connection);
        // The count is discarded; the query only proves that the file opens with the password and
        // has a data table.
        Convert.ToInt64(command.ExecuteScalar());
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* Best effort temporary-file cleanup. */ }
    }
}

internal readonly record struct ThemeFetchResult(int Downloaded, int Available)
{
    /// <summary>
    /// An empty server listing takes precedence; otherwise Downloaded 1 gives 'Downloaded 1 themed
    /// question set.' and 3 gives 'sets'.
    /// </summary>
    internal string Message => Available == 0
        ? "No themed question sets were found on the server."
        : Downloaded == 0
            ? "Themed question sets are up to date."
            : $"Downloaded {Downloaded} themed question set{(Downloaded == 1 ? string.Empty : "s")}.";
}
