/*
 * Tests CronSchedule parsing and its Next and LastBetween queries in a given time zone. Also tests
 * ArchiveManifest, an immutable per-job list of managed folders, including its rules for merging
 * and removing folders, its JSON round trip and version check, and the UTC timestamp it reads from
 * folder names.
 */
using HetznerBackup.Core.Jobs;
using HetznerBackup.Core.Scheduling;

namespace HetznerBackup.Tests.Core;

public class CronScheduleTests
{
    private static CronSchedule Parse(string expression, TimeZoneInfo? zone = null)
    {
        // The parser's error text becomes the assertion message, so a rejected expression shows
        // why.
        Assert.True(CronSchedule.TryParse(expression, out var schedule, out var error, zone ?? TimeZoneInfo.Utc), error);
        return schedule;
    }

    [Fact]
    public void NextIsStrictlyAfterAndReadInTheScheduleZone()
    {
        var at = new DateTimeOffset(2025, 3, 1, 2, 0, 0, TimeSpan.Zero);
        // Asking at exactly 02:00 gives the next day's 02:00, so Next is strictly after its
        // argument.
        Assert.Equal(at.AddDays(1), Parse("0 2 * * *").Next(at));

        var plusOne = TimeZoneInfo.CreateCustomTimeZone("plus-one", TimeSpan.FromHours(1), "plus-one", "plus-one");
        // In a +1 zone, 02:00 UTC is 03:00 local, so the next 02:00 local is the next day at 01:00
        // UTC. Surrounding spaces in the expression are accepted.
        Assert.Equal(new DateTimeOffset(2025, 3, 2, 1, 0, 0, TimeSpan.Zero), Parse(" 0 2 * * * ", plusOne).Next(at));
    }

    [Theory]
    [InlineData(9, 0, 12, 30, 12, 0)]   // latest of several
    [InlineData(10, 0, 12, 0, 12, 0)]   // occurrence at "to" counts
    [InlineData(12, 0, 12, 30, -1, 0)]  // occurrence at "from" does not
    [InlineData(12, 10, 12, 50, -1, 0)] // none inside
    [InlineData(12, 30, 9, 0, -1, 0)]   // to before from
    public void LastBetweenIsTheLatestOccurrenceInTheSpan(int fromH, int fromM, int toH, int toM, int expectedH, int expectedM)
    {
        var day = new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);
        // On an hourly schedule, the span excludes its start and includes its end. It gives null
        // when no hour falls inside or when the end is before the start.
        var last = Parse("0 * * * *").LastBetween(day.AddHours(fromH).AddMinutes(fromM), day.AddHours(toH).AddMinutes(toM));
        Assert.Equal(expectedH < 0 ? null : day.AddHours(expectedH).AddMinutes(expectedM), last);
    }

    [Theory]
    [InlineData("61 * * * *", "\"61 * * * *\" is not a schedule:")]
    [InlineData("0 2 * *", "\"0 2 * *\" is not a schedule:")]
    [InlineData("  ", "Enter a schedule")]
    public void BadExpressionGivesAMessage(string expression, string expected)
    {
        // On failure, the schedule is null and the error starts with the quoted expression. A
        // blank expression gets its own prompt instead.
        Assert.False(CronSchedule.TryParse(expression, out var schedule, out var error));
        Assert.Null(schedule);
        Assert.StartsWith(expected, error);
    }
}

public class ArchiveManifestTests
{
    private static readonly DateTimeOffset Made = new(2024, 5, 1, 13, 45, 7, 123, TimeSpan.Zero);

    private static string[] Names(ArchiveManifest manifest) => manifest.Folders.Select(f => f.Name).ToArray();

    [Fact]
    public void WithWithAllAndWithoutKeepOneEntryPerName()
    {
        var manifest = ArchiveManifest.For(new BackupJob { Name = "docs" }).With("a", Made).With("b", Made);
        Assert.Equal(["a", "b"], Names(manifest));
        // Adding a name that is already present returns the same instance, so the first CreatedAt
        // is kept.
        Assert.Same(manifest, manifest.With("a", Made.AddDays(1)));

        // Names are compared case-sensitively, so b and B are both kept. The existing a keeps
        // Made. Of the two c entries, the first wins. New names follow the existing ones in input
        // order.
        var merged = manifest.WithAll([new("B", Made), new("a", Made.AddDays(1)), new("c", Made), new("c", Made.AddDays(2))]);
        Assert.Equal(["a", "b", "B", "c"], Names(merged));
        Assert.Equal(Made, merged.Folders[0].CreatedAt);
        Assert.Equal(Made, merged.Folders[3].CreatedAt);

        // Without returns a new manifest and leaves the original unchanged.
        Assert.Equal(["a", "B", "c"], Names(merged.Without("b")));
        Assert.Equal(["a", "b"], Names(manifest));
    }

    [Fact]
    public void JsonRoundTripsAndNewerVersionsAreRefused()
    {
        var job = new BackupJob { Name = "docs" };
        var json = ArchiveManifest.For(job).With("2024-05-01T13-45-07-123Z", Made).ToJson();

        var read = ArchiveManifest.TryParse(json);
        Assert.NotNull(read);
        Assert.Equal((1, job.Id, "docs"), (read.Version, read.JobId, read.JobName));
        Assert.Equal([new ManagedFolder("2024-05-01T13-45-07-123Z", Made)], read.Folders);

        // A higher version is refused with null. A manifest whose key is spelled VERSION is still
        // accepted. Malformed JSON and the JSON literal null both give null rather than throwing.
        Assert.Null(ArchiveManifest.TryParse(json.Replace("\"version\": 1", "\"version\": 2")));
        Assert.NotNull(ArchiveManifest.TryParse(json.Replace("\"version\": 1", "\"VERSION\": 1")));
        Assert.Null(ArchiveManifest.TryParse("{ not json"));
        Assert.Null(ArchiveManifest.TryParse("null"));
    }

    [Theory]
    [InlineData("2024-05-01T13-45-07-123Z", true)]
    [InlineData("2024-05-01T13:45:07.123Z", false)]
    [InlineData("2024-05-01T13-45-07Z", false)]
    [InlineData("photos", false)]
    public void FolderNameTimestampIsReadAsUtc(string folderName, bool valid)
    {
        // Only the dashed form with milliseconds, as in the first row, is read. It comes back with
        // a zero offset. Colons, missing milliseconds or a plain name give null.
        var timestamp = ArchiveManifest.TimestampOf(folderName);
        Assert.Equal(valid ? Made : null, timestamp);
        Assert.Equal(valid ? TimeSpan.Zero : null, timestamp?.Offset);
    }
}
