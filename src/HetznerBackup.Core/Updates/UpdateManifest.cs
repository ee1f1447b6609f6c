namespace HetznerBackup.Core.Updates;

/// <summary>
/// The feed's description of the newest release, as its JSON holds it:
/// <c>{"version", "installerUrl", "sha256", "publisher"}</c>.
/// </summary>
public sealed record UpdateManifest(string Version, string InstallerUrl, string Sha256, string? Publisher);
