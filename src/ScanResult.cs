namespace BrabeDor;

/// <summary>One scanned site and what a scan of it produced. Kept apart from
/// the window so the scoring and ordering can be read and tested on their own.</summary>
public sealed class ScanResult
{
    /// <summary>The target exactly as given (the host, or the URL it was
    /// reached by).</summary>
    public required string Target { get; init; }
    /// <summary>
    /// Completed is set by the caller. Nothing in this class reads it.
    /// </summary>
    public DateTime Completed { get; set; }
    /// <summary>
    /// When this is false, Grade is "–" and Verdict is "Scan incomplete", whatever the score.
    /// </summary>
    public bool PageChecked { get; set; }
    /// <summary>How long the scan took.</summary>
    public TimeSpan Duration { get; set; }
    /// <summary>Whether exposed-file checks were run, recorded with the result so
    /// an opt-in probe shown in the report explains how it got there.</summary>
    public bool FilesChecked { get; set; }
    /// <summary>Whether the email-security checks were run, so a report can
    /// say so rather than just showing no email findings.</summary>
    public bool EmailChecked { get; set; }
    /// <summary>Findings removed by the ignore list. Counted so a clean report
    /// cannot be mistaken for a clean site when items were set aside.</summary>
    public int IgnoredCount { get; set; }
    /// <summary>How the score was reached, shown in the report so it is not a
    /// number the reader must take on trust.</summary>
    public string ScoreBreakdown
    {
        // The weights and the cap here repeat those in Score. Change them in both places, or the
        // text will describe a different number from the one shown.
        get
        {
            var parts = new List<string>();
            if (Count(Severity.High) > 0)
            {
                parts.Add($"{Count(Severity.High)} High × 25 = −{Count(Severity.High) * 25}");
            }

            if (Count(Severity.Medium) > 0)
            {
                parts.Add($"{Count(Severity.Medium)} Medium × 8 = −{Count(Severity.Medium) * 8}");
            }

            if (Count(Severity.Low) > 0)
            {
                parts.Add($"{Count(Severity.Low)} Low × 3 = −{Count(Severity.Low) * 3}");
            }

            // For example, 1 High and 2 Medium give "Deductions: 1 High × 25 = −25, 2 Medium × 8 =
            // −16."
            var text = "Starts at 100. "
                + (parts.Count > 0 ? "Deductions: " + string.Join(", ", parts) + "." : "No deductions.");
            if (Count(Severity.High) > 0)
            {
                text += " Any High finding caps the score at 59.";
            }

            // Score is floored at 0, so the deductions listed can add up to more than 100 minus
            // the score.
            return text + $" Score: {Score}.";
        }
    }

    /// <summary>Coverage, separate from the score: a clean score on a narrow
    /// scan is not the same claim as one across pages, headers, files, and email.</summary>
    public string Scope =>
        "Exposed file checks " + (FilesChecked ? "on" : "off")
        + ", email security checks " + (EmailChecked ? "on" : "off")
        + (IgnoredCount > 0 ? $", {IgnoredCount} finding(s) hidden by the ignore list" : "")
        + ".";

    /// <summary>A note kept with the scan in the history.</summary>
    public string HistoryNote { get; set; } = "";

    /// <summary>
    /// Order matters: TopFixes takes findings in list order, so the order they are added decides
    /// what is suggested first.
    /// </summary>
    public List<Finding> Findings { get; } = [];

    /// <summary>
    /// Count rescans the whole list on each call. Info and Pass are counted but never deducted.
    /// </summary>
    public int Count(Severity s) => Findings.Count(f => f.Severity == s);

    /// <summary>Out of 100, reduced per finding by how much it matters at
    /// its worst. Real problems pull the score down; passes do not change it.</summary>
    public int Score
    {
        get
        {
            // For example, 2 High, 3 Medium and 5 Low give 100 − 50 − 24 − 15 = 11.
            var score = 100
                        - Count(Severity.High) * 25
                        - Count(Severity.Medium) * 8
                        - Count(Severity.Low) * 3;
            // A site with a real fault must not be able to score well just
            // because it has many passes beside it.
            if (Count(Severity.High) > 0)
            {
                // 59 is one below the C threshold, so a single High means at most a D. For
                // example, one High alone would be 75 but becomes 59.
                score = Math.Min(score, 59);
            }

            // The floor stops the score going negative. For example, 5 High would give −25, which
            // is shown as 0.
            return Math.Max(score, 0);
        }
    }

    /// <summary>How the score changes as findings are fixed, so the payoff
    /// of each round of fixes can be seen.</summary>
    public string ScoreProjection
    {
        get
        {
            var high = Count(Severity.High);
            var medium = Count(Severity.Medium);
            // Unlike high and medium, this holds points already multiplied by 3, not a count.
            var low = Count(Severity.Low) * 3;
            var lines = new List<string>();
            if (high > 0)
            {
                // With every High gone the 59 cap no longer applies. For example, 1 High, 2 Medium
                // and 1 Low give 100 − 16 − 3 = 81.
                lines.Add($"Fix every High finding and the score becomes {Math.Max(100 - medium * 8 - low, 0)}/100.");
            }

            if (medium > 0)
            {
                // "High and" appears only when Highs exist. Otherwise this is the only line.
                lines.Add($"Fix every {(high > 0 ? "High and " : "")}Medium finding and it becomes {Math.Max(100 - low, 0)}/100.");
            }

            // The result is empty when there are no High or Medium findings, even if Lows remain.
            return string.Join(" ", lines);
        }
    }

    /// <summary>A letter for the score, shown large in the report so the
    /// overall result can be read at a glance without working out the scoring.</summary>
    public string Grade => !PageChecked ? "–" : Score switch
    {
        >= 90 => "A",
        >= 75 => "B",
        >= 60 => "C",
        >= 40 => "D",
        _ => "F",
    };

    /// <summary>
    /// This is keyed on the grade text, so "–" from an unchecked page falls through to "Scan
    /// incomplete".
    /// </summary>
    public string Verdict => Grade switch
    {
        "A" => "Excellent",
        "B" => "Good",
        "C" => "Needs attention",
        "D" => "Poor",
        "F" => "Serious problems",
        _ => "Scan incomplete",
    };

    /// <summary>The findings most worth fixing first: confirmed faults and
    /// warnings before passes, with a recommendation so a fix can be done
    /// rather than just a warning read.</summary>
    public List<Finding> TopFixes(int count) =>
        Findings.Where(f => f.Severity <= Severity.Low && f.HasRecommendation)
                .Take(count)
                .ToList();

    /// <summary>Findings grouped for the category column, with every
    /// distinct category getting an entry so none are missed.</summary>
    public List<CategorySummary> Categories() =>
        Findings.GroupBy(f => f.Category)
                .Select(g => new
                {
                    Name = g.Key,
                    Worst = g.Min(f => f.Severity),
                    Flagged = g.Count(f => f.Severity <= Severity.Low),
                })
                .OrderBy(x => x.Worst).ThenBy(x => x.Name)
                .Select(x => new CategorySummary(
                    x.Name,
                    x.Flagged > 0 ? $"{x.Name} · {x.Flagged}" : x.Name,
                    SeverityStyle.Foreground(x.Worst),
                    SeverityStyle.Background(x.Worst)))
                .ToList();
}

/// <summary>One category in the overview column, coloured by its worst
/// finding so a problem area is visible before the detail is read.</summary>
public sealed record CategorySummary(string Name, string Text, string Foreground, string Background);

/// <summary>One past scan, shown at the foot of the window so repeat
/// checks are recognisable.</summary>
public sealed record RecentScan(string Host, string Text);
