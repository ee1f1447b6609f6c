using System.Text.Json;

namespace HetznerBackup.Worker;

/// <summary>The worker's own settings, kept in one JSON file in the data directory so they survive a restart.</summary>
public sealed record WorkerSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public bool Paused { get; init; }

    public int MaxConcurrentJobs { get; init; } = 1;

    /// <summary>0 means unlimited; a job's own limit takes precedence.</summary>
    public long BandwidthLimitBytesPerSecond { get; init; }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static WorkerSettings Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<WorkerSettings>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }
}
