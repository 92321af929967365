/*
 * Adds findings to the caller's list from response headers, cookie strings and the page body that
 * are already in hand, making no requests of its own. Header checks look for single values, and
 * the Content Security Policy is split into directives. Each cookie is tested by its name and
 * attributes, and the page body is searched with regular expressions. Each regex call has a
 * two-second limit; a timeout ends the remaining content checks with one Info finding instead of
 * an exception.
 */
using System.Text.RegularExpressions;

namespace BrabeDor;

/// <summary>
/// Extra checks: less common headers, the Content Security Policy, cookies shared with subdomains and
/// a few signs of exposure in the page. Everything here uses the page that was already downloaded, so it adds
/// no requests.
/// </summary>
internal static class ExtraChecks
{
    /// <summary>
    /// Category names copied into findings. --skip-category and --only-category match these names,
    /// ignoring case.
    /// </summary>
    private const string Headers = "Security headers";
    private const string Exposure = "Information exposure";
    private const string Content = "Page content";

    /// <summary>
    /// Only appends; findings already in the list are left as they are.
    /// </summary>
    public static void Run(IReadOnlyDictionary<string, string> headers, IEnumerable<string> cookies,
        string body, List<Finding> findings)
    {
        void Add(Severity severity, string category, string title, string detail, string fix = "") =>
            findings.Add(new Finding(severity, category, title, detail, fix));
        // A missing header reads as "", so each check can test Length or compare text without a
        // null check. How names match depends on the dictionary's comparer.
        string Header(string name) => headers.TryGetValue(name, out string? value) ? value : "";

        // Headers that exist only to give attackers information.
        if (Header("X-Runtime").Length > 0)
        {
            Add(Severity.Info, Exposure, "X-Runtime header shows processing time",
                "Timing details can help someone work out how the server behaves.", "Remove the X-Runtime header on the live site.");
        }
        if (Header("X-Redirect-By").Length > 0)
        {
            Add(Severity.Info, Exposure, "X-Redirect-By header names the redirecting software",
                "X-Redirect-By: " + Header("X-Redirect-By"), "Remove the header if you do not need it.");
        }
        if (Header("X-Drupal-Cache").Length > 0 || Header("X-Drupal-Dynamic-Cache").Length > 0)
        {
            Add(Severity.Info, Exposure, "Drupal cache headers are visible", "These headers show that the site runs Drupal.",
                "Remove them at the web server or CDN.");
        }
        if (Header("X-Permitted-Cross-Domain-Policies").Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            Add(Severity.Low, Headers, "Cross-domain policy files are allowed everywhere",
                "X-Permitted-Cross-Domain-Policies is set to all.", "Set X-Permitted-Cross-Domain-Policies: none.");
        }
        if (Header("Access-Control-Allow-Private-Network").Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            Add(Severity.Low, Headers, "CORS allows private network access",
                "Pages from allowed sites are told they may reach this server on a private network.", "Remove the header unless you rely on it.");
        }

        // Content Security Policy sanity checks.
        var directives = Header("Content-Security-Policy").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(d => d.Length > 0).ToList();
        // script-src takes precedence, and default-src is the fallback when script-src is absent.
        // For example, "default-src *; script-src 'self'" gives ["script-src", "'self'"], so no
        // finding is added. Each directive is split on spaces, and its first word is the directive
        // name.
        string[]? script = directives.FirstOrDefault(d => d[0].Equals("script-src", StringComparison.OrdinalIgnoreCase))
            ?? directives.FirstOrDefault(d => d[0].Equals("default-src", StringComparison.OrdinalIgnoreCase));
        if (script != null)
        {
            var sources = script.Skip(1).Select(v => v.ToLowerInvariant()).ToList();
            // Browsers that support 'strict-dynamic' ignore host and scheme sources such as *, so
            // the broad source is not reported when it is present.
            if (!sources.Contains("'strict-dynamic'")
                && sources.Any(v => v is "*" or "https:" or "http:"))
            {
                Add(Severity.Low, Headers, "Content-Security-Policy lets scripts load from any site",
                    "A broad source such as * or https: gives little protection against injected scripts.",
                    "List only the sites you load scripts from, or use nonces.");
            }
            if (sources.Contains("'unsafe-hashes'"))
            {
                Add(Severity.Info, Headers, "Content-Security-Policy uses unsafe-hashes",
                    "This allows some inline event handlers to run.", "Move event handlers into script files, then remove 'unsafe-hashes'.");
            }
        }

        // Cookies for parent domains reach every subdomain.
        foreach (string cookie in cookies)
        {
            // The name is the text before the first =, which assumes Set-Cookie form such as
            // name=value; Path=/.
            string name = cookie.Split('=')[0].Trim();
            // A substring match that ignores case, so SESSIONID and access_token both count.
            bool sensitive = new[] { "sess", "auth", "token" }.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
            // Only the parts after the first ; are checked, so a cookie value that contains
            // Domain= is not mistaken for the attribute.
            bool sharedDomain = cookie.Split(';').Skip(1).Any(p => p.Trim().StartsWith("Domain=", StringComparison.OrdinalIgnoreCase));
            if (sensitive && sharedDomain)
            {
                Add(Severity.Info, "Cookies", $"Cookie '{name}' is shared with subdomains",
                    "It has a Domain attribute, so every subdomain receives it.", "Remove the Domain attribute unless subdomains need this cookie.");
            }
        }

        // Page content checks.
        try
        {
            // The limit applies to each Match call separately.
            var limit = TimeSpan.FromSeconds(2);
            bool Match(string pattern) => Regex.IsMatch(body, pattern, RegexOptions.IgnoreCase, limit);

            if (Match(@"\b(?:href|src|action)\s*=\s*[""']https?://[^/""'\s?#:@]+:[^/""'\s?#@]+@"))
            {
                Add(Severity.Medium, Content, "A link contains a username and password",
                    "An address in the page includes sign-in details. They are not shown or saved here.",
                    "Remove them from the page and change that password.");
            }
            if (Match(@"\bhref\s*=\s*[""']ftp://"))
            {
                Add(Severity.Info, Content, "The page links to FTP addresses", "FTP is not encrypted, and most browsers no longer open it.",
                    "Offer the files over HTTPS.");
            }
            if (Match(@"\bdocument\.write(?:ln)?\s*\("))
            {
                Add(Severity.Info, Content, "The page uses document.write", "It can slow the page and is easy to use unsafely.",
                    "Add content with standard DOM methods instead.");
            }
            if (Match(@"<input\b[^>]*\btype\s*=\s*[""']?file\b"))
            {
                Add(Severity.Info, Content, "The page has a file upload field", "Uploads are a common route for attacks.",
                    "Check file types and sizes on the server, and store uploads where they cannot run.");
            }
            // Any four dot-separated groups of one to three digits count, when followed by :, / or
            // a quote. The values are not checked to be below 256.
            if (Match(@"<form\b[^>]*\baction\s*=\s*[""']https?://\d{1,3}(?:\.\d{1,3}){3}[:/""']"))
            {
                Add(Severity.Low, Content, "A form sends data to an IP address", "Visitors and certificates cannot easily confirm who receives the data.",
                    "Send forms to a proper domain name over HTTPS.");
            }
            // The tag matches only when name comes before content.
            if (Match(@"<meta\b[^>]*\bname\s*=\s*[""']referrer[""'][^>]*\bcontent\s*=\s*[""']unsafe-url[""']"))
            {
                Add(Severity.Low, Content, "A meta tag sends full addresses to other sites",
                    "The referrer meta tag is set to unsafe-url.", "Use strict-origin-when-cross-origin.");
            }
        }
        catch (RegexMatchTimeoutException)
        {
            Add(Severity.Info, Content, "Some extra checks could not be completed",
                "The page took too long to analyse.");
        }
    }
}
