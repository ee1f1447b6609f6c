namespace HetznerBackup.Core.Updates;

/// <summary>
/// What a look at the feed found. <paramref name="Manifest"/> is null when the feed has none;
/// <paramref name="LatestVersion"/> is the manifest's version.
/// </summary>
public sealed record UpdateFeedResult(bool Available, UpdateManifest? Manifest, string CurrentVersion, string? LatestVersion);
