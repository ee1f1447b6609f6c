using HetznerBackup.Contracts.V1;
using Serilog;

namespace HetznerBackup.App.Services;

public enum WorkerConnectionState
{
    /// <summary>Connected to the current buildnumber.</summary>
    Connected,

    /// <summary>Still trying.</summary>
    Connecting,

    /// <summary>The service is there but belongs to a different buildnumber.</summary>
    Mismatch,

    /// <summary>No service of ours answered.</summary>
    Offline,
}

/// <summary>What the UI shows about the worker.</summary>
public sealed record WorkerStatus(
    WorkerConnectionState State,
    string Headline,
    string Detail,
    PingReply? Reply = null);
