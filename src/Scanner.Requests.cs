using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrabeDor;

public sealed partial class Scanner : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>At most this much of a body is read, so a huge page cannot fill the memory.</summary>
    private const int MaxBody = 512 * 1024;

    /// <summary>Where DNS records are looked up, unless BRABEDOR_DOH_URL names another address.</summary>
    private const string DnsOverHttps = "https://cloudflare-dns.com/dns-query";

    private readonly HttpClient _http;

    /// <summary>
    /// The certificate each host presented, recorded while connecting. Every certificate is
    /// accepted, so a bad one becomes a finding instead of ending the scan.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime NotAfter, SslPolicyErrors Errors)> _certificates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Snapshot of one fetched page. Each cookie's text is kept paired with a Uri.
    /// </summary>
    private sealed record Page(
        Uri Url,
        Dictionary<string, string> Headers,
        List<(Uri, string cookie)> Cookies,
        string Body,
        Version Protocol,
        long Milliseconds,
        int Bytes);

    /// <summary>The contact, when given, is added to the user agent so site owners can recognise the scan.</summary>
    public Scanner(string? contact)
    {
        // Redirects are followed by hand, so each hop's cookies are seen, and cookies are never
        // sent back.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
            {
                if (request.RequestUri is { } uri && certificate is not null)
                    _certificates[uri.Host] = (certificate.NotAfter, errors);
                return true;
            }
        };
        _http = new HttpClient(handler) { Timeout = Timeout };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
            $"SeldelioSiteSentry/{AppInfo.Version}" + (string.IsNullOrWhiteSpace(contact) ? "" : $" ({contact.Trim()})"));
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Turns what a person typed into an address to scan. Text without a scheme gets https://.
    /// The message of the ArgumentException is shown to the person as it is.
    /// </summary>
    public static Uri ParseTarget(string text)
    {
        string value = text.Trim();
        if (value.Length == 0)
            throw new ArgumentException("Enter a website address, for example example.com.");
        if (!value.Contains("://"))
            value = "https://" + value;
        if (value.Any(char.IsWhiteSpace) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new ArgumentException($"\"{text.Trim()}\" is not a website address. Use a form such as example.com or https://example.com/.");
        return uri;
    }

    /// <summary>The same site: the same host, ignoring case and a leading "www.", or one a subdomain of the other.</summary>
    internal static bool SameSite(string pageHost, string otherHost)
    {
        string a = WithoutWww(pageHost), b = WithoutWww(otherHost);
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
            || a.EndsWith("." + b, StringComparison.OrdinalIgnoreCase)
            || b.EndsWith("." + a, StringComparison.OrdinalIgnoreCase);
    }

    private static string WithoutWww(string host) =>
        host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    /// <summary>
    /// A failure of the website or the network, which becomes a finding. Once ct is cancelled
    /// nothing is, so Cancel still ends the scan.
    /// </summary>
    private static bool IsNetworkError(Exception ex, CancellationToken ct) =>
        !ct.IsCancellationRequested
        && ex is HttpRequestException or IOException or SocketException or AuthenticationException
            or TimeoutException or OperationCanceledException;

    /// <summary>A short reason a person understands.</summary>
    private static string Explain(Exception ex)
    {
        Exception inner = ex.GetBaseException();
        if (ex is OperationCanceledException or TimeoutException || inner is TimeoutException)
            return "The website did not answer within 15 seconds.";
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
            || inner is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData })
            return "The address could not be found. Check that it is spelled correctly.";
        if (inner is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            return "The website refused the connection.";
        if (ex is AuthenticationException || inner is AuthenticationException
            || ex is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            return "A secure connection to the website could not be made.";
        return inner.Message;
    }

    /// <summary>Fetches the page, runs every check in turn and returns what they found.</summary>
    public async Task<ScanResult> ScanAsync(Uri target, bool files, bool email, IProgress<(int, string)> progress,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var result = new ScanResult
        {
            // The port is kept when it is not the scheme's own, so two sites on one host stay apart.
            Target = target.IsDefaultPort ? target.Host : $"{target.Host}:{target.Port}",
            FilesChecked = files,
            EmailChecked = email,
        };
        List<Finding> findings = result.Findings;

        progress.Report((5, "Fetching " + target.Host + "…"));
        Page? page = null;
        string problem;
        try
        {
            (page, problem) = await FetchPageAsync(target, ct);
        }
        catch (Exception ex) when (IsNetworkError(ex, ct))
        {
            problem = Explain(ex);
        }

        if (page is null)
        {
            // Without the page no other check means anything, so the scan ends here.
            findings.Add(new Finding(Severity.Info, "Transport", "The page could not be read", problem,
                "Check the address, and that the website is online."));
        }
        else
        {
            result.PageChecked = true;
            progress.Report((30, "Checking the certificate and headers…"));
            if (page.Url.Scheme == Uri.UriSchemeHttps)
                CheckCertificate(page.Url.Host, findings);
            CheckHeaders(page, findings);
            CheckMoreHeaders(page, findings);
            CheckExtraHeaders(page, findings);
            CheckEndOfLifeSoftware(page, findings);
            CheckFinalDetails(page, findings);
            progress.Report((45, "Checking the page content…"));
            CheckLinksAndLibraries(page, findings);
            CheckMoreContent(page, findings);
            CheckPrivacy(page, findings);
            CheckPerformance(page, findings);
            CheckSearchAndSharing(page, findings);
            CheckPageSafetyNotes(page, findings);
            CheckResourceNotes(page, findings);
            ExtraChecks.Run(page.Headers, page.Cookies.Select(c => c.cookie), page.Body, findings);
            CheckCookies(page, findings);

            progress.Report((60, "Looking for security.txt and a sitemap…"));
            var origin = new Uri(page.Url.GetLeftPart(UriPartial.Authority));
            await CheckSecurityTxtAsync(origin, findings, ct);
            await CheckSitemapAsync(page, origin, findings, ct);

            if (files)
            {
                progress.Report((75, "Looking for exposed files…"));
                await CheckExposedFilesAsync(origin, findings, ct);
            }
            if (email)
            {
                progress.Report((90, "Checking email security records…"));
                await CheckEmailAsync(target.IdnHost, findings, ct);
            }
        }

        result.Duration = clock.Elapsed;
        result.Completed = DateTime.Now;
        progress.Report((100, "Scan complete."));
        return result;
    }

    private Task<HttpResponseMessage> SendAsync(Uri url, CancellationToken ct) =>
        _http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        }, HttpCompletionOption.ResponseHeadersRead, ct);

    /// <summary>Reads at most MaxBody bytes of the body, within the same 15 seconds.</summary>
    private static async Task<(string Body, int Bytes)> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        await using Stream stream = await response.Content.ReadAsStreamAsync(limit.Token);
        var buffer = new byte[MaxBody];
        int read = 0, count;
        while (read < MaxBody && (count = await stream.ReadAsync(buffer.AsMemory(read), limit.Token)) > 0)
            read += count;
        return (Encoding.UTF8.GetString(buffer, 0, read), read);
    }

    /// <summary>One GET that does not follow redirects. FinalUrl is where a 3xx points, else null.</summary>
    private async Task<(int Status, string Body, Uri? FinalUrl)> GetAsync(Uri url, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsync(url, ct);
        int status = (int)response.StatusCode;
        (string body, _) = await ReadBodyAsync(response, ct);
        Uri? location = status is >= 300 and < 400 && response.Headers.Location is { } next ? new Uri(url, next) : null;
        return (status, body, location);
    }

    /// <summary>
    /// Follows up to 10 redirects by hand. Gives the final page, or null and the reason it could
    /// not be read.
    /// </summary>
    private async Task<(Page? Page, string Problem)> FetchPageAsync(Uri url, CancellationToken ct)
    {
        var cookies = new List<(Uri, string cookie)>();
        var clock = Stopwatch.StartNew();
        for (int hop = 0; hop <= 10; hop++)
        {
            using HttpResponseMessage response = await SendAsync(url, ct);
            if (response.Headers.NonValidated.TryGetValues("Set-Cookie", out HeaderStringValues set))
                cookies.AddRange(set.Select(c => (url, c)));
            int status = (int)response.StatusCode;
            if (status is >= 300 and < 400 && response.Headers.Location is { } next)
            {
                url = new Uri(url, next);
                continue;
            }
            if (status >= 400)
                return (null, $"The website answered with status {status}.");
            (string body, int bytes) = await ReadBodyAsync(response, ct);
            // Raw values as sent, with a repeated header joined into one value.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string name, HeaderStringValues values) in response.Headers.NonValidated.Concat(response.Content.Headers.NonValidated))
                headers[name] = string.Join(", ", values);
            return (new Page(url, headers, cookies, body, response.Version, clock.ElapsedMilliseconds, bytes), "");
        }
        return (null, "The website redirected more than 10 times.");
    }

    /// <summary>Checks the certificate the final host presented.</summary>
    private void CheckCertificate(string host, List<Finding> findings)
    {
        if (!_certificates.TryGetValue(host, out var certificate))
            return;
        int before = findings.Count;
        if (certificate.Errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            findings.Add(new Finding(Severity.High, "Certificate", "Certificate is issued for another name",
                $"The certificate does not name {host}, so browsers show a warning.",
                "Install a certificate that covers this address."));
        // An expired certificate also fails the chain check, so it is reported once, as expired.
        if (certificate.NotAfter < DateTime.Now)
            findings.Add(new Finding(Severity.High, "Certificate", "Certificate has expired",
                $"It expired on {certificate.NotAfter:d MMMM yyyy}.", "Renew the certificate now."));
        else if (certificate.Errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors)
            || certificate.Errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            findings.Add(new Finding(Severity.High, "Certificate", "Certificate is not trusted",
                "The certificate is self-signed, incomplete or from an authority browsers do not trust, so visitors see a warning.",
                "Install a certificate from a trusted authority, with its full chain."));
        if (certificate.NotAfter >= DateTime.Now && certificate.NotAfter < DateTime.Now.AddDays(30))
            findings.Add(new Finding(Severity.Medium, "Certificate", "Certificate expires within 30 days",
                $"It expires on {certificate.NotAfter:d MMMM yyyy}.", "Renew the certificate, or check that automatic renewal works."));
        if (findings.Count == before)
            findings.Add(new Finding(Severity.Pass, "Certificate", "Certificate is valid",
                $"Trusted, issued for {host}, and valid until {certificate.NotAfter:d MMMM yyyy}."));
    }

    /// <summary>Checks the Secure, HttpOnly and SameSite attributes of every cookie the page set.</summary>
    private static void CheckCookies(Page page, List<Finding> findings)
    {
        if (page.Cookies.Count == 0)
            return;
        var cookies = page.Cookies.Select(c => (Name: c.cookie.Split('=')[0].Trim(),
            Attributes: c.cookie.Split(';').Skip(1).Select(a => a.Trim().Split('=')[0].Trim()).ToList())).ToList();
        List<string> Lacking(string attribute) => cookies
            .Where(c => !c.Attributes.Contains(attribute, StringComparer.OrdinalIgnoreCase)).Select(c => c.Name).ToList();

        List<string> secure = Lacking("Secure"), httpOnly = Lacking("HttpOnly"), sameSite = Lacking("SameSite");
        // Secure is asked of HTTPS pages only. A plain HTTP page is already reported as a whole.
        if (secure.Count > 0 && page.Url.Scheme == Uri.UriSchemeHttps)
            findings.Add(new Finding(Severity.Medium, "Cookies", $"{secure.Count} cookie(s) lack Secure",
                "Cookies: " + string.Join(", ", secure) + ". They can be sent over unencrypted connections.",
                "Add the Secure attribute to every cookie."));
        if (httpOnly.Count > 0)
            findings.Add(new Finding(Severity.Low, "Cookies", $"{httpOnly.Count} cookie(s) lack HttpOnly",
                "Cookies: " + string.Join(", ", httpOnly) + ". Page scripts, including injected ones, can read them.",
                "Add HttpOnly to every cookie that scripts do not need."));
        if (sameSite.Count > 0)
            findings.Add(new Finding(Severity.Low, "Cookies", $"{sameSite.Count} cookie(s) lack SameSite",
                "Cookies: " + string.Join(", ", sameSite) + ". Browser defaults decide when other sites can cause them to be sent.",
                "Add SameSite=Lax (or Strict) to every cookie."));
        if (secure.Count + httpOnly.Count + sameSite.Count == 0)
            findings.Add(new Finding(Severity.Pass, "Cookies", "Cookies are set with Secure, HttpOnly and SameSite",
                $"{cookies.Count} cookie(s) checked."));
    }

    /// <summary>Asks for a few files that should never be public. A file counts only when its content shows it.</summary>
    private async Task CheckExposedFilesAsync(Uri origin, List<Finding> findings, CancellationToken ct)
    {
        var probes = new (string Path, Severity Severity, string Title, Func<string, bool> Shows)[]
        {
            ("/.env", Severity.High, "An environment file (.env) is public", LooksLikeEnv),
            ("/.git/HEAD", Severity.High, "The Git repository is public (/.git/HEAD)", b => b.StartsWith("ref:", StringComparison.Ordinal)),
            ("/phpinfo.php", Severity.Medium, "A phpinfo page is public",
                b => b.Contains("PHP Version", StringComparison.Ordinal) && b.Contains("phpinfo", StringComparison.OrdinalIgnoreCase)),
            ("/server-status", Severity.Medium, "The Apache server-status page is public",
                b => b.Contains("Apache Server Status", StringComparison.Ordinal)),
        };
        int before = findings.Count;
        foreach (var probe in probes)
        {
            try
            {
                await Task.Delay(300, ct); // polite gap between requests
                var r = await GetAsync(new Uri(origin, probe.Path), ct);
                if (r.Status == 200 && probe.Shows(r.Body))
                    findings.Add(new Finding(probe.Severity, "Exposed files", probe.Title,
                        $"{probe.Path} can be downloaded by anyone. The content is not shown or saved here.",
                        "Remove the file from the website, or block it in the web server settings."));
            }
            catch (Exception ex) when (IsNetworkError(ex, ct))
            {
                findings.Add(new Finding(Severity.Info, "Exposed files", "Exposed files could not be checked", Explain(ex)));
                return;
            }
        }
        if (findings.Count == before)
            findings.Add(new Finding(Severity.Pass, "Exposed files", "No commonly exposed files were found",
                "Checked " + string.Join(", ", probes.Select(p => p.Path)) + "."));
    }

    /// <summary>Text records of one name and type, looked up with DNS over HTTPS.</summary>
    private async Task<List<string>> LookupAsync(string name, string type, int typeNumber, CancellationToken ct)
    {
        string address = Environment.GetEnvironmentVariable("BRABEDOR_DOH_URL") is { Length: > 0 } set ? set : DnsOverHttps;
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{address}?name={Uri.EscapeDataString(name)}&type={type}");
        request.Headers.Accept.ParseAdd("application/dns-json");
        using HttpResponseMessage response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Status 3 means the name does not exist, which is an answer too: no records.
        int status = doc.RootElement.GetProperty("Status").GetInt32();
        if (status is not (0 or 3))
            throw new HttpRequestException($"The DNS service answered with status {status}.");
        if (!doc.RootElement.TryGetProperty("Answer", out JsonElement answer))
            return [];
        // A long TXT value comes as several quoted strings, which are joined back into one.
        return answer.EnumerateArray().Where(a => a.GetProperty("type").GetInt32() == typeNumber)
            .Select(a => (a.GetProperty("data").GetString() ?? "").Replace("\" \"", "").Trim('"')).ToList();
    }

    /// <summary>SPF, DMARC and CAA records of the website's domain.</summary>
    private async Task CheckEmailAsync(string host, List<Finding> findings, CancellationToken ct)
    {
        const string category = "Email and DNS";
        string domain = WithoutWww(host);
        try
        {
            var spf = (await LookupAsync(domain, "TXT", 16, ct))
                .FirstOrDefault(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));
            var dmarc = (await LookupAsync("_dmarc." + domain, "TXT", 16, ct))
                .FirstOrDefault(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));
            var caa = await LookupAsync(domain, "CAA", 257, ct);

            if (spf is null)
                findings.Add(new Finding(Severity.Medium, category, "No SPF record",
                    $"{domain} has no SPF record, so anyone can send email that claims to come from it.",
                    "Publish a TXT record listing who sends your email, ending in -all (or v=spf1 -all if you send none)."));
            else if (Regex.IsMatch(spf, @"[+?]all\s*$", RegexOptions.IgnoreCase))
                findings.Add(new Finding(Severity.Low, category, "SPF record does not reject other senders", spf,
                    "End the SPF record with -all or ~all."));
            else
                findings.Add(new Finding(Severity.Pass, category, "SPF record is published", spf));

            if (dmarc is null)
                findings.Add(new Finding(Severity.Medium, category, "No DMARC record",
                    $"_dmarc.{domain} has no DMARC record, so receivers are not told what to do with forged email.",
                    "Publish a DMARC record, starting with p=none and a report address."));
            else if (Regex.IsMatch(dmarc, @"(^|;)\s*p\s*=\s*none\b", RegexOptions.IgnoreCase))
                findings.Add(new Finding(Severity.Low, category, "DMARC policy is set to none", dmarc,
                    "Once the reports look right, move to p=quarantine and later p=reject."));
            else
                findings.Add(new Finding(Severity.Pass, category, "DMARC policy is enforced", dmarc));

            if (caa.Count == 0)
                findings.Add(new Finding(Severity.Info, category, "No CAA record",
                    "Any certificate authority may issue certificates for " + domain + ".",
                    "Publish CAA records naming the authorities you use."));
            else
                findings.Add(new Finding(Severity.Pass, category, "CAA record is published", string.Join("; ", caa)));
        }
        catch (Exception ex) when (IsNetworkError(ex, ct) || ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            findings.Add(new Finding(Severity.Info, category, "Email and DNS records could not be checked", Explain(ex)));
        }
    }
}
