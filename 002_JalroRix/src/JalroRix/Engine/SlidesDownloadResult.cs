/*
 * Reports how many slides were downloaded, how many were available, and their file names.
 */
namespace JalroRix.Engine;

internal sealed record SlidesDownloadResult(
    int Downloaded,
    int Available,
    string[] Files);
