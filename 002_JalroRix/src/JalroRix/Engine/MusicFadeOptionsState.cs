using System.IO;
using System.Text.Json;

namespace JalroRix.Engine;

/// <summary>How music and question audio fade, kept in a file under Root.</summary>
internal sealed class MusicFadeOptionsState
{
    public int FadeInSeconds { get; set; } = 2;
    public bool FadeInFromPause { get; set; } = true;
    public bool FadeInOnStart { get; set; } = true;
    public int FadeOutSeconds { get; set; } = 2;
    public bool FadeOutEnabled { get; set; } = true;

    private static string FilePath => Path.Combine(AppPaths.Root, "music-fade.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    internal static MusicFadeOptionsState LoadCurrent()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<MusicFadeOptionsState>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (JsonException)
        {
        }
        return new MusicFadeOptionsState();
    }

    internal void SaveCurrent() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
}
