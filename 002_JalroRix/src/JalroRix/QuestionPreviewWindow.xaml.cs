using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalroRix.Engine;

namespace JalroRix;

/// <summary>A grid of the active game's questions, one row each, for the host to read.</summary>
internal sealed class QuestionPreviewWindow : Window
{
    internal QuestionPreviewWindow(Window owner, IReadOnlyList<QuestionPreviewRow> rows)
    {
        Title = $"Question Preview ({rows.Count})";
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 1200;
        Height = 700;
        Background = Brushes.White;
        // Each property of a preview row becomes a column.
        Content = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = true,
            IsReadOnly = true,
            CanUserAddRows = false,
            Margin = new Thickness(8)
        };
    }
}
