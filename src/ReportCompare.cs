using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BrabeDor;

/// <summary>
/// Compares a scan with a JSON report saved earlier.
/// </summary>
public static class ReportCompare
{
    // Read a string from a JSON object, tolerating a missing property or wrong type.
    internal static string? ReadString(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object
        && item.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// What a saved report holds for a comparison. Keys are its High, Medium and Low findings as
    /// ScanHistory.IssueKey builds them.
    /// </summary>
    internal sealed record SavedReport(string Target, DateTime? Generated, int Score, string Grade, HashSet<string> Keys);

    /// <summary>Reads a JSON report that ReportWriter.ToJson wrote; null when the file is not one.</summary>
    internal static SavedReport? Read(string file)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement root = doc.RootElement;
            if (ReadString(root, "targetName") is not { } target || ReadString(root, "grade") is not { } grade
                || !root.TryGetProperty("score", out JsonElement score) || !score.TryGetInt32(out int points)
                || !root.TryGetProperty("checks", out JsonElement checks) || checks.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            HashSet<string> keys = checks.EnumerateArray()
                .Select(c => (Severity: ReadString(c, "severity"), Name: ReadString(c, "name")))
                .Where(c => c.Severity is "HIGH" or "MEDIUM" or "LOW" && c.Name is not null)
                .Select(c => c.Severity + "|" + c.Name)
                .ToHashSet(StringComparer.Ordinal);
            DateTime? generated = DateTime.TryParse(ReadString(root, "generated"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime date) ? date : null;
            return new SavedReport(target, generated, points, grade, keys);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>A few plain sentences on what changed between a saved report and this scan.</summary>
    public static string Describe(ScanResult current, string file)
    {
        if (Read(file) is not { } saved)
        {
            return "That file is not a JSON report saved by Seldelio SiteSentry, so nothing was compared.";
        }
        HashSet<string> now = current.Findings.Where(f => f.Severity <= Severity.Low)
            .Select(ScanHistory.IssueKey).ToHashSet(StringComparer.Ordinal);
        List<string> fixedTitles = saved.Keys.Where(k => !now.Contains(k)).Select(ScanHistory.IssueTitle).ToList();
        List<string> newTitles = now.Where(k => !saved.Keys.Contains(k)).Select(ScanHistory.IssueTitle).ToList();
        int change = current.Score - saved.Score;

        // Six titles give the first five followed by "and 1 more".
        static string Shorten(List<string> titles) =>
            string.Join("; ", titles.Take(5)) + (titles.Count > 5 ? $" and {titles.Count - 5} more" : "");

        var text = new StringBuilder()
            .Append($"The saved report of {saved.Target}")
            .Append(saved.Generated is { } date ? $" from {date:d MMMM yyyy}" : "")
            .Append($" gave grade {saved.Grade} ({saved.Score}/100). ")
            .Append($"This scan gives grade {current.Grade} ({current.Score}/100), ")
            .Append(change > 0 ? $"up {change} points." : change < 0 ? $"down {-change} points." : "no change in points.")
            .Append(fixedTitles.Count > 0 ? $"\n\nFixed since then ({fixedTitles.Count}): {Shorten(fixedTitles)}." : "\n\nNothing has been fixed since then.")
            .Append(newTitles.Count > 0 ? $"\n\nNew since then ({newTitles.Count}): {Shorten(newTitles)}." : "\n\nNothing new has appeared since then.");
        if (!saved.Target.Equals(current.Target, StringComparison.OrdinalIgnoreCase))
        {
            text.Append($"\n\nNote: the saved report is of {saved.Target}, not {current.Target}.");
        }
        return text.ToString();
    }
}
