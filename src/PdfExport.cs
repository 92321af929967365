/*
 * Turns a scan result into a PDF by writing the HTML report into a fresh temp folder, running Edge
 * headless to print it, and copying the PDF to the destination. FindEdge looks for msedge.exe
 * under the 32-bit Program Files folder first, then the 64-bit one, and SaveAsync throws when
 * neither has it. The temp folder, including Edge's own profile, is deleted in a finally block
 * whether the export succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace BrabeDor;

/// <summary>Saves real HTML reports as PDF with the Edge browser engine - no PDF package needed.</summary>
public static class PdfExport
{
    private static string? FindEdge() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        }
            .Select(f => Path.Combine(f, "Microsoft", "Edge", "Application", "msedge.exe"))
            .FirstOrDefault(File.Exists);

    /// <summary>Write the report as HTML and have Edge print it, so the PDF matches the report exactly.</summary>
    public static async Task SaveAsync(ScanResult result, string destination)
    {
        string edge = FindEdge()
            ?? throw new InvalidOperationException("Microsoft Edge was not found. Use View report in browser, then print to PDF.");
        // A GUID folder name keeps concurrent exports from sharing files or an Edge profile.
        string work = Path.Combine(Path.GetTempPath(), "BrabeDor-pdf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string html = Path.Combine(work, "report.html");
            string pdf = Path.Combine(work, "report.pdf");
            // UTF8Encoding(true) writes a byte order mark, so Edge reads the file as UTF-8.
            File.WriteAllText(html, ReportWriter.ToHtml(result), new System.Text.UTF8Encoding(true));
            var start = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true };
            string[] flags =
            {
                "--headless",
                "--disable-gpu",
                "--no-first-run",
                "--no-pdf-header-footer",
                "--user-data-dir=" + Path.Combine(work, "profile"),
                "--print-to-pdf=" + pdf,
                new Uri(html).AbsoluteUri
            };
            // ArgumentList passes each entry as one argument, so paths with spaces stay whole.
            foreach (string flag in flags)
                start.ArgumentList.Add(flag);
            using Process process = Process.Start(start)
                ?? throw new InvalidOperationException("Microsoft Edge could not be started.");
            using var limit = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
            try
            {
                await process.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends Edge's child processes too, not just the main one.
                process.Kill(true);
                throw new InvalidOperationException("Microsoft Edge took too long to make the PDF.");
            }
            // Edge releases the file a beat after it exits, so give the copy a moment to land.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                // Forty tries 250 ms apart wait about ten seconds; an empty file counts as not
                // ready yet.
                if (File.Exists(pdf) && new FileInfo(pdf).Length > 0)
                {
                    // The filter lets the IOException from the last try escape instead of being
                    // retried.
                    try
                    {
                        File.Copy(pdf, destination, true);
                        return;
                    }
                    catch (IOException) when (attempt < 39)
                    {
                        // Edge still has the file open - try again.
                    }
                }
                await Task.Delay(250);
            }
            throw new InvalidOperationException("The PDF was not created. Use View report in browser, then print to PDF.");
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the export's own result or
            // exception.
            try { Directory.Delete(work, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
