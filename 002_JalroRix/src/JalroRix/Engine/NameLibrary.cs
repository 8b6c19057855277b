/*
 * Mirrors the team, venue and region name lists of the host preferences as StringCollections that
 * screens can edit, and Save writes them back. NameLibrary.Settings hands out one cached
 * HostNameSettings and builds a fresh one whenever HostPreferencesStore.Current is a different
 * object, so any edits not saved before preferences reload are dropped.
 */
using System.Collections.Specialized;

namespace JalroRix.Engine;

/// <summary>The name lists of the team and event screens, kept in the host preferences.</summary>
internal static class NameLibrary
{
    /// <summary>
    /// The cache is compared to the current preferences by reference, so a reload that produces an
    /// equal but new object still rebuilds the settings.
    /// </summary>
    private static HostNameSettings? _settings;

    /// <summary>Built again whenever the preferences were loaded again.</summary>
    internal static HostNameSettings Settings =>
        _settings is not null && ReferenceEquals(_settings.Preferences, HostPreferencesStore.Current)
            ? _settings
            : _settings = new HostNameSettings(HostPreferencesStore.Current);
}

internal sealed class HostNameSettings
{
    internal HostPreferences Preferences { get; }
    public StringCollection? team_name_text { get; set; }
    public StringCollection? venue_name_text { get; set; }
    public StringCollection? region_name_text { get; set; }
    public StringCollection? event_name_text { get; set; } = new();

    internal HostNameSettings(HostPreferences preferences)
    {
        Preferences = preferences;
        team_name_text = Load(preferences.TeamNames);
        venue_name_text = Load(preferences.VenueNames);
        region_name_text = Load(preferences.RegionNames);
    }

    public void Save()
    {
        // All three lists are normalized again before they replace the preference values, and then
        // the whole preferences are saved in one call.
        Preferences.TeamNames = Store(team_name_text);
        Preferences.VenueNames = Store(venue_name_text);
        Preferences.RegionNames = Store(region_name_text);
        HostPreferencesStore.Save();
    }

    private static StringCollection Load(IEnumerable<string> names)
    {
        var collection = new StringCollection();
        collection.AddRange(HostPreferencesStore.Normalize(names));
        return collection;
    }

    /// <summary>
    /// A null collection is stored as an empty list.
    /// </summary>
    private static List<string> Store(StringCollection? collection) =>
        HostPreferencesStore.Normalize(collection?.Cast<string>() ?? []).ToList();
}
