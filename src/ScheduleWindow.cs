using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrabeDor;

/// <summary>
/// Keeps scheduled scans isolated from the scanning logic. The app only creates or removes its own Task Scheduler
/// entries.
/// </summary>
public sealed class ScheduleWindow : Window
{
    private readonly TextBox _site;
    private readonly ComboBox _frequency;
    private readonly TextBox _time;
    private readonly TextBox _folder;
    private readonly CheckBox _consent;
    private readonly Button _create;
    private readonly Button _remove;
    private readonly TextBlock _status;

    public ScheduleWindow(string site)
    {
        _site = new() { Padding = new(8, 6, 8, 6) };
        _frequency = new() { Padding = new(8, 6, 8, 6) };
        _time = new() { Text = "09:00", Padding = new(8, 6, 8, 6) };
        _folder = new() { Padding = new(8, 6, 8, 6) };
        _consent = new() { Content = "I own this website, or I have permission to test it.", Margin = new(0, 14, 0, 0), FontWeight = FontWeights.SemiBold };
        _create = new() { Content = "Create schedule", Margin = new(0, 0, 8, 8) };
        _remove = new() { Content = "Remove this website's schedule", Margin = new(0, 0, 8, 8) };
        _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
        Title = "Schedule scans – Seldelio SiteSentry";
        Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Page");
        _site.Text = site;
        _folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SiteSentry reports");
        _frequency.Items.Add("Every week (on today's weekday)");
        _frequency.Items.Add("Every day");
        _frequency.SelectedIndex = 0;
        // Editing the site clears consent, so the tick always applies to the site currently
        // entered.
        _site.TextChanged += (_, _) => { _consent.IsChecked = false; _create.IsEnabled = false; };
        _consent.Click += (_, _) => _create.IsEnabled = _consent.IsChecked == true;
        _create.IsEnabled = false;
        _create.Click += async (_, _) => await CreateAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        var chooseFolder = new Button { Content = "Choose folder", Margin = new(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        chooseFolder.Click += (_, _) => { var dialog = new OpenFolderDialog { InitialDirectory = _folder.Text }; if (dialog.ShowDialog(this) == true) _folder.Text = dialog.FolderName; };
        var panel = new StackPanel { Margin = new(18) };
        Field("Website", _site); Field("How often", _frequency); Field("Time (24 hour, for example 09:00)", _time); Field("Save reports in", _folder);
        panel.Children.Add(chooseFolder);
        panel.Children.Add(_consent);
        panel.Children.Add(new TextBlock { Text = "Windows Task Scheduler runs the scan while you are signed in. If you move or replace the SiteSentry program, create the schedule again.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4A, 0x58, 0x65)) });
        panel.Children.Add(new WrapPanel { Children = { _create, _remove } });
        panel.Children.Add(_status);
        Content = panel;
        void Field(string label, UIElement control) { panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 10, 0, 4) }); panel.Children.Add(control); }
    }

    /// <summary>
    /// Parse errors are shown in the status line and give null, so callers stop without running
    /// Task Scheduler.
    /// </summary>
    private string? Host()
    {
        try { return Scanner.ParseTarget(_site.Text).IdnHost; }
        catch (ArgumentException ex) { _status.Text = ex.Message; return null; }
    }

    /// <summary>
    /// The name depends only on the host, so each site has one schedule. Create with /F replaces
    /// it, and Remove finds it by the same name.
    /// </summary>
    private static string TaskName(string host) => "BrabeDor " + host;

    private async Task CreateAsync()
    {
        if (_consent.IsChecked != true || Host() is not { } host) return;
        if (!TimeSpan.TryParseExact(_time.Text.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var time))
        { _status.Text = "Enter the time as HH:MM, for example 09:00."; return; }
        // A trailing backslash would escape the closing quote in the command, so it is trimmed.
        // "C:\" becomes "C:", which the length check then rejects as just a drive.
        var folder = _folder.Text.Trim().TrimEnd('\\');
        // A quote inside the folder would end the quoted argument early.
        if (!Path.IsPathFullyQualified(folder + "\\") || folder.Length < 3 || folder.Contains('"'))
        { _status.Text = "Choose a folder, not just a drive."; return; }
        if (Environment.ProcessPath is not { } program) { _status.Text = "The program location could not be found."; return; }
        // The host is left unquoted because an IDN host form has no spaces or quotes.
        var command = $"\"{program}\" --scan {host} --i-have-permission --out-dir \"{folder}\"";
        // schtasks refuses longer /TR commands, so this check gives a clearer message first.
        if (command.Length > 261) { _status.Text = "The program and folder paths are too long for Task Scheduler. Choose a shorter folder."; return; }
        // A daily task takes no /D. A weekly task runs on today's weekday, for example Wednesday
        // becomes "WED".
        string[] days = _frequency.SelectedIndex == 1 ? [] : ["/D", DateTime.Today.DayOfWeek.ToString()[..3].ToUpperInvariant()];
        await RunAsync("Schedule created. Reports will be saved in " + folder + ".", new[]
        {
            "/Create", "/TN", TaskName(host), "/TR", command, "/SC", _frequency.SelectedIndex == 1 ? "DAILY" : "WEEKLY",
            "/ST", time.ToString(@"hh\:mm", CultureInfo.InvariantCulture), "/F"
        }.Concat(days).ToArray());
    }

    private async Task RemoveAsync()
    {
        if (Host() is not { } host) return;
        await RunAsync("Schedule for " + host + " removed.", "/Delete", "/TN", TaskName(host), "/F");
    }

    private async Task RunAsync(string success, params string[] arguments)
    {
        // Using the full system path keeps another schtasks.exe on PATH from being run.
        // ArgumentList quotes each argument separately.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Both buttons stay off while schtasks runs, so runs cannot overlap.
        _create.IsEnabled = _remove.IsEnabled = false;
        try
        {
            using var process = Process.Start(info);
            if (process is null) { _status.Text = "Task Scheduler could not be started."; }
            else
            {
                // Both pipes are read before waiting for exit, so a full output buffer cannot
                // block the process forever.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                await output;
                var message = (await error).Trim();
                _status.Text = process.ExitCode == 0 ? success : "Task Scheduler reported: " + message;
            }
        }
        catch (System.ComponentModel.Win32Exception ex) { _status.Text = "Task Scheduler could not be started: " + ex.Message; }
        // Create comes back only if consent is still ticked.
        _remove.IsEnabled = true; _create.IsEnabled = _consent.IsChecked == true;
    }
}
