using System.IO;
using System.Text.Json;

namespace BrabeDor;

/// <summary>
/// Lightweight user preferences, separate from scan evidence. Missing or invalid files quietly fall back to defaults.
/// </summary>
public sealed class AppSettings
{
    public bool CheckEmail { get; set; }
    public bool CheckFiles { get; set; } = true;
    public bool ShowInfo { get; set; } = true;
    public bool ShowPassed { get; set; } = true;
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool Maximised { get; set; }
    public bool GroupByCategory { get; set; }
    public double Zoom { get; set; } = 1;
    public bool PlaySound { get; set; }
    public bool AlwaysOnTop { get; set; }
    /// <summary>Finding codes the user has muted.</summary>
    public List<string> IgnoredFindings { get; set; } = [];
    public string LastSaveFolder { get; set; } = "";
}

public static class SettingsStore
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrabeDor", "settings.json");

    public static AppSettings Load()
    {
        // Missing, locked or malformed files, or a JSON null, give defaults. Other exception types
        // still propagate.
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // The folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are ignored, so preferences are simply not kept.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
