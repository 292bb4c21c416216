using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenPrintManager.Core;

/// <summary>
/// One captured image kept in the clipboard history (spec §16.26.3).
/// </summary>
public sealed class StoredImage
{
    public string Id { get; set; } = string.Empty;

    /// <summary>User-assigned title.</summary>
    public string Title { get; set; } = string.Empty;

    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>Secondary id grouping derived items with their source (actions/trim).</summary>
    public string SourceId { get; set; } = string.Empty;

    /// <summary>Group the image belongs to; empty means the default group (spec §6.1.5).</summary>
    public string Group { get; set; } = string.Empty;

    /// <summary>Full path of the image on disk; not serialized.</summary>
    [JsonIgnore]
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// A user-facing group of images (spec §6.1.5; legacy §8.38).
/// </summary>
public sealed class ImageGroup
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
