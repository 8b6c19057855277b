using JaldaTor;

namespace JalroRix;

/// <summary>What the engine needs of the audience display.</summary>
internal interface IAudienceClient : IAsyncDisposable
{
    /// <summary>False when there is no audience display to show anything on.</summary>
    bool IsAvailable { get; }

    /// <summary>Shows a message; returns whether the display took it.</summary>
    Task<bool> SendAsync(AudienceMessage message);

    Task BlankAsync();
}

/// <summary>Drives the audience window on the second screen.</summary>
internal sealed class AudienceClient : IAudienceClient
{
    private AudienceWindow? _window;

    /// <summary>
    /// Without a window of its own, the client opens one on the second screen, when Windows has
    /// one; with no second screen it stays unavailable.
    /// </summary>
    internal AudienceClient(AudienceWindow? window)
    {
        _window = window ?? (AudienceWindow.SecondScreenAvailable ? new AudienceWindow() : null);
        if (_window is null) return;
        _window.Closed += (_, _) => _window = null;
        _window.ShowOnSecondScreen();
    }

    public bool IsAvailable => _window is not null;

    public async Task<bool> SendAsync(AudienceMessage message)
    {
        var window = _window;
        if (window is null) return false;
        await window.Dispatcher.InvokeAsync(() => window.Render(message));
        return true;
    }

    public Task BlankAsync() => SendAsync(new AudienceMessage { Command = "blank" });

    public ValueTask DisposeAsync()
    {
        _window?.Close();
        return ValueTask.CompletedTask;
    }
}
