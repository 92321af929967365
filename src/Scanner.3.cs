using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BrabeDor;

public sealed partial class Scanner : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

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
}
