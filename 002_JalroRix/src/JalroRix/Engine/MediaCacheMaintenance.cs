using System.IO;

namespace JalroRix.Engine;

internal static class MediaCacheMaintenance
{
    /// <summary>
    /// Deletes the holding files (*.download, *.adding) that an interrupted download or case
    /// import left in the media and slide folders. Other files stay.
    /// </summary>
    internal static void PruneStaleMedia()
    {
        foreach (var folder in new[] { AppPaths.Images, AppPaths.Audio, AppPaths.Video, AppPaths.Printables, AppPaths.PreGameSlides })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*.download").Concat(Directory.EnumerateFiles(folder, "*.adding")))
            {
                try { File.Delete(file); } catch { /* tried again at the next prune */ }
            }
        }
    }
}
