/*
 * Brings a local folder of pre-game slide images in line with a server folder over FTP, then
 * returns the slides found locally. Download first deletes leftover ".download" files, lists the
 * server folder once on a short-lived connection, and queues only the slides whose local copy is
 * missing or differs in size. Up to four worker tasks drain one shared queue. Each worker reuses
 * its own connection, writes to a partial file, checks its size and moves it into place, with up
 * to three attempts per file. Progress is reported after each finished job, and every success or
 * failure is appended to a shared log under a lock.
 */
using System.Collections.Concurrent;
using System.IO;

namespace JalroRix.Engine;

internal static class PreGameSlidesService
{
    private static readonly object LogSync = new();

    internal const string FtpRoot = "ftp://trivia-host.example/";
    internal const string FtpUsername = "trivia-host";
    internal const string FtpPassword = "FTP_PASSWORD_PLACEHOLDER";
    private const string PreGameFolder = "/trivia-host.example/games/New Default Pre-Game Slides/pre-game slides";
    private const int MaximumParallelDownloads = 4;
    private const int MaximumAttemptsPerFile = 3;
    private static readonly string[] SlideExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

    /// <summary>
    /// Runs the blocking download on the thread pool. The token passed to Task.Run only prevents
    /// the start; later cancellation is observed by the workers between files.
    /// </summary>
    internal static Task<SlidesDownloadResult> DownloadAsync(
        IProgress<TransferProgress> progress,
        CancellationToken token) => Task.Run(() => Download(progress, token), token);

    private static SlidesDownloadResult Download(
        IProgress<TransferProgress> progress,
        CancellationToken token)
    {
        Directory.CreateDirectory(AppPaths.PreGameSlides);
        // Removes partial files left by an interrupted earlier run. A delete that fails is
        // ignored, and the workers delete the same path again before they reuse it.
        foreach (string partial in Directory.EnumerateFiles(AppPaths.PreGameSlides, "*.download"))
        {
            try { File.Delete(partial); } catch { }
        }

        ModernFtpItem[] serverSlides;
        using (var ftp = new ModernFtpConnection(
                   FtpRoot,
                   FtpUsername,
                   FtpPassword))
        {
            // Directories, files without a slide extension and zero-length entries are dropped.
            // Sorting ignores case, so the returned counts and job order are stable.
            serverSlides = ftp.GetListing(PreGameFolder)
                .Where(item => !item.IsDirectory
                               && IsSlide(item.Name)
                               && item.Size > 0)
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // Path.GetFileName keeps any directory part of the listed name out of the local path. Only
        // size is compared, so a changed slide of the same length is not fetched again.
        var jobs = serverSlides
            .Select(item => new Job(item,
                Path.Combine(AppPaths.PreGameSlides, Path.GetFileName(item.Name))))
            .Where(job => !File.Exists(job.LocalPath)
                          || new FileInfo(job.LocalPath).Length != job.Item.Size)
            .ToArray();

        if (jobs.Length == 0)
        {
            progress.Report(new TransferProgress(100,
                "Pre-game slides are current.",
                $"{serverSlides.Length} slides verified"));
            AppendLog($"Pre-game slide fetch complete: all {serverSlides.Length} slides already current.");
        }
        else
        {
            var queue = new ConcurrentQueue<Job>(jobs);
            var failures = new ConcurrentBag<string>();
            int completed = 0;
            int downloaded = 0;
            // For example, 2 jobs start 2 workers and 10 jobs start 4.
            int workers = Math.Min(MaximumParallelDownloads, jobs.Length);

            Task.WaitAll(Enumerable.Range(0, workers).Select(_ => Task.Run(() =>
            {
                // Each worker owns its connection. It is opened on the first attempt and opened
                // again after any failure.
                ModernFtpConnection? ftp = null;
                try
                {
                    while (queue.TryDequeue(out Job? job))
                    {
                        // Cancellation is checked before each file, not during a transfer. The
                        // exception surfaces from Task.WaitAll as an AggregateException.
                        token.ThrowIfCancellationRequested();
                        bool ok = false;
                        Exception? last = null;
                        string partial = job.LocalPath + ".download";
                        for (int attempt = 1; attempt <= MaximumAttemptsPerFile && !ok; attempt++)
                        {
                            try
                            {
                                ftp ??= new ModernFtpConnection(
                                    FtpRoot,
                                    FtpUsername,
                                    FtpPassword);
                                if (File.Exists(partial)) File.Delete(partial);
                                ftp.DownloadFile(
                                    PreGameFolder + "/" + job.Item.Name,
                                    partial);
                                // A missing file or a size that differs from the listing counts as
                                // a failed attempt, so it is retried like a network error.
                                if (!File.Exists(partial)
                                    || new FileInfo(partial).Length != job.Item.Size)
                                {
                                    throw new InvalidDataException(
                                        "Downloaded size did not match the server slide.");
                                }
                                // The slide is overwritten only after the size check passes, so
                                // the final path never holds a half-written download.
                                File.Move(partial, job.LocalPath, true);
                                Interlocked.Increment(ref downloaded);
                                ok = true;
                                AppendLog($"Downloaded pre-game slide / {job.Item.Name}");
                            }
                            catch (Exception ex)
                            {
                                last = ex;
                                // The connection may be in an unknown state, so it is dropped and
                                // the next attempt reconnects.
                                ftp?.Dispose();
                                ftp = null;
                                try { File.Delete(partial); } catch { }
                                // The delay grows with each attempt: 600 ms after the first
                                // failure, 1200 ms after the second, and no wait after the last.
                                if (attempt < MaximumAttemptsPerFile)
                                    Thread.Sleep(600 * attempt);
                            }
                        }
                        if (!ok)
                        {
                            failures.Add($"{job.Item.Name}: {last?.GetBaseException().Message}");
                            AppendLog($"FAILED pre-game slide / {job.Item.Name}: {last?.GetBaseException().Message}");
                        }
                        // Integer percentage of finished jobs, failed ones included. For example,
                        // 3 of 7 gives 300 / 7 = 42.
                        int done = Interlocked.Increment(ref completed);
                        progress.Report(new TransferProgress(done * 100 / jobs.Length,
                            $"Fetching pre-game slides: {done} of {jobs.Length}",
                            job.Item.Name));
                    }
                }
                finally
                {
                    ftp?.Dispose();
                }
            }, token)).ToArray());

            // A failed file does not stop the other workers. All failures are collected, sorted
            // and reported together once every worker has finished.
            if (!failures.IsEmpty)
            {
                throw new IOException(
                    $"{failures.Count} pre-game slide(s) could not be downloaded after three attempts:"
                    + Environment.NewLine
                    + string.Join(Environment.NewLine, failures.OrderBy(value => value)));
            }
            AppendLog($"Pre-game slide fetch complete: {downloaded} downloaded, {serverSlides.Length} available.");
        }

        // Lists every slide in the local folder, including ones no longer on the server.
        string[] localSlides = Directory.EnumerateFiles(AppPaths.PreGameSlides)
            .Where(path => IsSlide(Path.GetFileName(path)))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new SlidesDownloadResult(jobs.Length, serverSlides.Length, localSlides);
    }

    private static void AppendLog(string message)
    {
        // Workers append concurrently, so writes to the log file are serialized.
        lock (LogSync)
            File.AppendAllText(AppPaths.TransferLog,
                $"{DateTime.Now:s} {message}{Environment.NewLine}");
    }

    /// <summary>
    /// The extension match ignores case, and a name with no extension never matches.
    /// </summary>
    private static bool IsSlide(string name) => SlideExtensions.Contains(
        Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    private sealed record Job(ModernFtpItem Item, string LocalPath);
}
