using System.IO;
using System.Text.Json;

namespace BrabeDor;

/// <summary>One completed scan, kept to power the History panel and site comparison.</summary>
public sealed record HistoryEntry(string Host, DateTime Completed, int Score, string Grade, List<string>? Issues = null);

/// <summary>
/// Past scans, saved on this computer. Lets the consultant see how a site's results have changed since
/// the last visit. Held in %LOCALAPPDATA%\BrabeDor\history.json - each consultant keeps their own.
/// </summary>
public static class ScanHistory
{
    /// <summary>
    /// Add trims to this many entries by dropping the earliest added, so at 101 entries the first
    /// one goes.
    /// </summary>
    private const int MaxEntries = 100;

    /// <summary>
    /// Shared folder with library.json; Add creates it before the first write.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "BrabeDor", "history.json");

    private static List<HistoryEntry> Load()
    {
        try
        {
            // A missing, unreadable or malformed file reads as no history rather than an error,
            // and a file holding JSON null gives an empty list too.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Every recorded scan, for the History panel's search.</summary>
    public static List<HistoryEntry> All() => Load();

    /// <summary>A stable key for an issue: its severity label and its title. Descriptions embed details that
    /// change from one scan to the next (a count, a version number, "x minutes" old), so keying on
    /// them would treat every problem as newly raised - and the ones genuinely resolved as still there.</summary>
    public static string IssueKey(Finding f) => f.Label + "|" + f.Title;

    /// <summary>The title half of an <see cref="IssueKey"/>, for display.</summary>
    public static string IssueTitle(string key) => key[(key.IndexOf('|') + 1)..];

    /// <summary>The most recent saved scan of a host, or null if never scanned.</summary>
    public static HistoryEntry? Previous(string host) =>
        Load().LastOrDefault(e => e.Host.Equals(host, StringComparison.OrdinalIgnoreCase));

    /// <summary>Earlier scans of a host, oldest first, for the score-over-time trend chart.</summary>
    public static List<HistoryEntry> ForHost(string host, int count) =>
        Load().Where(e => e.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
              .OrderBy(e => e.Completed).TakeLast(count).ToList();

    /// <summary>The most recent scan of each distinct host, newest first.</summary>
    public static List<HistoryEntry> Recent(int count) =>
        Load().OrderByDescending(e => e.Completed)
              .GroupBy(e => e.Host, StringComparer.OrdinalIgnoreCase)
              .Select(g => g.First())
              .Take(count).ToList();

    /// <summary>Save a completed scan. Full-site audits that never loaded a page aren't kept.</summary>
    public static void Add(ScanResult result)
    {
        // Nothing is written for such scans, so they never appear in Previous or the trend.
        if (!result.PageChecked) return;
        try
        {
            // Only the problems that matter (High, Medium and Low), as severity + title. Keying on the finding's description
            // would treat every scan as having an entirely new set of problems, since the descriptions
            // embed details that change from one scan to the next.
            var issues = result.Findings.Where(f => f.Severity <= Severity.Low)
                                        .Select(IssueKey).Distinct().ToList();
            // The whole file is read, appended to and rewritten on every scan.
            var entries = Load();
            entries.Add(new HistoryEntry(result.Target, result.Completed, result.Score, result.Grade, issues));
            if (entries.Count > MaxEntries) entries = entries.Skip(entries.Count - MaxEntries).ToList();
            // Needed on the first save, before the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* history is optional */ }
    }

    /// <summary>All saved history as CSV, for a spreadsheet of which sites were checked and how they scored.</summary>
    public static string ToCsv()
    {
        var sb = new System.Text.StringBuilder("Website,Completed,Score,Grade,High,Medium,Low\r\n");
        foreach (var x in Load().OrderBy(x => x.Completed))
        {
            // The host is quoted with inner quotes doubled, so a comma or quote in it can't split
            // the row.
            sb.Append($"\"{x.Host.Replace("\"", "\"\"")}\",{x.Completed:yyyy-MM-dd HH:mm},{x.Score},{x.Grade},{Count("HIGH")},{Count("MEDIUM")},{Count("LOW")}\r\n");

            // Counts keys whose severity half is exactly HIGH, MEDIUM or LOW; entries saved
            // without issues count 0.
            int Count(string label) => x.Issues?.Count(i => i.StartsWith(label + "|", StringComparison.Ordinal)) ?? 0;
        }
        return sb.ToString();
    }

    /// <summary>Forget one host's saved scans, as opposed to <see cref="Clear"/>, which wipes everything.</summary>
    public static void Remove(string host)
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var entries = Load();
            // The file is rewritten only when something matched.
            if (entries.RemoveAll(e => e.Host.Equals(host, StringComparison.OrdinalIgnoreCase)) > 0)
                File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Forget every saved scan - a fresh start.</summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
