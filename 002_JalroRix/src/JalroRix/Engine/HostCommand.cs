namespace JalroRix.Engine;

/// <summary>One host command for GameEngine.ExecuteAsync; Value, Flag and Indexes are optional.</summary>
internal sealed class HostCommand
{
    public string Command { get; set; } = string.Empty;
    public string? Value { get; set; }
    public bool? Flag { get; set; }
    public int[]? Indexes { get; set; }
}
