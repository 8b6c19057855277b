using System.IO;
using System.IO.Compression;

namespace JalroRix.Engine;

/// <summary>
/// Imports a case package: a .mfcase file, a zip containing one case
/// database and the media it needs. A media file already in the library
/// with the same size is left alone, and media the case does not use is
/// left in place.
/// </summary>
internal static class CasePackage
{
    internal const string Extension = ".mfcase";

    /// <summary>The top-level folders a package may hold and their file types.</summary>
    private static readonly Dictionary<string, string[]> Allowed =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["images"] = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" },
        ["audio"] = new[] { ".mp3", ".wav" },
        ["video"] = new[] { ".mp4" },
        ["printables"] = new[] { ".pdf" },
    };

    /// <summary>Limits checked against the archive's own file index, which
    /// holds a length for each entry, before anything is extracted.</summary>
    private const long MaxEntryBytes = 600L * 1024 * 1024;
    private const long MaxTotalBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Validates and extracts a package. Entry names are checked before
    /// anything is written, and the case database is extracted to a holding
    /// file that must open and report a case before it is accepted.
    /// </summary>
    internal static Result Import(string packagePath, string root)
    {
        if (!File.Exists(packagePath))
            throw new FileNotFoundException("That case file could not be found.", packagePath);

        ZipArchive archive;
        try { archive = ZipFile.OpenRead(packagePath); }
        catch (InvalidDataException)
        {
            throw new InvalidDataException(
                "That file is not a Mystery Files case. Choose the .mfcase file you downloaded.");
        }

        using (archive)
        {
            ZipArchiveEntry? databaseEntry = null;
            var media = new List<(ZipArchiveEntry Entry, string Folder, string FileName)>();
            long total = 0;
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                    continue; // folder entry

                // Backslashes are folded to forward slashes so either separator splits the path;
                // an entry nested deeper than one folder ends up with more than two parts and is
                // skipped below.
                var parts = entry.FullName.Replace('\\', '/').Split('/');
                var name = parts[^1];
                // Rejects an empty name, a name with a separator or an invalid character, and any
                // "." or ".." or empty segment, so no entry can resolve outside the library root.
                // One bad name fails the whole package before anything is written.
                if (name.Length == 0
                    || name != Path.GetFileName(name)
                    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || parts.Any(part => part is "." or ".." || part.Length == 0))
                {
                    throw new InvalidDataException(
                        "That case file is damaged (it holds a file with an unsafe name).");
                }

                // Bound before extracting, from the archive's own index: a
                // .mfcase must never be able to fill the disk.
                if (entry.Length > MaxEntryBytes || (total += entry.Length) > MaxTotalBytes)
                    throw new InvalidDataException("That case file is larger than a case can be.");

                // The database must sit at the top level; a .db3 inside a folder does not count as
                // the case.
                if (parts.Length == 1 && name.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
                {
                    // A second top-level database fails the import rather than letting either one
                    // win.
                    if (databaseEntry is not null)
                        throw new InvalidDataException("That case file holds more than one case.");
                    databaseEntry = entry;
                }
                else if (parts.Length == 2
                         && Allowed.TryGetValue(parts[0], out var allowedTypes)
                         && allowedTypes.Contains(Path.GetExtension(name),
                             StringComparer.OrdinalIgnoreCase))
                {
                    // Entries in an unknown folder or with a type that folder does not allow are
                    // ignored silently, not rejected. The folder name is lowercased so it always
                    // maps to the same library directory.
                    media.Add((entry, parts[0].ToLowerInvariant(), name));
                }
            }

            // A package with media but no top-level database is treated as not being a case at
            // all.
            if (databaseEntry is null)
                throw new InvalidDataException(
                    "That file is not a Mystery Files case. Choose the .mfcase file you downloaded.");

            var caseName = Path.GetFileNameWithoutExtension(databaseEntry.Name);
            var casesDirectory = Path.Combine(root, "Cases");
            Directory.CreateDirectory(casesDirectory);

            // The case database is extracted and validated in a holding file
            // first; a case that fails validation is not added.
            var staged = Path.Combine(casesDirectory, databaseEntry.Name + ".adding");
            try
            {
                // Overwrite clears a holding file left behind by an earlier import that stopped
                // partway.
                databaseEntry.ExtractToFile(staged, overwrite: true);
                QuestionRepository.ValidateQuestionFile(staged);
                if (!QuestionRepository.IsMysteryCaseFile(staged))
                    throw new InvalidDataException("That file does not hold a Mystery Files case.");

                // Media is only written once the database has passed validation, so a rejected
                // case adds no media.
                int added = 0, alreadyHere = 0;
                foreach (var (entry, folder, fileName) in media)
                {
                    var destinationFolder = Path.Combine(root, folder);
                    Directory.CreateDirectory(destinationFolder);
                    var destination = Path.Combine(destinationFolder, fileName);

                    // A file already here with the same size stays as it is.
                    if (File.Exists(destination)
                        && new FileInfo(destination).Length == entry.Length)
                    {
                        alreadyHere++;
                        continue;
                    }
                    var staging = destination + ".adding";
                    try
                    {
                        // Each media file is also written to a holding name and then moved, so an
                        // extraction that fails partway never leaves a half-written file under the
                        // real name.
                        entry.ExtractToFile(staging, overwrite: true);
                        File.Move(staging, destination, overwrite: true);
                    }
                    finally { TryDelete(staging); }
                    added++;
                }

                // Only now does the case take its place in the library.
                File.Move(staged, Path.Combine(casesDirectory, databaseEntry.Name),
                    overwrite: true);
                return new Result(caseName, added, alreadyHere);
            }
            finally { TryDelete(staged); }
        }
    }

    /// <summary>
    /// Cleanup must not hide the exception that caused it, so its own failures are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    internal sealed record Result(string CaseName, int MediaFiles, int MediaAlreadyHere);
}
