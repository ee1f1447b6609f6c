namespace HetznerBackup.Core.Security;

/// <summary>
/// Keeps each secret in a file of its own that only the owner can read (0600, in a 0700 directory on
/// Unix). The reference is <c>file:</c> followed by a new random id, which names the file.
/// </summary>
public sealed class FileCredentialStore : ICredentialStore
{
    private const string Prefix = "file:";

    private readonly string _directory;

    public FileCredentialStore(string directory)
    {
        _directory = directory;
    }

    public string Name => $"Files in {_directory} (owner-only)";

    public string Scheme => "file";

    /// <summary>The label is not kept; the reference alone finds the secret.</summary>
    public async Task<string> StoreAsync(string label, byte[] secret, CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(_directory);
        }
        else
        {
            Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var id = Guid.NewGuid();
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        await using (var stream = new FileStream(FileOf(id), options))
        {
            await stream.WriteAsync(secret, cancellationToken).ConfigureAwait(false);
        }

        return Prefix + id.ToString("N");
    }

    /// <summary>Throws <see cref="KeyNotFoundException"/> when no secret has that reference.</summary>
    public async Task<byte[]> RetrieveAsync(string reference, CancellationToken cancellationToken = default)
    {
        var path = PathOf(reference);
        if (!File.Exists(path))
        {
            throw new KeyNotFoundException($"No secret is stored under {reference}.");
        }

        return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Deleting a secret that is already gone does nothing.</summary>
    public Task DeleteAsync(string reference, CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(reference));
        return Task.CompletedTask;
    }

    /// <summary>Only references this store gave out name a file, so no other path can be reached through one.</summary>
    private string PathOf(string reference)
    {
        if (!reference.StartsWith(Prefix, StringComparison.Ordinal) || !Guid.TryParseExact(reference[Prefix.Length..], "N", out var id))
        {
            throw new KeyNotFoundException($"{reference} is not a reference of this store.");
        }

        return FileOf(id);
    }

    private string FileOf(Guid id) => Path.Combine(_directory, id.ToString("N") + ".secret");
}
