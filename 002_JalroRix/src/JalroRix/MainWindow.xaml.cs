/*
 * Builds the host's window in code: a row of command fields, a status line, and two read-only JSON
 * panels side by side. Send turns the fields into a HostCommand, runs it through
 * GameEngine.ExecuteAsync and shows the reply in the left panel. Meanwhile, the engine's
 * StatePublished event keeps the right panel showing the latest state of each message type.
 * Loading the window initializes the engine and asks for its state. A "shutdown" reply or closing
 * the window stops the engine once before the window goes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalroRix.Engine;

namespace JalroRix;

/// <summary>
/// The host's window: a command line that reaches every engine command (command, value, flag,
/// indexes), the state each command returns with its status or error, and the live state the
/// engine publishes.
/// </summary>
internal sealed class MainWindow : Window
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly GameEngine _engine;
    private readonly TextBox _command = new() { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _value = new() { Width = 360, Margin = new Thickness(0, 0, 8, 0) };
    private readonly CheckBox _flag = new() { Content = "Flag", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _indexes = new() { Width = 100, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _send = new() { Content = "Send", IsDefault = true, Width = 90 };
    private readonly TextBlock _status = new() { FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBox _state = Output();
    private readonly TextBox _live = Output();
    /// <summary>
    /// Holds the latest serialized state for each MessageType; the right panel shows all of them
    /// joined by line breaks.
    /// </summary>
    private readonly Dictionary<string, string> _published = new();
    /// <summary>
    /// Set by StopEngineAsync and checked both there and in OnClosing, so the engine is shut down
    /// only once.
    /// </summary>
    private bool _stopped;

    internal MainWindow()
    {
        Title = "The Mystery Files";
        Width = 1200;
        Height = 800;
        Background = Brushes.White;

        StackPanel line = new() { Orientation = Orientation.Horizontal };
        line.Children.Add(Caption("Command"));
        line.Children.Add(_command);
        line.Children.Add(Caption("Value"));
        line.Children.Add(_value);
        line.Children.Add(_flag);
        line.Children.Add(Caption("Indexes"));
        line.Children.Add(_indexes);
        line.Children.Add(_send);

        Grid outputs = new();
        outputs.ColumnDefinitions.Add(new ColumnDefinition());
        outputs.ColumnDefinitions.Add(new ColumnDefinition());
        outputs.Children.Add(_state);
        Grid.SetColumn(_live, 1);
        outputs.Children.Add(_live);

        DockPanel layout = new() { Margin = new Thickness(12) };
        DockPanel.SetDock(line, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        layout.Children.Add(line);
        layout.Children.Add(_status);
        layout.Children.Add(outputs);
        Content = layout;

        _engine = new GameEngine(this);
        // The engine publishes its live state (and the music's, while a track is loaded) on its clock.
        _engine.StatePublished += state =>
        {
            // A later state with the same MessageType overwrites the earlier one, so the panel
            // never shows more than one entry per type.
            _published[state.MessageType] = JsonSerializer.Serialize(state, Json);
            _live.Text = string.Join(Environment.NewLine, _published.Values);
        };
        _send.Click += async (_, _) => await SendAsync();
        Loaded += async (_, _) =>
        {
            await _engine.InitializeAsync();
            await RunAsync(new HostCommand { Command = "request_state" });
        };
    }

    private async Task SendAsync()
    {
        var command = _command.Text.Trim();
        // A command that is empty or only whitespace does nothing.
        if (command.Length == 0) return;
        // The host confirms before the answer goes up on the audience display.
        if (command.Equals("show_answer", StringComparison.OrdinalIgnoreCase) &&
            new AnswerConfirmationWindow(this).ShowDialog() != true) return;
        // An empty Value box is sent as null, but text made only of spaces is sent as typed.
        await RunAsync(new HostCommand
        {
            Command = command,
            Value = _value.Text.Length == 0 ? null : _value.Text,
            Flag = _flag.IsChecked,
            // "0, 2" gives [0, 2]; a part that is not a number gives -1, which no list holds.
            Indexes = string.IsNullOrWhiteSpace(_indexes.Text) ? null : _indexes.Text
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => int.TryParse(part, out var index) ? index : -1).ToArray()
        });
    }

    /// <summary>
    /// Runs one command and shows its reply: the left panel gets the whole state as JSON, and the
    /// status line gets its error or status message.
    /// </summary>
    private async Task RunAsync(HostCommand command)
    {
        // Send stays disabled while the command runs, which also stops Enter (IsDefault) from
        // starting a second command at the same time.
        _send.IsEnabled = false;
        var state = await _engine.ExecuteAsync(command);
        _send.IsEnabled = true;
        _state.Text = JsonSerializer.Serialize(state, Json);
        _status.Text = state.ErrorMessage ?? state.StatusMessage ?? string.Empty;
        _status.Foreground = state.ErrorMessage is null ? Brushes.Black : Brushes.Firebrick;
        if (!string.IsNullOrEmpty(state.PrintablePath))
            Process.Start(new ProcessStartInfo(state.PrintablePath) { UseShellExecute = true });
        if (state.MessageType == "shutdown")
        {
            // The shutdown reply came from the exit that already ran, so exitRun is true and
            // StopEngineAsync only disposes the engine.
            await StopEngineAsync(exitRun: true);
            Close();
        }
    }

    /// <summary>Runs dashboard_exit once, unless it already ran, and disposes the engine.</summary>
    private async Task StopEngineAsync(bool exitRun)
    {
        if (_stopped) return;
        _stopped = true;
        if (!exitRun) await _engine.ExecuteAsync(new HostCommand { Command = "dashboard_exit" });
        await _engine.DisposeAsync();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // On the second pass, after StopEngineAsync has set _stopped, the close is allowed to go
        // ahead.
        if (_stopped) return;
        // The window closes once the engine has shut down.
        e.Cancel = true;
        // The host closed the window without a shutdown command, so dashboard_exit is sent before
        // the engine is disposed.
        await StopEngineAsync(exitRun: false);
        Close();
    }

    private static TextBlock Caption(string text) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// Both JSON panels share this setup: read-only, monospaced, and scrolling in both directions
    /// when the content overflows.
    /// </summary>
    private static TextBox Output() => new()
    {
        IsReadOnly = true,
        FontFamily = new FontFamily("Consolas"),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        Margin = new Thickness(0, 0, 8, 0)
    };
}
