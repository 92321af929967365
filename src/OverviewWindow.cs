/*
 * Builds a window from the rows `ScanHistory.Recent(100)` returns. Each entry becomes an
 * `OverviewRow` holding its age in days and a reminder, and the rows are sorted lowest score
 * first. A read-only grid shows them through bindings by property name, and a summary line above
 * gives the count, the rounded average and how many rows are due. Double-clicking a row stores its
 * website in `SelectedHost` and closes the window, so the caller reads `SelectedHost` after the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrabeDor;

/// <summary>One line of the website overview: a saved scan with its age and reminder text.</summary>
public record OverviewRow(string Website, string Grade, int Score, DateTime LastScanned, int DaysAgo, string Due);

// Every website you have ever scanned, on one screen, worst score first.
public sealed class OverviewWindow : Window
{
    const int DueAfterDays = 30; // How long before a website counts as due for a new scan.
    /// <summary>
    /// Stays null unless the window was closed by double-clicking a row.
    /// </summary>
    public string? SelectedHost { get; private set; }

    public OverviewWindow()
    {
        Title = "Website overview – Seldelio SiteSentry";
        Width = 720; Height = 460; MinWidth = 500; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Page");

        // Age compares calendar dates only, so a scan done late yesterday counts as 1 day.
        // `Math.Max` turns a future completion date into 0. A row is due from 30 days on, so 30
        // days is due and 29 is not.
        var rows = ScanHistory.Recent(100)
            .Select(e => { var days = Math.Max(0, (DateTime.Today - e.Completed.Date).Days);
                return new OverviewRow(e.Host, e.Grade, e.Score, e.Completed, days, days >= DueAfterDays ? "Due a new scan" : ""); })
            .OrderBy(r => r.Score).ToList();

        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = rows };
        // Bindings find properties by name at runtime, so each property string must match an
        // `OverviewRow` member exactly or that column shows nothing.
        void Col(string header, string property, string? format = null)
        {
            var binding = new System.Windows.Data.Binding(property); if (format is not null) binding.StringFormat = format;
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = binding });
        }
        Col("Website", "Website"); Col("Grade", "Grade"); Col("Score", "Score");
        Col("Last scanned", "LastScanned", "d MMM yyyy"); Col("Days ago", "DaysAgo");
        Col("Reminder", "Due");

        // `ContainerFromElement` walks up from the clicked element to its row. Clicks on the
        // header or empty space find no `OverviewRow` and do nothing.
        grid.MouseDoubleClick += (_, e) => { if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(grid, d) is DataGridRow { Item: OverviewRow r }) { SelectedHost = r.Website; Close(); } };

        // The empty check is needed because `Average` throws on an empty sequence. For example,
        // scores 70 and 85 average 77.5, and `Math.Round`'s default to-even rounding gives 78.
        int avg = rows.Count == 0 ? 0 : (int)Math.Round(rows.Average(r => r.Score));
        var summary = new TextBlock
        {
            Text = rows.Count == 0 ? "No scans saved yet."
                : $"{rows.Count} website(s) · average score {avg}/100 · {rows.Count(r => r.DaysAgo >= DueAfterDays)} due a new scan. Lowest scores first. Double-click one to put it in the address box.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        };
        var panel = new DockPanel { Margin = new Thickness(16) };
        // The summary is docked to the top, and the grid, added last, fills the remaining space.
        DockPanel.SetDock(summary, Dock.Top);
        panel.Children.Add(summary);
        panel.Children.Add(grid);
        Content = panel;
    }
}
