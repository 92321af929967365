using System.Reflection;

namespace BrabeDor;

/// <summary>Single source of identity shown by the interface and report.</summary>
public static class AppInfo
{
    /// <summary>
    /// These constants are compiled into every assembly that reads them, so changing a value means
    /// rebuilding those callers too.
    /// </summary>
    public const string Name = "Seldelio SiteSentry";
    public const string Author = "Alex Example";
    public const string Website = "https://www.devsite.example/";
    public const string Donate = "https://www.devsite.example/donate/";
    public const string Bluehost = "https://www.devsite.example/bluehost/";

    /// <summary>The version, owned by the .csproj so it exists in exactly one place.</summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
}
