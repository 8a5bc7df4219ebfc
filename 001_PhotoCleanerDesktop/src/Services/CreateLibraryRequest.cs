using System.Text.Json.Serialization;

namespace PhotoCleaner.Desktop.Services;

/// <summary>
/// Request to create a library. <see cref="Layout"/> is the expected layout:
/// <c>"byDate"</c> (default) or <c>"pool"</c>.
/// </summary>
public sealed record CreateLibraryRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("layout")] string? Layout = null);
