using System.Text.Json.Serialization;

namespace QPad.Export;

/// <summary>
/// A single export result cell: the raw CLR value type plus its formatted display text.
/// </summary>
public sealed record ExportCell([property: JsonPropertyName("t")] string? Type,
                                [property: JsonPropertyName("v")] string? Value)
{
    /// <summary>
    /// Shared instance with both Type and Value null; its Text is the empty string, so callers need
    /// no null checks.
    /// </summary>
    public static readonly ExportCell Empty = new(null, null);

    /// <summary>The formatted display text for this cell.</summary>
    [JsonIgnore]
    public string Text => Value ?? "";
}
