namespace HetznerBackup.Core.Jobs;

/// <summary>Whether a folder may be a job's source; <paramref name="Reason"/> says why not, and is empty when it may.</summary>
public sealed record SourcePathVerdict(bool Allowed, string Reason)
{
    public static SourcePathVerdict Allow { get; } = new(true, string.Empty);

    public static SourcePathVerdict Refuse(string reason) => new(false, reason);
}
