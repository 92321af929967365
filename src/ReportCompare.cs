using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BrabeDor;

/// <summary>
/// ReadString gives null for a non-object, a missing property, or a non-string value.
/// </summary>
public static class ReportCompare
{
    // Read a string from a JSON object, tolerating a missing property or wrong type.
    internal static string? ReadString(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object
        && item.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
