namespace HetznerBackup.Core.Updates;

/// <summary>Whether a job or restore is running; <paramref name="Detail"/> names it.</summary>
public sealed record RunActivity(bool Busy, string? Detail);
