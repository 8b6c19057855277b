/*
 * Holds the host's settings as one JSON-serialized object, with a process-wide store that loads it
 * once and writes it back. The first read of Current loads the preferences file under a lock, and
 * any read or parse error falls back to defaults. Callers change the shared instance and then call
 * Save, which writes a temporary file and moves it over the real one. Normalize cleans up name
 * lists such as teams or venues.
 */
using System.IO;
using System.Text.Json;

namespace JalroRix.Engine;

/// <summary>
/// System.Text.Json builds this through its parameterless constructor, so any property missing from
/// the file keeps the initializer default shown here.
/// </summary>
internal sealed class HostPreferences
{
    public string AuthorizationCode { get; set; } = string.Empty;
    public int QuestionLengthSeconds { get; set; } = 210;
    public int ScoreboardTeamsPerPage { get; set; } = 7;
    public bool ShowAnswerPercentages { get; set; } = true;
    public string QuestionMediaFade { get; set; } = QuestionFadePolicy.FadeStartAndEnd;
    public string MusicFolder { get; set; } = string.Empty;
    public int MusicVolume { get; set; } = 50;
    public bool RepeatQuestionMusic { get; set; } = true;
    public bool MusicUseSubfolders { get; set; }
    public bool RemoveWhenPlayed { get; set; }
    public string SlideshowFolder { get; set; } = string.Empty;
    public bool SlideshowLoop { get; set; }
    public int SlideshowIntervalSeconds { get; set; }
    public List<string> SlideshowPlaylist { get; set; } = [];
    public string AnteUpSlidePath { get; set; } = string.Empty;
    public List<string> TeamNames { get; set; } = [];
    public List<string> HostNames { get; set; } = [];
    public List<string> VenueNames { get; set; } = [];
    public List<string> RegionNames { get; set; } = [];
    public string SelectedHost { get; set; } = string.Empty;
    public string SelectedVenue { get; set; } = string.Empty;
    public string SelectedRegion { get; set; } = string.Empty;
    public string CurrentThemeSet { get; set; } = string.Empty;
    public string TextScreenText { get; set; } = string.Empty;
    /// <summary>
    /// Colors are eight-digit hex strings with alpha first, so the defaults are opaque white text
    /// on an opaque black background.
    /// </summary>
    public string TextForeground { get; set; } = "#FFFFFFFF";
    public string TextBackground { get; set; } = "#FF000000";
    public int TextFontSize { get; set; } = 40;
}

internal static class HostPreferencesStore
{
    /// <summary>
    /// One lock covers both the lazy load and Save, so a save never runs while the first load is
    /// still in progress.
    /// </summary>
    private static readonly object Sync = new();
    private static HostPreferences? _current;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    internal static HostPreferences Current
    {
        get
        {
            lock (Sync)
            {
                // After the first call every caller gets the same instance, so edits made anywhere
                // are what the next Save writes.
                return _current ??= LoadCore();
            }
        }
    }

    internal static void Save()
    {
        lock (Sync)
        {
            // Writing to a side file first means a failed write leaves the existing preferences
            // file untouched.
            string temporaryPath = AppPaths.PreferencesFile + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(Current, JsonOptions));
            File.Move(temporaryPath, AppPaths.PreferencesFile, true);
        }
    }

    /// <summary>
    /// Null input gives an empty array, and null entries count as empty; for example [" b", "A",
    /// "a", ""] becomes ["A", "b"], where the first spelling of a case-insensitive duplicate is
    /// kept.
    /// </summary>
    internal static string[] Normalize(IEnumerable<string> values)
    {
        return (values ?? [])
            .Select(static value => value?.Trim() ?? string.Empty)
            .Where(static value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static HostPreferences LoadCore()
    {
        try
        {
            if (File.Exists(AppPaths.PreferencesFile))
            {
                // A file holding the JSON literal null deserializes to null, which is replaced
                // with defaults.
                return JsonSerializer.Deserialize<HostPreferences>(
                    File.ReadAllText(AppPaths.PreferencesFile),
                    JsonOptions) ?? new HostPreferences();
            }
        }
        catch
        {
            // Preferences are not critical. Defaults are sufficient.
        }

        return new HostPreferences();
    }
}
