using System.Media;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Threading;

namespace BrabeDor;

/// <summary>
/// As a record, rows with identical values compare as equal.
/// </summary>
public sealed record OverviewRow(string Website, string Grade, int Score, DateTime LastScanned, int DaysAgo, string Due);
