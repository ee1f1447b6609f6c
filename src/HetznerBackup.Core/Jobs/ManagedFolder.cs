using System.Text.Json.Serialization;

namespace HetznerBackup.Core.Jobs;

/// <summary>
/// One timestamp-named archive folder, by name (e.g. "2024-05-01T13-45-07-123Z") and when it was
/// made. Stored in the <see cref="ArchiveManifest"/> under these JSON names.
/// </summary>
public sealed record ManagedFolder(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
