/*
 * Shows a set of named texts in one window: a combo box picks a topic and a read-only text box
 * shows that topic's text. The private constructor does all the layout, while the two static
 * factories supply the title, introduction and topics. `Glossary` passes fixed explanations, and
 * `Generators` passes DNS and file snippets built from a host name. Only `Generators` enables the
 * Copy button, which copies whatever the text box currently holds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrabeDor;

// A simple window holding a list of topics, with one fuller explanation per topic. Used for the glossary and the record and file generators.
public sealed class TopicWindow : Window
{
    private TopicWindow(string title, string introduction, IReadOnlyList<(string Name, string Text)> topics, bool canCopy)
    {
        Title = title + " – Seldelio SiteSentry";
        Width = 640; Height = 440; MinWidth = 440; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Page");

        var list = new ComboBox { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 8) };
        foreach (var t in topics) list.Items.Add(t.Name);

        var text = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // `Math.Max` maps a `SelectedIndex` of -1 (no selection) to the first topic.
        list.SelectionChanged += (_, _) => text.Text = topics[Math.Max(0, list.SelectedIndex)].Text;
        // This is set after the handler is attached so that the resulting `SelectionChanged` fills
        // the text box with the first topic. In the other order the box would open empty.
        list.SelectedIndex = 0;

        // A fixed header (introduction + topic picker) sits above ONE shared text editor, so long topics scroll inside
        // that box instead of growing the window.
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = introduction, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(list);
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        if (canCopy)
        {
            var copy = new Button { Content = "Copy", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            // `Clipboard.SetText` can throw `ExternalException` when another process holds the
            // clipboard, so the button reports that instead of letting the exception escape.
            copy.Click += (_, _) => { try { Clipboard.SetText(text.Text); copy.Content = "Copied"; }
                catch (System.Runtime.InteropServices.ExternalException) { copy.Content = "Clipboard busy, try again"; } };
            // Resets the label on a topic change, so "Copied" never refers to text that is no
            // longer shown.
            list.SelectionChanged += (_, _) => copy.Content = "Copy";
            // The button must be docked before the text box is added, because `DockPanel` lays out
            // children in order and the undocked last child fills whatever space remains.
            DockPanel.SetDock(copy, Dock.Bottom);
            panel.Children.Add(copy);
        }

        panel.Children.Add(text);   // last with no Dock ⇒ fills the remaining space and scrolls
        Content = panel;
        // `PreviewKeyDown` tunnels down from the window, so Escape closes it even while the combo
        // box or text box has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    // Ready-to-adapt snippets for publishing security.txt, robots.txt, DMARC and CAA — the "generators". Hosts and domains
    // are substituted from the scanned site so the text needs only the address and policy editing.
    public static TopicWindow Generators(string host)
    {
        // An empty host falls back to example.com. `site` goes into the security.txt and sitemap
        // URL, and `apex` into DNS names.
        string site = host.Length > 0 ? host : "example.com";
        string apex = site.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? site[4..] : site;
        // The snippets use \r\n line breaks, so copied text keeps Windows line endings.
        return new TopicWindow("Record and file generators", "Starting points only. Read the notes, replace anything in capitals, and check with your host or email provider before publishing.", new[]
        {
            ("security.txt", Extras.SecurityTxtTemplate(site, DateTime.Now)),
            ("robots.txt (allow everything)",
"User-agent: *\r\nDisallow:\r\nSitemap: https://" + site + "/sitemap.xml\r\n\r\n# Check that the sitemap address is correct for your site."),
            ("DMARC: monitoring only",
"DNS record type: TXT\r\nName: _dmarc." + apex + "\r\nValue: v=DMARC1; p=none; rua=mailto:REPLACE-WITH-YOUR-ADDRESS\r\n\r\nStart here, read the reports, then move to p=quarantine and later p=reject."),
            ("Domain that never sends email",
"ONLY use these if " + apex + " sends no email at all, or real messages will be rejected.\r\n\r\nTXT  " + apex + "         v=spf1 -all\r\nTXT  _dmarc." + apex + "  v=DMARC1; p=reject"),
            ("CAA record",
"DNS record type: CAA\r\nName: " + apex + "\r\nValue: 0 issue \"letsencrypt.org\"\r\n\r\nReplace letsencrypt.org with the authority that issues your certificate, and add one record for each authority you use. A wrong value stops renewals."),
        }, canCopy: true);
    }

    /// <summary>
    /// Copying is off here, since these are explanations rather than text to publish.
    /// </summary>
    public static TopicWindow Glossary() => new("Glossary", "What the terms in your results mean.", new[]
    {
        ("HTTPS and certificates", "HTTPS encrypts what travels between a visitor and your website. A certificate proves the server really is the website named. Certificates expire and must be renewed."),
        ("HSTS", "Strict-Transport-Security tells browsers to use only HTTPS for your site from then on, even if someone types http."),
        ("Content-Security-Policy", "A list of where your pages may load scripts and other content from. It limits the damage if someone manages to inject code. Test in report-only mode first."),
        ("Clickjacking", "Another site shows yours inside an invisible frame and tricks visitors into clicking. frame-ancestors or X-Frame-Options prevents it."),
        ("Cookie attributes", "Secure sends a cookie only over HTTPS. HttpOnly hides it from page scripts. SameSite limits when other websites can cause it to be sent."),
        ("Subresource Integrity", "A fingerprint on a script or stylesheet from another site. The browser refuses the file if it has changed."),
        ("CORS", "Rules saying which other websites may read responses from yours through a visitor's browser."),
        ("SPF, DKIM and DMARC", "SPF lists who may send email for your domain. DKIM signs messages. DMARC says what receivers should do when those checks fail, and where to send reports."),
        ("CAA and DNSSEC", "CAA limits which authorities may issue certificates for your domain. DNSSEC lets resolvers detect altered DNS answers."),
        ("Severity levels", "High: fix straight away. Medium: fix soon. Low: worth fixing. Info: a note that does not change the score. Pass: the check was satisfied."),
    }, canCopy: false);
}
