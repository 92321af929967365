/*
 * Shows saved scans from ScanHistory in a read-only grid, newest first, with a search box that
 * filters rows by website. The constructor reads history once into _rows, adds five bound columns
 * through Column, then docks the search header above the grid. Filtering always starts from the
 * full _rows list, so clearing the box brings back every row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BrabeDor;

/// <summary>One saved scan, flattened for the grid.</summary>
public sealed record HistoryRow(string Website, DateTime Completed, string Grade, int Score, int Problems);

/// <summary>
/// Past scans in a sortable, resizable table - far better than browsing cards when looking back over
/// months of checks. Search by site, sort by clicking any column, widen the ones you care about.
/// </summary>
public sealed class HistoryWindow : Window
{
    private readonly DataGrid _grid;
    private readonly TextBox _search;
    private readonly List<HistoryRow> _rows;

    public HistoryWindow()
    {
        _grid   = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
        _search = new TextBox { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 10) };
        Title = "Scan history – Seldelio SiteSentry";
        Width = 700; Height = 480; MinWidth = 480; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Page");

        // Each HistoryEntry becomes a HistoryRow, and an entry saved without an issue list shows 0
        // problems.
        _rows = ScanHistory.All().OrderByDescending(e => e.Completed)
            .Select(e => new HistoryRow(e.Host, e.Completed, e.Grade, e.Score, e.Issues?.Count ?? 0)).ToList();

        // Each property name must match a HistoryRow property exactly, because the binding is by
        // string; Website takes the remaining width.
        Column("Website", "Website", new DataGridLength(1, DataGridLengthUnitType.Star));
        Column("Scanned", "Completed", DataGridLength.Auto, "d MMM yyyy HH:mm");
        Column("Grade", "Grade", DataGridLength.Auto);
        Column("Score", "Score", DataGridLength.Auto);
        Column("Problems", "Problems", DataGridLength.Auto);
        _grid.ItemsSource = _rows;

        // Each keystroke replaces ItemsSource with a newly filtered list; text that is only spaces
        // trims to empty, which Contains matches on every row.
        _search.TextChanged += (_, _) => _grid.ItemsSource = _rows
            .Where(r => r.Website.Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

        var panel = new DockPanel { Margin = new Thickness(16) };
        var head = new StackPanel();
        // This label is chosen once and is not updated by searching.
        head.Children.Add(new TextBlock { Text = _rows.Count == 0 ? "No scans saved yet." : "Search by website:" });
        head.Children.Add(_search);
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        panel.Children.Add(_grid);
        Content = panel;
    }

    private void Column(string header, string property, DataGridLength width, string? format = null)
    {
        var binding = new Binding(property);
        if (format is not null) binding.StringFormat = format;
        _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = binding, Width = width });
    }
}
