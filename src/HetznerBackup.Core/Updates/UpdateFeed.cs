using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace HetznerBackup.Core.Updates;

/// <summary>Reads the manifest at <see cref="UpdateChannel.ManifestUrl"/> and compares its version with ours.</summary>
public sealed class UpdateFeed(HttpClient http)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An update is available when the manifest's version is newer than <paramref name="currentVersion"/>
    /// (<see cref="BuildInfo.Version"/> when not given). A feed without a manifest (404) has none.
    /// </summary>
    public async Task<UpdateFeedResult> CheckAsync(string? currentVersion = null, CancellationToken cancellationToken = default)
    {
        currentVersion ??= BuildInfo.Version;
        using var response = await http.GetAsync(UpdateChannel.ManifestUrl, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new UpdateFeedResult(false, null, currentVersion, null);
        }

        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(JsonOptions, cancellationToken)
                       ?? throw new InvalidDataException("The update manifest is empty.");
        var available = Version.Parse(manifest.Version) > Version.Parse(currentVersion);
        return new UpdateFeedResult(available, manifest, currentVersion, manifest.Version);
    }
}
