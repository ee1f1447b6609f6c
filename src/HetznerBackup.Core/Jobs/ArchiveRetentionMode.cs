namespace HetznerBackup.Core.Jobs;

/// <summary>How a job's archive folders are retained.</summary>
public enum ArchiveRetentionMode
{
    /// <summary>Drop archive folders older than N days.</summary>
    Age = 0,

    /// <summary>Keep the most recent N archive folders, drop the rest.</summary>
    Count = 1,

    /// <summary>Grandfather-father-son rotation (daily/weekly/monthly/yearly quotas).</summary>
    Gfs = 2,

    /// <summary>Never prune.</summary>
    KeepEverything = 3,
}
