using System.Text;
using HetznerBackup.Core.Connections;
using HetznerBackup.Core.Protocols;
using HetznerBackup.Core.Security;

namespace HetznerBackup.Core.Rclone;

/// <summary>
/// Builds an <see cref="RcloneRcClient"/> for a stored connection: its protocol, host, port and user,
/// and its secret from the credential store (a password, or the private key of an SSH-key connection).
/// </summary>
public sealed class RcloneClientProvider : IRcloneClientProvider
{
    private readonly ICredentialStore _credentials;

    public RcloneClientProvider(ICredentialStore credentials)
    {
        _credentials = credentials;
    }

    public async Task<RcloneRcClient> GetClientAsync(StoredConnection connection, CancellationToken cancellationToken = default)
    {
        var secret = connection.CredentialReference is { } reference
            ? Encoding.UTF8.GetString(await _credentials.RetrieveAsync(reference, cancellationToken).ConfigureAwait(false))
            : string.Empty;
        var port = connection.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var environment = new Dictionary<string, string>();
        string backend;
        string prefix;
        switch (connection.Protocol)
        {
            case TransferProtocol.WebDav:
                backend = ":webdav:";
                prefix = "RCLONE_WEBDAV_";
                environment["RCLONE_WEBDAV_URL"] = $"https://{connection.Host}:{port}/";
                environment["RCLONE_WEBDAV_VENDOR"] = "other";
                break;
            case TransferProtocol.Ftps:
                backend = ":ftp:";
                prefix = "RCLONE_FTP_";
                environment["RCLONE_FTP_HOST"] = connection.Host;
                environment["RCLONE_FTP_PORT"] = port;
                environment["RCLONE_FTP_EXPLICIT_TLS"] = "true";
                break;
            case TransferProtocol.Smb:
                backend = ":smb:";
                prefix = "RCLONE_SMB_";
                environment["RCLONE_SMB_HOST"] = connection.Host;
                environment["RCLONE_SMB_PORT"] = port;
                break;
            default:
                backend = ":sftp:";
                prefix = "RCLONE_SFTP_";
                environment["RCLONE_SFTP_HOST"] = connection.Host;
                environment["RCLONE_SFTP_PORT"] = port;
                break;
        }

        environment[prefix + "USER"] = connection.Username;
        if (connection.AuthMethod == StorageBoxAuthMethod.SshKey)
        {
            // Only SFTP signs in with a key; the other backends ignore the variable. rclone reads the
            // key as one line, with its line breaks written as \n.
            environment["RCLONE_SFTP_KEY_PEM"] = secret.Replace("\r", string.Empty).Replace("\n", "\\n");
        }
        else if (secret.Length > 0)
        {
            environment[prefix + "PASS"] = await ObscureAsync(secret, cancellationToken).ConfigureAwait(false);
        }

        return new RcloneRcClient(backend, environment);
    }

    /// <summary>rclone takes passwords only in its obscured form; the password goes in on standard input.</summary>
    private static async Task<string> ObscureAsync(string secret, CancellationToken cancellationToken)
    {
        var result = await RcloneRcClient.RunAsync(["obscure", "-"], new Dictionary<string, string>(), secret, null, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new RcloneException("rclone could not take the password: " + result.Error.Trim());
        }

        return result.Output.Trim();
    }
}
