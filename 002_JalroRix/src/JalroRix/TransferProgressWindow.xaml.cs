using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalroRix.Engine;

namespace JalroRix;

/// <summary>
/// A modal window that shows a transfer's progress while it runs, with a Cancel button.
/// </summary>
internal sealed class TransferProgressWindow : Window
{
    private readonly ProgressBar _bar = new() { Height = 22, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock _status = new() { FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _detail = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 16) };
    private readonly CancellationTokenSource _cancel = new();
    private bool _finished;

    private TransferProgressWindow(Window owner, string title)
    {
        Title = title;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        Background = Brushes.White;

        Button cancel = new() { Content = "Cancel", IsCancel = true, Width = 110, HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => { _cancel.Cancel(); cancel.IsEnabled = false; };
        StackPanel layout = new() { Margin = new Thickness(20) };
        layout.Children.Add(_status);
        layout.Children.Add(_bar);
        layout.Children.Add(_detail);
        layout.Children.Add(cancel);
        Content = layout;
    }

    /// <summary>
    /// Runs the work with this window open and hands back its result or its exception. After
    /// Cancel (or closing the window) the caller gets OperationCanceledException.
    /// </summary>
    internal static async Task<T> RunAsync<T>(
        Window owner,
        string title,
        Func<IProgress<TransferProgress>, CancellationToken, Task<T>> work)
    {
        var window = new TransferProgressWindow(owner, title);
        // Progress<T> reports on this (the window's) thread.
        var progress = new Progress<TransferProgress>(report =>
        {
            window._bar.Value = report.Percent;
            window._status.Text = report.Status;
            window._detail.Text = report.Detail;
        });
        var task = work(progress, window._cancel.Token);
        _ = task.ContinueWith(_ => { window._finished = true; window.Close(); },
            TaskScheduler.FromCurrentSynchronizationContext());
        if (!task.IsCompleted) window.ShowDialog();
        try
        {
            var result = await task;
            window._cancel.Token.ThrowIfCancellationRequested();
            return result;
        }
        catch (Exception) when (window._cancel.IsCancellationRequested)
        {
            throw new OperationCanceledException(window._cancel.Token);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The window stays until the work has stopped; closing it asks the work to cancel.
        if (!_finished)
        {
            e.Cancel = true;
            _cancel.Cancel();
        }
        base.OnClosing(e);
    }
}
