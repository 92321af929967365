using Xunit;

namespace BrabeDor.Tests;

public class CliTests
{
    [Fact]
    public void One_website_is_scanned_printed_and_saved_with_exposed_files_checked()
    {
        using TestSite site = TestSite.Shop();
        string report = Path.Combine(TestData.NewFolder(), "report.json");
        var (code, output) = TestData.RunCli("--scan", site.Url, "--i-have-permission", "--out", report);

        Assert.Equal(0, code);
        Assert.Contains($"127.0.0.1:{site.Port}: grade F", output);
        Assert.Contains("[HIGH] Page is served without encryption", output);
        Assert.Contains(TestData.Checks(report), c => c.Category == "Exposed files" && c.Severity == "HIGH");
    }

    [Fact]
    public void A_list_of_websites_gives_a_report_each_and_a_summary_row_each()
    {
        using TestSite first = TestSite.Shop();
        using TestSite second = TestSite.Shop();
        string folder = TestData.NewFolder();
        string list = Path.Combine(folder, "sites.txt");
        File.WriteAllText(list, $"# websites\n{first.Url}\n\n{second.Url}\n");
        string summary = Path.Combine(folder, "summary.csv");
        var (code, _) = TestData.RunCli("--sites", list, "--i-have-permission", "--no-files", "--out-dir",
            Path.Combine(folder, "reports"), "--format", "md", "--summary", summary, "--delay", "0");

        Assert.Equal(0, code);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "reports"), "*.md").Length);
        Assert.Equal(0xEF, File.ReadAllBytes(summary)[0]);
        string[] rows = File.ReadAllLines(summary);
        Assert.Equal("Website,Status,Grade,Score,High,Medium,Low,Info,Pass", rows[0]);
        Assert.Equal(3, rows.Length);
        Assert.Contains(",scanned,D,", rows[2]);
    }

    [Theory]
    [InlineData("--min-score", "100")]
    [InlineData("--min-grade", "C")]
    [InlineData("--fail-on", "high")]
    public void A_limit_that_is_not_met_gives_exit_code_2(string option, string value)
    {
        using TestSite site = TestSite.Shop();
        Assert.Equal(2, TestData.RunCli("--scan", site.Url, "--i-have-permission", "--no-files", option, value).Code);
    }

    [Fact]
    public void With_a_baseline_only_new_findings_count_for_fail_on()
    {
        using TestSite site = TestSite.Shop();
        string baseline = Path.Combine(TestData.NewFolder(), "baseline.json");
        Assert.Equal(2, TestData.RunCli("--scan", site.Url, "--i-have-permission", "--no-files", "--out", baseline,
            "--fail-on", "low").Code);

        var (code, output) = TestData.RunCli("--scan", site.Url, "--i-have-permission", "--no-files",
            "--baseline", baseline, "--fail-on", "low");
        Assert.Equal(0, code);
        Assert.Contains("Compared with the baseline: 0 new, 0 fixed.", output);

        File.WriteAllText(baseline, "{\"app\": \"something else\"}");
        Assert.Equal(1, TestData.RunCli("--scan", site.Url, "--i-have-permission", "--baseline", baseline).Code);
    }

    [Fact]
    public void Category_and_ignore_filters_remove_findings_but_never_High()
    {
        using TestSite site = TestSite.Shop();
        string folder = TestData.NewFolder();
        string report = Path.Combine(folder, "report.json");
        string[] Scan(params string[] more) =>
            TestData.RunCli(["--scan", site.Url, "--i-have-permission", "--no-files", "--out", report, .. more]).Code == 0
                ? TestData.Checks(report).Select(c => $"{c.Severity}|{c.Category}|{c.Name}").ToArray() : [];

        string[] only = Scan("--only-category", "cookies");
        Assert.All(only, c => Assert.True(c.Contains("|Cookies|") || c.StartsWith("HIGH|")));
        Assert.Contains("HIGH|Transport|Page is served without encryption", only);
        Assert.DoesNotContain(Scan("--skip-category", "Cookies"), c => c.Contains("|Cookies|"));

        string ignore = Path.Combine(folder, "ignore.txt");
        File.WriteAllText(ignore, "Missing Referrer-Policy\n\nPage is served without encryption\n");
        string[] ignored = Scan("--ignore-file", ignore);
        Assert.DoesNotContain("LOW|Security headers|Missing Referrer-Policy", ignored);
        Assert.Contains("HIGH|Transport|Page is served without encryption", ignored);

        // The window's ignore list applies unless --no-ignore.
        SettingsStore.Save(new AppSettings { IgnoredFindings = ["Missing Permissions-Policy"] });
        try
        {
            Assert.DoesNotContain("LOW|Security headers|Missing Permissions-Policy", Scan());
            Assert.Contains("LOW|Security headers|Missing Permissions-Policy", Scan("--no-ignore"));
        }
        finally { SettingsStore.Save(new AppSettings()); }
    }

    [Fact]
    public void Fix_list_message_and_header_fixes_are_written()
    {
        using TestSite site = TestSite.Shop();
        string folder = TestData.NewFolder();
        string fixList = Path.Combine(folder, "fixes.md"), message = Path.Combine(folder, "message.txt"),
            headers = Path.Combine(folder, "headers.md");
        Assert.Equal(0, TestData.RunCli("--scan", site.Url, "--i-have-permission", "--no-files",
            "--fix-list", fixList, "--message", message, "--header-fixes", headers).Code);

        Assert.Contains("- [ ] [HIGH] Page is served without encryption", File.ReadAllText(fixList));
        Assert.StartsWith($"\uFEFFSubject: Security fixes needed for 127.0.0.1:{site.Port}", File.ReadAllText(message));
        Assert.Contains("Header always set X-Content-Type-Options \"nosniff\"", File.ReadAllText(headers));
    }

    [Fact]
    public void Help_version_quiet_and_contact_do_what_usage_says()
    {
        var (code, help) = TestData.RunCli("--help");
        Assert.Equal(0, code);
        Assert.Contains("--i-have-permission", help);
        Assert.Equal("Seldelio SiteSentry 1.0.0", TestData.RunCli("--version").Output.Trim());

        using TestSite site = TestSite.Shop();
        var (scanned, quiet) = TestData.RunCli("--scan", site.Url, "--i-have-permission", "--no-files", "--quiet",
            "--contact", "owner@example.test");
        Assert.Equal(0, scanned);
        Assert.Equal("", quiet);
        Assert.Contains("User-Agent: SeldelioSiteSentry/1.0.0 (owner@example.test)", site.Requests.First());
    }

    [Theory]
    [InlineData("--scan", "example.com")]
    [InlineData("--scan", "example.com", "--i-have-permission", "--loud")]
    [InlineData("--scan", "example.com", "--i-have-permission", "--min-score", "101")]
    [InlineData("--scan", "example.com", "--i-have-permission", "--format", "pdf")]
    [InlineData("--scan", "example.com", "--i-have-permission", "--delay")]
    [InlineData("--sites", "sites.txt", "--i-have-permission")]
    public void A_wrong_command_gives_exit_code_1_without_scanning(params string[] args)
    {
        var (code, output) = TestData.RunCli(args);
        Assert.Equal(1, code);
        Assert.Single(output.Trim().Split('\n'));
    }

    [Fact]
    public void More_than_50_websites_are_refused()
    {
        string folder = TestData.NewFolder();
        string list = Path.Combine(folder, "sites.txt");
        File.WriteAllLines(list, Enumerable.Range(1, 51).Select(i => $"site{i}.example"));
        Assert.Equal(1, TestData.RunCli("--sites", list, "--i-have-permission", "--out-dir", folder).Code);
    }

    [Fact]
    public void A_website_that_cannot_be_read_gives_exit_code_1()
    {
        var (code, output) = TestData.RunCli("--scan", $"http://127.0.0.1:{TestData.ClosedPort()}/", "--i-have-permission");
        Assert.Equal(1, code);
        Assert.Contains("scan incomplete", output);
    }
}
