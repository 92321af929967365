using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BrabeDor;

// Scan one web address and list what is noticeable.

public sealed partial class Scanner : IDisposable
{
    // ---- Page rules ----
    private static void CheckMoreContent(Page page, List<Finding> findings)
    {
      // Every regex here has a 2-second limit. A timeout skips the remaining checks and is
      // reported once, by the catch at the end.
      string body = page.Body;
      // The same timeout is passed to each call, so every match gets its own 2 seconds rather than
      // sharing a total.
      var timeout = TimeSpan.FromSeconds(2);
      try
      {
        // Markers are plain substrings matched anywhere in the body, including scripts, comments
        // and visible text. Markers with no domain, such as "complianz" or "cookie-notice", also
        // match a page that merely mentions them.
        var consentTools = new (string Name, string Marker)[]
        {
          ("Cookiebot", "cookiebot.com"),
          ("OneTrust", "onetrust.com"),
          ("CookieYes", "cookieyes.com"),
          ("Osano", "osano.com"),
          ("Complianz", "complianz"),
          ("Termly", "termly.io"),
          ("iubenda", "iubenda.com"),
          ("Cookie Notice", "cookie-notice"),
          ("CookieConsent", "cookieconsent"),
          ("Quantcast Choice", "quantcast.mgr.consensu.org"),
        };
        // Names appear in array order, not page order, and each tool at most once.
        var foundTools = consentTools.Where(c => body.Contains(c.Marker, StringComparison.OrdinalIgnoreCase))
                                     .Select(c => c.Name).ToList();

        // These markers are the same ones CheckPrivacy names. Keep the two lists in step,
        // or the consent note and the tracker list will disagree.
        string[] trackers = { "googletagmanager.com", "google-analytics.com", "googleadservices.com",
          "pagead2.googlesyndication.com", "connect.facebook.net", "static.hotjar.com", "clarity.ms",
          "analytics.tiktok.com", "snap.licdn.com" };
        // hasTrackers is reused by the privacy-link check below, so a page with trackers but no
        // form still needs a policy link.
        bool hasTrackers = trackers.Any(m => body.Contains(m, StringComparison.OrdinalIgnoreCase));

        // A recognised consent tool always wins, so the "trackers but no consent tool" note
        // appears only when no tool marker is found.
        if (foundTools.Count > 0)
          findings.Add(new Finding(Severity.Info, "Privacy",
            "Cookie consent tool detected (" + string.Join(", ", foundTools) + ")",
            "A consent tool is loaded on the page. The scan cannot tell whether it really holds trackers back until a visitor agrees."));
        else if (hasTrackers)
          findings.Add(new Finding(Severity.Info, "Privacy",
            "Trackers found but no cookie consent tool recognised",
            "The page loads tracking or advertising scripts, and no well-known consent tool was spotted. Custom banners cannot be recognised.",
            "If you have visitors in the UK or EU, make sure non-essential trackers only load after consent."));

        // A link that looks like a privacy or cookie policy
        bool formOrTracker = Regex.IsMatch(body, @"<form\b", RegexOptions.IgnoreCase, timeout) || hasTrackers;
        // Counts as a policy link if the href contains privacy or cookie, or if "privacy" appears
        // within 60 characters of link text with no tag in between. Link text reading only "Cookie
        // policy" matches only through the href.
        if (formOrTracker && !Regex.IsMatch(body,
            @"<a\b[^>]*href\s*=\s*[""'][^""']*(privacy|cookie)[^""']*[""']|<a\b[^>]*>[^<]{0,60}privacy",
            RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Info, "Privacy", "No privacy policy link found on this page",
            "The page has a form or trackers but no link that looks like a privacy or cookie policy. Under UK GDPR you must tell visitors how their data is used.",
            "Add a clearly visible link to your privacy policy in the footer."));

        // Third-party content sends visitors' IP addresses
        var thirdParty = new List<string>();
        // Each service is listed at most once, in this fixed order. The count in the title is the
        // number of services, not of matches.
        if (Regex.IsMatch(body, @"fonts\.(googleapis|gstatic)\.com", RegexOptions.IgnoreCase, timeout)) thirdParty.Add("Google Fonts");
        if (Regex.IsMatch(body, @"google\.com/recaptcha|gstatic\.com/recaptcha", RegexOptions.IgnoreCase, timeout)) thirdParty.Add("Google reCAPTCHA");
        if (Regex.IsMatch(body, @"youtube\.com/embed|youtube\.com/iframe_api", RegexOptions.IgnoreCase, timeout)) thirdParty.Add("YouTube videos");
        if (Regex.IsMatch(body, @"maps\.googleapis\.com|google\.com/maps/embed", RegexOptions.IgnoreCase, timeout)) thirdParty.Add("Google Maps");
        if (thirdParty.Count > 0)
          findings.Add(new Finding(Severity.Info, "Privacy", $"Third-party services load from the page ({thirdParty.Count})",
            "Found: " + string.Join(", ", thirdParty) + ". Visitors' IP addresses are sent to these companies as soon as the page loads, which can matter under privacy law.",
            "Host fonts yourself, use youtube-nocookie.com for videos, and mention these services in your privacy policy."));

        // CSP as a meta tag is ignored for some directives
        if (Regex.IsMatch(body, @"<meta[^>]+http-equiv\s*=\s*[""']content-security-policy[""']", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Info, "Security headers", "Content-Security-Policy is set in a meta tag",
            "Browsers ignore frame-ancestors and reporting directives in a meta tag, and the policy applies only after the tag is parsed.",
            "Send the policy as an HTTP header instead."));

        // Only the presence of the tag is tested. Its delay and target are not read.
        if (Regex.IsMatch(body, @"<meta[^>]+http-equiv\s*=\s*[""']refresh[""']", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Info, "Page content", "Page redirects using a meta refresh tag",
            "Redirects done in the page are slower and are not followed by this scan.",
            "Use a server redirect (301 or 308) instead."));

        // Only HTTPS pages get this note. The type value may be unquoted.
        if (page.Url.Scheme == Uri.UriSchemeHttps &&
            Regex.IsMatch(body, @"<input\b[^>]*type\s*=\s*[""']?password", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Info, "Page content", "A login form was found",
            "Login pages are the usual target for password guessing and stolen-password attacks.",
            "Offer two-step verification, limit repeated attempts, and use strong password rules."));

        // Ten cookies are not reported; eleven are.
        if (page.Cookies.Count > 10)
          findings.Add(new Finding(Severity.Info, "Cookies", $"{page.Cookies.Count} cookies are set on first visit",
            "A large number of cookies slows every request and may need consent.",
            "Check which cookies are needed, and remove the rest."));
      }
      catch (RegexMatchTimeoutException)
      {
        // Findings added before the timeout stay in the list, so the report can hold a partial set
        // of privacy notes plus this one.
        findings.Add(new Finding(Severity.Info, "Privacy", "Some privacy checks could not be completed",
          "The page took too long to analyse."));
      }
    }

    /// <summary>
    /// Uses substring tests only, so no regex timeout can occur here. Names are reported in array
    /// order, whatever order the scripts appear in on the page.
    /// </summary>
    private static void CheckPrivacy(Page page, List<Finding> findings)
    {
      var found = new (string Name, string Marker)[]
      {
        ("Google Tag Manager or gtag", "googletagmanager.com"),
        ("Google Analytics", "google-analytics.com"),
        ("Google Ads", "googleadservices.com"),
        ("Google AdSense", "pagead2.googlesyndication.com"),
        ("Meta (Facebook) Pixel", "connect.facebook.net"),
        ("Hotjar", "static.hotjar.com"),
        ("Microsoft Clarity", "clarity.ms"),
        ("TikTok Pixel", "analytics.tiktok.com"),
        ("LinkedIn Insight Tag", "snap.licdn.com"),
      }.Where(t => page.Body.Contains(t.Marker, StringComparison.OrdinalIgnoreCase)).Select(t => t.Name).ToList();

      // When nothing matches, no finding is added; an absence of trackers is not reported as a
      // pass.
      if (found.Count > 0)
        findings.Add(new Finding(Severity.Info, "Privacy",
          $"Tracking or advertising scripts detected ({found.Count})",
          "Found: " + string.Join(", ", found) + ". In the UK, most non-essential cookies and trackers need visitor consent (PECR and UK GDPR). This is only a hint, because the scan cannot see whether a consent banner holds them back until accepted.",
          "Check these only load after consent, and that your privacy and cookie policy names them."));
    }

    private static void CheckPerformance(Page page, List<Finding> findings)
    {
      // Only the major number is compared, so minor versions make no difference.
      Version v = page.Protocol;
      // Any major version of 2 or above passes, so HTTP/3 is reported here too.
      if (v.Major >= 2)
        findings.Add(new Finding(Severity.Pass, "Performance", "HTTP/2 or newer is used",
          $"The page was served using HTTP/{v.Major}."));
      else
        findings.Add(new Finding(Severity.Info, "Performance", "HTTP/2 was not used",
          "The page was served using HTTP/1.1, which is slower than HTTP/2 when a page loads many files.",
          "Ask your host to enable HTTP/2."));

      long ms = page.Milliseconds;
      // 1500 ms or less passes, 1501 to 4000 is Info, and more is Low. For example, 4321 ms is
      // shown as "4.3 seconds".
      if (ms <= 1500)
        findings.Add(new Finding(Severity.Pass, "Performance", "Page loaded quickly",
          $"{ms} ms from this computer, including connecting and security setup."));
      else if (ms <= 4000)
        findings.Add(new Finding(Severity.Info, "Performance", "Page load time was moderate",
          $"{ms} ms from this computer, including connecting and security setup. Visitors in other places will see different times."));
      else
        findings.Add(new Finding(Severity.Low, "Performance", "Page was slow to load",
          $"The page took {ms / 1000.0:0.0} seconds to download, including connecting and security setup.",
          "Check your hosting speed, use caching, and reduce the size of the page."));

      // Reaching MaxBody is taken to mean the body was cut off at the read limit.
      if (page.Bytes >= MaxBody)
        findings.Add(new Finding(Severity.Info, "Performance", "The page HTML is very large",
          "The first 512 KB was read and the page was longer than that. Very large pages load slowly on phones.",
          "Move inline scripts and styles into separate cached files, and split long pages."));
    }

    // A public file that tells researchers how to report problems
    private async Task CheckSecurityTxtAsync(Uri origin, List<Finding> findings, CancellationToken ct)
    {
      try
      {
        // A path starting with / replaces any path on origin, so the file is always looked up at
        // the site root.
        var security = await GetAsync(new Uri(origin, "/.well-known/security.txt"), ct);
        // Needs status 200 and a line starting with "Contact:". Multiline makes ^ match at each
        // line start.
        if (security.Status == 200 && Regex.IsMatch(security.Body, @"^Contact:", RegexOptions.IgnoreCase | RegexOptions.Multiline))
        {
          // Takes the first run of non-space characters after "Expires:".
          var expires = Regex.Match(security.Body, @"^Expires:[ \t]*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
          // Regex.Match returns the first Expires line only. Any later ones are ignored.
          if (!expires.Success)
          {
            findings.Add(new Finding(Severity.Info, "Good practice", "security.txt has no Expires field",
              "The standard (RFC 9116) asks for an Expires date so that out-of-date contact details are not trusted.",
              "Add an Expires: line with a date within the next year."));
          }
          else if (DateTimeOffset.TryParse(expires.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.None, out var expiry) && expiry < DateTimeOffset.Now)
          {
            // With the invariant culture, a value with no offset is read as local time. A
            // date-only value parses as midnight, so today's date already counts as expired.
            findings.Add(new Finding(Severity.Low, "Good practice", "security.txt has expired",
              $"The Expires date was {expiry:d MMMM yyyy}.",
              "Update the Expires date and check the contact details are still correct."));
          }
          else
          {
            // Reached both when the date lies ahead and when the Expires value cannot be parsed as
            // a date.
            findings.Add(new Finding(Severity.Pass, "Good practice", "security.txt is published",
              "Researchers have a way to report problems."));
          }
        }
        else
        {
          // Covers both a non-200 status and a 200 reply with no Contact line. The status is shown
          // either way, so 200 can appear here.
          findings.Add(new Finding(Severity.Info, "Good practice", "security.txt not found",
            $"No valid file was returned (status {security.Status}).",
            "Consider publishing /.well-known/security.txt (RFC 9116)."));
        }
      }
      catch (Exception ex) when (IsNetworkError(ex, ct))
      {
        // Only exceptions that IsNetworkError accepts are caught here. Any other exception leaves
        // this method.
        findings.Add(new Finding(Severity.Info, "Good practice", "security.txt could not be checked", Explain(ex)));
      }
    }

    /// <summary>
    /// The meta pattern expects name before content, so a tag written content-first is not read as
    /// noindex. On a timeout the header result alone decides.
    /// </summary>
    private static bool IsNoIndex(Page page)
    {
      // "noindex" anywhere in the header counts, including values scoped to one crawler.
      bool header = page.Headers.TryGetValue("X-Robots-Tag", out var x) && x.Contains("noindex", StringComparison.OrdinalIgnoreCase);
      try
      {
        return header || Regex.IsMatch(page.Body,
          @"<meta[^>]+name\s*=\s*[""']robots[""'][^>]*content\s*=\s*[""'][^""']*noindex",
          RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
      }
      catch (RegexMatchTimeoutException) { return header; }
    }

    private static void CheckSearchAndSharing(Page page, List<Finding> findings)
    {
      string body = page.Body;
      // Text and file downloads may not be web pages at all
      if (!body.Contains("<html", StringComparison.OrdinalIgnoreCase) && !body.Contains("<head", StringComparison.OrdinalIgnoreCase))
        return;

      var timeout = TimeSpan.FromSeconds(2);
      try
      {
        // Counts every tag finding added below. The Pass at the end needs it to stay 0.
        int missing = 0;
        // IsNoIndex catches its own regex timeout, so it never sends control to the catch at the
        // end of this method.
        bool noIndex = IsNoIndex(page);

        // Needs at least two letters after lang=, so lang="" or a missing attribute is reported.
        if (!Regex.IsMatch(body, @"<html\b[^>]*\blang\s*=\s*[""']?[a-z]{2}", RegexOptions.IgnoreCase, timeout))
        {
          missing++;
          findings.Add(new Finding(Severity.Info, "Accessibility and mobile", "Page language is not declared",
            "The html tag has no lang attribute. Screen readers and translation tools use it to choose the right voice and language.",
            "Add a lang attribute to the html tag, for example lang=\"en-GB\"."));
        }

        // Only the presence of a viewport name is tested, not its content.
        if (!Regex.IsMatch(body, @"<meta\b[^>]*\bname\s*=\s*[""']viewport[""']", RegexOptions.IgnoreCase, timeout))
        {
          missing++;
          findings.Add(new Finding(Severity.Info, "Accessibility and mobile", "No mobile viewport tag",
            "Without a viewport tag, phones may show a shrunken desktop page that is hard to read.",
            "Add <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"> to the page head."));
        }

        // The page must have a title tag, and the title must not be empty
        var title = Regex.Match(body, @"<title[^>]*>\s*([^<]*?)\s*</title>", RegexOptions.IgnoreCase, timeout);
        // The lazy group with \s* on both sides leaves whitespace-only titles empty, so they count
        // as missing. A title containing < does not match at all and is also reported.
        if (!title.Success || title.Groups[1].Value.Length == 0)
        {
          missing++;
          findings.Add(new Finding(Severity.Info, "Search and sharing", "Page has no title",
            "The page has no title tag, or it is empty. The title is what search results and browser tabs show.",
            "Add a short, clear title tag that describes the page."));
        }

        // A noindex page skips description, canonical and Open Graph, so missing can reach at most
        // 3 and the Pass text below changes to match.
        if (!noIndex)
        {
          // The two lookaheads let name and content appear in either order. The content must have
          // at least one character.
          if (!Regex.IsMatch(body, @"<meta\b(?=[^>]*\bname\s*=\s*[""']description[""'])(?=[^>]*\bcontent\s*=\s*[""'][^""']+[""'])[^>]*>", RegexOptions.IgnoreCase, timeout))
          {
            missing++;
            findings.Add(new Finding(Severity.Info, "Search and sharing", "No meta description",
              "Search engines may pick a random snippet of text instead of a clear summary of the page.",
              "Add a meta description of about 150 characters that sums the page up."));
          }

          // An absent Link header becomes an empty string, so the Contains test below never meets
          // null.
          string linkHeader = page.Headers.TryGetValue("Link", out var l) ? l : "";
          // Any Link header containing "canonical" is accepted, without checking its target.
          bool hasCanonical = Regex.IsMatch(body, @"<link\b(?=[^>]*\brel\s*=\s*[""']canonical[""'])(?=[^>]*\bhref\s*=\s*[""'][^""']+[""'])[^>]*>", RegexOptions.IgnoreCase, timeout)
                              || linkHeader.Contains("canonical", StringComparison.OrdinalIgnoreCase);
          if (!hasCanonical)
          {
            missing++;
            findings.Add(new Finding(Severity.Info, "Search and sharing", "No canonical address",
              "Without a canonical link, the same page reached through different addresses can be treated as duplicates.",
              "Add a canonical link tag that points to the preferred address of the page."));
          }

          // Only og:title is looked for. og:description and og:image are named in the advice but
          // not checked.
          if (!Regex.IsMatch(body, @"<meta\b[^>]*\bproperty\s*=\s*[""']og:title[""']", RegexOptions.IgnoreCase, timeout))
          {
            missing++;
            findings.Add(new Finding(Severity.Info, "Search and sharing", "No Open Graph sharing tags",
              "Links shared on social networks and messaging apps may show without a proper title or picture.",
              "Add og:title, og:description and og:image meta tags."));
          }
        }

        // A regex timeout jumps past this test, so a page that timed out never gets the Pass, even
        // if nothing was missing up to that point.
        if (missing == 0)
          findings.Add(new Finding(Severity.Pass, "Search and sharing", "Basic page tags are in place",
            noIndex ? "Language, viewport and title were found. The page asks search engines not to index it, so search tags were not checked."
                    : "Language, viewport, title, description, canonical address and sharing tags were all found."));
      }
      catch (RegexMatchTimeoutException)
      {
        findings.Add(new Finding(Severity.Info, "Search and sharing", "Some page tags could not be checked",
          "The page took too long to analyse."));
      }
    }

    // ---- More page checks and resource checks ----
    private static void CheckPageSafetyNotes(Page page, List<Finding> findings)
    {
      string body = page.Body;
      var timeout = TimeSpan.FromSeconds(2);
      // Absent headers read as an empty string, so the length and equality tests below never meet
      // null.
      string H(string name) => page.Headers.TryGetValue(name, out var v) ? v : "";

      if (H("X-Pingback").Length > 0)
        findings.Add(new Finding(Severity.Info, "Information exposure", "X-Pingback header points to XML-RPC",
          "X-Pingback: " + H("X-Pingback") + ". This shows the site uses WordPress, and that pingbacks, which attackers can misuse, may be switched on.",
          "Disable pingbacks and XML-RPC if you do not use them."));

      // Only a value that is exactly * after trimming is flagged. A list that also contains * is
      // not.
      if (H("Timing-Allow-Origin").Trim() == "*")
        findings.Add(new Finding(Severity.Info, "Security headers", "Timing-Allow-Origin allows any site",
          "Any website can read detailed timing data about requests to this site, which can help it guess what a visitor is doing.",
          "List the specific sites that need timing data, or remove the header."));

      try
      {
        // The path must start with / or a drive letter and be followed by "on line N". The
        // 200-character caps keep one line of text from being scanned without limit. PHP's HTML
        // error format puts <b> tags around the level word, the path and the line number.
        if (Regex.IsMatch(body, @"(?:Warning|Notice|Fatal error|Parse error|Deprecated)(?:</b>)?:\s[^<\r\n]{0,200}\sin\s+(?:<b>)?(?:/|[A-Za-z]:\\)[^<\r\n]{0,200}(?:</b>)?\son line\s+(?:<b>)?\d+", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Medium, "Information exposure", "A PHP error message is visible in the page",
            "The page shows a PHP warning or error that includes a file path and line number. These help attackers learn how the site is built, and show something is broken.",
            "Turn off display_errors on the live site, log errors to a file instead, and fix the underlying problem."));

        // Plain substring tests, so these cannot time out. The IIS entry includes the title tags
        // and matches only that exact markup, ignoring case.
        string[] welcome = { "Welcome to nginx!", "Apache2 Ubuntu Default Page", "Apache2 Debian Default Page",
          "Test Page for the Apache HTTP Server", "<title>IIS Windows Server</title>", "Welcome to Caddy" };
        // Only the first matching placeholder text is found, and the message does not name it.
        string defaultPage = welcome.FirstOrDefault(w => body.Contains(w, StringComparison.OrdinalIgnoreCase));
        if (defaultPage != null)
          findings.Add(new Finding(Severity.Low, "Page content", "A default web server page is showing",
            "The page looks like the placeholder that comes with the web server software, so the site may not be set up yet, or it is pointing at the wrong folder.",
            "Upload your site, or point the server at the right folder, and remove the placeholder page."));

        // Comments are not stripped in this method, unlike in CheckResourceNotes, so a reference
        // inside an HTML comment also counts.
        if (Regex.IsMatch(body, @"sourceMappingURL\s*=\s*\S+", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Info, "Information exposure", "Source map reference in the page",
            "A source map lets anyone rebuild the readable original code from the shortened scripts, which makes it easier to study how the site works.",
            "Do not publish source maps on a live site unless you want your code to be readable."));

        // Header and payload of a JSON Web Token are base64url-encoded JSON objects, so each
        // starts with eyJ. Matching is case-sensitive because base64 is. Only IsMatch is called,
        // so the token text never reaches the finding.
        if (Regex.IsMatch(body, @"eyJ[A-Za-z0-9_-]{10,}\.eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}", RegexOptions.None, timeout))
          findings.Add(new Finding(Severity.Info, "Page content", "A JSON Web Token appears in the page source",
            "A token that looks like a JSON Web Token is visible to every visitor. Some are meant to be public (such as a read-only public key), but a session or admin token would be a serious leak. The value is not shown or saved.",
            "Check what the token allows. If it is not a public key, revoke it and keep it out of page source."));

        // Each part accepts one to three digits, so numbers above 255 also match. The address must
        // be followed by a port or a slash.
        if (Regex.IsMatch(body, @"<script\b[^>]*\bsrc\s*=\s*[""'](?:https?:)?//\d{1,3}(?:\.\d{1,3}){3}(?::\d+)?/", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Low, "Page content", "A script loads from an IP address",
            "Scripts loaded from a bare IP address are hard to trust or check, and cannot have a normal certificate.",
            "Host the script on your own domain or a trusted service with a proper name."));

        if (Regex.IsMatch(body, @"[""']ws://(?!localhost|127\.0\.0\.1)[A-Za-z0-9.-]+", RegexOptions.IgnoreCase, timeout))
          findings.Add(new Finding(Severity.Low, "Page content", "An unencrypted WebSocket address is in the page",
            "The page refers to a ws:// address. Anything sent over it can be read or changed on the way, and browsers block it on HTTPS pages.",
            "Use wss:// for every WebSocket."));

        // Scripts that come from somewhere else
        var others = new List<string>();
        // The capture stops at a port, path, query or quote, so cdn.example.com:8443 is stored as
        // cdn.example.com. Hosts are de-duplicated ignoring case.
        foreach (Match script in Regex.Matches(body, @"<script\b[^>]*\bsrc\s*=\s*[""'](?:https?:)?//([^/""'?#:\s]+)", RegexOptions.IgnoreCase, timeout))
        {
          // Hosts for which SameSite is true count as this site and are skipped.
          string host = script.Groups[1].Value;
          if (!SameSite(page.Url.Host, host) && !others.Contains(host, StringComparer.OrdinalIgnoreCase))
            others.Add(host);
        }
        // Eight or more distinct outside hosts are needed. Only the first eight are named, for
        // example 11 hosts show 8 names.
        if (others.Count >= 8)
          findings.Add(new Finding(Severity.Info, "Page content", $"Scripts load from {others.Count} other sites",
            "Hosts include: " + string.Join(", ", others.Take(8)) + ". Every outside script can slow the page down, and a problem at any one of them can affect your visitors.",
            "Remove scripts you no longer use, and host important ones yourself where you can."));
      }
      catch (RegexMatchTimeoutException)
      {
        findings.Add(new Finding(Severity.Info, "Page content", "Some page safety notes could not be checked",
          "The page took too long to analyse."));
      }
    }

    private static void CheckResourceNotes(Page page, List<Finding> findings)
    {
      string H(string name) => page.Headers.TryGetValue(name, out var v) ? v : "";
      var timeout = TimeSpan.FromSeconds(2);

      // An absent header reads as an empty string, which never matches.
      if (Regex.IsMatch(H("Refresh"), @"url\s*=\s*[""']?http://", RegexOptions.IgnoreCase))
        findings.Add(new Finding(Severity.Medium, "Transport", "Refresh header sends visitors to HTTP",
          "The Refresh response header moves visitors to an unencrypted address.",
          "Use an HTTPS address, or a normal HTTPS redirect."));

      // Both conditions are needed: an origin of exactly * and at least one of PUT, DELETE or
      // PATCH as a whole word. GET or POST alone is not reported.
      if (H("Access-Control-Allow-Origin").Trim() == "*" &&
          Regex.IsMatch(H("Access-Control-Allow-Methods"), @"\b(PUT|DELETE|PATCH)\b", RegexOptions.IgnoreCase))
        findings.Add(new Finding(Severity.Info, "Security headers", "CORS offers changing methods to any site",
          "Any website is told it may use methods such as PUT, PATCH or DELETE on this address.",
          "List only the methods and sites that need access."));

      // The body is stripped of HTML comments first, and every check in this block reads that
      // stripped copy. Singleline lets the pattern cross line breaks, and the lazy match ends each
      // comment at the first -->. An unclosed <!-- is left in place.
      try
      {
        // Ignore HTML written out as text inside comments
        string clean = Regex.Replace(page.Body, @"<!--.*?-->", "", RegexOptions.Singleline, timeout);

        // Only absolute or scheme-relative hrefs are captured. A relative base stays on this site
        // and is not reported. A scheme-relative value such as //cdn.example.net takes its scheme
        // from page.Url.
        var baseTag = Regex.Match(clean, @"<base\b[^>]*\shref\s*=\s*[""']?((?:https?:)?//[^""'\s>]+)", RegexOptions.IgnoreCase, timeout);
        // A scheme-relative value takes page.Url's scheme, and an absolute one replaces page.Url
        // entirely. Only a host that SameSite rejects is reported.
        if (baseTag.Success && Uri.TryCreate(page.Url, baseTag.Groups[1].Value, out var baseUrl) &&
            !SameSite(page.Url.Host, baseUrl.Host))
          findings.Add(new Finding(Severity.Low, "Page content", "The base address points to another site",
            "A <base> tag makes relative links and files load from " + baseUrl.Host + ".",
            "Remove the <base> tag, or point it at your own site."));

        // Outside stylesheet links with no integrity check
        int withoutIntegrity = 0;
        // A link tag is counted only if it passes every filter below. It must be a stylesheet,
        // have no integrity attribute and have an absolute or scheme-relative href. Its host must
        // not be this site and must not be Google Fonts.
        foreach (Match link in Regex.Matches(clean, @"<link\b[^>]*>", RegexOptions.IgnoreCase, timeout))
        {
          if (!Regex.IsMatch(link.Value, @"\srel\s*=\s*[""']?stylesheet\b", RegexOptions.IgnoreCase, timeout)) continue;
          if (Regex.IsMatch(link.Value, @"\sintegrity\s*=", RegexOptions.IgnoreCase, timeout)) continue;
          // The quote is optional, so an unquoted href is read up to the first space or >.
          var href = Regex.Match(link.Value, @"\shref\s*=\s*[""']?((?:https?:)?//[^""'\s>]+)", RegexOptions.IgnoreCase, timeout);
          // Relative hrefs never match the pattern, so they are treated as local and not counted.
          if (!href.Success || !Uri.TryCreate(page.Url, href.Groups[1].Value, out var u)) continue;
          if (SameSite(page.Url.Host, u.Host)) continue;
          // Google Fonts stylesheets are left out of the integrity count.
          if (u.Host.Equals("fonts.googleapis.com", StringComparison.OrdinalIgnoreCase)) continue;
          withoutIntegrity++;
        }
        if (withoutIntegrity > 0)
          findings.Add(new Finding(Severity.Info, "Page content", $"{withoutIntegrity} outside stylesheet(s) without Subresource Integrity",
            "If the other site is tampered with, changed styles could hide or disguise parts of your page.",
            "Add integrity and crossorigin attributes, or host the stylesheet yourself."));
      }
      catch (RegexMatchTimeoutException)
      {
        findings.Add(new Finding(Severity.Info, "Page content", "Some resource notes could not be checked",
          "The page took too long to analyse."));
      }
    }

    private async Task CheckSitemapAsync(Page page, Uri origin, List<Finding> findings, CancellationToken ct)
    {
      // A noindex page gets no sitemap finding either way.
      if (IsNoIndex(page)) return;

      // Paths are tried in this order and the first hit ends the search, so the Pass names only
      // that path.
      string[] paths = { "/sitemap.xml", "/sitemap_index.xml", "/wp-sitemap.xml" };
      foreach (var path in paths)
      {
        // A network error ends the whole sitemap check with no finding at all. A regex timeout
        // only moves on to the next path.
        try
        {
          // The delay comes before every request, including the first. Cancelling ct during it
          // throws unless IsNetworkError accepts it.
          await Task.Delay(300, ct); // polite gap between requests
          var r = await GetAsync(new Uri(origin, path), ct);
          // A 3xx reply counts as a published sitemap only when FinalUrl is set and contains
          // "sitemap". A redirect to a home page or login page is not counted.
          bool redirected = r.Status is >= 300 and < 400 && r.FinalUrl != null && r.FinalUrl.ToString().Contains("sitemap", StringComparison.OrdinalIgnoreCase);
          // A 200 reply counts only if its body holds a urlset or sitemapindex tag. A plain HTML
          // page served at the sitemap address does not.
          if ((r.Status == 200 && Regex.IsMatch(r.Body, @"<(urlset|sitemapindex)\b", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2))) || redirected)
          {
            findings.Add(new Finding(Severity.Pass, "Search and sharing", "A sitemap is published", "Found at " + path + "."));
            return;
          }
        }
        catch (Exception ex) when (IsNetworkError(ex, ct)) { return; }
        catch (RegexMatchTimeoutException) { }
      }
      // Reached only after all three paths were tried without a hit and without a network error.
      findings.Add(new Finding(Severity.Info, "Search and sharing", "No sitemap found at the usual addresses",
        "No sitemap was found at /sitemap.xml, /sitemap_index.xml or /wp-sitemap.xml. A sitemap helps search engines find every page.",
        "Publish a sitemap and list it in robots.txt with a Sitemap line."));
    }

    // Recognise an .env file: it has to look like real KEY=value settings, not an HTML page.
    private static bool LooksLikeEnv(string b)
    {
      // Leading whitespace is ignored, so an HTML page is rejected whatever comes first. Keys must
      // start upper-case and have at least two characters. "APP_KEY=x\nDB_HOST=y" gives 2 matches
      // and passes, while a single "A=1" does not.
      if (b.TrimStart().StartsWith('<')) return false;
      // Multiline makes ^ match at each line start, but keys must begin in the first column.
      // Indented or lower-case keys are not counted.
      var kv = Regex.Matches(b, @"^[A-Z][A-Z0-9_]+=", RegexOptions.Multiline);
      return kv.Count >= 2;
    }
}
