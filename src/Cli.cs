/*
 * Parses the command line into local options and static fields, checks that they fit together,
 * then scans each website in turn with one shared Scanner and returns the worst exit code. Run
 * resets the static state and fills it while parsing, and ScanOne reads that state for every
 * website, so ScanOne depends on Run having parsed first. For each site, ScanOne filters the
 * findings, prints a summary, writes the requested files and then applies the score, grade and
 * severity limits. Each website adds one CSV row to SummaryRows, which Run writes out at the end
 * when --summary is given.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrabeDor;

/// <summary>
/// Runs the checks without the window, for a scheduled task or a pipeline.
/// </summary>
public static class Cli
{
    /// <summary>
    /// Win32 call that Run uses to attach to an existing console, so a program built as a windowed
    /// application can still print to the terminal that launched it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Printed unchanged by --help. The limits it states (50 websites, a delay of 0 to 60 seconds,
    /// default 2) match the checks in Run.
    /// </summary>
    private const string Usage = """
Seldelio SiteSentry command line

  BrabeDor.exe --scan <website> --i-have-permission [options]
  BrabeDor.exe --sites <file> --i-have-permission --out-dir <folder> [options]

Options:
  --i-have-permission   Required. Confirms you own every website listed, or may test it.
  --sites <file>        A text file with one website per line (blank lines and # comments are skipped, 50 at most).
  --out <file>          Save a report for a single website. The type follows the extension: .html .csv .txt .md .json .sarif .xml (JUnit)
  --out-dir <folder>    Save one report per website in this folder.
  --format <type>       Report type for --out-dir: html (default), json, md, csv, txt, sarif or junit.
  --no-files            Skip the exposed file checks.
  --email               Also run the email and DNS checks (sends the domain to Cloudflare).
  --min-score <0-100>   Exit with code 2 if any score is lower than this.
  --min-grade <A-D>     Exit with code 2 if any grade is worse than this.
  --skip-category <name> Hide a whole category of findings, for example "Performance" (repeat for more). High findings are never hidden.
  --only-category <name> Show only this category of findings, for example "Security headers" (repeat for more). High findings are never hidden.
  --header-fixes <file> Save ready-to-paste Apache, nginx, IIS and WordPress settings for the missing headers (single website only).
  --contact <text>      Add a note, such as an email address, to the user agent so site owners can recognise the scan.
  --version             Show the version number.
  --fail-on <level>     Exit with code 2 if any finding is this severe or worse: high, medium or low.
  --baseline <file>     An earlier JSON report for ONE website. --fail-on then only counts findings that are not in that report.
  --quiet               Print only problems and threshold failures, not the summary of each website.
  --summary <file>      Save a CSV with one row per website: grade, score and counts. Handy with --sites.
  --fix-list <file>     Save a Markdown to-do list of every fix (single website only).
  --message <file>      Save a ready-to-send message for a developer (single website only).
  --ignore-file <file>  A text file of finding titles to hide, one per line (High findings are never hidden).
  --no-ignore           Do not apply the ignore list saved by the window, so results are the same on every computer.
  --delay <seconds>     Pause between websites, 0 to 60 (default 2).
  --help                Show this help.

Exit codes: 0 finished, 1 error or a page could not be read, 2 a score or severity limit was not met.

""";

    /// <summary>True when the arguments ask for the command-line mode.</summary>
    public static bool IsCommandLine(string[] args) =>
        args.Any(a => a.Equals("--scan", StringComparison.OrdinalIgnoreCase)
                   || a.Equals("--sites", StringComparison.OrdinalIgnoreCase)
                   || a.Equals("--help", StringComparison.OrdinalIgnoreCase)
                   || a.Equals("-h", StringComparison.OrdinalIgnoreCase)
                   || a.Equals("--version", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads the command line, scans each website and returns the exit code: the highest of the
    /// websites' codes, or 1 when the command itself is wrong.
    /// </summary>
    public static int Run(string[] args)
    {
        // AttachConsole is a Windows API, so it is only called on Windows.
        if (OperatingSystem.IsWindows())
        {
            // The value -1 asks Windows to attach to the console of the parent process, such as
            // the shell that started the program.
            AttachConsole(-1);
        }
        // The state is static, so every run starts clean.
        SummaryRows.Clear();
        _skipCategories.Clear();
        _onlyCategories.Clear();
        _ignoreFileTitles.Clear();
        _noIgnore = false;
        _minGrade = _fixListFile = _headerFixesFile = _messageFile = _contact = null;

        // Options that only Run needs stay local. Options that ScanOne needs for every site are
        // kept in the static fields.
        string? scan = null, sitesFile = null, outFile = null, outDir = null, summaryFile = null, baselineFile = null;
        string extension = ".html";
        bool permission = false, files = true, email = false, quiet = false;
        // A minScore of -1 means no --min-score was given, and ScanOne skips the score check when
        // minScore is negative.
        int minScore = -1, delay = 2;
        Severity? failOn = null;
        // These flags take the following argument as their value.
        string[] withValue = { "--scan", "--sites", "--out", "--out-dir", "--format", "--min-score", "--min-grade",
            "--skip-category", "--only-category", "--header-fixes", "--contact", "--fail-on", "--baseline",
            "--summary", "--fix-list", "--message", "--ignore-file", "--delay" };

        for (int i = 0; i < args.Length; i++)
        {
            // Flags match case-insensitively, while their values are kept as typed.
            string flag = args[i].ToLowerInvariant();
            // Next moves i past the value, so the value is never read as a flag. Any following
            // argument is taken, so "--out --quiet" saves to a file named --quiet. Flags that take
            // no value get "", so the switch below can treat value as non-null.
            string? value = withValue.Contains(flag) ? Next(args, ref i) : "";
            if (value is null)
            {
                // Here i still points at the flag, because Next does not advance when the flag is
                // the last argument.
                return Fail($"{args[i]} needs a value.");
            }
            switch (flag)
            {
                // Help and version return at once, before the permission and combination checks,
                // and any arguments after them are not read.
                case "--help" or "-h":
                    Console.Write(Usage);
                    return 0;
                case "--version":
                    Console.WriteLine($"{AppInfo.Name} {AppInfo.Version}");
                    return 0;
                case "--i-have-permission": permission = true; break;
                case "--no-files": files = false; break;
                case "--email": email = true; break;
                case "--quiet": quiet = true; break;
                case "--no-ignore": _noIgnore = true; break;
                case "--scan": scan = value; break;
                case "--sites": sitesFile = value; break;
                case "--out": outFile = value; break;
                case "--out-dir": outDir = value; break;
                case "--summary": summaryFile = value; break;
                case "--baseline": baselineFile = value; break;
                case "--header-fixes": _headerFixesFile = value; break;
                case "--fix-list": _fixListFile = value; break;
                case "--message": _messageFile = value; break;
                case "--contact": _contact = value; break;
                // Repeating the option adds more names. Matching ignores case through the set's
                // comparer.
                case "--skip-category": _skipCategories.Add(value); break;
                case "--only-category": _onlyCategories.Add(value); break;
                case "--format":
                    // An unknown type maps to the empty string, which the next check rejects. The
                    // junit type uses the .xml extension, and ReportWriter later picks the format
                    // from that extension.
                    extension = value.ToLowerInvariant() switch
                    {
                        "html" => ".html", "json" => ".json", "md" => ".md", "csv" => ".csv",
                        "txt" => ".txt", "sarif" => ".sarif", "junit" => ".xml", _ => ""
                    };
                    if (extension.Length == 0)
                    {
                        return Fail("--format takes html, json, md, csv, txt, sarif or junit.");
                    }
                    break;
                case "--min-score":
                    // NumberStyles.None accepts only digits, so signs, spaces and decimals fail to
                    // parse. Together with the upper check, this keeps the value between 0 and
                    // 100.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out minScore) || minScore > 100)
                    {
                        return Fail("--min-score takes a number from 0 to 100.");
                    }
                    break;
                case "--min-grade":
                    // Uppercasing lets "b" work like "B". GradeRank gives 4 to anything other than
                    // A to D, and that value is rejected here.
                    _minGrade = value.ToUpperInvariant();
                    if (GradeRank(_minGrade) > 3)
                    {
                        return Fail("--min-grade takes A, B, C or D.");
                    }
                    break;
                case "--fail-on":
                    // ScanOne counts a finding when its Severity is less than or equal to this
                    // value.
                    failOn = value.ToLowerInvariant() switch
                    {
                        "high" => Severity.High, "medium" => Severity.Medium, "low" => Severity.Low, _ => null
                    };
                    if (failOn is null)
                    {
                        return Fail("--fail-on takes high, medium or low.");
                    }
                    break;
                case "--delay":
                    // Uses the same digit-only parsing as --min-score, so delay ends up between 0
                    // and 60.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out delay) || delay > 60)
                    {
                        return Fail("--delay takes a number of seconds from 0 to 60.");
                    }
                    break;
                case "--ignore-file":
                    try
                    {
                        // Lines are trimmed and blank ones are dropped. Several --ignore-file
                        // options merge into one set.
                        _ignoreFileTitles.UnionWith(File.ReadAllLines(value).Select(l => l.Trim()).Where(l => l.Length > 0));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        return Fail($"The ignore file could not be read: {ex.Message}");
                    }
                    break;
                default:
                    return Fail($"Unknown option {args[i]}. Use --help to see the options.");
            }
        }

        // This is checked only after all arguments are read, so an unknown option is reported
        // before a missing permission flag.
        if (!permission)
        {
            return Fail("Add --i-have-permission to confirm you own every website listed, or may test it.");
        }
        // Exactly one of --scan and --sites must be given. Giving both, or neither, fails.
        if ((scan is null) == (sitesFile is null))
        {
            return Fail("Give either --scan with one website or --sites with a list.");
        }
        if (sitesFile is not null && string.IsNullOrWhiteSpace(outDir))
        {
            return Fail("--sites needs --out-dir for the reports.");
        }
        // The ?? chain is non-null when any of the single-website options was given.
        if (sitesFile is not null
            && (outFile ?? baselineFile ?? _headerFixesFile ?? _fixListFile ?? _messageFile) is not null)
        {
            return Fail("--out, --baseline, --header-fixes, --fix-list and --message are for a single website.");
        }

        List<string> sites;
        HashSet<string>? baseline = null;
        try
        {
            // A --scan value is used as typed. List lines are trimmed, and blank lines and lines
            // starting with # are skipped.
            sites = scan is not null
                ? [scan]
                : File.ReadAllLines(sitesFile!).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail($"The list of websites could not be read: {ex.Message}");
        }
        // The limit counts websites after blank and comment lines have been removed.
        if (sites.Count > 50)
        {
            return Fail($"The list has {sites.Count} websites. 50 is the most.");
        }
        if (baselineFile is not null)
        {
            // ScanOne compares these keys with ScanHistory.IssueKey of each current finding. A
            // file that Read cannot use gives null and stops the run.
            baseline = ReportCompare.Read(baselineFile)?.Keys;
            if (baseline is null)
            {
                return Fail("The baseline is not a JSON report saved by Seldelio SiteSentry.");
            }
        }

        int code = 0;
        // One Scanner serves every website and is disposed when the loop ends. The --contact text
        // goes to its constructor.
        using (var scanner = new Scanner(_contact))
        {
            for (int i = 0; i < sites.Count; i++)
            {
                if (i > 0)
                {
                    // The pause comes only between websites. For example, three sites with the
                    // default delay wait 2 seconds twice, 4 seconds in all.
                    Thread.Sleep(TimeSpan.FromSeconds(delay));
                }
                // The run's exit code is the highest site code, so a limit failure (2) outranks a
                // failed page (1). For example, site codes 0, 1 and 2 give 2.
                code = Math.Max(code, ScanOne(scanner, sites[i], files, email, outFile, outDir, extension, minScore,
                    failOn, baseline, quiet));
            }
        }

        if (summaryFile is not null)
        {
            try
            {
                // The summary is written even when scans failed, because ScanOne adds an invalid
                // or error row for those sites. Rows end in CRLF, and UTF8Encoding(true) writes a
                // byte order mark.
                File.WriteAllText(summaryFile, "Website,Status,Grade,Score,High,Medium,Low,Info,Pass\r\n" +
                    string.Concat(SummaryRows.Select(r => r + "\r\n")), new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Fail prints the message and returns 1, and Math.Max keeps a 2 that came from the
                // scans.
                return Math.Max(code, Fail($"The summary could not be saved: {ex.Message}"));
            }
        }
        return code;
    }

    /// <summary>Prints one line naming the problem and gives exit code 1.</summary>
    private static int Fail(string message)
    {
        Console.WriteLine(message);
        return 1;
    }

    /// <summary>
    /// Quotes a value as one CSV cell. For example, =SUM(A1) becomes "'=SUM(A1)" and a"b becomes
    /// "a""b".
    /// </summary>
    private static string CsvCell(string value)
    {
        // Spreadsheets run any cell that starts with =, +, -, @, a tab or a carriage return as if it were a formula.
        if (value.Length > 0 && "=+-@\t\r".Contains(value[0]))
        {
            value = "'" + value;
        }
        // Doubling inner quotes and wrapping the value in quotes keeps commas and quotes inside it
        // from splitting the cell.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Returns the argument after index and moves index onto it. Returns null, without moving, when
    /// index is the last argument.
    /// </summary>
    private static string? Next(string[] args, ref int index) =>
        index + 1 < args.Length ? args[++index] : null;

    /// <summary>
    /// A lower rank is a better grade. Anything other than A to D ranks 4, worse than D.
    /// </summary>
    private static int GradeRank(string grade) => grade switch { "A" => 0, "B" => 1, "C" => 2, "D" => 3, _ => 4 };

    /// <summary>
    /// Scans one website and returns 0, 1 or 2. Findings are filtered before the summary row, the
    /// console lines and the files, so all of them show the same filtered result. Files are written
    /// before the limits are checked, so they exist even when the site fails a limit. Any exception
    /// becomes exit code 1 with an invalid or error row, so one bad website does not stop the list.
    /// </summary>
    private static int ScanOne(Scanner scanner, string site, bool files, bool email, string? outFile,
        string? outDir, string extension, int minScore, Severity? failOn, HashSet<string>? baseline,
        bool quiet)
    {
        try
        {
            Uri target = Scanner.ParseTarget(site);
            // The async scan runs on the thread pool while this thread waits for it.
            // GetAwaiter().GetResult() rethrows the scan's own exception rather than wrapping it
            // in an AggregateException. Quiet discards progress reports.
            ScanResult result = Task.Run(() => scanner.ScanAsync(target, files, email, new Quiet(), CancellationToken.None))
                .GetAwaiter().GetResult();

            // Unless --no-ignore was given, the saved ignore list is reloaded for every website.
            // Titles from --ignore-file are then added, and matching ignores case.
            HashSet<string> ignored = new(_noIgnore
                ? new List<string>()
                : SettingsStore.Load().IgnoredFindings, StringComparer.OrdinalIgnoreCase);
            ignored.UnionWith(_ignoreFileTitles);
            if (ignored.Count > 0)
            {
                // RemoveAll returns how many findings it removed, and that number is added to
                // IgnoredCount. Findings whose CanIgnore is false always stay.
                result.IgnoredCount += result.Findings.RemoveAll(f => f.CanIgnore && ignored.Contains(f.Title));
            }
            if (_skipCategories.Count > 0)
            {
                result.IgnoredCount += result.Findings.RemoveAll(f =>
                    f.CanIgnore && _skipCategories.Contains(f.Category));
            }
            if (_onlyCategories.Count > 0)
            {
                // Keeps only findings in the listed categories, apart from those that cannot be
                // ignored. The Pass findings removed next are not added to IgnoredCount.
                result.IgnoredCount += result.Findings.RemoveAll(f =>
                    f.CanIgnore && !_onlyCategories.Contains(f.Category));

                // A category nobody asked for should not say "all clear" either.
                result.Findings.RemoveAll(f =>
                    f.Severity == Severity.Pass && !_onlyCategories.Contains(f.Category));
            }

            // Only the target is quoted by CsvCell; the status, grade, score and counts are
            // written bare. An incomplete scan leaves the grade empty but still writes its score.
            SummaryRows.Add(string.Join(",",
                CsvCell(result.Target),
                result.PageChecked ? "scanned" : "incomplete",
                result.PageChecked ? result.Grade : "",
                result.Score.ToString(CultureInfo.InvariantCulture),
                result.Count(Severity.High), result.Count(Severity.Medium), result.Count(Severity.Low),
                result.Count(Severity.Info), result.Count(Severity.Pass)));

            // An incomplete scan is always reported, even with --quiet.
            if (!quiet || !result.PageChecked)
            {
                Console.WriteLine(result.PageChecked
                    ? $"{result.Target}: grade {result.Grade}, {result.Score}/100, {result.Verdict}"
                    : $"{result.Target}: scan incomplete");
            }
            if (!quiet)
            {
                Console.WriteLine($"  {result.Count(Severity.High)} high, {result.Count(Severity.Medium)} medium, " +
                    $"{result.Count(Severity.Low)} low, {result.Count(Severity.Info)} info, " +
                    $"{result.Count(Severity.Pass)} passed");
                // Prints whatever TopFixes(3) returns, one line each with its label.
                foreach (Finding finding in result.TopFixes(3))
                {
                    Console.WriteLine($"  [{finding.Label}] {finding.Title}");
                }
            }

            // With a baseline, only findings that are not in the earlier report count as new.
            List<Finding> watched = result.Findings;
            if (baseline != null && result.PageChecked)
            {
                // Only findings whose Severity is at most Low are keyed for the new and fixed
                // counts. For example, baseline keys {a, b} and current keys {b, c} print 1 new
                // and 1 fixed.
                HashSet<string> current = result.Findings.Where(f => f.Severity <= Severity.Low)
                    .Select(ScanHistory.IssueKey).ToHashSet(StringComparer.Ordinal);
                Console.WriteLine($"  Compared with the baseline: {current.Count(k => !baseline.Contains(k))} new, " +
                    $"{baseline.Count(k => !current.Contains(k))} fixed.");
                // watched keeps findings of every severity whose key is absent from the baseline,
                // and the --fail-on check then filters them by severity. Without a baseline, or
                // when the page was not checked, watched holds all findings.
                watched = result.Findings.Where(f => !baseline.Contains(ScanHistory.IssueKey(f))).ToList();
            }

            string? path = null;
            // --out takes precedence over --out-dir. Run never allows --out with --sites, but
            // --scan may be given both, and then only --out is used.
            if (!string.IsNullOrWhiteSpace(outFile))
            {
                path = outFile;
            }
            else if (!string.IsNullOrWhiteSpace(outDir))
            {
                Directory.CreateDirectory(outDir);
                // Characters not allowed in file names become underscores. For example, on Windows
                // a target such as a:b/c becomes a_b_c.
                string name = string.Concat(result.Target.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                // The file name includes the completion time to the minute, followed by the
                // extension chosen by --format.
                path = Path.Combine(outDir, $"BrabeDor-{name}-{result.Completed:yyyyMMdd-HHmm}{extension}");
            }

            if (path != null)
            {
                // The report type follows the file's extension. For --out, the extension the user
                // typed chooses the type; for --out-dir, it comes from --format.
                File.WriteAllText(path, ReportWriter.ToFormat(result, Path.GetExtension(path)), new UTF8Encoding(true));
                if (!quiet) Console.WriteLine($"  Report saved to {path}");
            }

            if (!string.IsNullOrWhiteSpace(_fixListFile))
            {
                File.WriteAllText(_fixListFile, ReportWriter.ToFixList(result), new UTF8Encoding(true));
                if (!quiet) Console.WriteLine($"  Fix list saved to {_fixListFile}");
            }

            if (!string.IsNullOrWhiteSpace(_messageFile))
            {
                // DeveloperMessage returns an empty string when no finding has a Severity of at
                // most Low.
                string message = Extras.DeveloperMessage(result);
                if (message.Length > 0)
                {
                    File.WriteAllText(_messageFile, message, new UTF8Encoding(true));
                    if (!quiet) Console.WriteLine($"  Developer message saved to {_messageFile}");
                }
                else if (!quiet)
                {
                    Console.WriteLine("  No problems found, so no message was saved.");
                }
            }

            if (!string.IsNullOrWhiteSpace(_headerFixesFile))
            {
                string fixes = ReportWriter.ToHeaderFixes(result);
                // ToHeaderFixes gives an empty string when nothing is needed, and then no file is
                // written.
                if (fixes.Length == 0)
                {
                    if (!quiet) Console.WriteLine("  No header fixes are needed, so no file was written.");
                }
                else
                {
                    File.WriteAllText(_headerFixesFile, fixes, new UTF8Encoding(true));
                    if (!quiet) Console.WriteLine($"  Header fixes saved to {_headerFixesFile}");
                }
            }

            // The limits are checked in this order, and the first failure returns. An incomplete
            // page gives 1 before any limit is tried, and a site below --min-score never prints
            // the grade or severity messages.
            if (!result.PageChecked)
            {
                return 1;
            }
            if (minScore >= 0 && result.Score < minScore)
            {
                Console.WriteLine($"  Score {result.Score} is below the minimum of {minScore}.");
                return 2;
            }
            // For example, with --min-grade B, a grade of C (rank 2) is worse than B (rank 1) and
            // gives 2.
            if (_minGrade != null && GradeRank(result.Grade) > GradeRank(_minGrade))
            {
                Console.WriteLine($"  Grade {result.Grade} is worse than the minimum of {_minGrade}.");
                return 2;
            }
            // A finding counts when its Severity is less than or equal to failOn. For example,
            // --fail-on medium counts both Medium and High findings.
            if (failOn.HasValue && watched.Any(f => f.Severity <= failOn.Value))
            {
                Console.WriteLine(baseline == null
                    ? $"  Found a {failOn.Value} finding or worse."
                    : $"  Found a new {failOn.Value} finding or worse (not in the baseline).");
                return 2;
            }
            return 0;
        }
        catch (ArgumentException ex)
        {
            // The row adds seven empty cells after the status, so it has the same nine columns as
            // the header.
            SummaryRows.Add(CsvCell(site) + ",invalid,,,,,,,");
            Console.WriteLine($"{site}: {ex.Message}");
            return 1;
        }
        catch (Exception ex)
        {
            SummaryRows.Add(CsvCell(site) + ",error,,,,,,,");
            // GetBaseException shows the innermost cause rather than a wrapping exception.
            Console.WriteLine($"{site}: the scan could not be completed: {ex.GetBaseException().Message}");
            return 1;
        }
    }

    // Hides findings in these categories, for tidier reports.
    private static readonly HashSet<string> _skipCategories = new(StringComparer.OrdinalIgnoreCase);

    // Shows only these categories; everything else is hidden.
    private static readonly HashSet<string> _onlyCategories = new(StringComparer.OrdinalIgnoreCase);

    // Finding titles to leave out of the report and the counts.
    private static readonly HashSet<string> _ignoreFileTitles = new(StringComparer.OrdinalIgnoreCase);

    // One row per website, written out by --summary.
    private static readonly List<string> SummaryRows = new();
    /// <summary>
    /// Set by --no-ignore. It makes ScanOne skip the ignore list from SettingsStore.
    /// </summary>
    private static bool _noIgnore;
    /// <summary>
    /// Holds the uppercased grade from --min-grade; null means no grade limit.
    /// </summary>
    private static string? _minGrade;
    /// <summary>
    /// Output paths for single-website files. Run rejects them with --sites, so each is written at
    /// most once per run.
    /// </summary>
    private static string? _fixListFile;
    private static string? _headerFixesFile;
    private static string? _messageFile;
    /// <summary>
    /// Holds the text from --contact, which Run passes to the Scanner constructor.
    /// </summary>
    private static string? _contact;

    /// <summary>
    /// Progress sink that drops every report, so the command line prints no progress.
    /// </summary>
    private sealed class Quiet : IProgress<(int Percent, string Step)> { public void Report((int Percent, string Step) value) { } }
}
