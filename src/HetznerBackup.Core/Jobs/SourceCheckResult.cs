namespace HetznerBackup.Core.Jobs;

/// <summary>What the pre-flight source check (<see cref="ISourceCheck"/>) found.</summary>
public sealed record SourceCheckResult
{
    public SourceCheckOutcome Outcome { get; init; }

    /// <summary>Why the run may not go ahead, in words for the person; empty when it may.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Files found in the source now.</summary>
    public long SourceFileCount { get; init; }

    /// <summary>Only <see cref="SourceCheckOutcome.Ok"/> lets a run proceed.</summary>
    public bool CanProceed => Outcome == SourceCheckOutcome.Ok;
}
