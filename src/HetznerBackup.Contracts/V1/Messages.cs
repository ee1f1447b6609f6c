/*
 * Plain data carriers for the calls between app and worker: requests, replies, nested records and
 * the WorkerEvent stream item. Strings start out empty, while nested messages and timestamps are
 * nullable. Readers such as JobRowViewModel therefore test a string's Length directly, but must
 * check LastRun, Progress or NextRunAt for null. Repeated fields are get-only RepeatedField
 * instances that are filled with Add and never assigned. JobInfo, JobRunInfo and ProgressInfo are
 * what the job list and its rows are built from.
 */
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;

namespace HetznerBackup.Contracts.V1;

// One class a message of Protos/worker.proto, each property named as WorkerReflection lists it;
// WorkerMessage<T> does the wire work from the descriptor.

public sealed class IdRequest : WorkerMessage<IdRequest>
{
    public string Id { get; set; } = "";
}

public sealed class PingRequest : WorkerMessage<PingRequest>
{
    public string ClientVersion { get; set; } = "";
}

public sealed class PingReply : WorkerMessage<PingReply>
{
    public string WorkerVersion { get; set; } = "";
    public Timestamp? StartedAt { get; set; }
    public WorkerState State { get; set; }
    public string MachineName { get; set; } = "";
    public int ProtocolVersion { get; set; }
}

public sealed class ConnectionInfo : WorkerMessage<ConnectionInfo>
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Username { get; set; } = "";
    public TransferProtocol Protocol { get; set; }
    public int Port { get; set; }
    public AuthMethod AuthMethod { get; set; }
    public bool IsSubAccount { get; set; }
    public string HostKeyFingerprint { get; set; } = "";
}

public sealed class ListConnectionsReply : WorkerMessage<ListConnectionsReply>
{
    /// <summary>
    /// Get-only: connections are added to this list, never assigned as a new one.
    /// </summary>
    public RepeatedField<ConnectionInfo> Connections { get; } = new();
}

public sealed class CreateConnectionRequest : WorkerMessage<CreateConnectionRequest>
{
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string Host { get; set; } = "";
    public TransferProtocol Protocol { get; set; }
    public int Port { get; set; }
    public AuthMethod AuthMethod { get; set; }
    /// <summary>
    /// The password travels only in requests; ConnectionInfo has no field for it.
    /// </summary>
    public string Password { get; set; } = "";
    public string HostKeyFingerprint { get; set; } = "";
}

public sealed class CreateConnectionReply : WorkerMessage<CreateConnectionReply>
{
    /// <summary>
    /// Nullable like every nested message here, so readers must check it for null.
    /// </summary>
    public ConnectionInfo? Connection { get; set; }
    public string PublicKeyLine { get; set; } = "";
    public string PublicKeyFingerprint { get; set; } = "";
    public string KeyUploadDocsUrl { get; set; } = "";
}

public sealed class ProbeProtocolsRequest : WorkerMessage<ProbeProtocolsRequest>
{
    public string Username { get; set; } = "";
    public string Host { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConnectionId { get; set; } = "";
}

public sealed class ProbeResultInfo : WorkerMessage<ProbeResultInfo>
{
    public TransferProtocol Protocol { get; set; }
    public int Port { get; set; }
    public string DisplayName { get; set; } = "";
    public int Rank { get; set; }
    public ProbeOutcome Outcome { get; set; }
    public string Summary { get; set; } = "";
    public string Remediation { get; set; } = "";
    public double DurationSeconds { get; set; }
    public bool AuthenticationVerified { get; set; }
    public string HostKeyFingerprint { get; set; } = "";
}

public sealed class ProbeProtocolsReply : WorkerMessage<ProbeProtocolsReply>
{
    public RepeatedField<ProbeResultInfo> Results { get; } = new();
    public string Headline { get; set; } = "";
    public int RecommendedIndex { get; set; }
}

public sealed class JobInfo : WorkerMessage<JobInfo>
{
    public string Id { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    /// <summary>
    /// Sent alongside ConnectionId, so a row can show its destination as source → name:remote path
    /// without looking up the connection.
    /// </summary>
    public string ConnectionName { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A disabled job keeps its plain name here; the job row adds " (disabled)".
    /// </summary>
    public bool Enabled { get; set; }
    public string SourcePath { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public JobMode Mode { get; set; }
    public string CronExpression { get; set; } = "";
    /// <summary>
    /// Get-only like every repeated field here; patterns are added, never assigned.
    /// </summary>
    public RepeatedField<string> ExclusionPatterns { get; } = new();
    public int BandwidthLimitKbps { get; set; }
    public int MaxDeletePercent { get; set; }
    public int SourceShrinkThresholdPercent { get; set; }
    public bool KeepDeletedFiles { get; set; }
    public ArchiveRetentionMode RetentionMode { get; set; }
    public int RetentionValue { get; set; }
    public MissedRunPolicy MissedRunPolicy { get; set; }
    public int RetentionDaily { get; set; }
    public int RetentionWeekly { get; set; }
    public int RetentionMonthly { get; set; }
    public int RetentionYearly { get; set; }
    public string ArchiveDisabledReason { get; set; } = "";
    /// <summary>
    /// When null, the row's status line has no "next" part.
    /// </summary>
    public Timestamp? NextRunAt { get; set; }
    /// <summary>
    /// When true, the row shows live progress, or "Running…" before any progress arrives, instead
    /// of the last run.
    /// </summary>
    public bool IsRunning { get; set; }
    /// <summary>
    /// Null reads as "Never run". A last run with BlockedByGuard set turns on the job list's
    /// NeedsShrinkConfirmation.
    /// </summary>
    public JobRunInfo? LastRun { get; set; }
    public Timestamp? LastSuccessfulAt { get; set; }
}

public sealed class ListJobsReply : WorkerMessage<ListJobsReply>
{
    public RepeatedField<JobInfo> Jobs { get; } = new();
}

public sealed class ArchiveInventoryRequest : WorkerMessage<ArchiveInventoryRequest>
{
    public string JobId { get; set; } = "";
}

public sealed class ArchiveInventoryReply : WorkerMessage<ArchiveInventoryReply>
{
    public bool HasManifest { get; set; }
    public int ManagedCount { get; set; }
    public RepeatedField<string> UnclaimedFolders { get; } = new();
    public RepeatedField<string> WouldDelete { get; } = new();
    public string Error { get; set; } = "";
}

public sealed class AdoptArchivesRequest : WorkerMessage<AdoptArchivesRequest>
{
    public string JobId { get; set; } = "";
}

public sealed class AdoptArchivesReply : WorkerMessage<AdoptArchivesReply>
{
    public int Adopted { get; set; }
    public string Message { get; set; } = "";
}

public sealed class RunJobNowRequest : WorkerMessage<RunJobNowRequest>
{
    public string Id { get; set; } = "";
    /// <summary>
    /// The job list passes true only from its RunConfirmed command, which it offers when the last
    /// run was blocked by the guard.
    /// </summary>
    public bool ConfirmSourceShrink { get; set; }
    public bool DryRun { get; set; }
}

public sealed class RunJobNowReply : WorkerMessage<RunJobNowReply>
{
    /// <summary>
    /// When Started is false, the job list shows Reason in its message line.
    /// </summary>
    public bool Started { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class JobRunInfo : WorkerMessage<JobRunInfo>
{
    public string Id { get; set; } = "";
    public string JobId { get; set; } = "";
    public Timestamp? StartedAt { get; set; }
    /// <summary>
    /// When this is null, the row's last-run text uses StartedAt instead.
    /// </summary>
    public Timestamp? FinishedAt { get; set; }
    public JobRunStatus Status { get; set; }
    /// <summary>
    /// These counts are longs, shown with thousands separators in history lines; Errors appears
    /// there only when above zero.
    /// </summary>
    public long FilesTransferred { get; set; }
    public long BytesTransferred { get; set; }
    public long FilesDeleted { get; set; }
    public long Errors { get; set; }
    public string ArchiveFolder { get; set; } = "";
    /// <summary>
    /// Shown after a dash in history lines and after the safety-check text in the row; both read
    /// its Length with no null check.
    /// </summary>
    public string LogExcerpt { get; set; } = "";
    public long SourceFileCount { get; set; }
    /// <summary>
    /// Makes the row say the safety check stopped the run, and the history line always carries the
    /// excerpt.
    /// </summary>
    public bool BlockedByGuard { get; set; }
}

public sealed class ListRunsRequest : WorkerMessage<ListRunsRequest>
{
    public string JobId { get; set; } = "";
    /// <summary>
    /// The job list asks ListRunsAsync for 20 runs.
    /// </summary>
    public int Limit { get; set; }
}

public sealed class ListRunsReply : WorkerMessage<ListRunsReply>
{
    public RepeatedField<JobRunInfo> Runs { get; } = new();
}

public sealed class BrowseLocalRequest : WorkerMessage<BrowseLocalRequest>
{
    public string Path { get; set; } = "";
}

public sealed class LocalEntry : WorkerMessage<LocalEntry>
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Selectable { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class BrowseLocalReply : WorkerMessage<BrowseLocalReply>
{
    public string Path { get; set; } = "";
    public string Parent { get; set; } = "";
    public RepeatedField<LocalEntry> Entries { get; } = new();
    public int FileCount { get; set; }
    public string Error { get; set; } = "";
}

public sealed class BrowseRemoteRequest : WorkerMessage<BrowseRemoteRequest>
{
    public string ConnectionId { get; set; } = "";
    public string Path { get; set; } = "";
}

public sealed class BrowseRemoteEntry : WorkerMessage<BrowseRemoteEntry>
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long SizeBytes { get; set; }
    public Timestamp? ModifiedAt { get; set; }
}

public sealed class BrowseRemoteReply : WorkerMessage<BrowseRemoteReply>
{
    public RepeatedField<BrowseRemoteEntry> Entries { get; } = new();
    public string Error { get; set; } = "";
}

public sealed class RestorePointInfo : WorkerMessage<RestorePointInfo>
{
    public string RemotePath { get; set; } = "";
    public Timestamp? TakenAt { get; set; }
    public long Files { get; set; }
    public long Bytes { get; set; }
    public bool IsLiveCopy { get; set; }
    public string Label { get; set; } = "";
}

public sealed class ListRestorePointsReply : WorkerMessage<ListRestorePointsReply>
{
    public RepeatedField<RestorePointInfo> Points { get; } = new();
    public string Error { get; set; } = "";
}

public sealed class BrowseRestorePointRequest : WorkerMessage<BrowseRestorePointRequest>
{
    public string JobId { get; set; } = "";
    public string RestorePointPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
}

public sealed class RestoreRequest : WorkerMessage<RestoreRequest>
{
    public string JobId { get; set; } = "";
    public string RestorePointPath { get; set; } = "";
    /// <summary>
    /// Get-only, and repeated, so one request can name several paths to restore.
    /// </summary>
    public RepeatedField<string> RelativePaths { get; } = new();
    public string DestinationDirectory { get; set; } = "";
}

public sealed class RestoreReply : WorkerMessage<RestoreReply>
{
    public bool Started { get; set; }
    public string Message { get; set; } = "";
}

public sealed class SettingsInfo : WorkerMessage<SettingsInfo>
{
    public bool Paused { get; set; }
    public int MaxConcurrentJobs { get; set; }
    /// <summary>
    /// A long count of bytes per second, whereas a job's own limit is the int BandwidthLimitKbps on
    /// JobInfo.
    /// </summary>
    public long BandwidthLimitBytesPerSecond { get; set; }
    public string DataDirectory { get; set; } = "";
    public string LogDirectory { get; set; } = "";
    public string CredentialStoreName { get; set; } = "";
    public string RcloneVersion { get; set; } = "";
    public string WorkerVersion { get; set; } = "";
    public bool Managed { get; set; }
    public string ManagementSummary { get; set; } = "";
    public string ManagementServer { get; set; } = "";
    public string ManagementCustomer { get; set; } = "";
    public bool ManagementConnected { get; set; }
    public int RemoteActions { get; set; }
}

public sealed class SetPausedRequest : WorkerMessage<SetPausedRequest>
{
    public bool Paused { get; set; }
}

public sealed class ProgressInfo : WorkerMessage<ProgressInfo>
{
    /// <summary>
    /// Matched against the job rows' ids; progress for a job with no row is dropped.
    /// </summary>
    public string JobId { get; set; } = "";
    /// <summary>
    /// When empty, the file name is left off the row's status line.
    /// </summary>
    public string CurrentFile { get; set; } = "";
    public long FilesTransferred { get; set; }
    public long BytesTransferred { get; set; }
    /// <summary>
    /// A value of 0 leaves the " of total" part off the status line.
    /// </summary>
    public long TotalBytes { get; set; }
    /// <summary>
    /// Cut to a whole long before FormatBytes, so 1,536.9 prints as "1.5 KB/s".
    /// </summary>
    public double BytesPerSecond { get; set; }
    public double EtaSeconds { get; set; }
}

public sealed class NotificationInfo : WorkerMessage<NotificationInfo>
{
    public NotificationSeverity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string JobId { get; set; } = "";
}

/// <summary>
/// One stream item: a Kind plus Progress, Run and Notification, each nullable, so a reader checks
/// the one it needs before using it.
/// </summary>
public sealed class WorkerEvent : WorkerMessage<WorkerEvent>
{
    public WorkerEventKind Kind { get; set; }
    public Timestamp? At { get; set; }
    public WorkerState State { get; set; }
    public ProgressInfo? Progress { get; set; }
    public JobRunInfo? Run { get; set; }
    public NotificationInfo? Notification { get; set; }
}
