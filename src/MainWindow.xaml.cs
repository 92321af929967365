/*
 * Runs one website scan at a time from this window and handles everything done with its result.
 * Scan_Click parses the address and stores a cancellation source in _cancel. It awaits the shared
 * scanner with a progress callback, then removes ignored findings, compares with the previous
 * history entry, shows the result and adds it to history. A non-null _cancel marks a running scan
 * and blocks drops, restores, new scans, recent entries and the scan button; a non-null _result
 * enables the report, copy and export commands. Settings and the library of favourites and
 * per-host notes are loaded as fields, edited in memory and saved at set points, and RefreshList
 * rebuilds the findings list that several commands read back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrabeDor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shown when no graded result is on screen: after NewScan, while a scan runs, and for a scan
    /// whose page could not be read.
    /// </summary>
    private const string DefaultTitle = "Seldelio SiteSentry – Website Security Scanner";
    /// <summary>
    /// A single scanner serves every scan this window starts; OnClosed disposes it after cancelling
    /// any scan still running.
    /// </summary>
    private readonly Scanner _scanner = new Scanner(null);
    /// <summary>
    /// Loaded as a field, so it exists before the constructor runs; it holds the pinned hosts in
    /// Favourites and the per-host notes in Notes.
    /// </summary>
    private readonly UserLibrary _library = LibraryStore.Load();
    /// <summary>
    /// Non-null exactly while a scan runs. Scan_Click sets it and clears it again before
    /// SetBusy(false), and the drop, restore, new-scan, recent-entry and keyboard handlers all
    /// check it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// The scan on screen, with ignored findings already removed. It is null before the first scan,
    /// during a scan and after NewScan, and every report and copy command returns early while it is
    /// null.
    /// </summary>
    private ScanResult? _result;
    /// <summary>
    /// The history entry that came before the shown scan. Its Issues set drives the "new since last
    /// scan" chip and filter.
    /// </summary>
    private HistoryEntry? _previous;
    /// <summary>
    /// Null means no severity chip is active. When set, RefreshList shows only that severity and
    /// disregards the passed and info check boxes.
    /// </summary>
    private Severity? _severityFilter;
    private bool _newOnly;
    /// <summary>
    /// Whether the side column currently sits inside MainStack. UpdateLayoutForWidth rearranges the
    /// layout only when this value flips.
    /// </summary>
    private bool _narrow;
    /// <summary>
    /// After SetZoom this always lies between 0.8 and 1.5 and is rounded to one decimal.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>
    /// Set after a backup has been restored, so that OnClosed does not write the in-memory settings
    /// over the restored files.
    /// </summary>
    private bool _restored;
    /// <summary>
    /// The last report or PDF path written while the window has been open. It is not persisted, so
    /// it is lost between runs.
    /// </summary>
    private string? _lastSaved;
    /// <summary>
    /// Loaded as a field. CaptureSettings copies the check box states and zoom into it, and callers
    /// then save it.
    /// </summary>
    private readonly AppSettings _settings = SettingsStore.Load();
    /// <summary>
    /// The window state before full screen was entered. Leaving full screen restores it, and
    /// OnClosed uses it to record Maximised.
    /// </summary>
    private WindowState _beforeFullScreen = WindowState.Normal;
    /// <summary>
    /// The host that the text in NoteBox belongs to; null means there is no note to keep. SaveNote
    /// writes to this host, so it must run before this field changes or the text would be stored
    /// under the wrong site.
    /// </summary>
    private string? _noteHost;

    public MainWindow()
    {
        // Must run first, since every named control used below is created by it.
        InitializeComponent();
        VersionText.Text = "Website Security Scanner · v" + AppInfo.Version;

        FilesBox.IsChecked = _settings.CheckFiles;
        EmailBox.IsChecked = _settings.CheckEmail;
        InfoBox.IsChecked = _settings.ShowInfo;
        PassedBox.IsChecked = _settings.ShowPassed;
        GroupCheck.IsChecked = _settings.GroupByCategory;
        // A saved size is applied only when it is at least the minimum and fits the work area. For
        // example, a saved width of 2000 on a 1920-wide work area is ignored and the XAML size
        // kept.
        if (_settings.WindowWidth >= MinWidth && _settings.WindowHeight >= MinHeight &&
            _settings.WindowWidth <= SystemParameters.WorkArea.Width &&
            _settings.WindowHeight <= SystemParameters.WorkArea.Height)
        {
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;
        }
        if (_settings.Maximised)
        {
            WindowState = WindowState.Maximized;
        }
        // SetZoom sanitises the stored value, so an out-of-range or non-finite zoom in the
        // settings still yields a valid scale.
        SetZoom(_settings.Zoom);

        // Created here so that the progress callback and SetBusy have a taskbar item to update;
        // both still check it for null.
        TaskbarItemInfo = new TaskbarItemInfo();
        RefreshRecent();
        RefreshIgnored();
        RefreshFavourites();
        SoundBox.IsChecked = _settings.PlaySound;
        TopmostBox.IsChecked = _settings.AlwaysOnTop;
        // Set directly because Topmost_Click only runs when the user clicks the box.
        Topmost = _settings.AlwaysOnTop;
        UrlBox.Focus();
    }

    protected override void OnPreviewDragOver(DragEventArgs e)
    {
        base.OnPreviewDragOver(e);
        // The drag is claimed only when DroppedAddress finds a host; any other data is left to the
        // default handling.
        if (DroppedAddress(e) is null)
        {
            return;
        }
        // Copy is preferred when the source allows it; otherwise Link is reported.
        e.Effects = e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : DragDropEffects.Link;
        e.Handled = true;
    }

    protected override void OnPreviewDrop(DragEventArgs e)
    {
        base.OnPreviewDrop(e);
        // Setting UrlBox.Text raises Url_Changed, which unticks the permission box, so a dropped
        // address never starts a scan by itself.
        var address = DroppedAddress(e);
        if (address is null)
        {
            return;
        }
        e.Handled = true;
        UrlBox.Text = address;
        UrlBox.Focus();
        // Puts the caret after the inserted host so the user can keep typing.
        UrlBox.CaretIndex = address.Length;
        StatusText.Text = "Address added. Tick the permission box to scan it.";
    }

    /// <summary>
    /// The hostname inside a dropped web address, or null when the data is anything else. Only the
    /// text format is read, and nothing is accepted while a scan runs or when the drop lands on the notes.
    /// </summary>
    private string? DroppedAddress(DragEventArgs e)
    {
        // A drop onto NoteBox is left alone so that it keeps normal text-box behaviour.
        if (_cancel is not null || ReferenceEquals(e.Source, NoteBox))
        {
            return null;
        }
        return e.Data.GetData(DataFormats.UnicodeText) is string text &&
               Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) &&
               uri.Scheme is "http" or "https"
            ? uri.Host
            : null;
    }

    private void RefreshFavourites()
    {
        // ToList hands the control a new list on each refresh, so it sees a changed source even
        // though Favourites is the same object.
        FavouritesList.ItemsSource = _library.Favourites.ToList();
        FavouritesCard.Visibility = _library.Favourites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdatePinButton(string host)
    {
        // Matching is case-insensitive, like the removal in Pin_Click.
        PinButton.Content = _library.Favourites.Contains(host, StringComparer.OrdinalIgnoreCase)
            ? "Unpin website" : "Pin website";
    }

    /// <summary>
    /// Toggles the shown host in the favourites. RemoveAll drops every case variant; if nothing was
    /// removed, the host is added. The library is then saved and the card and button redrawn.
    /// </summary>
    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        var host = _result.Target;
        // True when the host was pinned before the click, which decides both whether it is added
        // and which status message is shown.
        var pinned = _library.Favourites.RemoveAll(h => h.Equals(host, StringComparison.OrdinalIgnoreCase)) > 0;
        if (!pinned)
        {
            _library.Favourites.Add(host);
        }
        var saved = LibraryStore.Save(_library);
        RefreshFavourites();
        UpdatePinButton(host);
        // A failed save takes priority in the message, although the in-memory change stays in
        // effect.
        StatusText.Text = !saved
            ? "The change could not be saved."
            : pinned ? "Unpinned " + host + "." : "Pinned " + host + ".";
    }

    private void Note_LostFocus(object sender, RoutedEventArgs e) => SaveNote();

    /// <summary>
    /// Stores the trimmed note text for _noteHost, but only when it differs from what is already
    /// stored. Empty text removes the entry instead of storing an empty note. A failed save is
    /// reported in the status bar, not thrown.
    /// </summary>
    private void SaveNote()
    {
        if (_noteHost is null)
        {
            return;
        }
        var note = NoteBox.Text.Trim();
        // A missing entry counts as empty, so leaving an untouched empty note box causes no save.
        var existing = _library.Notes.TryGetValue(_noteHost, out var current) ? current : "";
        if (note == existing)
        {
            return;
        }
        if (note.Length == 0)
        {
            _library.Notes.Remove(_noteHost);
        }
        else
        {
            _library.Notes[_noteHost] = note;
        }
        if (!LibraryStore.Save(_library))
        {
            StatusText.Text = "Your note could not be saved.";
        }
    }

    private void Batch_Click(object sender, RoutedEventArgs e)
    {
        // The batch dialog gets the favourites and the ignored titles. The recent list is rebuilt
        // after it closes to pick up any history change made while it was open.
        var window = new BatchWindow(_library.Favourites, _settings.IgnoredFindings) { Owner = this, Topmost = Topmost };
        window.ShowDialog();
        RefreshRecent();
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // Each dialog copies the window's Topmost, so it stacks the same way as its owner.
        var window = new HistoryWindow { Owner = this, Topmost = Topmost };
        window.ShowDialog();
    }

    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        // Shows this site's record specifically rather than whichever site was scanned last.
        if (_result is not null)
        {
            new ChartWindow(_result.Target) { Owner = this, Topmost = Topmost }.ShowDialog();
        }
    }

    private void Schedule_Click(object sender, RoutedEventArgs e)
    {
        // Uses the shown scan's host when there is one, otherwise the trimmed address box text,
        // which may be empty.
        new ScheduleWindow(_result?.Target ?? UrlBox.Text.Trim()) { Owner = this, Topmost = Topmost }.ShowDialog();
    }

    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        // Only scans whose page was read can be compared; for others the dialog is never opened.
        if (!_result.PageChecked)
        {
            StatusText.Text = "This scan is incomplete, so it cannot be compared.";
            return;
        }
        var dialog = new OpenFileDialog
        {
            Filter = "SiteSentry JSON report (*.json)|*.json",
            InitialDirectory = Directory.Exists(_settings.LastSaveFolder) ? _settings.LastSaveFolder : ""
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // ReportCompare builds the summary text from this result and the chosen file, and it is
        // shown as is.
        var summary = ReportCompare.Describe(_result, dialog.FileName);
        MessageBox.Show(this, summary, "Comparison", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>The findings currently listed, in the order they are listed.</summary>
    private List<Finding> ShownFindings() => (FindingsList.ItemsSource as IEnumerable<Finding>)?.ToList() ?? [];

    private void CopyShown_Click(object sender, RoutedEventArgs e)
    {
        // Reads the list as displayed, so the copy honours every active filter and the grouping
        // order.
        var shown = ShownFindings();
        if (_result is null || shown.Count == 0)
        {
            StatusText.Text = "No results match your filters.";
            return;
        }
        // The header line, such as "example.com: 3 result(s)", is followed by a blank line and
        // then each finding's label and title, its detail and any fix.
        var text = new StringBuilder()
            .AppendLine($"{_result.Target}: {shown.Count} result(s)");
        foreach (var finding in shown)
        {
            text.AppendLine().AppendLine($"[{finding.Label}] {finding.Title}").AppendLine(finding.Detail);
            if (finding.HasRecommendation)
            {
                text.AppendLine("How to fix: " + finding.Recommendation);
            }
        }
        CopyText(text.ToString(), $"{shown.Count} result(s) copied.");
    }

    private void SaveShown_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same filtered list as the copy command, so the CSV matches what is on screen.
        var shown = ShownFindings();
        if (_result is null || shown.Count == 0)
        {
            StatusText.Text = "No results match your filters.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "CSV spreadsheet (*.csv)|*.csv",
            FileName = $"BrabeDor-{_result.Target}-filtered-{_result.Completed:yyyyMMdd-HHmm}.csv"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // UTF8Encoding(true) writes a byte order mark ahead of the CSV text.
            File.WriteAllText(dialog.FileName, ReportWriter.CsvFor(shown), new UTF8Encoding(true));
            StatusText.Text = $"{shown.Count} result(s) saved.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not save the results", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Overview_Click(object sender, RoutedEventArgs e)
    {
        var overview = new OverviewWindow { Owner = this, Topmost = Topmost };
        overview.ShowDialog();
        // Scanning from here hands over the address and stops; the user still ticks the
        // permission box, exactly as with the recent websites list.
        if (overview.SelectedHost is { } host && _cancel is null)
        {
            UrlBox.Text = host;
            UrlBox.Focus();
            StatusText.Text = "Tick the permission box to scan this website again.";
        }
    }

    private void Generators_Click(object sender, RoutedEventArgs e)
    {
        // Passes the shown host, or an empty string when there is no result.
        var window = TopicWindow.Generators(_result?.Target ?? "");
        window.Owner = this;
        window.Topmost = Topmost;
        window.ShowDialog();
    }

    private void Glossary_Click(object sender, RoutedEventArgs e)
    {
        var window = TopicWindow.Glossary();
        window.Owner = this;
        window.Topmost = Topmost;
        window.ShowDialog();
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "SiteSentry backup (*.ssbackup)|*.ssbackup",
            FileName = $"BrabeDor-backup-{DateTime.Now:yyyyMMdd}.ssbackup"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The note, the control states and the settings are flushed to disk first, so the backup
        // includes the in-memory state as well.
        SaveNote();
        CaptureSettings();
        SettingsStore.Save(_settings);
        try
        {
            Backup.Save(dialog.FileName);
            StatusText.Text = "Backup saved. It contains your notes and website names unencrypted, " +
                              "so keep it private.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not save the backup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // Restoring during a scan is refused outright.
        if (_cancel is not null)
        {
            StatusText.Text = "Wait for the scan to finish first.";
            return;
        }
        var dialog = new OpenFileDialog { Filter = "SiteSentry backup (*.ssbackup)|*.ssbackup" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The default button is No, so pressing Enter leaves everything as it was.
        if (MessageBox.Show(this,
                "Restoring replaces your current settings, history, pinned websites and notes with those " +
                "in the backup. SiteSentry then closes. Continue?",
                "Restore a backup", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }
        // Writes any pending note while the current library can still receive it; after the
        // restore, _noteHost is cleared so the SaveNote in OnClosed does nothing.
        SaveNote();
        try
        {
            Backup.Restore(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, "Could not restore the backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The in-memory copies would otherwise be written straight back over the restored
        // files when OnClosed runs.
        _restored = true;
        _noteHost = null;
        MessageBox.Show(this, "Backup restored. Open SiteSentry again to see it.", "Seldelio SiteSentry");
        Close();
    }

    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        // Everything that needs a finished scan is greyed out until there is one, so a menu
        // command never goes looking for data that does not exist yet.
        if (sender is not MenuItem menu)
        {
            return;
        }
        // Only the direct MenuItem children of the opened menu are visited; separators and items
        // of nested submenus are skipped, and items without the "result" tag keep their state.
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Tag as string == "result")
            {
                item.IsEnabled = _result is not null;
            }
        }
    }

    private void NewScan_Click(object sender, RoutedEventArgs e) => NewScan();

    /// <summary>
    /// Clears the shown result and returns to an empty address. It is blocked during a scan, and
    /// the note is saved before _noteHost is cleared.
    /// </summary>
    private void NewScan()
    {
        if (_cancel is not null)
        {
            StatusText.Text = "Cancel the current scan first.";
            return;
        }
        SaveNote();
        _noteHost = null;
        _result = null;
        ResultsPanel.Visibility = Visibility.Collapsed;
        // Clearing the text raises Url_Changed, which also unticks the permission box.
        UrlBox.Text = "";
        Title = DefaultTitle;
        MainScroll.ScrollToTop();
        UrlBox.Focus();
        StatusText.Text = "Enter an address and confirm you have permission.";
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void DataFolder_Click(object sender, RoutedEventArgs e)
    {
        // The app's folder under the local application data folder.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrabeDor");
        try
        {
            // Created first so that there is a folder to open even if nothing has been saved yet.
            Directory.CreateDirectory(folder);
            Open(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "The data folder could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// Each step is 0.1 and SetZoom clamps the result; at 1.5, "Larger" gives 1.6, which clamps
    /// back to 1.5.
    /// </summary>
    private void Larger_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom + 0.1);

    private void Smaller_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom - 0.1);

    private void ResetZoom_Click(object sender, RoutedEventArgs e) => SetZoom(1.0);

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        // The P0 format shows the zoom as a whole percentage, so 1.2 appears as 120 percent in the
        // current culture's style.
        CopyText(
            $"Seldelio SiteSentry {AppInfo.Version}\r\n" +
            $"{RuntimeInformation.OSDescription}\r\n" +
            $"{RuntimeInformation.FrameworkDescription}\r\n" +
            $"Window {ActualWidth:0} x {ActualHeight:0}, text size {_zoom:P0}",
            "Details copied. Paste them into your message.");
    }

    /// <summary>
    /// Exports the shown scan as a PDF. It is an async void handler, so the catch below is the only
    /// place an awaited failure of the listed types is handled; other exception types propagate.
    /// </summary>
    private async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        // The pattern copies _result into the local result, so the export keeps using this scan
        // even if _result changes while the PDF is written.
        if (_result is not { } result)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "PDF document (*.pdf)|*.pdf",
            FileName = $"BrabeDor-{result.Target}-{result.Completed:yyyyMMdd-HHmm}.pdf",
            InitialDirectory = Directory.Exists(_settings.LastSaveFolder) ? _settings.LastSaveFolder : ""
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Set before the await so the user sees activity while the PDF is written.
        StatusText.Text = "Making the PDF…";
        try
        {
            await PdfExport.SaveAsync(result, dialog.FileName);
            _lastSaved = dialog.FileName;
            // The folder is only remembered in _settings here; it reaches disk when settings are
            // next saved.
            _settings.LastSaveFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
            StatusText.Text = "PDF saved to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            StatusText.Text = "The PDF could not be saved.";
            MessageBox.Show(this, ex.Message, "Could not save the PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShowSaved_Click(object sender, RoutedEventArgs e)
    {
        // Also covers a file that was deleted or moved after it was saved.
        if (_lastSaved is null || !File.Exists(_lastSaved))
        {
            StatusText.Text = "Save a report first. Only files saved since SiteSentry opened are remembered.";
            return;
        }
        try
        {
            // The /select switch with the quoted path opens the containing folder with the file
            // highlighted.
            Process.Start("explorer.exe", "/select,\"" + _lastSaved + "\"");
        }
        catch (Win32Exception ex)
        {
            StatusText.Text = "The folder could not be opened: " + ex.Message;
        }
    }

    private void CopyLine_Click(object sender, RoutedEventArgs e)
    {
        if (_result is not { } result)
        {
            return;
        }
        // Scans whose page was not read get no grade, only the word "incomplete", although the
        // counts are still included.
        var outcome = result.PageChecked ? $"grade {result.Grade} ({result.Score}/100)" : "scan incomplete";
        CopyText(
            $"{result.Target}: {outcome}, {result.Count(Severity.High)} high, {result.Count(Severity.Medium)} " +
            $"medium, {result.Count(Severity.Low)} low. Checked {result.Completed:d MMMM yyyy}.",
            "One-line result copied.");
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    /// <summary>
    /// Toggles full screen by removing the window border. Entering remembers the current state,
    /// drops to Normal, removes the frame and then maximises, so the maximise happens after the
    /// frame is gone. Leaving restores the frame first and then the remembered state.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (WindowStyle == WindowStyle.None)
        {
            // Order matters: the frame is restored before the window is resized, so the restored
            // window has its normal non-client region when it is repositioned.
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _beforeFullScreen;
        }
        else
        {
            _beforeFullScreen = WindowState;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            StatusText.Text = "Press F11 to leave full screen.";
        }
    }

    private void Topmost_Click(object sender, RoutedEventArgs e)
    {
        // Only the live window changes here; CaptureSettings records the box state when settings
        // are saved.
        Topmost = TopmostBox.IsChecked == true;
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _severityFilter = null;
        _newOnly = false;
        UpdateSeverityChips();
        // Clearing the text also refreshes the list through Filter_Changed. The explicit
        // RefreshList below covers the case where the box was already empty and no TextChanged
        // event fires.
        FilterBox.Text = "";
        RefreshList();
    }

    private void RefreshIgnored()
    {
        // A new list each time, as with the favourites, so the control rebinds.
        IgnoredList.ItemsSource = _settings.IgnoredFindings.ToList();
        IgnoredPanel.Visibility = _settings.IgnoredFindings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string title })
        {
            return;
        }
        // The current result keeps its removed findings, which is why the message asks for a new
        // scan.
        _settings.IgnoredFindings.RemoveAll(t => t.Equals(title, StringComparison.OrdinalIgnoreCase));
        SettingsStore.Save(_settings);
        RefreshIgnored();
        StatusText.Text = "Finding restored. Scan again to see it.";
    }

    /// <summary>
    /// Uses the preview event so that shortcuts run before the focused control, including the text
    /// boxes, sees the key. The zoom keys accept Ctrl with any modifier except Alt; every other
    /// Ctrl shortcut requires the modifiers to match exactly.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Leaving out Alt keeps AltGr combinations, which Windows reports as Ctrl+Alt, free for
        // typing characters.
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // Accept the keys on the main keyboard and on the numpad alike; 0 resets the text size.
        if (ctrl && e.Key is Key.D0 or Key.NumPad0 or Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus)
        {
            // Ctrl+0 sets 1.0 and plus or minus step by 0.1; from 1.0, Ctrl+Plus gives 1.1.
            SetZoom(e.Key is Key.D0 or Key.NumPad0 ? 1.0 : _zoom + (e.Key is Key.Add or Key.OemPlus ? 0.1 : -0.1));
            StatusText.Text = $"Text size {_zoom:P0}.";
            e.Handled = true;
            return;
        }
        // The Ctrl+S to Ctrl+Shift+E shortcuts that need a result check _result here as well, so a
        // key press with nothing shown falls through to the focused control.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && _result is not null)
        {
            Save_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control && _result is not null)
        {
            SavePdf_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F1)
        {
            Glossary_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
        {
            NewScan();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.Control)
        {
            UrlBox.Focus();
            UrlBox.SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && ResultsPanel.Visibility == Visibility.Visible)
        {
            FilterBox.Focus();
            FilterBox.SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.C && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && _result is not null)
        {
            CopyFixes_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && _result is not null)
        {
            CopyMarkdown_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.H && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && _result is not null)
        {
            CopyHeaderFixes_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && _result is not null)
        {
            CopyMessage_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control && _result is not null)
        {
            OpenSite_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // F5 is taken only when no scan is running; Rescan_Click still requires the permission box
        // to be ticked.
        if (e.Key == Key.F5 && _result is not null && _cancel is null)
        {
            Rescan_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Escape is consumed only while a scan runs, so otherwise it reaches the focused control
        // as usual.
        if (e.Key == Key.Escape && _cancel is not null)
        {
            _cancel.Cancel();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Copies control states and the zoom into _settings without saving; each caller decides when
    /// to call SettingsStore.Save.
    /// </summary>
    private void CaptureSettings()
    {
        _settings.CheckFiles = FilesBox.IsChecked == true;
        _settings.CheckEmail = EmailBox.IsChecked == true;
        _settings.ShowInfo = InfoBox.IsChecked == true;
        _settings.ShowPassed = PassedBox.IsChecked == true;
        _settings.GroupByCategory = GroupCheck.IsChecked == true;
        _settings.Zoom = _zoom;
        _settings.PlaySound = SoundBox.IsChecked == true;
        _settings.AlwaysOnTop = TopmostBox.IsChecked == true;
    }

    protected override void OnClosed(EventArgs e)
    {
        CaptureSettings();
        SaveNote();
        // WindowStyle None means full screen is on, so the recorded state comes from before full
        // screen.
        if (WindowStyle == WindowStyle.None)
        {
            // Full screen would otherwise store the screen's size as the window's.
            _settings.Maximised = _beforeFullScreen == WindowState.Maximized;
        }
        else if (WindowState != WindowState.Minimized)
        {
            _settings.Maximised = WindowState == WindowState.Maximized;
        }
        // The size is recorded only in Normal state, so a maximised or full-screen size never
        // replaces the restored size.
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowWidth = ActualWidth;
            _settings.WindowHeight = ActualHeight;
        }
        // After a restore, the files on disk already hold the backup's settings and must not be
        // overwritten.
        if (!_restored)
        {
            SettingsStore.Save(_settings);
        }
        // Cancels any running scan before the scanner is disposed.
        _cancel?.Cancel();
        _scanner.Dispose();
        base.OnClosed(e);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateLayoutForWidth();

    private void SetZoom(double zoom)
    {
        // NaN or infinity falls back to 1.0; any other value is clamped and then rounded. For
        // example, 2.0 gives 1.5, 0.5 gives 0.8 and 1.23 gives 1.2.
        _zoom = double.IsFinite(zoom) ? Math.Round(Math.Clamp(zoom, 0.8, 1.5), 1) : 1.0;
        // A LayoutTransform scales the whole layout, not just rendering, so content reflows at the
        // new size.
        Root.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        UpdateLayoutForWidth();
    }

    private void UpdateLayoutForWidth()
    {
        // The effective width shrinks as text gets bigger; adapt to that rather than the window.
        var width = (ActualWidth > 0 ? ActualWidth : Width) / _zoom;
        // Below 600 effective units, such as 700 at zoom 1.2, the header website button is hidden.
        HeaderWebsiteButton.Visibility = width < 600 ? Visibility.Collapsed : Visibility.Visible;

        var narrow = width < 900;
        // SideStack can have only one parent, so it is moved only when the mode flips, always
        // being detached from one container before it is added to the other.
        if (narrow == _narrow)
        {
            return;
        }
        _narrow = narrow;
        if (narrow)
        {
            // On a single-column layout appended below the results, the side column's own
            // scroll region would trap wheel input with nowhere to scroll to.
            SideScroll.Content = null;
            // A top margin separates the moved column from the results above it.
            SideStack.Margin = new Thickness(0, 14, 0, 0);
            MainStack.Children.Add(SideStack);
        }
        else
        {
            MainStack.Children.Remove(SideStack);
            SideStack.Margin = new Thickness(0);
            SideScroll.Content = SideStack;
        }
        SideScroll.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        // The 290-unit side column collapses to zero width in narrow mode.
        SideColumn.Width = new GridLength(narrow ? 0 : 290);
        MainScroll.Margin = new Thickness(0, 0, narrow ? 0 : 16, 0);
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        // The button's own label holds the current mode; RefreshList resets it to "Expand all"
        // whenever the list is rebuilt.
        var expand = ExpandButton.Content as string == "Expand all";
        SetExpanded(FindingsList, expand);
        ExpandButton.Content = expand ? "Collapse all" : "Expand all";
    }

    /// <summary>
    /// Walks the visual tree below the given element and sets each Expander it meets. It does not
    /// descend into an Expander, so any nested expanders keep their state. Only elements that
    /// currently exist in the visual tree are reached.
    /// </summary>
    private static void SetExpanded(DependencyObject parent, bool expanded)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Expander expander)
            {
                expander.IsExpanded = expanded;
            }
            else
            {
                SetExpanded(child, expanded);
            }
        }
    }

    private void CopyFinding_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the Finding itself; any other sender is ignored.
        if (_result is null || sender is not Button { Tag: Finding finding })
        {
            return;
        }
        var text = new StringBuilder()
            .AppendLine($"[{finding.Label}] {finding.Title}")
            .AppendLine($"Website: {_result.Target}")
            .AppendLine($"Category: {finding.Category}")
            .AppendLine()
            .AppendLine(finding.Detail);
        if (finding.HasRecommendation)
        {
            text.AppendLine().AppendLine("How to fix: " + finding.Recommendation);
        }
        if (finding.HasLearnMore)
        {
            text.AppendLine("Learn more: " + finding.LearnMore);
        }
        try
        {
            Clipboard.SetText(text.ToString());
            StatusText.Text = "Finding copied to the clipboard.";
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    /// <summary>
    /// Runs for every change, including text set by code from a drop, a recent entry, the overview
    /// or NewScan.
    /// </summary>
    private void Url_Changed(object sender, TextChangedEventArgs e)
    {
        Placeholder.Visibility = UrlBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Editing the address invalidates any previous permission.
        ConsentBox.IsChecked = false;
        UpdateScanButton();
    }

    private void Consent_Click(object sender, RoutedEventArgs e) => UpdateScanButton();

    private void UpdateScanButton()
    {
        // For example, an address of only spaces trims to nothing and keeps the button disabled.
        ScanButton.IsEnabled = _cancel is null
            && ConsentBox.IsChecked == true
            && UrlBox.Text.Trim().Length > 0;
    }

    /// <summary>
    /// Runs one scan. It re-checks the running state and the consent itself because the Rescan and
    /// F5 paths call it directly. ParseTarget reports invalid input as an ArgumentException, whose
    /// message is shown without starting anything. The note is saved while _noteHost still names
    /// the previous host.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_cancel is not null || ConsentBox.IsChecked != true)
        {
            return;
        }
        Uri target;
        try
        {
            target = Scanner.ParseTarget(UrlBox.Text);
        }
        catch (ArgumentException ex)
        {
            StatusText.Text = ex.Message;
            return;
        }

        SaveNote();

        // The local source is kept apart from _cancel so the progress callback can recognise
        // reports from this scan.
        var cancel = new CancellationTokenSource();
        try
        {
            _cancel = cancel;
            SetBusy(true);
            ResultsPanel.Visibility = Visibility.Collapsed;
            _result = null;

            var progress = new Progress<(int Percent, string Message)>(p =>
            {
                // Progress reports that arrive after this scan has ended, or after another scan
                // has taken over _cancel, are dropped.
                if (!ReferenceEquals(_cancel, cancel))
                {
                    return;
                }
                ScanProgress.Value = p.Percent;
                var taskbar = TaskbarItemInfo;
                if (taskbar is not null)
                {
                    taskbar.ProgressState = TaskbarItemProgressState.Normal;
                    taskbar.ProgressValue = p.Percent / 100.0;
                }
                StatusText.Text = p.Message;
            });

            string status;
            try
            {
                // The check box values are read once at the start; SetBusy disables those boxes
                // while the scan runs.
                var result = await _scanner.ScanAsync(
                    target, FilesBox.IsChecked == true, EmailBox.IsChecked == true, progress, cancel.Token);
                _result = result;
                ApplyIgnores(result);
                // The previous entry is read before this scan is added to history below.
                _previous = ScanHistory.Previous(result.Target);
                ShowResult(result, _previous);
                ScanHistory.Add(result);
                RefreshRecent();
                status = "Scan complete. Select a result for details.";
                if (SoundBox.IsChecked == true)
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
            }
            catch (OperationCanceledException)
            {
                status = "Scan cancelled.";
            }
            catch (Exception ex)
            {
                status = "The scan could not be completed: " + ex.Message;
            }
            // Cleared before SetBusy(false) so that UpdateScanButton sees no running scan and can
            // enable the button again.
            _cancel = null;
            SetBusy(false);
            StatusText.Text = status;
        }
        finally
        {
            // The source is disposed whichever way the scan ended.
            cancel.Dispose();
        }
    }

    private void SetBusy(bool busy)
    {
        // Inputs that would change the scan's parameters are locked while busy.
        UrlBox.IsEnabled = ConsentBox.IsEnabled = FilesBox.IsEnabled = EmailBox.IsEnabled = !busy;
        CancelButton.Visibility = ScanProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The bar restarts from zero for each scan and is left at zero when the scan ends.
        ScanProgress.Value = 0;

        // The taskbar button shows progress while a scan runs, so it stays visible without
        // bringing the window forward; it is cleared once the scan ends.
        var taskbar = TaskbarItemInfo;
        if (!busy && taskbar is not null)
        {
            taskbar.ProgressState = TaskbarItemProgressState.None;
        }
        if (busy)
        {
            // A previous result's title is dropped as soon as a new scan starts.
            Title = DefaultTitle;
        }

        UpdateScanButton();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cancel?.Cancel();
    }

    /// <summary>
    /// Fills the results panel for a scan. Ignore_Click also calls it to redraw, which resets the
    /// filters. It builds up to three comparison lines from history and stores them on the result,
    /// sets which buttons are visible, loads the host's note after saving the old one, and finally
    /// rebuilds the list.
    /// </summary>
    private void ShowResult(ScanResult r, HistoryEntry? previous)
    {
        if (r.PageChecked && previous is not null)
        {
            // For example, a score of 74 after 61 gives a difference of 13, shown as "improved by
            // 13 points".
            var diff = r.Score - previous.Score;
            var change = diff > 0 ? $"improved by {diff} points" :
                diff < 0 ? $"down by {-diff} points" : "no change";
            HistoryText.Text = $"Last scan on {previous.Completed:d MMMM yyyy}: {previous.Grade} ({previous.Score}/100), {change}.";
            HistoryText.Visibility = Visibility.Visible;
        }
        else
        {
            HistoryText.Visibility = Visibility.Collapsed;
        }

        ChangesText.Visibility = Visibility.Collapsed;
        TrendText.Visibility = Visibility.Collapsed;
        // Only scans completed before this one are taken, so the trend shows up to four earlier
        // scans followed by this one, also when a redraw comes after this scan was added to
        // history. For example, "C 61 → B 74 → B 78".
        var recent = ScanHistory.ForHost(r.Target, 5).Where(h => h.Completed < r.Completed).TakeLast(4).ToList();
        if (r.PageChecked && recent.Count > 0)
        {
            TrendText.Text = "Trend: " +
                string.Join(" → ", recent.Select(h => $"{h.Grade} {h.Score}").Append($"{r.Grade} {r.Score}"));
            TrendText.Visibility = Visibility.Visible;
        }

        var prevIssues = previous?.Issues;
        if (r.PageChecked && prevIssues is not null)
        {
            // Only findings at or below Low in the Severity order are compared, using the same
            // keys that history stores. For example, an earlier {a, b} against a current {b, c}
            // reports a as fixed and c as new.
            var now = r.Findings.Where(f => f.Severity <= Severity.Low).Select(ScanHistory.IssueKey).ToHashSet();
            var before = prevIssues.ToHashSet();
            var fixedList = before.Where(k => !now.Contains(k)).Select(ScanHistory.IssueTitle).ToList();
            var newList = now.Where(k => !before.Contains(k)).Select(ScanHistory.IssueTitle).ToList();
            var parts = new List<string>();
            if (fixedList.Count > 0)
            {
                parts.Add("Fixed since the last scan: " + Summarise(fixedList) + ".");
            }
            if (newList.Count > 0)
            {
                parts.Add("New since the last scan: " + Summarise(newList) + ".");
            }
            if (parts.Count == 0)
            {
                parts.Add("No findings have changed since the last scan.");
            }
            ChangesText.Text = string.Join(" ", parts);
            ChangesText.Visibility = Visibility.Visible;
        }

        // Saved into the result too, so reports can carry the same change notes as the screen.
        r.HistoryNote = string.Join(" ",
            new[] { HistoryText, ChangesText, TrendText }
                .Where(t => t.Visibility == Visibility.Visible)
                .Select(t => t.Text));

        // Filters are reset for every result so that a filter from another scan cannot hide its
        // findings.
        _severityFilter = null;
        _newOnly = false;
        // The "new" chip appears only when there is a previous issue set to compare against.
        SevNew.Visibility = r.PageChecked && previous?.Issues is not null ? Visibility.Visible : Visibility.Collapsed;
        // ToHeaderFixes runs here only to decide visibility; the copy command builds the text
        // again.
        HeaderFixesButton.Visibility = ReportWriter.ToHeaderFixes(r).Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Shown when a finding that did not pass has a title beginning with one of these two
        // exact, case-sensitive prefixes.
        SecurityTxtButton.Visibility = r.Findings.Any(f =>
            f.Severity != Severity.Pass && (f.Title.StartsWith("security.txt not found", StringComparison.Ordinal)
            || f.Title.StartsWith("security.txt has", StringComparison.Ordinal)))
            ? Visibility.Visible : Visibility.Collapsed;
        Title = r.PageChecked ? $"{r.Target}: {r.Grade} ({r.Score}) – Seldelio SiteSentry" : DefaultTitle;
        UpdateSeverityChips();
        FilterBox.Text = "";

        GradeText.Text = r.Grade;
        GradeText.ToolTip = r.PageChecked
            ? r.ScoreBreakdown
            : "No grade is given when the page could not be read.";
        TargetText.Text = r.PageChecked
            ? $"{r.Target} · {r.Score}/100 · {r.Verdict}"
            : $"{r.Target} · scan incomplete";
        SummaryText.Text =
            $"{r.Count(Severity.High)} high · {r.Count(Severity.Medium)} medium · {r.Count(Severity.Low)} low · " +
            $"{r.Count(Severity.Info)} info · {r.Count(Severity.Pass)} passed · " +
            $"scanned in {Math.Max(1, (int)Math.Round(r.Duration.TotalSeconds))} s" +
            (r.IgnoredCount > 0 ? $" · {r.IgnoredCount} ignored" : "");
        ScanProgress.Value = 0;
        // A certificate or transport finding of Medium or stronger in the Severity order picks the
        // first text; otherwise any high or medium count picks the second, and a clean result gets
        // the third.
        var hostingProblem = r.Findings.Any(f => f.Severity <= Severity.Medium
            && f.Category is "Certificate" or "Transport");
        HostingText.Text = hostingProblem
            ? "Certificate and HTTPS problems can often be fixed by your host. If yours makes that hard, " +
              "compare Bluehost's hosting plans."
            : r.Count(Severity.High) + r.Count(Severity.Medium) > 0
                ? "Fix the findings with your current host first. If you are ready for a change, compare Bluehost's hosting plans."
                : "Looking to launch another site? Take a look at Bluehost's hosting plans.";
        // Only a complete scan graded A or B counts as strong.
        var strong = r.PageChecked && r.Grade is "A" or "B";
        DonateTitle.Text = strong
            ? "Nice result. Did this scan help?"
            : "Found something to fix? Glad SiteSentry could help.";
        DonateBody.Text = strong
            ? "I cannot continue offering this software for free without donations. If SiteSentry gave you peace of mind, please chip in."
            : "I cannot continue offering this software for free without donations. Any amount helps keep it maintained.";
        // Stores the previous host's note before _noteHost moves to this host and the box is
        // reloaded.
        SaveNote();
        _noteHost = r.Target;
        NoteBox.Text = _library.Notes.TryGetValue(r.Target, out var noteText) ? noteText : "";
        UpdatePinButton(r.Target);
        CategoryList.ItemsSource = r.Categories();
        var topFixes = r.TopFixes(3);
        TopFixesCard.Visibility = topFixes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each of up to three fixes is numbered, with its recommendation indented on the line
        // below.
        TopFixesText.Text = string.Join("\n\n", topFixes.Select(
            (f, i) => $"{i + 1}. {f.Title}\n    {f.Recommendation}"));
        // Incomplete scans get no projection, and the empty text hides the line.
        ProjectionText.Text = r.PageChecked ? r.ScoreProjection : "";
        ProjectionText.Visibility = ProjectionText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Runs after the filters were reset above, and the panel is shown only once its content is
        // ready.
        RefreshList();
        ResultsPanel.Visibility = Visibility.Visible;
    }

    private void UpdateSeverityChips()
    {
        foreach (var chip in new[] { SevHigh, SevMedium, SevLow, SevInfo, SevPass })
        {
            // Each chip's Tag must be a Severity name, since the active filter is matched by its
            // ToString and Severity_Click parses the same tag. The active chip gets a check mark.
            chip.Content = (chip.Tag as string == _severityFilter?.ToString() ? "✓ " : "") + chip.Tag;
        }
        SevNew.Content = (_newOnly ? "✓ " : "") + "New since last scan";
    }

    private void NewOnly_Click(object sender, RoutedEventArgs e)
    {
        _newOnly = !_newOnly;
        UpdateSeverityChips();
        RefreshList();
    }

    /// <summary>
    /// Without a previous issue set nothing counts as new, and findings above Low in the Severity
    /// order never do.
    /// </summary>
    private bool IsNewSinceLastScan(Finding f)
        => f.Severity <= Severity.Low && _previous?.Issues is { } issues
           && !issues.Contains(ScanHistory.IssueKey(f));

    private void CopyHeaderFixes_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        var block = ReportWriter.ToHeaderFixes(_result);
        // An empty block means the scan needs no header changes.
        if (block.Length == 0)
        {
            StatusText.Text = "No header fixes are needed for this scan.";
            return;
        }
        try
        {
            Clipboard.SetText(block);
            StatusText.Text = "Header fixes copied for Apache, nginx, IIS and WordPress. Paste the block " +
                              "that matches your hosting.";
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        var message = Extras.DeveloperMessage(_result);
        // An empty message means the scan found nothing to report.
        if (message.Length == 0)
        {
            StatusText.Text = "There are no problems to send.";
            return;
        }
        CopyText(message, "Message copied. Paste it into an email to your developer or host.");
    }

    private void CopySecurityTxt_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        // The template is built from the shown host and the current time.
        CopyText(Extras.SecurityTxtTemplate(_result.Target, DateTime.Now),
            "Template copied. Replace the contact address before publishing it.");
    }

    /// <summary>
    /// Shared clipboard helper. Clipboard.SetText throws an ExternalException when the clipboard
    /// cannot be opened, for example while another process holds it, and that becomes a retry
    /// message instead of a crash.
    /// </summary>
    private void CopyText(string text, string done)
    {
        try
        {
            Clipboard.SetText(text);
            StatusText.Text = done;
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    private void Reminder_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        // The reminder falls 30 days from today, and that date also goes into the suggested file
        // name.
        var due = DateTime.Today.AddDays(30);
        var dialog = new SaveFileDialog
        {
            Filter = "Calendar entry (*.ics)|*.ics",
            FileName = $"Scan-{_result.Target}-{due:yyyyMMdd}.ics"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // UTF8Encoding(false) writes the calendar file without a byte order mark.
            File.WriteAllText(dialog.FileName, Extras.CalendarReminder(_result.Target, due),
                new UTF8Encoding(false));
            StatusText.Text = $"Reminder saved for {due:d MMMM yyyy}. Open the file to add it to your calendar.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not save the reminder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoveRecent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string host })
        {
            return;
        }
        // Removes the host's history; the scan on screen stays as it is.
        ScanHistory.Remove(host);
        RefreshRecent();
        StatusText.Text = "Removed " + host + " from scan history.";
    }

    private void Shortcuts_Click(object sender, RoutedEventArgs e)
    {
        // A fixed text: it has to be edited together with OnPreviewKeyDown whenever a shortcut
        // changes.
        MessageBox.Show(this,
            "F5\tScan the same website again\n" +
            "F1\tOpen the glossary\n" +
            "F11\tFull screen on or off\n" +
            "Ctrl+P\tSave as PDF\n" +
            "Ctrl+N\tStart a new scan\n" +
            "Ctrl+L\tJump to the address box\n" +
            "Ctrl+F\tJump to the results filter\n" +
            "Ctrl+S\tSave the report\n" +
            "Ctrl+O\tOpen the scanned website in your browser\n" +
            "Ctrl+Shift+C\tCopy the fix checklist\n" +
            "Ctrl+Shift+M\tCopy the report as Markdown\n" +
            "Ctrl+Shift+H\tCopy header fixes for your server\n" +
            "Ctrl+Shift+E\tCopy a message for your developer\n" +
            "Ctrl +/-\tMake text larger or smaller\n" +
            "Ctrl+0\tReset the text size\n" +
            "Esc\tCancel a running scan",
            "Keyboard shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Severity_Click(object sender, RoutedEventArgs e)
    {
        // A Tag that is not a Severity name is ignored.
        if (sender is not Button { Tag: string tag } || !Enum.TryParse(tag, out Severity severity))
        {
            return;
        }
        // Clicking the active chip clears the filter.
        _severityFilter = _severityFilter == severity ? null : severity;
        UpdateSeverityChips();
        RefreshList();
    }

    /// <summary>
    /// Removes findings the user has chosen to ignore from a fresh result. Done on the result
    /// itself, before the list is shown, so the list, reports and copies all agree.
    /// </summary>
    private void ApplyIgnores(ScanResult r)
    {
        // With nothing ignored, the result is left untouched.
        if (_settings.IgnoredFindings.Count == 0)
        {
            return;
        }
        var hidden = new HashSet<string>(_settings.IgnoredFindings, StringComparer.OrdinalIgnoreCase);
        // Only findings marked CanIgnore are removed, matched by title regardless of case. The
        // count is added rather than assigned, and findings already removed are no longer in the
        // list, so two removed at scan time plus one ignored later gives 3.
        r.IgnoredCount += r.Findings.RemoveAll(f => f.CanIgnore && hidden.Contains(f.Title));
    }

    /// <summary>
    /// Adds the finding's title to the ignored list if it is not there already, saves the settings,
    /// removes the finding from the shown result, and redraws everything through ShowResult.
    /// </summary>
    private void Ignore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string title } || _result is null)
        {
            return;
        }
        if (!_settings.IgnoredFindings.Contains(title, StringComparer.OrdinalIgnoreCase))
        {
            _settings.IgnoredFindings.Add(title);
        }
        SettingsStore.Save(_settings);
        ApplyIgnores(_result);
        RefreshIgnored();
        // A full redraw keeps the summary counts, the buttons and the stored history note in step
        // with the reduced findings.
        ShowResult(_result, _previous);
        StatusText.Text = "Finding ignored. It stays hidden in future scans until you reset " +
                          "ignored findings (see About).";
    }

    private void ResetIgnored_Click(object sender, RoutedEventArgs e)
    {
        // The shown result keeps the findings it already lost, which is why the message asks for a
        // new scan.
        _settings.IgnoredFindings.Clear();
        SettingsStore.Save(_settings);
        RefreshIgnored();
        StatusText.Text = "Ignored findings reset. Scan again to see them.";
    }

    private void OpenSite_Click(object sender, RoutedEventArgs e)
    {
        if (_result is not null)
        {
            // Always opens the https root of the scanned host.
            Open("https://" + _result.Target + "/");
        }
    }

    private void CopyMarkdown_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        try
        {
            Clipboard.SetText(ReportWriter.ToMarkdown(_result));
            StatusText.Text = "Report copied to the clipboard as Markdown.";
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    private void CopyFixes_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        // An empty checklist means there is nothing to fix.
        var checklist = ReportWriter.ToFixList(_result);
        if (checklist.Length == 0)
        {
            StatusText.Text = "There are no fixes to copy.";
            return;
        }
        try
        {
            Clipboard.SetText(checklist);
            StatusText.Text = "Fix checklist copied to the clipboard.";
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    /// <summary>
    /// Lists at most four items. For example, six items give the first four joined by "; " followed
    /// by " and 2 more".
    /// </summary>
    private static string Summarise(List<string> items) =>
        string.Join("; ", items.Take(4)) + (items.Count > 4 ? $" and {items.Count - 4} more" : "");

    private void RefreshRecent()
    {
        // Up to six history entries, each shown as host, grade, score and date, with the host kept
        // as the entry's value.
        var recent = ScanHistory.Recent(6).Select(h => new RecentScan(
            h.Host, $"{h.Host} · {h.Grade} ({h.Score}) · {h.Completed:d MMM yyyy}")).ToList();
        RecentList.ItemsSource = recent;
        RecentCard.Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Recent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string host } || _cancel is not null)
        {
            return;
        }
        // Filling in the address does not itself fetch anything; the user confirms the
        // permission box again, so a recent entry can never silently repeat a scan.
        UrlBox.Text = host;
        UrlBox.Focus();
        // Places the caret after the host, as the drop handler does.
        UrlBox.CaretIndex = UrlBox.Text.Length;
        StatusText.Text = "Tick the permission box to scan this website again.";
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string category })
        {
            return;
        }
        // Clicking the active category clears the filter, mirroring the severity chips.
        FilterBox.Text = FilterBox.Text == category ? "" : category;
    }

    private void Rescan_Click(object sender, RoutedEventArgs e)
    {
        // IsEnabled already combines the rules of no running scan, ticked consent and a non-empty
        // address; editing the address unticks consent, so a rescan repeats the current address.
        if (ScanButton.IsEnabled)
        {
            Scan_Click(sender, e);
            return;
        }
        StatusText.Text = "Tick the permission box to scan again.";
    }

    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        try
        {
            // A fresh, unpredictable name avoids predictable-path collisions. Reports are kept
            // for a day so that a browser already loading one (or one left open in a tab) is not
            // pulled out from under it, and old ones do not pile up in %TEMP%.
            var temp = Path.GetTempPath();
            // Old reports from earlier views are cleaned up before a new one is written.
            foreach (var stale in Directory.EnumerateFiles(temp, "BrabeDor-report-*.html"))
            {
                // Files written within the last day are kept, and a file that cannot be deleted is
                // skipped without stopping the view.
                if (File.GetLastWriteTime(stale) < DateTime.Now.AddDays(-1))
                {
                    try { File.Delete(stale); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            // The GUID gives each view its own file name.
            var path = Path.Combine(temp, $"BrabeDor-report-{Guid.NewGuid():N}.html");
            File.WriteAllText(path, ReportWriter.ToHtml(_result), new UTF8Encoding(true));
            // The file is opened through the shell, so it appears in the default program for HTML
            // files.
            Open(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not open the report", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyFix_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the fix text itself.
        if (sender is not Button { Tag: string text })
        {
            return;
        }
        try
        {
            Clipboard.SetText(text);
            StatusText.Text = "Fix advice copied to the clipboard.";
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        try
        {
            Clipboard.SetText(ReportWriter.ToText(_result));
            StatusText.Text = "Summary copied to the clipboard.";
        }
        catch (ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Please try again.";
        }
    }

    /// <summary>
    /// Rebuilds the findings list from _result and all filters. An active severity chip takes over
    /// from the passed and info check boxes, so with Pass selected, passed findings appear even
    /// when the Passed box is unticked. The new-only and text filters apply on top. Grouping sorts
    /// by category and then severity; otherwise the result's own order is kept.
    /// </summary>
    private void RefreshList()
    {
        if (_result is null)
        {
            return;
        }
        // A fresh list starts collapsed, so reset the button to match regardless of filtering.
        ExpandButton.Content = "Expand all";
        ClearFiltersButton.Visibility = _severityFilter is not null || _newOnly || FilterBox.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        IEnumerable<Finding> shown = _result.Findings
            .Where(f => _severityFilter is { } sev
                ? f.Severity == sev
                : (PassedBox.IsChecked == true || f.Severity != Severity.Pass)
                  && (InfoBox.IsChecked == true || f.Severity != Severity.Info))
            .Where(f => !_newOnly || IsNewSinceLastScan(f))
            .Where(f => MatchesFilter(f, FilterBox.Text.Trim()));
        if (GroupCheck.IsChecked == true)
        {
            shown = shown.OrderBy(f => f.Category).ThenBy(f => f.Severity);
        }
        // The materialised list is what ShownFindings reads back, so copies and saves match the
        // screen.
        FindingsList.ItemsSource = shown.ToList();
    }

    private static bool MatchesFilter(Finding f, string text)
    {
        // An empty filter matches everything; otherwise the text is a case-insensitive substring
        // checked in title, category, detail and label.
        return text.Length == 0
               || f.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
               || f.Category.Contains(text, StringComparison.OrdinalIgnoreCase)
               || f.Detail.Contains(text, StringComparison.OrdinalIgnoreCase)
               || f.Label.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        FilterPlaceholder.Visibility = FilterBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshList();
    }

    private void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        // Asking for a single recent entry serves as the emptiness check.
        if (ScanHistory.Recent(1).Count == 0)
        {
            StatusText.Text = "There is no scan history to export yet.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "CSV spreadsheet (*.csv)|*.csv",
            FileName = $"BrabeDor-history-{DateTime.Now:yyyyMMdd}.csv"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            File.WriteAllText(dialog.FileName, ScanHistory.ToCsv(), new UTF8Encoding(true));
            StatusText.Text = "Scan history exported.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not export the history", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // There is no confirmation step. The three history-derived lines are hidden at once, while
        // the rest of the shown result stays.
        ScanHistory.Clear();
        HistoryText.Visibility = Visibility.Collapsed;
        ChangesText.Visibility = Visibility.Collapsed;
        TrendText.Visibility = Visibility.Collapsed;
        RefreshRecent();
        StatusText.Text = "Scan history cleared.";
    }

    private void Passed_Click(object sender, RoutedEventArgs e) => RefreshList();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null)
        {
            return;
        }
        // The suggested name ends in .html to match the first filter entry.
        var dialog = new SaveFileDialog
        {
            // The extension of the chosen file name decides the format; the suggested name
            // matches the first entry.
            Filter = "HTML report (*.html)|*.html|CSV spreadsheet (*.csv)|*.csv|Plain text (*.txt)|*.txt|" +
                     "Markdown (*.md)|*.md|JSON data (*.json)|*.json|SARIF (*.sarif)|*.sarif|" +
                     "JUnit XML (*.xml)|*.xml",
            FileName = $"BrabeDor-v{AppInfo.Version}-{_result.Target}-{_result.Completed:yyyyMMdd-HHmm}.html",
            InitialDirectory = Directory.Exists(_settings.LastSaveFolder) ? _settings.LastSaveFolder : ""
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Lower-cased so that, for example, "Report.CSV" is still handled as ".csv".
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            var content = ReportWriter.ToFormat(_result, extension);
            // Every format is written as UTF-8 with a byte order mark.
            File.WriteAllText(dialog.FileName, content, new UTF8Encoding(true));
            _settings.LastSaveFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
            _lastSaved = dialog.FileName;
            StatusText.Text = "Report saved to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not save the report", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LearnMore_Click(object sender, RoutedEventArgs e)
    {
        // Only absolute https addresses are opened; anything else does nothing.
        if (sender is FrameworkElement { Tag: string url } &&
            Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            Open(uri.AbsoluteUri);
        }
    }

    private void Donate_Click(object sender, RoutedEventArgs e) => Open("https://www.sitesentry-author.example/donate/");

    private void Bluehost_Click(object sender, RoutedEventArgs e) => Open("https://www.sitesentry-author.example/bluehost/");

    private void Website_Click(object sender, RoutedEventArgs e) => Open("https://www.sitesentry-author.example/");

    /// <summary>
    /// Opens a URL, folder or file through the shell so Windows picks the default handler. If that
    /// fails with a Win32Exception, the text is shown so the user can open it by hand.
    /// </summary>
    private void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            MessageBox.Show(this, "Please visit: " + url, "Seldelio SiteSentry");
        }
    }
}
