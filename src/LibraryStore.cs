using System.IO;
using System.Text.Json;

namespace BrabeDor;

/// <summary>What the consultant has saved about the library: starred sites and private notes,
/// local to one machine.</summary>
public sealed class UserLibrary
{
    /// <summary>
    /// Initialised so a file missing either property still loads with empty collections.
    /// </summary>
    public List<string> Favourites { get; set; } = new();
    public Dictionary<string, string> Notes { get; set; } = new();
}

/// <summary>Persists the consultant's additions to the library - their own starred sites and their notes -
/// to a single local file. Separate from scan history, which keeps only the most recent scans; this is the part
/// they've chosen to keep.</summary>
public static class LibraryStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "BrabeDor", "library.json");

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty library instead of throwing.
    /// </summary>
    public static UserLibrary Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserLibrary>(File.ReadAllText(FilePath)) ?? new UserLibrary()
                : new UserLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Returns whether the write actually succeeded - a full or read-only disk shouldn't look
    /// like it worked, since the library's whole point is that it keeps.</summary>
    public static bool Save(UserLibrary library)
    {
        try
        {
            // Creates the folder on first save; it is the same one history uses.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(library));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
