namespace HetznerBackup.Core.Jobs;

/// <summary>
/// Which archive folders are kept after a successful run. <paramref name="Value"/> is the days for
/// <see cref="ArchiveRetentionMode.Age"/> and the folder count for <see cref="ArchiveRetentionMode.Count"/>;
/// the four tiers are what <see cref="ArchiveRetentionMode.Gfs"/> keeps (the newest folder of each of
/// the last <paramref name="Daily"/> days, <paramref name="Weekly"/> weeks, <paramref name="Monthly"/>
/// months, <paramref name="Yearly"/> years). Other modes carry the tiers along unused.
/// </summary>
public sealed record ArchiveRetention(
    ArchiveRetentionMode Mode,
    int Value,
    int Daily,
    int Weekly,
    int Monthly,
    int Yearly)
{
    /// <summary>Grandfather-father-son: 7 daily, 4 weekly, 12 monthly, no yearly.</summary>
    public static ArchiveRetention Gfs { get; } = new(ArchiveRetentionMode.Gfs, Value: 0, Daily: 7, Weekly: 4, Monthly: 12, Yearly: 0);

    /// <summary>Nothing is ever deleted.</summary>
    public static ArchiveRetention Forever { get; } = new(ArchiveRetentionMode.KeepEverything, Value: 0, Daily: 7, Weekly: 4, Monthly: 12, Yearly: 0);
}
