namespace HetznerBackup.Core.Deployment;

/// <summary>Per-OS installer for the scheduler service.</summary>
public interface IServiceInstaller
{
    /// <summary>
    /// Check this before calling the other members on the current platform.
    /// </summary>
    bool IsSupported { get; }

    ServiceStatus GetStatus();

    /// <summary>
    /// Registers the given worker executable as the scheduler service.
    /// </summary>
    Task<ServiceOperationResult> InstallAsync(string workerExecutablePath, CancellationToken cancellationToken = default);

    Task<ServiceOperationResult> UninstallAsync(CancellationToken cancellationToken = default);

    /// <summary>Platform-specific caveats to show to the user.</summary>
    IReadOnlyList<string> Notes { get; }
}
