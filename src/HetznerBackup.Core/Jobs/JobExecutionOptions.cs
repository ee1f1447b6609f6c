namespace HetznerBackup.Core.Jobs;

/// <summary>How one run of a job is carried out.</summary>
public sealed record JobExecutionOptions
{
    /// <summary>A normal run: changes the remote, and the source check may refuse it.</summary>
    public static JobExecutionOptions Default { get; } = new();

    /// <summary>Report what would be done without changing anything.</summary>
    public bool DryRun { get; init; }

    /// <summary>The person confirmed that a source which shrank past the job's threshold is meant to.</summary>
    public bool ConfirmSourceShrink { get; init; }
}
