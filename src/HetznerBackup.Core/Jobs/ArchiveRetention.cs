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

    /// <summary>
    /// The folders this retention deletes, by <see cref="ManagedFolder.CreatedAt"/>. Gfs counts its
    /// tiers back from <paramref name="now"/> in UTC: calendar days, ISO weeks (Monday to Sunday),
    /// calendar months and years, the current one being the first; a folder dated after
    /// <paramref name="now"/> counts as in the current one.
    /// </summary>
    public IReadOnlyList<ManagedFolder> SelectForDeletion(IReadOnlyList<ManagedFolder> folders, DateTimeOffset now)
    {
        var newestFirst = folders.OrderByDescending(f => f.CreatedAt).ToList();
        switch (Mode)
        {
            case ArchiveRetentionMode.Age:
                return [.. folders.Where(f => f.CreatedAt < now.AddDays(-Value))];
            case ArchiveRetentionMode.Count:
                return [.. newestFirst.Skip(Math.Max(0, Value))];
            case ArchiveRetentionMode.Gfs when Daily > 0 || Weekly > 0 || Monthly > 0 || Yearly > 0:
                var today = now.UtcDateTime.Date;
                var kept = new HashSet<ManagedFolder>();
                KeepNewestPerPeriod(newestFirst, kept, Daily, day => (today - day).Days);
                KeepNewestPerPeriod(newestFirst, kept, Weekly, day => (WeekStart(today) - WeekStart(day)).Days / 7);
                KeepNewestPerPeriod(newestFirst, kept, Monthly, day => (today.Year * 12 + today.Month) - (day.Year * 12 + day.Month));
                KeepNewestPerPeriod(newestFirst, kept, Yearly, day => today.Year - day.Year);
                return [.. folders.Where(f => !kept.Contains(f))];
            default:
                return [];
        }
    }

    /// <summary>Keeps the newest folder of each of the last <paramref name="periods"/> periods; <paramref name="periodsAgo"/> numbers a UTC day's period, 0 being the current one.</summary>
    private static void KeepNewestPerPeriod(List<ManagedFolder> newestFirst, HashSet<ManagedFolder> kept, int periods, Func<DateTime, int> periodsAgo)
    {
        var seen = new HashSet<int>();
        foreach (var folder in newestFirst)
        {
            var period = Math.Max(0, periodsAgo(folder.CreatedAt.UtcDateTime.Date));
            if (period < periods && seen.Add(period))
            {
                kept.Add(folder);
            }
        }
    }

    /// <summary>The Monday that starts the ISO week of <paramref name="day"/>.</summary>
    private static DateTime WeekStart(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
}
