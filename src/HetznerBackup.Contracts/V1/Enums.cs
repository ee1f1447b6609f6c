/*
 * Enumerations of the worker's wire contract. Each of the ten keeps 0 as Unspecified, which is
 * what an unset protobuf enum field reads as, so a missing value is not mistaken for a real
 * choice.
 */
namespace HetznerBackup.Contracts.V1;

public enum WorkerState
{
    Unspecified = 0,
    Starting = 1,
    Idle = 2,
    Running = 3,
    Error = 4,
    Paused = 5,
}

public enum TransferProtocol
{
    Unspecified = 0,
    Sftp = 1,
    Webdav = 2,
    Ftps = 3,
    Smb = 4,
}

public enum AuthMethod
{
    Unspecified = 0,
    Password = 1,
    SshKey = 2,
}

public enum ProbeOutcome
{
    Unspecified = 0,
    Available = 1,
    AuthenticationFailed = 2,
    HostKeyMismatch = 3,
    DisabledOnStorageBox = 4,
    BlockedByNetwork = 5,
    CredentialsNotSupported = 6,
    HostNotFound = 7,
    Error = 8,
}

public enum JobMode
{
    Unspecified = 0,
    Mirror = 1,
    Versioned = 2,
}

public enum MissedRunPolicy
{
    Unspecified = 0,
    RunOnWake = 1,
    SkipToNext = 2,
}

public enum ArchiveRetentionMode
{
    Unspecified = 0,
    Age = 1,
    Count = 2,
    Gfs = 3,
    KeepEverything = 4,
}

/// <summary>
/// Job history lines add a run's log excerpt, when there is one, for any status except Success and
/// Running.
/// </summary>
public enum JobRunStatus
{
    Unspecified = 0,
    Running = 1,
    Success = 2,
    Failed = 3,
    Cancelled = 4,
    DeletionThresholdExceeded = 5,
    SourceCheckFailed = 6,
}

public enum WorkerEventKind
{
    Unspecified = 0,
    Progress = 1,
    RunStarted = 2,
    RunFinished = 3,
    Notification = 4,
    JobsChanged = 5,
}

public enum NotificationSeverity
{
    Unspecified = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}
