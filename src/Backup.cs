using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrabeDor;

/// <summary>
/// Moving what the app knows to another machine, or putting it back after a
/// rebuild. All three files travel together; going any less far leaves a
/// history that no longer belongs to the settings it refers to.
/// </summary>
public static class Backup
{
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrabeDor");

    private static string? Read(string name)
    {
        var path = Path.Combine(Folder, name);
        // A missing file gives null rather than empty text, so the backup records that the file
        // was absent and a restore leaves that file alone.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>Save it where the person chose. This file contains their
    /// site's address.</summary>
    public static void Save(string file)
    {
        var pack = new Contents("Seldelio SiteSentry",
            Read("settings.json"), Read("history.json"), Read("library.json"));
        File.WriteAllText(file, JsonSerializer.Serialize(pack),
            new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Put an older sitting back. Everything it holds is read first; a file
    /// that fails to parse is not a backup and is refused, rather than partly
    /// applied. Each file is written only when the backup has it, so an older
    /// one that predates the library does not silently empty a library.
    /// </summary>
    public static void Restore(string file)
    {
        Contents? pack;
        // Any JSON parse error in the file or in one of its parts becomes the same refusal as a
        // wrong app name.
        try
        {
            pack = JsonSerializer.Deserialize<Contents>(File.ReadAllText(file));

            // The name check stops some other JSON file from being taken for a backup.
            if (pack is null || pack.App != "Seldelio SiteSentry")
                throw new InvalidDataException("That file is not a SiteSentry backup.");

            if (pack.Settings is not null)
            {
                // Each part is parsed only to prove it is whole. The stored text itself, not the
                // parsed object, is what gets written back.
                var parsed = JsonSerializer.Deserialize<AppSettings>(pack.Settings);
                if (parsed is null || parsed.IgnoredFindings is null)
                    throw new InvalidDataException("The settings in that backup are damaged.");
            }
            if (pack.History is not null)
            {
                var parsed = JsonSerializer.Deserialize<List<HistoryEntry>>(pack.History);
                if (parsed is null || parsed.Exists(e => e is null || e.Host is null || e.Grade is null))
                    throw new InvalidDataException("The history in that backup is damaged.");
            }
            if (pack.Library is not null)
            {
                var parsed = JsonSerializer.Deserialize<UserLibrary>(pack.Library);
                if (parsed is null || parsed.Favourites is null || parsed.Notes is null)
                    throw new InvalidDataException("The notes in that backup are damaged.");
            }
        }
        catch (JsonException) { throw new InvalidDataException("That file is not a SiteSentry backup."); }

        // Nothing is written until every part present has passed its check, so a damaged backup
        // leaves the current files untouched.
        Directory.CreateDirectory(Folder);
        if (pack.Settings is not null) File.WriteAllText(Path.Combine(Folder, "settings.json"), pack.Settings);
        if (pack.History is not null) File.WriteAllText(Path.Combine(Folder, "history.json"), pack.History);
        if (pack.Library is not null) File.WriteAllText(Path.Combine(Folder, "library.json"), pack.Library);
    }

    private sealed record Contents(string App, string? Settings, string? History, string? Library);
}
