/*
 * Tests importing a case package, enabling the imported case as the active game, the guard that
 * blocks downloads while results are pending, and the pruning of partly transferred media. Each
 * test lays out files under Root and AppPaths and asserts on what is left on disk afterwards.
 */
using JalroRix.Engine;
using Xunit;

namespace JalroRix.Tests;

/// <summary>Add Case: a .mfcase is imported, enabled as the active game, and its media checked.</summary>
public sealed class CaseFileTests : ProgramFolder
{
    [Fact]
    public void An_imported_case_is_enabled_and_reports_the_media_it_still_lacks()
    {
        // The package holds two media entries and a notes entry. The second test passes false here
        // and expects the package to be refused as not a case.
        var package = BuildCasePackage("Manor", true, ("images/scene.png", 40), ("Audio/narration.mp3", 30), ("notes/readme.txt", 5));

        var imported = CasePackage.Import(package, AppPaths.Root);
        // Two media files are copied and the notes entry is counted in neither field. The repeat
        // import at the end gives (0, 2), so the last field counts media that were already
        // present.
        Assert.Equal(new CasePackage.Result("Manor", 2, 0), imported);
        // images/scene.png lands directly in the Images folder. The 40 bytes show its contents
        // were copied.
        Assert.Equal(40, new FileInfo(Path.Combine(AppPaths.Images, "scene.png")).Length);
        Assert.True(File.Exists(Path.Combine(AppPaths.Audio, "narration.mp3")));
        Assert.False(Directory.Exists(Path.Combine(Root, "notes")));

        ThemeSetManager.EnableTheme(imported.CaseName);
        Assert.True(Questions.IsMysteryCase());
        Assert.Equal("Manor", HostPreferencesStore.Current.CurrentThemeSet);
        Assert.Equal(["Manor"], ThemeSetManager.GetAvailableThemeSets());
        // ValidateMedia lists the files the case names that are still missing, and the package
        // carried neither of these two. Order() keeps the check independent of the order in which
        // they are returned.
        Assert.Equal(["end.png", "sheet.pdf"], Questions.ValidateMedia().Order());

        Assert.Equal(new CasePackage.Result("Manor", 0, 2), CasePackage.Import(package, AppPaths.Root));
    }

    [Fact]
    public void A_package_with_an_unsafe_name_or_without_a_case_is_refused_before_anything_is_written()
    {
        var unsafeName = BuildCasePackage("Unsafe", true, ("images/../../evil.png", 10));
        // The entry climbs out of the images folder with "../..", so the import throws instead of
        // extracting it.
        Assert.Contains("unsafe name", Assert.Throws<InvalidDataException>(() => CasePackage.Import(unsafeName, AppPaths.Root)).Message);

        var noCase = BuildCasePackage("Empty", false, ("images/clue.png", 10));
        Assert.Contains("not a Mystery Files case", Assert.Throws<InvalidDataException>(() => CasePackage.Import(noCase, AppPaths.Root)).Message);

        // Both refused packages leave no image and no theme set behind.
        Assert.Empty(Directory.EnumerateFiles(AppPaths.Images));
        Assert.Empty(ThemeSetManager.GetAvailableThemeSets());
    }

    [Fact]
    public void Pending_result_files_block_downloads_and_an_unreadable_results_folder_blocks_them_too()
    {
        Assert.Null(PendingResultsGuard.GetBlockingMessage());

        File.WriteAllText(Path.Combine(AppPaths.Results, "game.json"), "{}");
        // One JSON file in Results gives a count of 1, and EnsureNoPendingResults throws for the
        // same state.
        Assert.Contains("There are 1 pending result file in the Results folder", PendingResultsGuard.GetBlockingMessage());
        Assert.Throws<InvalidOperationException>(PendingResultsGuard.EnsureNoPendingResults);

        Directory.Delete(AppPaths.Results, true);
        // With the Results folder gone, the guard still returns a blocking message rather than
        // null.
        Assert.Contains("could not be checked", PendingResultsGuard.GetBlockingMessage());
    }

    [Fact]
    public void Pruning_removes_only_the_holding_files_in_the_media_and_slide_folders()
    {
        // Cases/Manor.db3.adding carries a holding suffix but sits outside the media and slide
        // folders, so pruning keeps it.
        var kept = new[] { Path.Combine(AppPaths.Images, "clue.png"), Path.Combine(AppPaths.Video, "intro.mp4"), Path.Combine(Root, "Cases", "Manor.db3.adding") };
        var holding = new[] { Path.Combine(AppPaths.Images, "clue.png.download"), Path.Combine(AppPaths.Audio, "theme.mp3.adding"), Path.Combine(AppPaths.PreGameSlides, "s1.png.download") };
        foreach (var file in kept.Concat(holding)) WriteFile(file, 3);

        MediaCacheMaintenance.PruneStaleMedia();

        Assert.All(kept, file => Assert.True(File.Exists(file)));
        Assert.All(holding, file => Assert.False(File.Exists(file)));
    }
}
