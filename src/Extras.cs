/*
 * Builds text from scan data: a plain-text request to a developer, an iCalendar reminder and a
 * security.txt template. None of these methods writes files; callers decide where the text goes.
 */
using System.Globalization;
using System.Text;

namespace BrabeDor;

/// <summary>Reports that help beyond the scan itself.</summary>
public static class Extras
{
    /// <summary>A ready-to-send request for a developer, meant for clients.</summary>
    public static string DeveloperMessage(ScanResult r)
    {
        // Keeps findings with a Severity of at most Low and sorts them most severe first. OrderBy
        // is stable, so findings of equal severity keep their scan order.
        List<Finding> open = r.Findings.Where(f => f.Severity <= Severity.Low).OrderBy(f => f.Severity).ToList();
        if (open.Count == 0)
        {
            // Callers treat the empty string as nothing to send.
            return "";
        }

        StringBuilder sb = new StringBuilder()
            .AppendLine($"Subject: Security fixes needed for {r.Target}")
            .AppendLine()
            .AppendLine("Hello,")
            .AppendLine()
            .AppendLine($"I checked {r.Target} with {AppInfo.Name} on {r.Completed:d MMMM yyyy}. Please could you look at the items below?");

        for (int i = 0; i < open.Count; i++)
        {
            Finding f = open[i];
            sb.AppendLine().AppendLine($"{i + 1}. [{f.Label}] {f.Title}").AppendLine("   " + f.Detail);
            if (f.HasRecommendation)
            {
                sb.AppendLine("   Suggested fix: " + f.Recommendation);
            }
        }
        return sb.AppendLine().AppendLine("This was an automated surface check, so please confirm each item before changing anything.")
            .AppendLine().AppendLine("Thank you").ToString();
    }

    /// <summary>An iCalendar file with a reminder to scan again, for use with scheduled scans.</summary>
    public static string CalendarReminder(string host, DateTime day)
    {
        static string Date(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Describes an all-day event. DTEND is the next day because iCalendar end dates are
        // exclusive, and the UID is new on each call.
        string[] lines =
        {
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Seldelio SiteSentry//EN", "BEGIN:VEVENT",
            $"UID:{Guid.NewGuid():N}@brabedor",
            "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
            "DTSTART;VALUE=DATE:" + Date(day), "DTEND;VALUE=DATE:" + Date(day.AddDays(1)),
            "SUMMARY:Scan " + host + " again",
            "DESCRIPTION:Open Seldelio SiteSentry and check the website's security.", "END:VEVENT", "END:VCALENDAR"
        };
        // iCalendar lines end in CRLF, including the last one.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>A security.txt file a site owner can publish at /.well-known/security.txt.</summary>
    public static string SecurityTxtTemplate(string host, DateTime now) =>
        "# Save as /.well-known/security.txt and replace the contact address with a real one.\r\n" +
        "Contact: mailto:REPLACE-WITH-YOUR-ADDRESS\r\n" +
        $"Expires: {now.ToUniversalTime().AddMonths(11).ToString("yyyy-MM-dd'T'00:00:00'Z'", CultureInfo.InvariantCulture)}\r\n" +
        "Preferred-Languages: en\r\n" +
        $"Canonical: https://{host}/.well-known/security.txt\r\n";
}
