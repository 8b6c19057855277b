/*
 * Tests for adding, updating and deleting teams, the team name library, team name rules, saving
 * the event and host preferences, each run in the fresh program folder that ProgramFolder builds.
 * Most tests save through ModernHostOperations, call ReloadPreferences to drop the cached
 * preferences, and then capture again, so each check shows what was written to the preferences
 * file rather than what is held in memory.
 */
using JalroRix.Engine;
using Microsoft.Data.Sqlite;
using Xunit;

namespace JalroRix.Tests;

public sealed class TeamAndEventTests : ProgramFolder
{
    [Fact]
    public void A_team_is_added_updated_and_deleted_with_its_results()
    {
        var id = AddTeam("Quizzards", 3);
        var added = ModernHostOperations.CaptureTeams();
        // Adding team number 3 makes 4 the next number offered.
        Assert.Equal(4, added.NextTeamNumber);
        Assert.Contains("Quizzards", added.TeamNames);

        // UpdateTeam is given the id along with every field, and all five fields are checked
        // below.
        ModernHostOperations.UpdateTeam(Json(new { Id = id, Name = "Brainiacs", Number = 5, Players = 6, Hidden = true, LeagueNumber = 2 }));
        var team = Assert.Single(ModernHostOperations.CaptureTeams().Teams);
        Assert.Equal(("Brainiacs", 5, 6, true, 2), (team.Name, team.Number, team.Players, team.Hidden, team.LeagueNumber));

        // Rounds are created first so the bonus can be applied to "Round 1-Bonus"; the zero count
        // after DeleteTeam shows the team's results are removed along with it.
        Questions.CreateRuntimeRounds(4);
        ModernHostOperations.ApplyBonus(Json(new { RoundName = "Round 1-Bonus", TeamId = id, BonusScore = 5 }));
        ModernHostOperations.DeleteTeam(Json(new { Id = id }));
        Assert.Empty(ModernHostOperations.CaptureTeams().Teams);
        Assert.Equal(0, RuntimeScalar("SELECT COUNT(*) FROM Results"));
    }

    [Fact]
    public void The_team_name_library_adds_and_removes_names_and_keeps_them_in_the_preferences()
    {
        // The padded name is kept trimmed, and the lowercase removal below shows that names are
        // matched without regard to case.
        ModernHostOperations.AddTeamLibraryName("  Night Owls ");
        ReloadPreferences();
        Assert.Contains("Night Owls", ModernHostOperations.CaptureTeams().TeamNames);

        ModernHostOperations.RemoveTeamLibraryName("night owls");
        ReloadPreferences();
        Assert.DoesNotContain("Night Owls", ModernHostOperations.CaptureTeams().TeamNames);
    }

    [Fact]
    public void Team_names_must_be_long_enough_short_enough_unused_and_not_banned()
    {
        // Writes the banned word list into the program folder; Pooling=False lets the file be
        // released when the block ends. The outcomes below show that "rotten" blocks the name
        // "Rotten" but not "Rotten Tomatoes", while "rude*" blocks "The Rude Ones".
        using (var words = new SqliteConnection($"Data Source={Path.Combine(Root, "bltn.db3")};Pooling=False"))
        {
            words.Open();
            using var create = new SqliteCommand("CREATE TABLE Data (word TEXT); INSERT INTO Data VALUES ('rotten'), ('rude*');", words);
            create.ExecuteNonQuery();
        }
        AddTeam("Quizzards", 1);

        // Returns the message of the refusal that AddTeam must throw.
        string Refusal(string name, int number) => Assert.Throws<InvalidOperationException>(
            () => ModernHostOperations.AddTeam(Json(new { Name = name, Number = number }))).Message;
        Assert.Equal("Team name is too short.", Refusal("Q", 2));
        // 31 characters is one over the limit.
        Assert.StartsWith("Team names may be up to 30", Refusal(new string('x', 31), 2));
        // The clash is found despite the different case; the next check clashes on the number 1
        // alone.
        Assert.Equal("That team name or team number is already in use.", Refusal("QUIZZARDS", 2));
        Assert.Equal("That team name or team number is already in use.", Refusal("Other", 1));
        Assert.Equal("Team name not allowed.", Refusal("Rotten", 2));
        Assert.Equal("Team name not allowed.", Refusal("The Rude Ones", 2));
        // Library names are refused by the same word list.
        Assert.Throws<InvalidOperationException>(() => ModernHostOperations.AddTeamLibraryName("Rude Dudes"));
        AddTeam("Rotten Tomatoes", 2);
    }

    [Fact]
    public void The_saved_event_is_captured_again_after_the_preferences_are_reloaded()
    {
        // The padded host is trimmed, and the selected host and venue end up in the name lists
        // alongside the ones given.
        ModernHostOperations.SaveEvent(Json(new
        {
            SelectedHost = " Alex ", HostNames = new[] { "Sam" },
            SelectedVenue = "The Crown", VenueNames = new[] { "The Anchor" },
            SelectedRegion = "North"
        }));
        ReloadPreferences();

        var saved = ModernHostOperations.CaptureEvent();
        // "The Mystery Files" is never set here; it is the event captured after the reload.
        Assert.Equal(("Alex", "The Crown", "North", "The Mystery Files"),
            (saved.SelectedHost, saved.SelectedVenue, saved.SelectedRegion, saved.SelectedEvent));
        Assert.Equal(["Alex", "Sam"], saved.HostNames);
        Assert.Equal(["The Anchor", "The Crown"], saved.VenueNames);
        Assert.Equal(["North"], saved.RegionNames);
        Assert.True(ModernHostOperations.CaptureTeams().EventVenueReady);
    }

    [Fact]
    public void A_one_letter_region_is_refused_and_nothing_is_saved()
    {
        var refusal = Assert.Throws<InvalidOperationException>(() => ModernHostOperations.SaveEvent(
            Json(new { SelectedHost = "Alex", SelectedVenue = "The Crown", SelectedRegion = "N" })));
        Assert.Equal("Region name is too short.", refusal.Message);
        // The venue is still empty, so the refusal came before anything was written.
        Assert.Equal(string.Empty, ModernHostOperations.CaptureEvent().SelectedVenue);
    }

    [Fact]
    public void Host_preferences_are_saved_and_loaded_and_an_unreadable_file_gives_defaults()
    {
        HostPreferencesStore.Current.QuestionLengthSeconds = 90;
        HostPreferencesStore.Current.SlideshowPlaylist = ["a.png"];
        HostPreferencesStore.Save();
        ReloadPreferences();
        Assert.Equal(90, HostPreferencesStore.Current.QuestionLengthSeconds);
        Assert.Equal(["a.png"], HostPreferencesStore.Current.SlideshowPlaylist);

        // Malformed JSON is read as defaults rather than failing, so the length falls back to 210.
        File.WriteAllText(AppPaths.PreferencesFile, "{ not json");
        ReloadPreferences();
        Assert.Equal(210, HostPreferencesStore.Current.QuestionLengthSeconds);
    }
}
