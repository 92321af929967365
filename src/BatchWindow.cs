/*
 * Builds a window where the user lists websites, confirms permission to test them and scans them
 * one at a time with a single shared Scanner, adding one grid row per website. Editing the list
 * clears the consent box, and Update keeps Scan all disabled until consent is ticked, the list is
 * not blank and no run is active. While a run is active, RunAsync holds its
 * CancellationTokenSource in _cancel and locks the inputs; Cancel or closing the window cancels
 * it. Ignorable findings with hidden titles are removed before each result goes to ScanHistory,
 * and the finished rows can be exported by SaveCsv.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace BrabeDor;

/// <summary>
/// Scans a handful of websites one after another and shows the results side by side,
/// so several websites can be compared at a glance. Only a website's owner should use it.
/// </summary>
public sealed class BatchWindow : Window
{
    /// <summary>
    /// Caps the list: the constructor pre-fills at most this many favourites, and RunAsync refuses
    /// a longer list.
    /// </summary>
    private const int MaxSites = 10;

    private readonly TextBox _sites;
    private readonly CheckBox _consent;
    private readonly CheckBox _files;
    private readonly Button _start;
    private readonly Button _cancelButton;
    private readonly Button _save;
    private readonly TextBlock _status;
    /// <summary>
    /// The grid's ItemsSource; each column binds a path equal to its header, so BatchRow must
    /// expose properties with exactly those names.
    /// </summary>
    private readonly ObservableCollection<BatchRow> _rows = [];
    private readonly List<string> _ignored;

    /// <summary>
    /// Set only while a run is in progress; RunAsync and Update use it as the busy flag.
    /// </summary>
    private CancellationTokenSource? _cancel;

    public BatchWindow(IEnumerable<string> favourites, IEnumerable<string> ignoredTitles)
    {
        Title = "Scan several websites – Seldelio SiteSentry";
        Width = 760;
        Height = 560;
        MinWidth = 560;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Page");
        _ignored = ignoredTitles.ToList();

        _sites = new TextBox { AcceptsReturn = true, Height = 100, Padding = new Thickness(8), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _sites.Text = string.Join(Environment.NewLine, favourites.Take(MaxSites));
        // Subscribed after the initial fill, so the pre-filled favourites do not fire it; the
        // lambda reads _consent only when it fires, after the constructor has assigned it, and any
        // edit unticks consent so a changed list must be confirmed again.
        _sites.TextChanged += (_, _) => { _consent.IsChecked = false; Update(); };

        _consent = new CheckBox
        {
            Content = "I own every website listed, or I have permission to test it.",
            Margin = new Thickness(0, 10, 0, 0),
            FontWeight = FontWeights.SemiBold
        };
        _consent.Click += (_, _) => Update();

        _files = new CheckBox { Content = "Also look for commonly exposed files (slower)", Margin = new Thickness(0, 6, 0, 0) };

        _start = new Button { Content = "Scan all", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        _start.Click += async (_, _) => await RunAsync();

        _cancelButton = new Button { Content = "Cancel", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        _cancelButton.Click += (_, _) => _cancel?.Cancel();

        _save = new Button { Content = "Save comparison (CSV)", IsEnabled = false };
        _save.Click += (_, _) => SaveCsv();

        _status = new TextBlock { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
        // Closing the window cancels a running scan, so the loop stops rather than carrying on
        // with no window.
        Closed += (_, _) => _cancel?.Cancel();

        var results = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = _rows };
        foreach (string header in new[] { "Website", "Grade", "Score", "High", "Medium", "Low", "Status" })
        {
            // Status gets star width to take the remaining room, while the other columns size to
            // their content.
            results.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(header),
                Width = header == "Status" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto
            });
        }

        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(_start);
        buttons.Children.Add(_cancelButton);
        buttons.Children.Add(_save);

        var form = new StackPanel();
        form.Children.Add(new TextBlock
        {
            Text = $"One website per line, {MaxSites} at most. Your pinned websites are filled in for you.",
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        });
        form.Children.Add(_sites);
        form.Children.Add(_consent);
        form.Children.Add(_files);
        form.Children.Add(buttons);
        form.Children.Add(_status);

        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(form, Dock.Top);
        layout.Children.Add(form);
        layout.Children.Add(results);
        Content = layout;
    }

    /// <summary>The websites to scan: one per line, blank lines and duplicates ignored.</summary>
    private List<string> Lines() => _sites.Text
        .Split('\n')
        .Select(line => line.Trim())
        .Where(line => line.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Enabled only when idle, consent is ticked and at least one non-blank line remains; a box
    /// holding only blank lines leaves it disabled.
    /// </summary>
    private void Update() => _start.IsEnabled = _cancel == null && _consent.IsChecked == true && Lines().Count > 0;

    private async Task RunAsync()
    {
        // Guards against starting a second run while one is active and rechecks consent at the
        // moment of the click.
        if (_cancel != null || _consent.IsChecked != true)
        {
            return;
        }

        // Lines trims each line, so the carriage return left by splitting Windows line breaks on
        // '\n' is removed too.
        var lines = Lines();
        // Counted after case-insensitive duplicates are dropped, so 12 lines containing 3 repeats
        // pass as 9.
        if (lines.Count > MaxSites)
        {
            _status.Text = $"Please list {MaxSites} websites at most.";
            return;
        }

        // Both are disposed when RunAsync returns; _cancel is reset to null before then.
        using var cancel = new CancellationTokenSource();
        using var scanner = new Scanner(null);
        _cancel = cancel;
        _rows.Clear();
        // Inputs stay locked for the whole run; the Update call below then disables Scan all
        // because _cancel is now set.
        _sites.IsEnabled = _consent.IsEnabled = _files.IsEnabled = _save.IsEnabled = false;
        _cancelButton.IsEnabled = true;
        Update();

        bool checkFiles = _files.IsChecked == true;
        var hidden = new HashSet<string>(_ignored, StringComparer.OrdinalIgnoreCase);
        string finished = "All scans finished. Select a column heading to sort.";

        try
        {
            for (int i = 0; i < lines.Count; i++)
            {
                // A 2-second pause between consecutive scans, none before the first; it waits on
                // the token, so Cancel also ends the pause, and the resulting
                // OperationCanceledException reaches the outer handler.
                if (i > 0)
                {
                    await Task.Delay(2000, cancel.Token);
                }

                string line = lines[i];
                _status.Text = $"Scanning {i + 1} of {lines.Count}: {line}";
                try
                {
                    var target = Scanner.ParseTarget(line);
                    var result = await scanner.ScanAsync(target, checkFiles, false, new Progress<(int, string)>(), cancel.Token);
                    // RemoveAll returns how many findings it dropped, and that count is added to
                    // IgnoredCount before the result is stored; only findings marked CanIgnore are
                    // dropped.
                    result.IgnoredCount += result.Findings.RemoveAll(f => f.CanIgnore && hidden.Contains(f.Title));
                    ScanHistory.Add(result);
                    _rows.Add(new BatchRow(
                        result.Target, result.Grade,
                        result.PageChecked ? result.Score.ToString() : "–",
                        result.Count(Severity.High).ToString(),
                        result.Count(Severity.Medium).ToString(),
                        result.Count(Severity.Low).ToString(),
                        result.PageChecked ? result.Verdict : "Page could not be read"));
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // Rethrown only when this run was cancelled, so the outer handler ends the
                    // whole loop; any other cancellation falls through to the handler below and
                    // becomes a row.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure for one website, including a line that does not parse as a target,
                    // is recorded with its message, and the loop moves on to the next website.
                    _rows.Add(new BatchRow(line, "–", "–", "–", "–", "–", ex.Message));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rows already finished before cancelling stay in the grid and can still be saved.
            finished = "Cancelled.";
        }

        _cancel = null;
        _sites.IsEnabled = _consent.IsEnabled = _files.IsEnabled = true;
        _cancelButton.IsEnabled = false;
        _save.IsEnabled = _rows.Count > 0;
        _status.Text = finished;
        Update();
    }

    private void SaveCsv()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV spreadsheet (*.csv)|*.csv",
            FileName = $"BrabeDor-comparison-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var builder = new StringBuilder();
        // The header mirrors the grid columns; rows use CRLF line ends.
        builder.Append("Website,Grade,Score,High,Medium,Low,Status\r\n");
        foreach (var row in _rows)
        {
            builder.Append(string.Join(",", new[] { row.Website, row.Grade, row.Score, row.High, row.Medium, row.Low, row.Status }.Select(Cell))).Append("\r\n");
        }

        try
        {
            // UTF8Encoding(true) writes a byte order mark, so spreadsheet programs can recognise
            // the encoding of characters such as the dash placeholder.
            System.IO.File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            _status.Text = "Comparison saved.";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here; any other exception propagates.
            MessageBox.Show(this, ex.Message, "Could not save the comparison", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string Cell(string value)
    {
        // A value starting with =, +, - or @ gets a leading apostrophe so spreadsheet programs
        // show it as text, not as a formula; for example -5 becomes '-5.
        if (value.Length > 0 && "=+-@".IndexOf(value[0]) >= 0)
        {
            value = "'" + value;
        }

        // Every cell is quoted and inner quotes are doubled, so a"b is written as "a""b" and
        // embedded commas stay inside one cell.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
