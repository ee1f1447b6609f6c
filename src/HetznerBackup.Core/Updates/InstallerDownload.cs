using System.Security.Cryptography;

namespace HetznerBackup.Core.Updates;

/// <summary>A verified installer in a temporary folder of its own.</summary>
public sealed class InstallerDownload
{
    private readonly string _directory;

    private InstallerDownload(string directory, string path)
    {
        _directory = directory;
        Path = path;
    }

    /// <summary>The installer file.</summary>
    public string Path { get; }

    /// <summary>
    /// Downloads the manifest's installer, reporting progress from 0 to 1, and checks its SHA-256 and,
    /// where <see cref="UpdateChannel.RequiresSignature"/>, its publisher. A failed check deletes the
    /// file and throws <see cref="UpdateVerificationException"/>.
    /// </summary>
    public static async Task<InstallerDownload> FetchAsync(
        UpdateManifest manifest, HttpClient http, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(manifest.InstallerUrl);
        var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HetznerBackup-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var name = System.IO.Path.GetFileName(uri.LocalPath);
        var download = new InstallerDownload(directory, System.IO.Path.Combine(directory, name.Length > 0 ? name : "installer"));
        try
        {
            progress?.Report(0);
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(download.Path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    if (length > 0)
                    {
                        progress?.Report(Math.Min(1, (double)done / length.Value));
                    }
                }
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, manifest.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateVerificationException(
                    $"The installer's SHA-256 is {actual.ToLowerInvariant()}, but the manifest expects {manifest.Sha256}.");
            }

            if (UpdateChannel.RequiresSignature)
            {
                throw new UpdateVerificationException(
                    $"The installer must be signed by {UpdateChannel.ExpectedPublisher}, and signatures cannot be checked on this platform.");
            }

            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(download.Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            progress?.Report(1);
            return download;
        }
        catch
        {
            download.Discard();
            throw;
        }
    }

    /// <summary>Deletes the download and its folder.</summary>
    public void Discard()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }
}
