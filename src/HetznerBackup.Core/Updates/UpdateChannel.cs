namespace HetznerBackup.Core.Updates;

/// <summary>Where updates come from and who must have signed them.</summary>
public static class UpdateChannel
{
    /// <summary>The variable that points the programs at another manifest, e.g. the stand-in feed.</summary>
    public const string ManifestUrlVariable = "HETZNERBACKUP_UPDATE_URL";

    /// <summary>The compiled-in feed, used when <see cref="ManifestUrlVariable"/> is not set.</summary>
    public const string DefaultManifestUrl = "https://updates.hetznerbackup.invalid/stable/manifest.json";

    /// <summary>The manifest's address: <c>HETZNERBACKUP_UPDATE_URL</c> when set, else the compiled-in feed.</summary>
    public static string ManifestUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(ManifestUrlVariable);
            return string.IsNullOrWhiteSpace(configured) ? DefaultManifestUrl : configured.Trim();
        }
    }

    /// <summary>The publisher whose signature an installer must carry; none is compiled into this build.</summary>
    public static string? ExpectedPublisher => null;

    /// <summary>True only when a publisher is compiled in.</summary>
    public static bool RequiresSignature => ExpectedPublisher is not null;
}
