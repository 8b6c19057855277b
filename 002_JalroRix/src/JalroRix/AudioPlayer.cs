using System.Windows.Media;
using System.Windows.Threading;

namespace JalroRix;

/// <summary>
/// One track at a time over WPF's MediaPlayer, with fades in and out over a number of seconds.
/// Volume runs from 0 to 100.
/// </summary>
internal sealed class AudioPlayer : IDisposable
{
    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _fadeClock = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private string? _path;
    private int _volume = 100;
    private double _fadeFrom;
    private double _fadeTo;
    private DateTime _fadeStart;
    private TimeSpan _fadeLength;
    private Action? _afterFade;

    internal AudioPlayer()
    {
        _player.MediaEnded += (_, _) => { IsPlaying = false; HasEnded = true; };
        _fadeClock.Tick += (_, _) => FadeStep();
    }

    internal int Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0, 100);
            if (!_fadeClock.IsEnabled) _player.Volume = _volume / 100.0;
        }
    }

    internal bool HasMedia => _path is not null;
    internal bool IsPlaying { get; private set; }
    internal bool IsPaused { get; private set; }
    internal bool HasEnded { get; private set; }
    internal double PositionSeconds => HasMedia ? _player.Position.TotalSeconds : 0;
    internal double DurationSeconds => HasMedia && _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0;
    internal double Progress => DurationSeconds > 0 ? Math.Clamp(PositionSeconds / DurationSeconds, 0, 1) : 0;

    /// <summary>
    /// Loads a track; null leaves the player empty. Loading the track already loaded keeps its
    /// place, so a paused track resumes.
    /// </summary>
    internal void Load(string? path)
    {
        if (path is not null && string.Equals(path, _path, StringComparison.OrdinalIgnoreCase)) return;
        Stop();
        _path = path;
        if (path is null) _player.Close();
        else _player.Open(new Uri(path, UriKind.Absolute));
    }

    /// <summary>Plays from the start when asked or when the track had ended, else from where it is.</summary>
    internal void Play(bool fromStart, int fadeSeconds)
    {
        if (!HasMedia) return;
        FinishFade();
        if (fromStart || HasEnded) _player.Position = TimeSpan.Zero;
        IsPlaying = true; IsPaused = false; HasEnded = false;
        _player.Volume = fadeSeconds > 0 ? 0 : _volume / 100.0;
        _player.Play();
        Fade(_volume / 100.0, fadeSeconds, null);
    }

    internal void Pause(int fadeSeconds)
    {
        if (!IsPlaying) return;
        IsPlaying = false; IsPaused = true;
        Fade(0, fadeSeconds, _player.Pause);
    }

    internal void Stop(int fadeSeconds = 0)
    {
        var wasPlaying = IsPlaying;
        IsPlaying = false; IsPaused = false; HasEnded = false;
        if (wasPlaying) Fade(0, fadeSeconds, _player.Stop);
        else { FinishFade(); _player.Stop(); }
    }

    /// <summary>Moves to a share of the track, from 0 to 1.</summary>
    internal void Seek(double fraction)
    {
        if (DurationSeconds > 0) _player.Position = TimeSpan.FromSeconds(DurationSeconds * Math.Clamp(fraction, 0, 1));
    }

    public void Dispose()
    {
        _fadeClock.Stop();
        _player.Close();
    }

    private void Fade(double to, int seconds, Action? then)
    {
        FinishFade();
        if (seconds <= 0)
        {
            then?.Invoke();
            _player.Volume = _volume / 100.0;
            return;
        }
        _fadeFrom = _player.Volume; _fadeTo = to;
        _fadeStart = DateTime.UtcNow; _fadeLength = TimeSpan.FromSeconds(seconds);
        _afterFade = then;
        _fadeClock.Start();
    }

    private void FadeStep()
    {
        var share = Math.Min(1, (DateTime.UtcNow - _fadeStart) / _fadeLength);
        _player.Volume = _fadeFrom + (_fadeTo - _fadeFrom) * share;
        if (share >= 1) FinishFade();
    }

    /// <summary>Ends a fade under way at once, doing what was to follow it.</summary>
    private void FinishFade()
    {
        if (!_fadeClock.IsEnabled) return;
        _fadeClock.Stop();
        var then = _afterFade;
        _afterFade = null;
        then?.Invoke();
        _player.Volume = _volume / 100.0;
    }
}
