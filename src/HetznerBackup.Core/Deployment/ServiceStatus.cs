namespace HetznerBackup.Core.Deployment;

/// <summary>The scheduler service's state on this machine; <paramref name="Detail"/> says it in words.</summary>
public sealed record ServiceStatus(bool IsInstalled, bool IsRunning, string Detail);
