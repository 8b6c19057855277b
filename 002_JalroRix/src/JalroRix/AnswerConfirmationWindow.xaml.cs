/*
 * Builds a modal Yes/No dialog, entirely in code, that is centred on its owner and asks whether to
 * reveal the answer. The constructor lays out a two-row grid with the prompt above two fixed-width
 * buttons. Each button's Click handler sets DialogResult, which closes a window shown with
 * ShowDialog and returns true or false. YesButton and NoButton stay exposed so callers can reach
 * them after construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalroRix;

internal sealed class AnswerConfirmationWindow : Window
{
    internal Button YesButton { get; }
    internal Button NoButton { get; }

    internal AnswerConfirmationWindow(Window owner)
    {
        Title = "Show Answer";
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 530;
        // Width is fixed while height follows the content, so a wrapped prompt grows the window
        // downward.
        SizeToContent = SizeToContent.Height;
        Background = Brushes.White;
        Foreground = Brushes.Black;

        Grid layout = new()
        {
            Margin = new Thickness(24),
            Background = Brushes.White
        };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock prompt = new()
        {
            Text = "Are you sure you want to show the answer?",
            FontSize = 19,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 24)
        };
        layout.Children.Add(prompt);

        YesButton = CreateChoice("Yes", "GreenScoreButton");
        // Enter presses Yes and Escape presses No, so the dialog can be answered from the keyboard
        // alone.
        YesButton.IsDefault = true;
        YesButton.Click += (_, _) => DialogResult = true;

        NoButton = CreateChoice("No", "RedScoreButton");
        NoButton.IsCancel = true;
        NoButton.Click += (_, _) => DialogResult = false;

        Grid buttonGrid = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Both columns are 148 wide, so the two buttons match in size whatever their labels, and
        // the outer grid centres the pair.
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(148) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(148) });
        buttonGrid.Children.Add(YesButton);
        Grid.SetColumn(NoButton, 1);
        buttonGrid.Children.Add(NoButton);
        Grid.SetRow(buttonGrid, 1);
        layout.Children.Add(buttonGrid);

        Content = layout;

        // Give the Yes button keyboard focus, again once the window has rendered.
        FocusManager.SetFocusedElement(this, YesButton);
        ContentRendered += (_, _) => YesButton.Focus();
    }

    /// <summary>
    /// FindResource searches upward and then the application resources, and a missing key throws,
    /// so both style names must be defined where this window can reach them. The 6-unit left margin
    /// separates the buttons inside their columns.
    /// </summary>
    private Button CreateChoice(string text, string style)
    {
        return new Button
        {
            Content = text,
            Style = (Style)FindResource(style),
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Height = 48,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }
}
