namespace BrabeDor;

/// <summary>One examined site, as a line in the batch list.</summary>
public sealed record BatchRow(string Website, string Grade, string Score,
    string High, string Medium, string Low, string Status);
