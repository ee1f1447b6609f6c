namespace HetznerBackup.Core.Deployment;

/// <summary>How an install or uninstall went; <paramref name="Message"/> is shown to the person.</summary>
public sealed record ServiceOperationResult(bool Success, string Message);
