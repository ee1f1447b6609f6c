using System.Globalization;
using HetznerBackup.Core.Jobs;

namespace HetznerBackup.Tests.Core;

public class RetentionTests
{
    /// <summary>A Wednesday; its ISO week starts on Monday 2025-06-16.</summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 18, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Folder times by index, listed newest first and passed in reverse, so no rule leans on the input order.</summary>
    private static readonly string[] Times =
    [
        "2025-06-18 09:00", // 0 today
        "2025-06-18 03:00", // 1 today, older
        "2025-06-17 22:00", // 2 yesterday
        "2025-06-15 10:00", // 3 Sunday: last week, three days ago
        "2025-06-14 10:00", // 4 Saturday, last week
        "2025-06-02 10:00", // 5 two weeks ago
        "2025-05-31 10:00", // 6 May, three weeks ago
        "2025-04-10 10:00", // 7 April
        "2024-12-31 23:00", // 8 last year
        "2023-06-01 10:00", // 9 two years ago
    ];

    [Theory]
    [InlineData(ArchiveRetentionMode.Gfs, 0, 2, 0, 0, 0, "0,2")]           // newest of today and of yesterday
    [InlineData(ArchiveRetentionMode.Gfs, 0, 0, 2, 0, 0, "0,3")]           // ISO weeks: Sunday belongs to last week
    [InlineData(ArchiveRetentionMode.Gfs, 0, 0, 1, 0, 0, "0")]
    [InlineData(ArchiveRetentionMode.Gfs, 0, 0, 0, 3, 0, "0,6,7")]         // calendar months
    [InlineData(ArchiveRetentionMode.Gfs, 0, 0, 0, 0, 2, "0,8")]           // calendar years
    [InlineData(ArchiveRetentionMode.Gfs, 0, 3, 2, 2, 0, "0,2,3,6")]       // tiers add up; a day with no folder keeps none
    [InlineData(ArchiveRetentionMode.Gfs, 0, 0, 0, 0, 0, "0,1,2,3,4,5,6,7,8,9")] // all tiers zero
    [InlineData(ArchiveRetentionMode.Age, 3, 7, 4, 12, 0, "0,1,2")]        // older than three days go
    [InlineData(ArchiveRetentionMode.Age, 4, 7, 4, 12, 0, "0,1,2,3")]
    [InlineData(ArchiveRetentionMode.Count, 2, 7, 4, 12, 0, "0,1")]
    [InlineData(ArchiveRetentionMode.Count, 20, 7, 4, 12, 0, "0,1,2,3,4,5,6,7,8,9")]
    [InlineData(ArchiveRetentionMode.KeepEverything, 1, 1, 0, 0, 0, "0,1,2,3,4,5,6,7,8,9")]
    public void KeepsTheRightFolders(ArchiveRetentionMode mode, int value, int daily, int weekly, int monthly, int yearly, string kept)
    {
        var folders = Times
            .Select((time, index) => new ManagedFolder(
                index.ToString(CultureInfo.InvariantCulture),
                DateTimeOffset.ParseExact(time, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)))
            .Reverse()
            .ToList();

        var deleted = new ArchiveRetention(mode, value, daily, weekly, monthly, yearly).SelectForDeletion(folders, Now);

        var remaining = folders.Except(deleted).Select(f => int.Parse(f.Name, CultureInfo.InvariantCulture)).Order();
        Assert.Equal(kept, string.Join(",", remaining));
    }
}
