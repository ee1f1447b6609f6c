using HetznerBackup.Core.Connections;
using HetznerBackup.Core.Jobs;
using HetznerBackup.Core.Protocols;
using Google.Protobuf.WellKnownTypes;
using V1 = HetznerBackup.Contracts.V1;

namespace HetznerBackup.Worker.Ipc;

/// <summary>Translates the wire contracts to and from the core domain.</summary>
internal static class ContractMapper
{
    /// <summary>
    /// Any auth method other than SshKey is sent as Password. A null fingerprint becomes an empty
    /// string, because Google.Protobuf string fields reject null.
    /// </summary>
    public static V1.ConnectionInfo ToInfo(StoredConnection connection)
    {
        return new V1.ConnectionInfo
        {
            Id = connection.Id.ToString("d"),
            Name = connection.Name,
            Host = connection.Host,
            Username = connection.Username,
            Protocol = ToWire(connection.Protocol),
            Port = connection.Port,
            AuthMethod = connection.AuthMethod == StorageBoxAuthMethod.SshKey
                ? V1.AuthMethod.SshKey
                : V1.AuthMethod.Password,
            IsSubAccount = connection.IsSubAccount,
            HostKeyFingerprint = connection.HostKeyFingerprint ?? string.Empty
        };
    }

    /// <summary>
    /// The caller supplies what the job itself does not hold: the connection's display name, run
    /// history, the next scheduled time and whether a run is in progress.
    /// </summary>
    public static V1.JobInfo ToInfo(
        BackupJob job,
        string connectionName,
        JobRun? lastRun,
        DateTimeOffset? lastSuccessfulAt,
        DateTimeOffset? nextRunAt,
        bool isRunning)
    {
        V1.JobInfo info = new()
        {
            Id = job.Id.ToString("d"),
            ConnectionId = job.ConnectionId.ToString("d"),
            ConnectionName = connectionName,
            Name = job.Name,
            Enabled = job.Enabled,
            SourcePath = job.SourcePath,
            RemotePath = job.RemotePath,
            Mode = job.Mode == JobMode.Versioned ? V1.JobMode.Versioned : V1.JobMode.Mirror,
            CronExpression = job.CronExpression,
            BandwidthLimitKbps = job.BandwidthLimitKbps ?? 0,
            MaxDeletePercent = job.MaxDeletePercent,
            SourceShrinkThresholdPercent = job.SourceShrinkThresholdPercent,
            KeepDeletedFiles = job.KeepDeletedFiles,
            RetentionMode = ToWire(job.ArchiveRetention.Mode),
            RetentionValue = job.ArchiveRetention.Value,
            RetentionDaily = job.ArchiveRetention.Daily,
            RetentionWeekly = job.ArchiveRetention.Weekly,
            RetentionMonthly = job.ArchiveRetention.Monthly,
            RetentionYearly = job.ArchiveRetention.Yearly,
            MissedRunPolicy = job.MissedRunPolicy == MissedRunPolicy.RunOnWake
                ? V1.MissedRunPolicy.RunOnWake
                : V1.MissedRunPolicy.SkipToNext,
            ArchiveDisabledReason = job.ArchiveDisabledReason ?? string.Empty,
            IsRunning = isRunning
        };
        // Repeated fields have no setter, so the patterns are appended after the initializer.
        info.ExclusionPatterns.AddRange(job.ExclusionPatterns);

        // When there is no run, the message field stays unset instead of holding an empty
        // JobRunInfo.
        if (lastRun is not null)
        {
            info.LastRun = ToInfo(lastRun);
        }

        if (lastSuccessfulAt is { } successful)
        {
            // Timestamp.FromDateTimeOffset stores the instant in UTC, so the original offset is
            // not sent.
            info.LastSuccessfulAt = Timestamp.FromDateTimeOffset(successful);
        }

        if (nextRunAt is { } next)
        {
            info.NextRunAt = Timestamp.FromDateTimeOffset(next);
        }

        return info;
    }

    public static V1.JobRunInfo ToInfo(JobRun run)
    {
        return new V1.JobRunInfo
        {
            Id = run.Id.ToString("d"),
            JobId = run.JobId.ToString("d"),
            StartedAt = Timestamp.FromDateTimeOffset(run.StartedAt),
            FinishedAt = run.FinishedAt is { } finished ? Timestamp.FromDateTimeOffset(finished) : null,
            Status = ToWire(run.Status),
            FilesTransferred = run.FilesTransferred,
            BytesTransferred = run.BytesTransferred,
            FilesDeleted = run.FilesDeleted,
            Errors = run.Errors,
            ArchiveFolder = run.ArchiveFolder ?? string.Empty,
            LogExcerpt = run.LogExcerpt,
            SourceFileCount = run.SourceFileCount,
            BlockedByGuard = run.BlockedByGuard
        };
    }

    /// <summary>
    /// Protocol, port and display name are flattened out of result.Target.
    /// </summary>
    public static V1.ProbeResultInfo ToInfo(ProbeResult result)
    {
        return new V1.ProbeResultInfo
        {
            Protocol = ToWire(result.Target.Protocol),
            Port = result.Target.Port,
            DisplayName = result.Target.DisplayName,
            Rank = result.Rank,
            Outcome = ToWire(result.Outcome),
            Summary = result.Summary,
            Remediation = result.Remediation,
            DurationSeconds = result.Duration.TotalSeconds,
            AuthenticationVerified = result.AuthenticationVerified,
            HostKeyFingerprint = result.HostKeyFingerprint ?? string.Empty
        };
    }

    /// <summary>
    /// Pass the stored job as existing when updating, or null when creating. Id and CreatedAt are
    /// kept from existing. Every other field comes from the request, so properties not set here,
    /// such as ArchiveDisabledReason, start from BackupJob's own initial values rather than the old
    /// job's.
    /// </summary>
    public static BackupJob ToDomain(V1.SaveJobRequest request, BackupJob? existing)
    {
        // Read once so that a new job gets identical CreatedAt and UpdatedAt values.
        DateTimeOffset now = DateTimeOffset.UtcNow;

        return new BackupJob
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            ConnectionId = Guid.Parse(request.ConnectionId),
            Name = request.Name,
            Enabled = request.Enabled,
            SourcePath = request.SourcePath,
            RemotePath = request.RemotePath,
            Mode = request.Mode == V1.JobMode.Versioned ? JobMode.Versioned : JobMode.Mirror,
            CronExpression = request.CronExpression,
            ExclusionPatterns = request.ExclusionPatterns.Count > 0
                ? request.ExclusionPatterns.ToArray()
                : ExclusionDefaults.Patterns,
            BandwidthLimitKbps = request.BandwidthLimitKbps > 0 ? request.BandwidthLimitKbps : null,
            MaxDeletePercent = request.MaxDeletePercent > 0 ? request.MaxDeletePercent : 10,
            SourceShrinkThresholdPercent =
                request.SourceShrinkThresholdPercent > 0 ? request.SourceShrinkThresholdPercent : 25,
            KeepDeletedFiles = request.KeepDeletedFiles,
            ArchiveRetention = ToDomain(request),
            MissedRunPolicy = request.MissedRunPolicy == V1.MissedRunPolicy.RunOnWake
                ? MissedRunPolicy.RunOnWake
                : MissedRunPolicy.SkipToNext,
            CreatedAt = existing?.CreatedAt ?? now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Any mode other than the three named ones, including an unset mode, becomes
    /// Age with a default of 90; Count defaults to 10. Both carry GFS
    /// counts 7/4/12/0 that these modes do not set themselves.
    /// </summary>
    public static ArchiveRetention ToDomain(V1.SaveJobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // For example, Count with RetentionValue 0 gives Count 10 with 7/4/12/0, while Count with
        // 30 gives Count 30 with the same GFS counts.
        return request.RetentionMode switch
        {
            V1.ArchiveRetentionMode.Count => new ArchiveRetention(
                ArchiveRetentionMode.Count,
                Value: request.RetentionValue > 0 ? request.RetentionValue : 10,
                Daily: 7, Weekly: 4, Monthly: 12, Yearly: 0),
            V1.ArchiveRetentionMode.Gfs => Gfs(request),
            V1.ArchiveRetentionMode.KeepEverything => ArchiveRetention.Forever,
            _ => new ArchiveRetention(
                ArchiveRetentionMode.Age,
                Value: request.RetentionValue > 0 ? request.RetentionValue : 90,
                Daily: 7, Weekly: 4, Monthly: 12, Yearly: 0),
        };
    }

    /// <summary>
    /// Value is fixed at 0 because GFS keeps archives by the four per-period counts alone.
    /// </summary>
    private static ArchiveRetention Gfs(V1.SaveJobRequest request)
    {
        // Only all four being zero or negative counts as "not set", which selects the
        // ArchiveRetention.Gfs preset.
        bool empty = request.RetentionDaily <= 0
            && request.RetentionWeekly <= 0
            && request.RetentionMonthly <= 0
            && request.RetentionYearly <= 0;

        // With at least one positive count, negatives are clamped to 0: Daily 14, Weekly -1,
        // Monthly 0 and Yearly 2 give 14/0/0/2.
        return empty
            ? ArchiveRetention.Gfs
            : new ArchiveRetention(
                ArchiveRetentionMode.Gfs,
                Value: 0,
                Math.Max(0, request.RetentionDaily),
                Math.Max(0, request.RetentionWeekly),
                Math.Max(0, request.RetentionMonthly),
                Math.Max(0, request.RetentionYearly));
    }

    /// <summary>
    /// Unrecognised wire protocols, including the zero value, map to Sftp.
    /// </summary>
    public static TransferProtocol ToDomain(V1.TransferProtocol protocol)
    {
        return protocol switch
        {
            V1.TransferProtocol.Webdav => TransferProtocol.WebDav,
            V1.TransferProtocol.Ftps => TransferProtocol.Ftps,
            V1.TransferProtocol.Smb => TransferProtocol.Smb,
            _ => TransferProtocol.Sftp
        };
    }

    private static V1.TransferProtocol ToWire(TransferProtocol protocol)
    {
        return protocol switch
        {
            TransferProtocol.WebDav => V1.TransferProtocol.Webdav,
            TransferProtocol.Ftps => V1.TransferProtocol.Ftps,
            TransferProtocol.Smb => V1.TransferProtocol.Smb,
            _ => V1.TransferProtocol.Sftp,
        };
    }

    private static V1.ArchiveRetentionMode ToWire(ArchiveRetentionMode mode)
    {
        return mode switch
        {
            ArchiveRetentionMode.Count => V1.ArchiveRetentionMode.Count,
            ArchiveRetentionMode.Gfs => V1.ArchiveRetentionMode.Gfs,
            ArchiveRetentionMode.KeepEverything => V1.ArchiveRetentionMode.KeepEverything,
            _ => V1.ArchiveRetentionMode.Age,
        };
    }

    /// <summary>
    /// Statuses without a wire counterpart are reported as Unspecified rather than throwing.
    /// </summary>
    private static V1.JobRunStatus ToWire(JobRunStatus status)
    {
        // Each listed status maps to the wire value of the same name.
        return status switch
        {
            JobRunStatus.Running => V1.JobRunStatus.Running,
            JobRunStatus.Success => V1.JobRunStatus.Success,
            JobRunStatus.Failed => V1.JobRunStatus.Failed,
            JobRunStatus.Cancelled => V1.JobRunStatus.Cancelled,
            JobRunStatus.DeletionThresholdExceeded => V1.JobRunStatus.DeletionThresholdExceeded,
            JobRunStatus.SourceCheckFailed => V1.JobRunStatus.SourceCheckFailed,
            _ => V1.JobRunStatus.Unspecified,
        };
    }

    /// <summary>
    /// Outcomes not listed are reported as Unspecified.
    /// </summary>
    private static V1.ProbeOutcome ToWire(ProbeOutcome outcome)
    {
        // Each listed outcome maps to the wire value of the same name, so adding a domain outcome
        // needs a matching arm here or clients see Unspecified.
        return outcome switch
        {
            ProbeOutcome.Available => V1.ProbeOutcome.Available,
            ProbeOutcome.AuthenticationFailed => V1.ProbeOutcome.AuthenticationFailed,
            ProbeOutcome.HostKeyMismatch => V1.ProbeOutcome.HostKeyMismatch,
            ProbeOutcome.DisabledOnStorageBox => V1.ProbeOutcome.DisabledOnStorageBox,
            ProbeOutcome.BlockedByNetwork => V1.ProbeOutcome.BlockedByNetwork,
            ProbeOutcome.CredentialsNotSupported => V1.ProbeOutcome.CredentialsNotSupported,
            ProbeOutcome.HostNotFound => V1.ProbeOutcome.HostNotFound,
            ProbeOutcome.Error => V1.ProbeOutcome.Error,
            _ => V1.ProbeOutcome.Unspecified,
        };
    }
}
