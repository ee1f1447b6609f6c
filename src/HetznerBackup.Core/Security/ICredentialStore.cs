/*
 * Stores secret bytes under a label and returns a string reference, which RetrieveAsync and
 * DeleteAsync then take.
 */
namespace HetznerBackup.Core.Security;

/// <summary>Platform credential store.</summary>
public interface ICredentialStore
{
    string Name { get; }

    string Scheme { get; }

    Task<string> StoreAsync(string label, byte[] secret, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives the secret back as raw bytes, the same form StoreAsync took.
    /// </summary>
    Task<byte[]> RetrieveAsync(string reference, CancellationToken cancellationToken = default);

    Task DeleteAsync(string reference, CancellationToken cancellationToken = default);
}
