/*
 * Builds and shows modal prompts over an owner window. Ask assembles a small text-entry dialog in
 * code and returns the trimmed entry. Confirm wraps a Yes/No message box. Both calls block until
 * the user answers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalroRix;

/// <summary>The engine's questions to the host: a line of text, or Yes/No.</summary>
internal static class WpfPromptService
{
    /// <summary>Returns the text entered, or null when the host cancels.</summary>
    internal static string? Ask(Window owner, string title, string prompt, string defaultValue)
    {
        // The box starts filled with defaultValue. Its bottom margin keeps it clear of the button
        // row below.
        TextBox answer = new() { Text = defaultValue, FontSize = 16, Margin = new Thickness(0, 0, 0, 16) };
        // IsDefault lets Enter press OK from inside the text box.
        Button ok = new() { Content = "OK", IsDefault = true, Width = 96, Margin = new Thickness(0, 0, 8, 0) };
        Button cancel = new() { Content = "Cancel", IsCancel = true, Width = 96 };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        StackPanel layout = new() { Margin = new Thickness(20) };
        layout.Children.Add(new TextBlock { Text = prompt, FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        layout.Children.Add(answer);
        layout.Children.Add(buttons);

        // Width stays fixed at 420 while SizeToContent.Height lets the window grow for a prompt
        // that wraps onto several lines. With an Owner and CenterOwner, the dialog opens over the
        // calling window.
        Window dialog = new()
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.White,
            Content = layout
        };
        // Setting DialogResult closes the dialog; Cancel and Escape close it through IsCancel.
        ok.Click += (_, _) => dialog.DialogResult = true;
        // Focusing and selecting all once the content has rendered lets the user type straight
        // over the default value.
        dialog.ContentRendered += (_, _) => { answer.Focus(); answer.SelectAll(); };
        // ShowDialog returns true only when OK set DialogResult; Cancel, Escape or closing the
        // window give null. Trim turns "  Manor " into "Manor", and an entry of only spaces comes
        // back as an empty string, not null.
        return dialog.ShowDialog() == true ? answer.Text.Trim() : null;
    }

    /// <summary>
    /// Any answer other than Yes gives false.
    /// </summary>
    internal static bool Confirm(Window owner, string title, string message) =>
        MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
