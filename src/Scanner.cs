using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BrabeDor;

/// <summary>Does the website scans. Everything here only reads. Nothing is ever sent that changes anything.</summary>
public sealed partial class Scanner : IDisposable
{
    /// <summary>Checks the response headers.</summary>
    private static void CheckHeaders(Page page, List<Finding> findings)
    {
        var h = page.Headers;
        // A missing header and an empty one both read as "", so the Length == 0 tests below treat
        // them alike.
        string Get(string name) => h.TryGetValue(name, out var v) ? v : "";

        // Uses the scheme of page.Url, which the messages treat as the final address. A page that
        // ends on http gets the High finding, and every HSTS check is skipped.
        bool tls = page.Url.Scheme == Uri.UriSchemeHttps;
        string csp = Get("Content-Security-Policy");

        if (!tls)
            findings.Add(new(Severity.High, "Transport", "Page is served without encryption",
                "The final address is " + page.Url.GetLeftPart(UriPartial.Path) + ".",
                "Serve the whole site over HTTPS."));

        string hsts;
        if (tls)
        {
            hsts = Get("Strict-Transport-Security");
            // Allows spaces around "=" and an optional quote before the number. A value too long
            // for a long fails TryParse and is reported as weak below, like a missing max-age.
            var age = Regex.Match(hsts, @"max-age\s*=\s*""?(\d+)", RegexOptions.IgnoreCase);
            if (hsts.Length == 0)
                findings.Add(new(Severity.Medium, "Security headers", "Missing Strict-Transport-Security",
                    "Browsers are not told to always use HTTPS.",
                    "Add: Strict-Transport-Security: max-age=31536000"));
            else if (!age.Success || !long.TryParse(age.Groups[1].Value, out long maxAge) || maxAge < 15552000)
                findings.Add(new(Severity.Low, "Security headers", "Weak Strict-Transport-Security", hsts,
                    "Use a max-age of at least 15552000 (180 days)."));
            else
            {
                findings.Add(new(Severity.Pass, "Security headers", "Strict-Transport-Security is set", hsts, ""));
                // Between 180 days and a year, the header gets both a Pass and this Info. Integer
                // division truncates, so 20000000 seconds shows as 231 days.
                if (maxAge < 31536000)
                    findings.Add(new(Severity.Info, "Security headers", "HSTS max-age is under one year",
                        $"max-age is {maxAge / 86400} days. One year (31536000) is the usual target, and is needed for preload.",
                        "Raise max-age to 31536000 once you are happy HTTPS works everywhere."));
            }
        }

        if (csp.Length == 0)
            findings.Add(new(Severity.Medium, "Security headers", "Missing Content-Security-Policy",
                "There is no enforced policy limiting where scripts and content load from.",
                "Add a policy, testing it first with Content-Security-Policy-Report-Only."));
        else if (csp.Contains("'unsafe-inline'") || csp.Contains("'unsafe-eval'"))
            findings.Add(new(Severity.Low, "Security headers", "Content-Security-Policy allows unsafe sources",
                "The policy contains 'unsafe-inline' or 'unsafe-eval'. Review whether nonces or hashes apply.",
                "Remove unsafe sources where possible."));
        else
            findings.Add(new(Severity.Pass, "Security headers", "Content-Security-Policy is set",
                "An enforced policy was found.", ""));

        if (Get("X-Content-Type-Options").Contains("nosniff", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Pass, "Security headers", "X-Content-Type-Options is set", "nosniff", ""));
        else
            findings.Add(new(Severity.Low, "Security headers", "Missing X-Content-Type-Options",
                "Browsers may guess content types.", "Add: X-Content-Type-Options: nosniff"));

        string xfo = Get("X-Frame-Options").Trim().ToUpperInvariant();
        // Any frame-ancestors directive counts as protection here, even a permissive one.
        // CheckExtraHeaders flags wildcard or bare-scheme frame-ancestors separately.
        bool frameOk = csp.Contains("frame-ancestors", StringComparison.OrdinalIgnoreCase)
                    || xfo == "DENY" || xfo == "SAMEORIGIN";
        if (frameOk)
            findings.Add(new(Severity.Pass, "Security headers", "Clickjacking protection is present", "Framing is restricted.", ""));
        else
            findings.Add(new(Severity.Medium, "Security headers", "No clickjacking protection",
                "Other sites may be able to frame this page.",
                "Add CSP frame-ancestors 'self', or X-Frame-Options: SAMEORIGIN."));

        string referrer = Get("Referrer-Policy");
        if (referrer.Length == 0)
            findings.Add(new(Severity.Low, "Security headers", "Missing Referrer-Policy",
                "Referrer behaviour is left to browser defaults.",
                "Add: Referrer-Policy: strict-origin-when-cross-origin"));
        else if (referrer.Contains("unsafe-url", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Low, "Security headers", "Referrer-Policy leaks full addresses", referrer,
                "Use strict-origin-when-cross-origin."));
        else
            findings.Add(new(Severity.Pass, "Security headers", "Referrer-Policy is set", referrer, ""));

        if (Get("Permissions-Policy").Length == 0)
            findings.Add(new(Severity.Low, "Security headers", "Missing Permissions-Policy",
                "Browser features such as camera and location are not explicitly restricted.",
                "Add a policy disabling features you do not use."));
        else
            findings.Add(new(Severity.Pass, "Security headers", "Permissions-Policy is set", "A policy was found.", ""));

        string server = Get("Server");
        // Flags a slash followed by a digit, as in "Apache/2". A bare product name is left alone.
        if (Regex.IsMatch(server, @"/\d"))
            findings.Add(new(Severity.Low, "Information exposure", "Server version is disclosed",
                "Server: " + server, "Hide version numbers in the web server settings."));

        foreach (string leaky in new[] { "X-Powered-By", "X-AspNet-Version", "X-AspNetMvc-Version", "X-Generator",
                                         "X-Debug-Token", "X-Debug-Token-Link" })
            if (Get(leaky).Length > 0)
                findings.Add(new(Severity.Low, "Information exposure", leaky + " header is disclosed",
                    leaky + ": " + Get(leaky), "Remove this header."));

        if (tls)
        {
            var hstsv = Get("Strict-Transport-Security");
            if (hstsv.Length > 0)
            {
                // Preload is only suggested once includeSubDomains is present, because preload
                // needs it. This runs only when the header is sent over HTTPS.
                if (!hstsv.Contains("includeSubDomains", StringComparison.OrdinalIgnoreCase))
                    findings.Add(new(Severity.Info, "Security headers", "HSTS does not cover subdomains",
                        "The Strict-Transport-Security header has no includeSubDomains directive.",
                        "Add includeSubDomains once every subdomain works over HTTPS."));
                else if (!hstsv.Contains("preload", StringComparison.OrdinalIgnoreCase))
                    findings.Add(new(Severity.Info, "Security headers", "HSTS preload is not enabled",
                        "The header covers subdomains but does not ask to be included in the browser preload lists.",
                        "Once every subdomain works over HTTPS and max-age is at least a year, consider adding preload and submitting the domain at hstspreload.org."));
            }
        }

        if (csp.Length > 0)
        {
            // The directive must open the policy or follow a semicolon. A source value that merely
            // contains the text "script-src" is therefore not mistaken for the directive.
            if (!Regex.IsMatch(csp, @"(^|;)\s*default-src\b", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(csp, @"(^|;)\s*script-src\b", RegexOptions.IgnoreCase))
                findings.Add(new(Severity.Low, "Security headers", "Content-Security-Policy has no script controls",
                    "The policy has neither default-src nor script-src, so scripts are not restricted.",
                    "Add default-src 'self' or a script-src directive."));

            // A wildcard source must be followed by a space, a semicolon or the end of the policy,
            // and so must a bare scheme. "script-src 'self' https:" matches. A source with a host
            // after https: does not, because a slash follows the colon.
            if (Regex.IsMatch(csp, @"(script-src|default-src)[^;]*(\s\*(\s|;|$)|\shttps?:(\s|;|$))", RegexOptions.IgnoreCase))
                findings.Add(new(Severity.Low, "Security headers", "Content-Security-Policy allows scripts from anywhere",
                    "A wildcard or a bare http:/https: source in script-src or default-src weakens the policy.",
                    "List the specific hosts you trust instead."));

            // object-src falls back to default-src, so either directive anywhere in the policy is
            // enough to skip this note.
            if (!csp.Contains("object-src", StringComparison.OrdinalIgnoreCase)
                && !csp.Contains("default-src", StringComparison.OrdinalIgnoreCase))
                findings.Add(new(Severity.Info, "Security headers", "Content-Security-Policy has no object-src",
                    "Plugins such as Flash or Java applets are not restricted.",
                    "Add object-src 'none'."));

            if (!csp.Contains("base-uri", StringComparison.OrdinalIgnoreCase))
                findings.Add(new(Severity.Info, "Security headers", "Content-Security-Policy has no base-uri",
                    "Injected base tags could redirect relative links.",
                    "Add base-uri 'self'."));
        }

        if (Get("Cross-Origin-Opener-Policy").Length == 0)
            findings.Add(new(Severity.Info, "Security headers", "Missing Cross-Origin-Opener-Policy",
                "Pages are not isolated from windows opened by other sites.",
                "Consider: Cross-Origin-Opener-Policy: same-origin"));

        if (Get("Cross-Origin-Resource-Policy").Length == 0)
            findings.Add(new(Severity.Info, "Security headers", "Missing Cross-Origin-Resource-Policy",
                "Other sites may embed your resources.",
                "Consider: Cross-Origin-Resource-Policy: same-site"));

        // "1" and "1; mode=block" are reported. "0" is the recommended value and passes silently.
        if (Get("X-XSS-Protection").Trim().StartsWith("1"))
            findings.Add(new(Severity.Info, "Security headers", "Deprecated X-XSS-Protection header",
                "X-XSS-Protection: " + Get("X-XSS-Protection") + ". Modern browsers ignore it, and old ones can be exploited by it.",
                "Remove it, or set it to 0, and rely on Content-Security-Policy."));

        // Fires only when both caching headers are absent. Cache-Control: public on such a page is
        // reported in CheckMoreHeaders.
        if (Get("Cache-Control").Length == 0 && Get("Expires").Length == 0 && page.Cookies.Count > 0)
            findings.Add(new(Severity.Info, "Security headers", "No caching instructions on a page that sets cookies",
                "Shared caches may keep copies of personalised pages.",
                "Add Cache-Control: no-store or private on personalised pages."));

        // Informational only. The null origin and wildcard-with-credentials cases are rated in
        // CheckExtraHeaders.
        if (Get("Access-Control-Allow-Origin").Trim() == "*")
            findings.Add(new(Severity.Info, "Security headers", "Any website may read this response (CORS)",
                "Access-Control-Allow-Origin is *. This is fine for public content only.", ""));
    }

    /// <summary>Checks the rest of the response headers.</summary>
    private static void CheckMoreHeaders(Page page, List<Finding> findings)
    {
        var h = page.Headers;
        string Get(string name) => h.TryGetValue(name, out var v) ? v : "";

        // Report-only means the policy is being tested but nothing is blocked.
        if (Get("Content-Security-Policy").Length == 0 && Get("Content-Security-Policy-Report-Only").Length > 0)
            findings.Add(new(Severity.Info, "Security headers", "Content-Security-Policy is in report-only mode",
                "A policy is being tested, but it is not enforced, so it does not block anything yet.",
                "When the reports look clean, switch to an enforced Content-Security-Policy header."));

        if (Get("Public-Key-Pins").Length > 0 || Get("Public-Key-Pins-Report-Only").Length > 0)
            findings.Add(new(Severity.Low, "Security headers", "Obsolete Public-Key-Pins header",
                "HTTP public key pinning was removed from browsers because a mistake could lock visitors out of a site for months.",
                "Remove the header."));

        if (Get("Expect-CT").Length > 0)
            findings.Add(new(Severity.Info, "Security headers", "Obsolete Expect-CT header",
                "Browsers no longer use this header.", "Remove the header."));

        // Skipped when Permissions-Policy is present, since CheckHeaders already passes that.
        if (Get("Feature-Policy").Length > 0 && Get("Permissions-Policy").Length == 0)
            findings.Add(new(Severity.Info, "Security headers", "Old Feature-Policy header used instead of Permissions-Policy",
                "Feature-Policy was replaced by Permissions-Policy.",
                "Switch to Permissions-Policy."));

        // CheckHeaders will already have reported missing clickjacking protection here, unless CSP
        // frame-ancestors is present.
        if (Get("X-Frame-Options").Trim().StartsWith("ALLOW-FROM", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Info, "Security headers", "X-Frame-Options ALLOW-FROM is ignored by browsers",
                "Modern browsers do not support this value, so the page is effectively unprotected from framing.",
                "Use the CSP frame-ancestors directive instead."));

        if (page.Cookies.Count > 0
            && Regex.IsMatch(Get("Cache-Control"), @"\bpublic\b", RegexOptions.IgnoreCase))
            findings.Add(new(Severity.Low, "Security headers", "A page that sets cookies can be cached publicly",
                "Cache-Control: " + Get("Cache-Control") + ". A shared cache could store the page and its cookie and serve them to other visitors.",
                "Use Cache-Control: private or no-store on pages that set cookies."));

        // Accepts "h3=" and draft forms such as "h3-29=".
        if (Regex.IsMatch(Get("Alt-Svc"), @"\bh3(-\d+)?=", RegexOptions.IgnoreCase))
            findings.Add(new(Severity.Pass, "Performance", "HTTP/3 is available",
                "The server advertises HTTP/3 (QUIC), which is faster on poor connections.", ""));
    }

    /// <summary>Checks the response headers that are usually missed.</summary>

    // Headers that are usually forgotten: CORS, content type, and hidden server labels.
    private static void CheckExtraHeaders(Page page, List<Finding> findings)
    {
        var h = page.Headers;
        string Get(string name) => h.TryGetValue(name, out var v) ? v : "";

        string acao = Get("Access-Control-Allow-Origin").Trim();
        if (acao.Equals("null", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Medium, "Security headers", "CORS allows the null origin",
                "Access-Control-Allow-Origin is null. Sandboxed frames and local files send that origin, so this lets them read responses.",
                "Name the specific sites that need access instead of null."));

        // Both values are trimmed. The credentials value is matched ignoring case.
        if (acao == "*" && Get("Access-Control-Allow-Credentials").Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Low, "Security headers", "CORS combines a wildcard with credentials",
                "Access-Control-Allow-Origin is * and credentials are allowed. Browsers refuse this combination, which usually means the CORS setup is wrong.",
                "List the specific origins that may send credentials, and never reflect any origin."));

        string csp = Get("Content-Security-Policy");
        if (csp.Length > 0)
        {
            // data: must be preceded by whitespace, as any source after the directive name is.
            if (Regex.IsMatch(csp, @"(script-src|default-src)[^;]*\sdata:", RegexOptions.IgnoreCase))
                findings.Add(new(Severity.Low, "Security headers", "Content-Security-Policy allows scripts from data: addresses",
                    "A data: source in script-src or default-src lets injected content run as script.",
                    "Remove data: from the script sources."));
            if (Regex.IsMatch(csp, @"frame-ancestors[^;]*(\s\*(\s|;|$)|\shttps?:(\s|;|$))", RegexOptions.IgnoreCase))
                findings.Add(new(Severity.Low, "Security headers", "Content-Security-Policy lets any site frame this page",
                    "The frame-ancestors directive contains a wildcard or a bare scheme, so clickjacking protection is not effective.",
                    "Use frame-ancestors 'self', or list the specific sites that may embed the page."));
        }

        string contentType = Get("Content-Type");
        if (contentType.Length == 0)
            findings.Add(new(Severity.Low, "Security headers", "Missing Content-Type",
                "The response does not say what kind of content it is, so browsers have to guess.",
                "Send Content-Type: text/html; charset=utf-8"));
        else if (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)
                 && !contentType.Contains("charset", StringComparison.OrdinalIgnoreCase)
                 && !page.Body.Contains("charset", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Info, "Security headers", "No character set declared",
                "Neither the Content-Type header nor the page names a character set, so browsers may guess and misread text.",
                "Send Content-Type: text/html; charset=utf-8"));

        foreach (var name in new[] { "X-Backend-Server", "X-Server-Name", "X-Hostname", "X-Host", "X-Real-Server" })
            if (Get(name).Length > 0)
                findings.Add(new(Severity.Low, "Information exposure", name + " header reveals internal server details",
                    name + ": " + Get(name), "Remove this header, or have your host remove it."));

        if (Get("Server-Timing").Length > 0)
            findings.Add(new(Severity.Info, "Information exposure", "Server-Timing header is exposed",
                "Timing details about work done on the server are visible to visitors.",
                "Remove the header on production sites unless you need it."));

        // Same version test as the Server header, applied to Via.
        if (Regex.IsMatch(Get("Via"), @"/\d"))
            findings.Add(new(Severity.Info, "Information exposure", "Via header reveals proxy software",
                "Via: " + Get("Via"), "Hide proxy version numbers in the proxy settings."));

        // A wrong server clock makes certificate, cookie and caching checks unreliable.
        if (DateTimeOffset.TryParse(Get("Date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var serverDate))
        {
            // Duration makes the skew positive whichever clock is ahead. AssumeUniversal only
            // applies when the Date text carries no zone of its own.
            var skew = (DateTimeOffset.Now - serverDate).Duration();
            // The gap must exceed ten minutes. The minutes in the message are rounded, so a 10.4
            // minute gap would read as 10.
            if (skew > TimeSpan.FromMinutes(10))
                findings.Add(new(Severity.Info, "Hosting", "Server clock differs from this computer",
                    $"The server reported {serverDate:u}, about {Math.Round(skew.TotalMinutes)} minutes away from this computer's clock. Either clock may be wrong. A badly wrong server clock can break certificates, logins and caching.",
                    "Check the time on this computer, and that the server keeps its time with NTP."));
        }
    }

    /// <summary>Flags server software versions that no longer receive security fixes. A finding needs a reported version, so this only looks at headers.</summary>

    // Software versions that no longer receive security fixes, read from the
    // server's own headers only (a finding needs a header to quote).
    private static void CheckEndOfLifeSoftware(Page page, List<Finding> findings)
    {
        string Get(string name) => page.Headers.TryGetValue(name, out var v) ? v : "";
        // Server and X-Powered-By are searched together, so a product name in either header is
        // found.
        string combined = Get("Server") + " " + Get("X-Powered-By");
        // Dates in the table below carry no time of day, so they compare as midnight. Because the
        // test is "now > ended", any moment on the listed day already counts as past.
        var now = DateTime.Now;

        // The date each PHP 8.x minor version stops receiving security fixes.
        var phpSecurityEnd = new Dictionary<int, DateTime>
        {
            [0] = new(2023, 11, 26), [1] = new(2025, 12, 31), [2] = new(2026, 12, 31),
            [3] = new(2027, 12, 31), [4] = new(2028, 12, 31), [5] = new(2029, 12, 31)
        };
        var php = Regex.Match(combined, @"PHP/(\d+)\.(\d+)", RegexOptions.IgnoreCase);
        if (php.Success && int.TryParse(php.Groups[1].Value, out int phpMajor)
                        && int.TryParse(php.Groups[2].Value, out int phpMinor))
        {
            string shown = $"PHP {phpMajor}.{phpMinor}";
            // PHP below 8 is always reported. An 8.x minor missing from the table reports nothing,
            // and so does any major above 8. For 8.x, passing the end date gives Low. Being within
            // 90 days before it gives Info instead, so one version never produces both.
            if (phpMajor < 8 || (phpMajor == 8 && phpSecurityEnd.TryGetValue(phpMinor, out var ended) && now > ended))
                findings.Add(new(Severity.Low, "Information exposure", shown + " is end of life",
                    "The server reports " + shown + ". This version no longer receives security fixes.",
                    "Upgrade to a supported version, or ask your host to."));
            else if (phpMajor == 8 && phpSecurityEnd.TryGetValue(phpMinor, out var endsSoon)
                                    && (endsSoon - now).TotalDays <= 90)
                findings.Add(new(Severity.Info, "Information exposure",
                    $"{shown} security support ends on {endsSoon:d MMMM yyyy}",
                    "The server reports " + shown + ", which stops receiving security fixes soon.",
                    "Plan an upgrade to a newer PHP version."));
        }

        var apache = Regex.Match(combined, @"Apache/(\d+)\.(\d+)", RegexOptions.IgnoreCase);
        if (apache.Success && int.TryParse(apache.Groups[1].Value, out int apMajor)
                           && int.TryParse(apache.Groups[2].Value, out int apMinor))
        {
            // Anything below 2.4 is reported. 2.4 and later versions produce no finding.
            if (apMajor < 2 || (apMajor == 2 && apMinor < 4))
                findings.Add(new(Severity.Low, "Information exposure",
                    $"Apache {apMajor}.{apMinor} is end of life",
                    $"The server reports Apache {apMajor}.{apMinor}. The Apache 2.4 series is the only one still maintained.",
                    "Upgrade to a supported version, or ask your host to."));
        }

        var iis = Regex.Match(combined, @"Microsoft-IIS/(\d+)\.(\d+)", RegexOptions.IgnoreCase);
        // The minor version is quoted exactly as sent. Only the major decides.
        if (iis.Success && int.TryParse(iis.Groups[1].Value, out int iisMajor) && iisMajor < 10)
            findings.Add(new(Severity.Low, "Information exposure",
                $"IIS {iisMajor}.{iis.Groups[2].Value} is end of life",
                $"The server reports IIS {iisMajor}.{iis.Groups[2].Value}, which belongs to a Windows Server version that no longer receives security updates.",
                "Move the site to a supported version of Windows Server."));

        // Reads only X-AspNet-Version, anchored at its start, not the combined Server and
        // X-Powered-By text.
        var aspNet = Regex.Match(Get("X-AspNet-Version"), @"^(\d+)\.(\d+)");
        if (aspNet.Success && int.TryParse(aspNet.Groups[1].Value, out int anMajor) && anMajor < 4)
            findings.Add(new(Severity.Low, "Information exposure",
                $"ASP.NET {anMajor}.{aspNet.Groups[2].Value} is end of life",
                $"The server reports ASP.NET {anMajor}.{aspNet.Groups[2].Value}, which no longer receives security fixes.",
                "Upgrade to a supported .NET version."));

        var openssl = Regex.Match(combined, @"OpenSSL/(\d+)\.", RegexOptions.IgnoreCase);
        // The major version is compared as text. "10" differs from "1", so only the 1.x series
        // matches.
        if (openssl.Success && openssl.Groups[1].Value == "1")
            findings.Add(new(Severity.Low, "Information exposure", "OpenSSL 1.x is end of life",
                "The server reports an OpenSSL 1.x version. The 1.x series no longer receives public security fixes.",
                "Upgrade to a supported version, or ask your host to."));

        var python = Regex.Match(combined, @"Python/(\d+)\.", RegexOptions.IgnoreCase);
        if (python.Success && python.Groups[1].Value == "2")
            findings.Add(new(Severity.Low, "Information exposure", "Python 2 is end of life",
                "The server reports Python 2, which stopped receiving security fixes on 1 January 2020.",
                "Move the application to a supported Python 3 version."));
    }

    /// <summary>A few remaining single-page checks: unsafe referrer and frame values, missing form-action, and paths left in the page source.</summary>
    private static void CheckFinalDetails(Page page, List<Finding> findings)
    {
        string Get(string name) => page.Headers.TryGetValue(name, out var v) ? v : "";

        // Matches only when this is the whole value, so a list of fallback policies is not
        // reported here.
        if (Regex.IsMatch(Get("Referrer-Policy"), @"^\s*no-referrer-when-downgrade\s*$", RegexOptions.IgnoreCase))
            findings.Add(new(Severity.Low, "Security headers", "Referrer-Policy sends full addresses to other secure sites",
                "no-referrer-when-downgrade passes the full page address, including any query string, to every other HTTPS site a visitor goes to.",
                "Use strict-origin-when-cross-origin."));

        string xfo = Get("X-Frame-Options").Trim();
        // ALLOW-FROM is accepted here because CheckMoreHeaders already reports it. A merged value
        // such as "SAMEORIGIN, SAMEORIGIN" fails the anchored pattern and lands here.
        if (xfo.Length > 0 && !Regex.IsMatch(xfo, @"^(DENY|SAMEORIGIN|ALLOW-FROM\b.*)$", RegexOptions.IgnoreCase))
            findings.Add(new(Severity.Info, "Security headers", "X-Frame-Options has an invalid value",
                "X-Frame-Options: " + xfo + ". Browsers ignore values they do not understand, and a header sent twice is also ignored.",
                "Send a single X-Frame-Options: SAMEORIGIN or DENY, or use CSP frame-ancestors."));

        string csp = Get("Content-Security-Policy");
        // Applies only when a policy exists. A missing policy is already reported by CheckHeaders.
        if (csp.Length > 0 && !csp.Contains("form-action", StringComparison.OrdinalIgnoreCase)
            && page.Body.Contains("<form", StringComparison.OrdinalIgnoreCase))
            findings.Add(new(Severity.Info, "Security headers", "Content-Security-Policy has no form-action",
                "The page has a form, and the policy does not limit where forms can send data. Injected markup could point a form at another site.",
                "Add form-action 'self' (or list the sites your forms post to)."));

        // Each regex call below has its own two-second limit. A timeout abandons the rest of the
        // block, but findings already added stay in the list.
        var timeout = TimeSpan.FromSeconds(2);
        try
        {
            // Whitespace is allowed between the opening quote and "javascript:", so the count
            // includes padded values.
            int jsLinks = Regex.Matches(page.Body,
                @"\b(?:href|action)\s*=\s*[""']\s*javascript:", RegexOptions.IgnoreCase, timeout).Count;
            if (jsLinks > 0)
                findings.Add(new(Severity.Info, "Page content", $"{jsLinks} javascript: link(s) in the page",
                    "Links that run script need 'unsafe-inline' in a Content-Security-Policy, which weakens it.",
                    "Use normal links with event listeners in a script file instead."));

            // Looks for Windows paths under inetpub, xampp, wamp or Users, for /var/www/, and for
            // public_html or www folders under /home.
            if (Regex.IsMatch(page.Body,
                    @"[A-Za-z]:\\(?:inetpub|xampp|wamp|Users)\\|/var/www/|/home/[a-z0-9_-]+/(?:public_html|www)/",
                    RegexOptions.IgnoreCase, timeout))
                findings.Add(new(Severity.Low, "Page content", "A server file path appears in the page",
                    "The page source contains what looks like a folder path on the server. Paths help attackers plan, and often come from error messages or debug output.",
                    "Remove the path, and turn off error and debug output on the live site."));
        }
        catch (RegexMatchTimeoutException) { findings.Add(new(Severity.Info, "Page content", "Some page details could not be checked", "The page took too long to analyse.", "")); }
    }

    /// <summary>Checks the links on the page, and the libraries known to have gone out of support.</summary>

    // Unencrypted links, and libraries that are known to no longer be supported.
    private static void CheckLinksAndLibraries(Page page, List<Finding> findings)
    {
        string body = page.Body;
        var timeout = TimeSpan.FromSeconds(2);
        try
        {
            // Links to another address on the same site but over plain HTTP.
            int plain = 0;
            var otherPlainHosts = new List<string>();
            foreach (Match m in Regex.Matches(body, @"<a\b[^>]*\bhref\s*=\s*[""']http://([^/""'?#:\s]+)",
                                              RegexOptions.IgnoreCase, timeout))
            {
                string host = m.Groups[1].Value;
                // Same-site links are only counted. Other hosts are collected once each, ignoring
                // case, for naming in the message.
                if (SameSite(page.Url.Host, host)) plain++;
                else if (!otherPlainHosts.Contains(host, StringComparer.OrdinalIgnoreCase)) otherPlainHosts.Add(host);
            }
            if (plain > 0)
                findings.Add(new(Severity.Low, "Page content", "Page links to the unencrypted version of this site",
                    $"{plain} link(s) point to http:// addresses on this site. Visitors who follow them leave HTTPS until a redirect catches them.",
                    "Change those links to https:// or to relative links."));
            if (otherPlainHosts.Count > 0)
                findings.Add(new(Severity.Info, "Page content", "Page links to unencrypted external sites",
                    "Hosts: " + string.Join(", ", otherPlainHosts.Take(8)) + ". Visitors can be watched or redirected on those links.",
                    "Use https:// links where the other site supports them."));

            // Forms that send visitors' input to a different site.
            var externalForms = new List<string>();
            // Matches absolute http:, https: and protocol-relative "//" actions. Relative actions
            // never match, so a form posting to its own site by path is not reported.
            foreach (Match m in Regex.Matches(body, @"<form\b[^>]*\baction\s*=\s*[""'](?:https?:)?//([^""'/\s]+)",
                                              RegexOptions.IgnoreCase, timeout))
            {
                string host = m.Groups[1].Value;
                if (!SameSite(page.Url.Host, host) && !externalForms.Contains(host, StringComparer.OrdinalIgnoreCase))
                    externalForms.Add(host);
            }
            if (externalForms.Count > 0)
                findings.Add(new(Severity.Info, "Privacy", $"Form(s) send data to {externalForms.Count} other site(s)",
                    "Hosts: " + string.Join(", ", externalForms.Take(8)) + ". This is normal for payment and newsletter services, but those services receive what visitors type.",
                    "Check your privacy policy names these services, and that you trust them."));

            // Libraries with a published end-of-life date.
            var vue = Regex.Match(body, @"<script\b[^>]*\bsrc\s*=\s*[""'][^""']*vue(?:@|/|-|\.)v?(2\.\d+\.\d+)",
                                  RegexOptions.IgnoreCase, timeout);
            if (vue.Success)
                findings.Add(new(Severity.Low, "Page content", "Vue 2 is end of life",
                    "The page loads Vue " + vue.Groups[1].Value +
                    ". Vue 2 stopped receiving updates, including security fixes, on 31 December 2023.",
                    "Plan a move to Vue 3, or ask a vendor about extended support."));

            // Matches "ckeditor4" directly, or "ckeditor" followed later in the same src by @4.,
            // /4. or -4. and a digit.
            if (Regex.IsMatch(body, @"<script\b[^>]*\bsrc\s*=\s*[""'][^""']*ckeditor(?:4|[^""']*?(?:@|/|-)4\.\d+)",
                              RegexOptions.IgnoreCase, timeout))
                findings.Add(new(Severity.Low, "Page content", "CKEditor 4 is end of life",
                    "CKEditor 4 stopped receiving free updates, including security fixes, on 30 June 2023.",
                    "Move to CKEditor 5, or ask the vendor about paid extended support."));

            // Only the old analytics.js and ga.js files match, not the newer gtag loader.
            if (Regex.IsMatch(body, @"google-analytics\.com/(?:analytics|ga)\.js", RegexOptions.IgnoreCase, timeout))
                findings.Add(new(Severity.Info, "Privacy", "Old Google Universal Analytics script is still loaded",
                    "Universal Analytics stopped processing data on 1 July 2024, so this script no longer records visits but still contacts Google.",
                    "Move to Google Analytics 4 or another service, and remove the old script."));

            // ".swf" anywhere in the page counts, including plain text, not only embed or object
            // tags.
            if (Regex.IsMatch(body, @"application/x-shockwave-flash|\.swf\b", RegexOptions.IgnoreCase, timeout))
                findings.Add(new(Severity.Low, "Page content", "Flash content is embedded",
                    "Adobe Flash reached end of life on 31 December 2020 and browsers no longer run it.",
                    "Remove the Flash content or replace it with HTML5."));
        }
        catch (RegexMatchTimeoutException) { findings.Add(new(Severity.Info, "Page content", "Link and library checks incomplete", "The page took too long to analyse.", "")); }
    }
}
