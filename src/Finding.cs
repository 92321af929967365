namespace BrabeDor;

/// <summary>Shared presentation colours so the window and the saved report
/// render a severity identically. Values are #RRGGBB, the only colour form
/// WPF will parse from a string, and the only one browsers accept.</summary>
public static class SeverityStyle
{
    /// <summary>Text colour for a severity.</summary>
    public static string Foreground(Severity s) => s switch
    {
        Severity.High => "#B42318",
        Severity.Medium => "#B54708",
        Severity.Low => "#854D0E",
        Severity.Info => "#1D4ED8",
        _ => "#067647",
    };

    /// <summary>Background tint for a severity.</summary>
    public static string Background(Severity s) => s switch
    {
        Severity.High => "#FEE4E2",
        Severity.Medium => "#FFEAD5",
        Severity.Low => "#FEF7C3",
        Severity.Info => "#DBEAFE",
        _ => "#D1FADF",
    };
}

/// <summary>A plain-English pointer to the standard behind a finding, so a
/// working developer can confirm the guidance rather than take it on trust.</summary>
public static class ReferenceLinks
{
    private const string Owasp = "https://owasp.org/www-project-secure-headers/";
    private const string OwaspTop10 = "https://owasp.org/Top10/";
    private const string Mdn = "https://developer.mozilla.org/docs/Web/";
    private const string Ico = "https://ico.org.uk/for-organisations/direct-marketing-and-privacy-and-electronic-communications/guidance-on-the-use-of-storage-and-access-technologies/";

    /// <summary>Matches the specific mistake before the broader category.</summary>
    private static readonly (string Title, string Link)[] ByTitle =
    [
        ("consent", Ico),
        ("tracking", Ico),
        ("Strict-Transport-Security", Mdn + "HTTP/Headers/Strict-Transport-Security"),
        ("HSTS", Mdn + "HTTP/Headers/Strict-Transport-Security"),
        ("Content-Security-Policy", Mdn + "HTTP/CSP"),
        ("X-Content-Type-Options", Mdn + "HTTP/Headers/X-Content-Type-Options"),
        ("clickjacking", Mdn + "HTTP/Headers/X-Frame-Options"),
        ("X-Frame-Options", Mdn + "HTTP/Headers/X-Frame-Options"),
        ("Referrer-Policy", Mdn + "HTTP/Headers/Referrer-Policy"),
        ("Permissions-Policy", Mdn + "HTTP/Headers/Permissions-Policy"),
        ("Cross-Origin-Opener-Policy", Mdn + "HTTP/Headers/Cross-Origin-Opener-Policy"),
        ("Cross-Origin-Resource-Policy", Mdn + "HTTP/Headers/Cross-Origin-Resource-Policy"),
        ("CORS", Mdn + "HTTP/CORS"),
        ("Subresource Integrity", Mdn + "Security/Subresource_Integrity"),
        ("integrity", Mdn + "Security/Subresource_Integrity"),
        ("Mixed content", Mdn + "Security/Mixed_content"),
        ("sandbox", Mdn + "HTML/Element/iframe#sandbox"),
        ("security.txt", "https://securitytxt.org/"),
        ("TLS-RPT", "https://datatracker.ietf.org/doc/html/rfc8460"),
        ("MTA-STS", "https://datatracker.ietf.org/doc/html/rfc8461"),
        ("DMARC", "https://datatracker.ietf.org/doc/html/rfc7489"),
        ("DKIM", "https://datatracker.ietf.org/doc/html/rfc6376"),
        ("SPF", "https://datatracker.ietf.org/doc/html/rfc7208"),
        ("CAA", "https://datatracker.ietf.org/doc/html/rfc8659"),
        ("jQuery", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("Bootstrap", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("lodash", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("AngularJS", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("Vue 2", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("Flash", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("end of life", OwaspTop10 + "A06_2021-Vulnerable_and_Outdated_Components/"),
        ("Timing-Allow-Origin", Mdn + "HTTP/Headers/Timing-Allow-Origin"),
        ("mobile viewport", Mdn + "HTML/Viewport_meta_tag"),
        ("Page language", Mdn + "HTML/Global_attributes/lang"),
        ("Open Graph", "https://ogp.me/"),
        ("canonical", "https://developers.google.com/search/docs/crawling-indexing/consolidate-duplicate-urls"),
        ("meta description", "https://developers.google.com/search/docs/appearance/snippet"),
        ("no title", "https://developers.google.com/search/docs/appearance/title-link"),
        ("sitemap", "https://www.sitemaps.org/protocol.html"),
        ("Source map", Mdn.Replace("Web/", "Tools/Debugger/How_to/Use_a_source_map")),
        ("JSON Web Token", "https://owasp.org/www-project-web-security-testing-guide/latest/4-Web_Application_Security_Testing/06-Session_Management_Testing/10-Testing_JSON_Web_Tokens"),
        ("WebSocket", Mdn + "API/WebSockets_API"),
        ("PHP error", OwaspTop10 + "A05_2021-Security_Misconfiguration/"),
        ("default web server", OwaspTop10 + "A05_2021-Security_Misconfiguration/"),
        ("X-Pingback", OwaspTop10 + "A05_2021-Security_Misconfiguration/"),
    ];

    /// <summary>An existing technical standard where possible; otherwise a
    /// general primary reference for the finding's category.</summary>
    public static string For(Finding f)
    {
        // Entries are tried in array order and the first match wins. A new key placed above an
        // existing one can take over titles that key used to match.
        foreach (var (title, link) in ByTitle)
        {
            // A key matches anywhere in the title and case is ignored. So "Page language" also
            // matches a title like "page language not declared".
            if (f.Title.Contains(title, StringComparison.OrdinalIgnoreCase))
            {
                return link;
            }
        }

        // This fallback is reached only when no title key matched. It compares the exact category
        // text. An unknown category gives an empty string, which HasLearnMore reads as "no link".
        return f.Category switch
        {
            "Security headers" => Owasp,
            "Cookies" => Mdn + "HTTP/Cookies",
            "Certificate" => Mdn + "Security/Transport_Layer_Security",
            "Exposed files" or "Information exposure" => OwaspTop10 + "A05_2021-Security_Misconfiguration/",
            "Privacy" => Ico,
            "Search and sharing" => "https://developers.google.com/search/docs/fundamentals/seo-starter-guide",
            "Accessibility and mobile" => Mdn.Replace("Web/", "Accessibility"),
            _ => "",
        };
    }

    /// <summary>An identifier built from the category and title, with numbers
    /// normalised, so it does not depend on finding order or counts.</summary>
    public static string RuleId(Finding f)
    {
        // Digits are collapsed before anything else, so counts in titles do not change the id. For
        // example, "3 cookies lack Secure" becomes "n cookies lack secure".
        var title = System.Text.RegularExpressions.Regex.Replace(f.Title, @"\d+", "n").ToLowerInvariant();
        // Each run of characters outside a-z and 0-9 becomes a single hyphen, and the ends are
        // trimmed. The previous example gives "n-cookies-lack-secure".
        var rule = System.Text.RegularExpressions.Regex.Replace(title, @"[^a-z0-9]+", "-").Trim('-');
        // Long titles are cut to 80 characters so ids stay a manageable length in an ignore file.
        if (rule.Length > 80)
        {
            // The cut can land just after a run's hyphen, so a trailing one is removed again.
            rule = rule[..80].TrimEnd('-');
        }

        // The category is slugged the same way but keeps its digits and has no length cap. For
        // example, "Security headers" with "No HSTS header" gives
        // "PSS-security-headers-no-hsts-header".
        return $"PSS-{System.Text.RegularExpressions.Regex.Replace(f.Category.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-')}-{rule}";
    }
}

/// <summary>One audit result. A positive result (the feature is present) is
/// recorded as Pass so the report can show what was verified, not only
/// what went wrong.</summary>
public sealed record Finding(
    Severity Severity,
    string Category,
    string Title,
    string Detail,
    string Recommendation = "")
{
    /// <summary>Shown as a severity chip beside the finding.</summary>
    public string Label => Severity == Severity.Pass ? "PASS" : Severity.ToString().ToUpperInvariant();
    /// <summary>Text colour for the chip and its border.</summary>
    public string Foreground => SeverityStyle.Foreground(Severity);

    /// <summary>Background tint. Matches the values the HTML report uses, so
    /// the window and the exported report cannot drift apart.</summary>
    public string Background => SeverityStyle.Background(Severity);
    /// <summary>
    /// Recommendation defaults to an empty string, so length alone decides this. TopFixes skips
    /// findings where it is false.
    /// </summary>
    public bool HasRecommendation => Recommendation.Length > 0;
    /// <summary>A reference for the finding, shown as a link.</summary>
    public string LearnMore => ReferenceLinks.For(this);
    /// <summary>
    /// LearnMore is recomputed on every read, so this check scans the title table again each time.
    /// </summary>
    public bool HasLearnMore => LearnMore.Length > 0;
    /// <summary>A RuleId (category plus title, numbers normalised), the identifier a user or
    /// integration writes into an ignore file or references in a report.</summary>
    public string RuleId => ReferenceLinks.RuleId(this);

    /// <summary>Whether the finding can be marked as seen-and-accepted.</summary>
    public bool CanIgnore => Severity == Severity.Medium || Severity == Severity.Low || Severity == Severity.Info;
}
