/*
 * Holds a JSON manifest of folder names and their creation times for one backup job. With, WithAll
 * and Without never change the instance; they return copies made through the record with
 * expression, match names by ordinal comparison and set UpdatedAt to the current UTC time. ToJson
 * and TryParse share one set of indented, case-insensitive serializer options. TimestampOf reads a
 * folder name in JobExecutor.ArchiveFolderFormat as a UTC time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HetznerBackup.Core.Jobs;

public sealed record ArchiveManifest
{
  public const string FileName = ".hbkp";

  private static readonly JsonSerializerOptions Options = new()
  {
    WriteIndented = true,
    PropertyNameCaseInsensitive = true
  };

  [JsonPropertyName("version")]
  public int Version { get; init; } = 1;

  [JsonPropertyName("jobId")]
  public Guid JobId { get; init; }

  [JsonPropertyName("jobName")]
  public string JobName { get; init; } = string.Empty;

  [JsonPropertyName("updatedAt")]
  public DateTimeOffset UpdatedAt { get; init; }

  [JsonPropertyName("folders")]
  public IReadOnlyList<ManagedFolder> Folders { get; init; } = Array.Empty<ManagedFolder>();

  public static ArchiveManifest For(BackupJob job) => new()
  {
    JobId = job.Id,
    JobName = job.Name,
    UpdatedAt = DateTimeOffset.UtcNow
  };

  public ArchiveManifest With(string folderName, DateTimeOffset createdAt)
  {
    if (Folders.Any(f => string.Equals(f.Name, folderName, StringComparison.Ordinal)))
    {
      // A name that is already listed returns the same instance, so names stay unique and
      // UpdatedAt is left as it was.
      return this;
    }

    return this with
    {
      Folders = [.. Folders, new ManagedFolder(folderName, createdAt)],
      UpdatedAt = DateTimeOffset.UtcNow
    };
  }

  public ArchiveManifest WithAll(IEnumerable<ManagedFolder> folders)
  {
    // Existing entries go in first, so they win over incoming folders with the same name, and
    // repeated names in the input are dropped too. UpdatedAt is refreshed even when nothing is
    // added.
    var merged = Folders.ToList();
    foreach (var folder in folders)
    {
      if (!merged.Any(f => string.Equals(f.Name, folder.Name, StringComparison.Ordinal)))
      {
        merged.Add(folder);
      }
    }

    return this with { Folders = merged, UpdatedAt = DateTimeOffset.UtcNow };
  }

  public ArchiveManifest Without(string folderName) => this with
  {
    Folders = [.. Folders.Where(f => !string.Equals(f.Name, folderName, StringComparison.Ordinal))],
    UpdatedAt = DateTimeOffset.UtcNow
  };

  public string ToJson() => JsonSerializer.Serialize(this, Options);

  public static ArchiveManifest? TryParse(string json)
  {
    try
    {
      var manifest = JsonSerializer.Deserialize<ArchiveManifest>(json, Options);
      // A JSON null, a version above 1 or malformed JSON all give null.
      return manifest is null || manifest.Version > 1 ? null : manifest;
    }
    catch (JsonException)
    {
      return null;
    }
  }

  public static DateTimeOffset? TimestampOf(string folderName)
  {
    if (!DateTime.TryParseExact(folderName, JobExecutor.ArchiveFolderFormat,
          System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
          out var timestamp))
    {
      return null;
    }

    // The parse styles already return a UTC value, so a zero offset matches it.
    return new DateTimeOffset(timestamp, TimeSpan.Zero);
  }
}
