/*
 * Reads and writes the host names, the selected host and the current theme set directly on
 * HostPreferencesStore.Current, and saves the whole preferences after each change.
 */
namespace JalroRix.Engine;

/// <summary>The host names and the enabled case, kept in the host preferences.</summary>
internal static class PersistentHostSettings
{
    internal static string[] GetHostNames() => HostPreferencesStore.Normalize(HostPreferencesStore.Current.HostNames);

    internal static string GetSelectedHost() => HostPreferencesStore.Current.SelectedHost;

    internal static void SaveHosts(IEnumerable<string> hosts, string selectedHost)
    {
        // The names are normalized, but the selected host is stored exactly as given.
        HostPreferencesStore.Current.HostNames = HostPreferencesStore.Normalize(hosts).ToList();
        HostPreferencesStore.Current.SelectedHost = selectedHost;
        HostPreferencesStore.Save();
    }

    internal static void SaveCurrentThemeSet(string themeSet)
    {
        HostPreferencesStore.Current.CurrentThemeSet = themeSet;
        HostPreferencesStore.Save();
    }
}
