/*
 * Blocks game downloads while any file sits at the top level of the Results folder.
 * GetBlockingMessage returns null when the folder is empty, and otherwise returns a message for
 * the user. EnsureNoPendingResults throws that message as an InvalidOperationException.
 */
using System.IO;

namespace JalroRix.Engine;

internal static class PendingResultsGuard
{
    internal static string? GetBlockingMessage()
    {
        string[] files;
        try
        {
            // Every file name counts, whatever its extension, but files in subfolders are ignored.
            files = Directory.EnumerateFiles(
                    AppPaths.Results,
                    "*",
                    SearchOption.TopDirectoryOnly)
                .Select(static path => Path.GetFileName(path))
                .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException)
        {
            // If the folder cannot be read, downloads are blocked rather than allowed, so
            // unreadable results are not put at risk.
            return
                "Game download is blocked because the Results folder " +
                "could not be checked. Keep your saved results and contact " +
                "support before downloading another game.";
        }

        if (files.Length == 0)
        {
            return null;
        }

        string countText = files.Length == 1
            ? "1 pending result file"
            : $"{files.Length} pending result files";
        // With five files the message lists the first three names in case-insensitive order,
        // followed by "...and 2 more."
        string additionalText = files.Length > 3
            ? $"{Environment.NewLine}...and {files.Length - 3} more."
            : string.Empty;

        return
            "Upload results before downloading another game." +
            Environment.NewLine + Environment.NewLine +
            $"There are {countText} in the Results folder. Click Upload " +
            "Results and complete the upload, then try again." +
            Environment.NewLine + Environment.NewLine +
            "If a file cannot upload, keep it and contact support. " +
            "Downloads remain blocked until the pending results are resolved." +
            Environment.NewLine + Environment.NewLine +
            string.Join(Environment.NewLine, files.Take(3)) + additionalText;
    }

    internal static void EnsureNoPendingResults()
    {
        string? message = GetBlockingMessage();
        if (message is not null)
        {
            throw new InvalidOperationException(message);
        }
    }
}
