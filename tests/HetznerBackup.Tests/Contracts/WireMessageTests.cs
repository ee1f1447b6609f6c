/*
 * Checks the generated protobuf contract types. JobInfo and WorkerEvent must survive a trip to
 * bytes and back. Clone must be a deep copy with value equality and a matching hash. Fields must
 * go on the wire under the schema's field numbers. Parsing must skip fields that are unknown or
 * sent with the wrong wire type rather than fail.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.Tests.Contracts;

public class WireMessageTests
{
    /// <summary>
    /// One fixed timestamp is shared by both messages, so equality checks never depend on the
    /// current time.
    /// </summary>
    private static readonly Timestamp Started = Timestamp.FromDateTimeOffset(new DateTimeOffset(2025, 1, 6, 10, 0, 0, TimeSpan.Zero));

    [Fact]
    public void MessagesRoundTripThroughBytesAndCloneEqually()
    {
        // BytesTransferred is above int.MaxValue, so the round trip shows that field keeps 64-bit
        // values. A negative EtaSeconds and a fractional rate are checked the same way further
        // down.
        var job = new JobInfo
        {
            Id = "job-1",
            Name = "Documents",
            Enabled = true,
            Mode = JobMode.Mirror,
            MissedRunPolicy = MissedRunPolicy.SkipToNext,
            RetentionDaily = 7,
            NextRunAt = Started,
            LastRun = new JobRunInfo { Id = "run-1", StartedAt = Started, Status = JobRunStatus.Failed, BytesTransferred = 5_000_000_000 },
        };
        // The empty string is a real element of the repeated field. The round trip must give it
        // back in its original position.
        job.ExclusionPatterns.Add(["*.tmp", "", "node_modules/**"]);
        var progress = new WorkerEvent
        {
            Kind = WorkerEventKind.Progress,
            At = Started,
            Progress = new ProgressInfo { JobId = "job-1", BytesPerSecond = 1.5, EtaSeconds = -1 },
        };

        var readJob = JobInfo.Parser.ParseFrom(job.ToByteArray());
        var readEvent = WorkerEvent.Parser.ParseFrom(progress.ToByteArray());

        Assert.Equal(job, readJob);
        Assert.Equal(["*.tmp", "", "node_modules/**"], readJob.ExclusionPatterns);
        Assert.Equal((JobRunStatus.Failed, 5_000_000_000L, Started), (readJob.LastRun!.Status, readJob.LastRun.BytesTransferred, readJob.LastRun.StartedAt));
        Assert.Equal((7, MissedRunPolicy.SkipToNext), (readJob.RetentionDaily, readJob.MissedRunPolicy));
        Assert.Equal(progress, readEvent);
        Assert.Equal((1.5, -1.0), (readEvent.Progress!.BytesPerSecond, readEvent.Progress.EtaSeconds));

        var clone = job.Clone();
        Assert.Equal(job, clone);
        Assert.Equal(job.GetHashCode(), clone.GetHashCode());
        // Changing the clone's nested LastRun must leave the original Failed. That shows Clone
        // copies nested messages instead of sharing them.
        clone.LastRun!.Status = JobRunStatus.Success;
        Assert.NotEqual(job, clone);
        Assert.Equal(JobRunStatus.Failed, job.LastRun.Status);
    }

    [Fact]
    public void FieldsGoOnTheWireUnderTheSchemaNumbersAndUnknownOnesAreSkipped()
    {
        // missed_run_policy is field 17 (tag 0x88 0x01), retention_daily field 23 (0xB8 0x01).
        Assert.Equal([0x88, 0x01, 2, 0xB8, 0x01, 7], new JobInfo { RetentionDaily = 7, MissedRunPolicy = MissedRunPolicy.SkipToNext }.ToByteArray());

        // The stream is built by hand. Field 99 is unknown to IdRequest. Field 1 first arrives as
        // a varint even though it is declared as a string. Only the later length-delimited field 1
        // carries the real id.
        var bytes = new MemoryStream();
        var output = new CodedOutputStream(bytes);
        output.WriteTag(99, WireFormat.WireType.Varint);
        output.WriteInt32(5);
        output.WriteTag(1, WireFormat.WireType.Varint);   // id sent with the wrong wire type
        output.WriteInt32(3);
        output.WriteTag(1, WireFormat.WireType.LengthDelimited);
        output.WriteString("job-1");
        output.WriteTag(99, WireFormat.WireType.LengthDelimited);
        output.WriteString("later field");
        output.Flush();

        // Parsing yields "job-1" only if the mistyped field 1 and both field 99 entries are
        // skipped rather than rejected or taken as the id.
        Assert.Equal("job-1", IdRequest.Parser.ParseFrom(bytes.ToArray()).Id);
    }
}
