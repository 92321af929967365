/*
 * Renders a finished scan into one of several report formats: CSV, plain text, Markdown, JSON,
 * SARIF, JUnit XML or HTML. ToFormat picks the writer from a file extension and falls back to
 * HTML. Each writer reads the same ScanResult and walks its Findings in their stored order. Small
 * helpers escape text for each format (Csv, Md, XmlSafe, and HtmlEncode inside ToHtml).
 * HeaderFixesBody turns header-related findings into server configuration snippets, which the
 * Markdown and HTML reports reuse and ToHeaderFixes returns on its own.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrabeDor;

/// <summary>
/// Turns a completed scan into reports.
/// </summary>
public static class ReportWriter
{
    /// <summary>
    /// Quotes one CSV cell and doubles any embedded quotes, so `say "hi"` becomes `"say ""hi"""`. A
    /// leading =, +, -, @, tab or CR gets an apostrophe prefix, so `-5` is written as `"'-5"` and a
    /// spreadsheet shows it as text rather than running it as a formula. The length check lets an
    /// empty value through as `""` without indexing past its end.
    /// </summary>
    private static string Csv(string value)
    {
        if (value.Length > 0 && "=+-@\t\r".Contains(value[0])) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Escapes one value for inline Markdown. CR and LF become spaces so a value cannot break out
    /// of its list item or heading. Each Markdown special character gets a backslash, so `a_b`
    /// becomes `a\_b`.
    /// </summary>
    private static string Md(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            if (c == '\n' || c == '\r') sb.Append(' ');
            else
            {
                if ("\\`*_[]<>|#".Contains(c)) sb.Append('\\');
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The extension is compared case-insensitively, so ".CSV" also gives CSV. ".xml" gives JUnit.
    /// Any other value, including ".html" or an empty string, gives HTML.
    /// </summary>
    public static string ToFormat(ScanResult result, string extension) => extension.ToLowerInvariant() switch
    {
        ".csv" => ToCsv(result),
        ".txt" => ToText(result),
        ".md" => ToMarkdown(result),
        ".json" => ToJson(result),
        ".sarif" => ToSarif(result),
        ".xml" => ToJUnit(result),
        _ => ToHtml(result)
    };

    public static string ToCsv(ScanResult result) => CsvFor(result.Findings);

    /// <summary>
    /// Writes one header row, then one row per finding, with CRLF line ends. The columns are fixed,
    /// so a new column needs the header text and the row to change together. With no findings, only
    /// the header row is returned.
    /// </summary>
    public static string CsvFor(IEnumerable<Finding> findings)
    {
        var sb = new StringBuilder();
        sb.Append("Severity,Category,Title,Detail,How to fix,Learn more\r\n");
        foreach (var f in findings)
            sb.Append(string.Join(",",
                Csv(f.Label), Csv(f.Category), Csv(f.Title), Csv(f.Detail),
                Csv(f.Recommendation), Csv(f.LearnMore))).Append("\r\n");
        return sb.ToString();
    }

    public static string ToFixList(ScanResult result)
    {
        // Keeps findings that compare at or below Medium and also have a recommendation. When none
        // are left, the empty string tells callers there is nothing to write.
        var items = result.Findings.Where(f => f.Severity <= Severity.Medium && f.HasRecommendation).ToList();
        if (items.Count == 0) return "";
        var sb = new StringBuilder();
        // The interpolated date uses the current culture, so month names follow the machine's
        // language.
        sb.Append($"Fix list for {Md(result.Target)} ({result.Completed:d MMMM yyyy})\r\n\r\n");
        foreach (var f in items)
            sb.Append($"- [ ] [{f.Label}] {Md(f.Title)} - {Md(f.Recommendation)}\r\n");
        return sb.ToString();
    }

    public static string ToHeaderFixes(ScanResult result)
    {
        var body = HeaderFixesBody(result);
        // The heading is added only when there is a body, so an empty result stays empty.
        return body.Length == 0 ? "" : $"# Header fixes for {result.Target}\n\n" + body;
    }

    // Maps findings to the headers they need. Matching is on the finding title.
    private static string HeaderFixesBody(ScanResult result)
    {
        // Entries are added in HeaderRules order, not in findings order, so every generated block
        // lists headers in the same sequence.
        var needed = new List<(string Name, string Value, string Extra)>();
        foreach (var rule in HeaderRules)
            if (result.Findings.Any(f => f.Title == rule.Title))
                needed.Add((rule.Name, rule.Value, rule.Extra));

        // Picks the header name out of titles such as "X-Powered-By header is disclosed". Only
        // names that start with X- match. Distinct stops a header that is reported twice from
        // being removed twice.
        var disclosed = result.Findings.Select(f => Regex.Match(f.Title, @"^(X-[A-Za-z0-9-]+) header is disclosed$"))
            .Where(x => x.Success).Select(x => x.Groups[1].Value).Distinct().ToList();
        bool serverDisclosed = result.Findings.Any(f => f.Title == "Server version is disclosed");
        // The empty string is the signal that the Markdown and HTML writers use to leave out the
        // whole section.
        if (needed.Count == 0 && disclosed.Count == 0 && !serverDisclosed) return "";

        var sb = new StringBuilder();
        sb.Append("Copy the block that matches how your site is hosted, then scan again. ");
        sb.Append("Test your site afterwards, because stricter headers can affect embeds and pop-up windows. ");
        sb.Append("Content-Security-Policy is not included, because it has to be written for each site.\n\n");

        // Only rules with a non-empty Extra note appear in this list. The blank line after it is
        // written only when at least one note was printed.
        foreach (var h in needed.Where(a => a.Extra.Length > 0)) sb.Append($"- {h.Name}: {h.Extra}\n");
        if (needed.Any(a => a.Extra.Length > 0)) sb.Append('\n');

        // The Apache, nginx, IIS and WordPress blocks all use the same needed and disclosed lists,
        // so every block sets and removes the same headers.
        sb.Append("## Apache (.htaccess, needs mod_headers)\n\n```apache\n");
        sb.Append("<IfModule mod_headers.c>\n");
        foreach (var h in needed) sb.Append($"  Header always set {h.Name} \"{h.Value}\"\n");
        foreach (var name in disclosed) sb.Append($"  Header always unset {name}\n  Header unset {name}\n");
        sb.Append("</IfModule>\n");
        // ServerTokens cannot go in .htaccess, so it is written as a comment for the main
        // configuration.
        if (serverDisclosed) sb.Append("# In the main server settings (not .htaccess): ServerTokens Prod\n");
        sb.Append("```\n\n");

        sb.Append("## nginx\n\n```nginx\n");
        foreach (var h in needed) sb.Append($"add_header {h.Name} \"{h.Value}\" always;\n");
        foreach (var name in disclosed) sb.Append($"proxy_hide_header {name};\nfastcgi_hide_header {name};\n");
        if (serverDisclosed) sb.Append("server_tokens off;\n");
        sb.Append("```\n\n");

        sb.Append("## IIS (web.config)\n\n```xml\n<system.webServer>\n");
        if (serverDisclosed)
            sb.Append("  <security>\n    <requestFiltering removeServerHeader=\"true\" />\n  </security>\n");
        sb.Append("  <httpProtocol>\n    <customHeaders>\n");
        // Only the IIS block HTML-encodes the value, because there it sits inside an XML
        // attribute.
        foreach (var h in needed) sb.Append($"      <add name=\"{h.Name}\" value=\"{WebUtility.HtmlEncode(h.Value)}\" />\n");
        foreach (var name in disclosed) sb.Append($"      <remove name=\"{name}\" />\n");
        sb.Append("    </customHeaders>\n  </httpProtocol>\n</system.webServer>\n```\n\n");

        sb.Append("## WordPress (functions.php or a code snippets plugin)\n\n```php\nadd_action( 'send_headers', function () {\n");
        foreach (var h in needed) sb.Append($"    header( '{h.Name}: {h.Value}' );\n");
        foreach (var name in disclosed) sb.Append($"    header_remove( '{name}' );\n");
        sb.Append("} );\n```\n");

        // A Server-version finding cannot be fixed from WordPress or .htaccess alone, so this
        // closing note points the reader to the host.
        if (serverDisclosed)
            sb.Append("\nThe Server header itself is set by the web server, so ask your host to hide the version if you cannot change the server settings.\n");
        return sb.ToString();
    }

    /// <summary>
    /// Plain-text report with CRLF line ends. When PageChecked is false, there is no grade line or
    /// score breakdown, and "Scan incomplete" is shown instead.
    /// </summary>
    public static string ToText(ScanResult result)
    {
        var sb = new StringBuilder();
        sb.Append($"Seldelio SiteSentry report\r\n{result.Target} - {result.Completed:d MMMM yyyy, HH:mm} - version {AppInfo.Version}\r\n");
        sb.Append(result.PageChecked ? $"Grade {result.Grade} - {result.Score}/100 - {result.Verdict}\r\n"
                                     : "Scan incomplete\r\n");
        sb.Append(result.Scope + "\r\n");
        if (result.PageChecked) sb.Append(result.ScoreBreakdown + "\r\n");
        if (result.HistoryNote.Length > 0) sb.Append(result.HistoryNote + "\r\n");
        sb.Append("\r\n");
        // Up to the number of items TopFixes returns are numbered from 1. The section is skipped
        // when the list is empty.
        var top = result.TopFixes(3);
        if (top.Count > 0)
        {
            sb.Append("Fix these first:\r\n");
            for (int i = 0; i < top.Count; i++) sb.Append($"  {i + 1}. {top[i].Title} - {top[i].Recommendation}\r\n");
            sb.Append("\r\n");
        }
        foreach (var f in result.Findings)
        {
            // Every finding is listed, passes included. The Fix and More lines appear only when
            // the finding has that text.
            sb.Append($"[{f.Label}] {f.Title}\r\n  {f.Category}: {f.Detail}\r\n");
            if (f.HasRecommendation) sb.Append($"  Fix: {f.Recommendation}\r\n");
            if (f.HasLearnMore) sb.Append($"  More: {f.LearnMore}\r\n");
            sb.Append("\r\n");
        }
        sb.Append("Created by Sam Taylor - https://www.samtaylor.example/\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Markdown version of the text report. It adds per-severity counts, a level-three heading per
    /// finding and the header-fix section. Values that come from findings pass through Md.
    /// </summary>
    public static string ToMarkdown(ScanResult result)
    {
        var sb = new StringBuilder();
        sb.Append("# Seldelio SiteSentry report\n\n");
        sb.Append($"**{Md(result.Target)}** · {result.Completed:d MMMM yyyy, HH:mm} · version {AppInfo.Version}\n\n");
        sb.Append(result.PageChecked ? $"## Grade {result.Grade} · {result.Score}/100 · {result.Verdict}\n\n"
                                     : "## Scan incomplete\n\n");
        // Counts come from result.Count for each of the five severities in a fixed order.
        sb.Append($"{result.Count(Severity.High)} high · {result.Count(Severity.Medium)} medium · {result.Count(Severity.Low)} low · {result.Count(Severity.Info)} info · {result.Count(Severity.Pass)} passed\n\n");
        sb.Append($"{Md(result.Scope)}\n\n");
        if (result.PageChecked) sb.Append($"{Md(result.ScoreBreakdown)}\n\n");
        if (result.HistoryNote.Length > 0) sb.Append($"{Md(result.HistoryNote)}\n\n");
        var top = result.TopFixes(3);
        if (top.Count > 0)
        {
            sb.Append("## Fix these first\n\n");
            for (int i = 0; i < top.Count; i++) sb.Append($"{i + 1}. **{Md(top[i].Title)}** – {Md(top[i].Recommendation)}\n");
            sb.Append('\n');
        }
        sb.Append("## All results\n\n");
        foreach (var f in result.Findings)
        {
            sb.Append($"### [{f.Label}] {Md(f.Title)}\n\n*{Md(f.Category)}* – {Md(f.Detail)}\n\n");
            if (f.HasRecommendation) sb.Append($"**Fix:** {Md(f.Recommendation)}\n\n");
            if (f.HasLearnMore) sb.Append($"[Learn more]({f.LearnMore})\n\n");
        }
        string fixes = HeaderFixesBody(result);
        if (fixes.Length > 0)
            sb.Append("## Suggested header fixes\n\n").Append(fixes.Replace("\n## ", "\n### ")).Append('\n');
        sb.Append("---\n\n");
        sb.Append("This is an automated surface check of one page and a few well-known addresses. It is not a penetration test and does not prove a site is secure.\n\n");
        sb.Append("Created by Sam Taylor · https://www.samtaylor.example/\n");
        return sb.ToString();
    }

    /// <summary>
    /// Builds an anonymous object and serializes it. Property names are written exactly as declared
    /// here, so renaming one changes the JSON that consumers read.
    /// </summary>
    public static string ToJson(ScanResult result)
    {
        var doc = new
        {
            app = "Seldelio SiteSentry",
            version = AppInfo.Version,
            productSite = "https://www.samtaylor.example/",
            targetName = result.Target,
            generated = result.Completed,
            scanCompleted = result.PageChecked,
            score = result.Score,
            grade = result.Grade,
            verdict = result.Verdict,
            scoreBreakdown = result.ScoreBreakdown,
            scope = new { filesChecked = result.FilesChecked, emailChecked = result.EmailChecked },
            ignoredCount = result.IgnoredCount,
            comparison = result.HistoryNote,
            counts = new
            {
                high = result.Count(Severity.High),
                medium = result.Count(Severity.Medium),
                low = result.Count(Severity.Low),
                info = result.Count(Severity.Info),
                pass = result.Count(Severity.Pass)
            },
            categories = result.Findings.GroupBy(f => f.Category).Select(g => new
            {
                name = g.Key,
                high = g.Count(f => f.Severity == Severity.High),
                medium = g.Count(f => f.Severity == Severity.Medium),
                low = g.Count(f => f.Severity == Severity.Low),
                info = g.Count(f => f.Severity == Severity.Info),
                pass = g.Count(f => f.Severity == Severity.Pass)
            }),
            checks = result.Findings.Select(f => new
            {
                severity = f.Label,
                category = f.Category,
                name = f.Title,
                detail = f.Detail,
                recommendation = f.Recommendation,
                learnMore = f.LearnMore,
                ruleId = f.RuleId
            })
        };
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Maps a severity to a SARIF result level. Every value other than High and Medium becomes
    /// "note".
    /// </summary>
    internal static string SarifLevel(Severity s) => s switch
    {
        Severity.High => "error",
        Severity.Medium => "warning",
        _ => "note"
    };

    /// <summary>
    /// String scores for the SARIF security-severity property: 8.0 for High, 5.0 for Medium and 3.0
    /// for anything else.
    /// </summary>
    internal static string SecuritySeverity(Severity s) => s switch
    {
        Severity.High => "8.0",
        Severity.Medium => "5.0",
        _ => "3.0"
    };

    public static string ToSarif(ScanResult result)
    {
        // Only findings that compare at or below Medium go into SARIF, so passes and informational
        // results are left out.
        var findings = result.Findings.Where(f => f.Severity <= Severity.Medium).ToList();
        var rules = findings.GroupBy(f => f.RuleId).Select(g =>
        {
            // One rule per RuleId. The first finding in each group supplies the name, description,
            // level and help, so later findings with the same id do not change the rule.
            var f = g.First();
            var rule = new Dictionary<string, object?>
            {
                ["id"] = f.RuleId,
                ["name"] = f.Category,
                ["shortDescription"] = new { text = f.Title },
                ["defaultConfiguration"] = new { level = SarifLevel(f.Severity) },
                ["properties"] = new Dictionary<string, object?>
                {
                    ["security-severity"] = SecuritySeverity(f.Severity),
                    ["tags"] = new[] { f.Category }
                }
            };
            if (f.HasRecommendation) rule["help"] = new { text = f.Recommendation };
            if (f.HasLearnMore) rule["helpUri"] = f.LearnMore;
            return rule;
        }).ToList();
        string uri = "https://" + result.Target + "/";
        var runResults = findings.Select(f => new Dictionary<string, object?>
        {
            ["ruleId"] = f.RuleId,
            ["level"] = SarifLevel(f.Severity),
            ["message"] = new { text = f.Detail.Length > 0 ? f.Title + ": " + f.Detail : f.Title },
            ["locations"] = new object[] { new
            {
                physicalLocation = new { artifactLocation = new { uri } }
            } }
        }).ToList();
        // A single run carries the tool driver, its rules and all results. Dictionaries are used
        // so that keys like "$schema" and "security-severity" keep their exact spelling.
        var sarif = new Dictionary<string, object?>
        {
            ["$schema"] = "https://json.schemastore.org/sarif-2.1.0.json",
            ["version"] = "2.1.0",
            ["runs"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["tool"] = new Dictionary<string, object?>
                    {
                        ["driver"] = new Dictionary<string, object?>
                        {
                            ["name"] = "Seldelio SiteSentry",
                            ["version"] = AppInfo.Version,
                            ["informationUri"] = "https://www.samtaylor.example/",
                            ["rules"] = rules
                        }
                    },
                    ["results"] = runResults
                }
            }
        };
        return JsonSerializer.Serialize(sarif, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>XML 1.0 cannot carry most control characters; strip them before writing attributes or text.</summary>
    private static string XmlSafe(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c is '\t' or '\n' or '\r' or (>= ' ' and < '\ud800') or (> '\udfff' and < '\ufffe'))
                sb.Append(c);
            // A whole surrogate pair is a valid XML character, such as an emoji; a lone half is not.
            else if (char.IsSurrogatePair(value, i))
                sb.Append(c).Append(value[++i]);
        }
        return sb.ToString();
    }

    /// <summary>JUnit XML for CI dashboards: failing severities become failures, Info becomes a skip, Pass is a passing testcase.</summary>
    public static string ToJUnit(ScanResult result)
    {
        // Totals: tests counts every finding, failures counts those at or below Medium, and
        // skipped counts Info. Time is seconds to one decimal in the invariant culture, so 12.34 s
        // is written as "12.3".
        var suite = new XElement("testsuite",
            new XAttribute("name", XmlSafe($"Seldelio SiteSentry: {result.Target}")),
            new XAttribute("tests", result.Findings.Count),
            new XAttribute("failures", result.Findings.Count(f => f.Severity <= Severity.Medium)),
            new XAttribute("skipped", result.Count(Severity.Info)),
            new XAttribute("time", result.Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)));
        foreach (var f in result.Findings)
        {
            var testcase = new XElement("testcase", new XAttribute("classname", XmlSafe(f.Category)), new XAttribute("name", XmlSafe(f.Title)));
            // The failure body is the detail, plus a "Fix:" line when there is a recommendation.
            string message = XmlSafe(f.Detail + (f.HasRecommendation ? "\nFix: " + f.Recommendation : ""));
            if (f.Severity <= Severity.Medium)
            {
                testcase.Add(new XElement("failure",
                    new XAttribute("message", XmlSafe(f.Title)),
                    new XAttribute("type", f.Label),
                    message));
            }
            else if (f.Severity == Severity.Info)
            {
                testcase.Add(new XElement("skipped", new XAttribute("message", XmlSafe(f.Detail))));
            }
            suite.Add(testcase);
        }
        // XElement's string form leaves out the XML declaration, so it is prepended by hand.
        // XElement escapes markup characters in text and attributes.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + new XElement("testsuites", suite);
    }

    /// <summary>
    /// Self-contained HTML report with inline CSS, including dark-mode and print rules. Every value
    /// from the scan goes through E, the local HtmlEncode wrapper.
    /// </summary>
    public static string ToHtml(ScanResult result)
    {
        string E(string value) => System.Net.WebUtility.HtmlEncode(value);
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en-GB\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
          .Append($"<title>Security report: {E(result.Target)}</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;background:#f5f7fb;color:#101828;max-width:860px;margin:32px auto;padding:0 16px;overflow-wrap:anywhere}")
          .Append(".card{background:#fff;border:1px solid #e4e7ec;border-radius:12px;padding:16px 20px;margin:12px 0}")
          .Append(".tag{display:inline-block;font-size:12px;font-weight:700;padding:3px 9px;border-radius:99px;margin:0 8px 6px 0}a{color:#2563eb}")
          .Append(".bar{height:8px;background:#eef2f6;border-radius:99px;margin:10px 0}.bar span{display:block;height:100%;border-radius:99px;background:#2563eb}")
          .Append("@media (prefers-color-scheme:dark){body{background:#0b1220;color:#e5e7eb}.card{background:#111a2e;border-color:#243049}.bar{background:#243049}a{color:#7aa2ff}}")
          .Append("@media print{body{background:#fff;color:#101828;margin:0}.card{background:#fff;border-color:#e4e7ec;break-inside:avoid}a{color:#2563eb}}")
          .Append("</style></head><body>")
          .Append($"<h1>Seldelio SiteSentry report</h1><p><b>{E(result.Target)}</b> · {result.Completed:d MMMM yyyy, HH:mm} · version {AppInfo.Version}</p>")
          .Append($"<div class=\"card\"><h2>Grade {E(result.Grade)}{(result.PageChecked ? $" · {result.Score}/100 · {E(result.Verdict)}" : " · scan incomplete")}</h2>");
        if (result.PageChecked)
            sb.Append($"<div class=\"bar\"><span style=\"width:{result.Score}%\"></span></div>");
        sb.Append($"{result.Count(Severity.High)} high · {result.Count(Severity.Medium)} medium · {result.Count(Severity.Low)} low · {result.Count(Severity.Info)} info · {result.Count(Severity.Pass)} passed<p>");
        // Each category tag takes its colours and text from the entries that Categories returns.
        foreach (var s in result.Categories())
            sb.Append($"<span class=\"tag\" style=\"color:{s.Foreground};background:{s.Background}\">{E(s.Text)}</span>");
        sb.Append("</p>");
        sb.Append($"<p><small>{E(result.Scope)}</small></p>");
        if (result.PageChecked) sb.Append($"<p><small>{E(result.ScoreBreakdown)}</small></p>");
        if (result.HistoryNote.Length > 0) sb.Append($"<p><small>{E(result.HistoryNote)}</small></p>");
        sb.Append("</div>");

        // Categories are sorted by the lowest severity value among their findings, then by name.
        // With severities where lower means more serious, categories holding the worst findings
        // come first.
        var categories = result.Findings.GroupBy(f => f.Category)
            .OrderBy(g => g.Min(f => f.Severity)).ThenBy(g => g.Key).ToList();
        if (categories.Count > 0)
        {
            sb.Append("<div class=\"card\"><h2>Results by category</h2><table style=\"width:100%;border-collapse:collapse\">")
              .Append("<tr><th align=\"left\">Category</th><th>High</th><th>Medium</th><th>Low</th><th>Info</th><th>Pass</th></tr>");
            foreach (var g in categories)
            {
                sb.Append($"<tr style=\"border-top:1px solid #e4e7ec\"><td>{E(g.Key)}</td>");
                foreach (var level in new[] { Severity.High, Severity.Medium, Severity.Low, Severity.Info, Severity.Pass })
                {
                    int count = g.Count(f => f.Severity == level);
                    // A zero count is shown as a middle dot so that non-zero cells stand out.
                    sb.Append($"<td align=\"center\">{(count == 0 ? "·" : count.ToString())}</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table></div>");
        }

        var top = result.TopFixes(3);
        if (top.Count > 0)
        {
            sb.Append("<div class=\"card\"><h2>Fix these first</h2><ol>");
            foreach (var f in top) sb.Append($"<li><b>{E(f.Title)}</b><br>{E(f.Recommendation)}</li>");
            sb.Append("</ol></div>");
        }
        // Detailed cards are written for every non-pass finding. Passes are listed afterwards by
        // title only, in one compact card.
        foreach (var f in result.Findings.Where(x => x.Severity != Severity.Pass))
        {
            sb.Append($"<div class=\"card\"><span class=\"tag\" style=\"color:{f.Foreground};background:{f.Background}\">{f.Label}</span>")
              .Append($"<b>{E(f.Title)}</b><p>{E(f.Category)}: {E(f.Detail)}</p>");
            if (f.HasRecommendation) sb.Append($"<p><b>Fix:</b> {E(f.Recommendation)}</p>");
            if (f.HasLearnMore) sb.Append($"<p><a href=\"{E(f.LearnMore)}\" rel=\"noopener\">Learn more</a></p>");
            sb.Append("</div>");
        }
        var passes = result.Findings.Where(x => x.Severity == Severity.Pass).ToList();
        if (passes.Count > 0)
        {
            sb.Append($"<div class=\"card\"><h2>Passed checks ({passes.Count})</h2><ul>");
            foreach (var f in passes) sb.Append($"<li>{E(f.Title)}</li>");
            sb.Append("</ul></div>");
        }
        string fixes = HeaderFixesBody(result);
        if (fixes.Length > 0)
            sb.Append($"<div class=\"card\"><h2>Suggested header fixes</h2><pre style=\"white-space:pre-wrap;overflow-wrap:anywhere\">{E(fixes)}</pre></div>");
        // Footer: a disclaimer, a donation request, an affiliate hosting link and a credit line.
        sb.Append("<p><small>This is an automated surface check of one page and a few well-known addresses. It is not a penetration test and does not prove a site is secure.</small></p>")
          .Append("<div class=\"card\"><b>Did this report help?</b> I cannot continue offering this software for free without donations. <a href=\"https://www.samtaylor.example/donate/\">Please donate</a>.</div>")
          .Append("<div class=\"card\">Starting a website or moving host? <a href=\"https://www.samtaylor.example/bluehost/\" rel=\"sponsored\">See Bluehost hosting plans</a>. <small>Affiliate link: I may earn a commission at no extra cost to you.</small></div>")
          .Append("<p><small>Created by Sam Taylor · <a href=\"https://www.samtaylor.example/\">https://www.samtaylor.example/</a></small></p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Each entry holds the exact finding title to match, the header name, the value to suggest,
    /// and an optional note, where an empty string means no note. The HSTS max-age of 31536000
    /// seconds is 365 × 86400, one year.
    /// </summary>
    private static readonly (string Title, string Name, string Value, string Extra)[] HeaderRules =
    {
        ("Missing Strict-Transport-Security", "Strict-Transport-Security", "max-age=31536000", "Only add this once every part of the site works over HTTPS."),
        ("Missing X-Content-Type-Options", "X-Content-Type-Options", "nosniff", ""),
        ("No clickjacking protection", "X-Frame-Options", "SAMEORIGIN", "This stops other sites framing yours. Use a CSP frame-ancestors rule instead if you need to allow specific sites."),
        ("Missing Referrer-Policy", "Referrer-Policy", "strict-origin-when-cross-origin", ""),
        ("Missing Permissions-Policy", "Permissions-Policy", "camera=(), microphone=(), geolocation=()", "This switches those features off. Remove any you use."),
        ("Missing Cross-Origin-Opener-Policy", "Cross-Origin-Opener-Policy", "same-origin", "This can affect sign-in pop-ups that use a window opened by another site, so test it."),
        ("Missing Cross-Origin-Resource-Policy", "Cross-Origin-Resource-Policy", "same-site", "This can stop other sites loading your images or fonts, so test it.")
    };
}
