using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenPrintManager.Core;

/// <summary>
/// One image of the recent list or of the catalog.
/// </summary>
public sealed class StoredImage
{
    public string Id { get; set; } = string.Empty;

    /// <summary>User-assigned title.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to local time at construction. A deserialized value replaces it, so stored items
    /// without this field get the time they were loaded.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>Id of the recent image a catalog item was copied from.</summary>
    public string SourceId { get; set; } = string.Empty;

    /// <summary>Group the image belongs to; empty means the default group.</summary>
    public string Group { get; set; } = string.Empty;

    /// <summary>Full path of the image on disk; not serialized.</summary>
    [JsonIgnore]
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// A user-facing group of images.
/// </summary>
public sealed class ImageGroup
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
