/*
 * Brings local question media in line with the files on an FTP server. The work runs on a
 * thread-pool thread. One connection lists each distinct remote folder to learn server file sizes.
 * References that are missing on the server become failures, and any reference whose local file is
 * absent or has a different length is queued. Up to four workers drain the shared queue, each with
 * its own lazily opened connection. Each download goes to a ".download" file, its size is checked,
 * and only then is it moved into place, with up to three attempts. Progress reports, a log file
 * and a sorted failure list tell the caller the outcome.
 */
using System.Collections.Concurrent;
using System.IO;

namespace JalroRix.Engine;

/// <summary>
/// Required is the number of files queued for download, not the number of references, and Failures
/// holds both files missing on the server and downloads that failed.
/// </summary>
internal sealed record MediaDownloadResult(
    int Required,
    int Downloaded,
    IReadOnlyList<string> Failures)
{
    internal string Summary
    {
        get
        {
            // Failures are checked first, so a run that found files missing on the server but
            // queued nothing reads "Downloaded 0 of 0 files."
            if (Failures.Count > 0)
            {
                return
                    $"Downloaded {Downloaded} of {Required} files. " +
                    $"{Failures.Count} file(s) could not be verified.";
            }

            if (Required > 0)
            {
                return $"Downloaded and verified {Downloaded} media files.";
            }

            return "All game media is present.";
        }
    }
}

internal static class MediaDownloadService
{
    /// <summary>
    /// Workers append to the log in parallel, and this lock keeps their lines from interleaving.
    /// </summary>
    private static readonly object LogSync = new();

    internal static Task<MediaDownloadResult> DownloadRequiredAsync(
        IProgress<TransferProgress> progress,
        CancellationToken token)
    {
        // If the token is already cancelled, the task is cancelled without running, and a
        // cancellation inside the work faults or cancels the returned task.
        return Task.Run(() => DownloadRequired(progress, token), token);
    }

    private static MediaDownloadResult DownloadRequired(
        IProgress<TransferProgress> progress,
        CancellationToken token)
    {
        QuestionRepository repository = new();
        IReadOnlyList<MediaReference> references = repository.GetMediaReferences();
        // Keys are "folder/name" with any trailing slash trimmed from the folder, matched
        // case-insensitively, and the lookup below builds its key the same way.
        Dictionary<string, long> serverSizes =
            new(StringComparer.OrdinalIgnoreCase);

        // The listing connection is disposed before any download starts, because the workers open
        // their own connections.
        using (var ftp = new ModernFtpConnection(
            "ftp://ftp.quiz-host.example/",
            "media-user@quiz-host.example",
            "<FTP_PASSWORD>"))
        {
            foreach (string folder in references
                .Select(static item => item.RemoteFolder)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                progress.Report(new TransferProgress(
                    0,
                    "Checking game media...",
                    "Reading " + folder));

                foreach (ModernFtpItem item in ftp.GetListing(folder)
                    .Where(static item => !item.IsDirectory))
                {
                    // A folder of "media/" and an item of "a.mp3" both give the key "media/a.mp3".
                    serverSizes[folder.TrimEnd('/') + "/" + item.Name] = item.Size;
                }
            }
        }

        ConcurrentBag<string> failures = new();
        List<Job> jobs = [];
        foreach (MediaReference reference in references)
        {
            string key = reference.RemoteFolder.TrimEnd('/') + "/" +
                reference.FileName;

            // A file that the server lists with a size of zero or less counts as not found.
            if (!serverSizes.TryGetValue(key, out long size) || size <= 0)
            {
                failures.Add(
                    reference.RemoteFolder + " / " + reference.FileName +
                    " (not found on server)");
                continue;
            }

            // Only the length is compared, so a local file with the right size but different
            // content is not downloaded again.
            if (!File.Exists(reference.LocalPath) ||
                new FileInfo(reference.LocalPath).Length != size)
            {
                jobs.Add(new Job(reference, size));
            }
        }

        // With nothing to download the result has Required 0, and any not-found failures are still
        // returned.
        if (jobs.Count == 0)
        {
            return new MediaDownloadResult(
                0,
                0,
                [.. failures.OrderBy(static value => value)]);
        }

        ConcurrentQueue<Job> queue = new(jobs);
        int completed = 0;
        int downloaded = 0;
        // Two jobs give two workers and ten jobs give four, so no worker starts with nothing to
        // do.
        int workerCount = Math.Min(4, jobs.Count);
        Task[] workers = Enumerable.Range(0, workerCount)
            .Select(_ => Task.Run(() =>
            {
                // The connection is created on first use and recreated after any failed attempt.
                ModernFtpConnection? ftp = null;
                try
                {
                    while (queue.TryDequeue(out Job? job))
                    {
                        // Cancellation throws out of this worker, its finally still disposes the
                        // connection, and Task.WaitAll below then throws an AggregateException.
                        token.ThrowIfCancellationRequested();

                        bool success = false;
                        Exception? lastError = null;
                        for (int attempt = 1; attempt <= 3 && !success; attempt++)
                        {
                            string temporaryPath =
                                job.Reference.LocalPath + ".download";

                            try
                            {
                                ftp ??= new ModernFtpConnection(
                                    "ftp://ftp.quiz-host.example/",
                                    "media-user@quiz-host.example",
                                    "<FTP_PASSWORD>");
                                // A leftover partial file from an earlier run or attempt is
                                // removed first, so the size check sees only this download.
                                if (File.Exists(temporaryPath))
                                {
                                    File.Delete(temporaryPath);
                                }

                                ftp.DownloadFile(
                                    job.Reference.RemoteFolder + "/" +
                                    job.Reference.FileName,
                                    temporaryPath);

                                // A transfer that finishes short or long is turned into an error,
                                // which sends it through the retry path.
                                if (!File.Exists(temporaryPath) ||
                                    new FileInfo(temporaryPath).Length != job.Size)
                                {
                                    throw new InvalidDataException(
                                        "Downloaded size did not match the " +
                                        "server file.");
                                }

                                // The move overwrites any stale local copy only after the new file
                                // has passed the size check.
                                File.Move(
                                    temporaryPath,
                                    job.Reference.LocalPath,
                                    true);
                                Interlocked.Increment(ref downloaded);
                                success = true;
                                AppendLog(
                                    "Downloaded " +
                                    job.Reference.RemoteFolder + " / " +
                                    job.Reference.FileName);
                            }
                            catch (Exception ex)
                            {
                                lastError = ex;
                                // Any error drops the connection, so the next attempt starts on a
                                // fresh one instead of one that may be broken.
                                ftp?.Dispose();
                                ftp = null;
                                try
                                {
                                    if (File.Exists(temporaryPath))
                                    {
                                        File.Delete(temporaryPath);
                                    }
                                }
                                catch
                                {
                                    // Cleanup is best effort.
                                }

                                if (attempt < 3)
                                {
                                    // The waits are 600 ms after the first failure and 1200 ms
                                    // after the second, with no wait after the third.
                                    Thread.Sleep(600 * attempt);
                                }
                            }
                        }

                        if (!success)
                        {
                            failures.Add(
                                $"{job.Reference.RemoteFolder} / " +
                                $"{job.Reference.FileName}: " +
                                $"{lastError?.GetBaseException().Message}");
                            AppendLog(
                                $"FAILED {job.Reference.RemoteFolder} / " +
                                $"{job.Reference.FileName}: " +
                                $"{lastError?.GetBaseException().Message}");
                        }

                        // Failed jobs count as completed too, so the percentage reaches 100; for
                        // example 3 of 8 gives 300 / 8 = 37 with integer division.
                        int done = Interlocked.Increment(ref completed);
                        progress.Report(new TransferProgress(
                            done * 100 / jobs.Count,
                            $"Downloading game media: {done} of {jobs.Count}",
                            job.Reference.FileName));
                    }
                }
                finally
                {
                    ftp?.Dispose();
                }
            }, token))
            .ToArray();

        // Blocks until every worker ends, and rethrows any worker exception or cancellation
        // wrapped in an AggregateException.
        Task.WaitAll(workers);
        return new MediaDownloadResult(
            jobs.Count,
            downloaded,
            [.. failures.OrderBy(static value => value)]);
    }

    private static void AppendLog(string message)
    {
        lock (LogSync)
        {
            // The "s" format writes a sortable local timestamp ahead of each message.
            File.AppendAllText(
                AppPaths.TransferLog,
                $"{DateTime.Now:s} {message}{Environment.NewLine}");
        }
    }

    private sealed record Job(MediaReference Reference, long Size);
}
