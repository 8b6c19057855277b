namespace JalroRix.Engine;

/// <summary>The event the host chose in Save Event; it is kept only while the program runs.</summary>
internal static class EventSelection
{
    internal static string? SelectedEvent;
}
