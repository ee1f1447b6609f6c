using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace HetznerBackup.Core.Security;

/// <summary>
/// A new RSA key for signing in to a Storage Box over SFTP: the private half as PKCS#1 PEM (which
/// SSH.NET and rclone both read) and the public half as the line the Storage Box's
/// <c>authorized_keys</c> takes.
/// </summary>
public sealed class SshKeyPair
{
    private SshKeyPair(string privateKeyPem, string publicKeyLine, string fingerprint)
    {
        PrivateKeyPem = privateKeyPem;
        PublicKeyLine = publicKeyLine;
        Fingerprint = fingerprint;
    }

    /// <summary><c>-----BEGIN RSA PRIVATE KEY-----</c> text.</summary>
    public string PrivateKeyPem { get; }

    /// <summary><c>ssh-rsa AAAA… comment</c>.</summary>
    public string PublicKeyLine { get; }

    /// <summary><c>SHA256:</c> and the unpadded base64 of the public key's hash, as <c>ssh-keygen -l</c> shows it.</summary>
    public string Fingerprint { get; }

    /// <summary>Makes a 3072-bit RSA key; the comment ends the public line.</summary>
    public static SshKeyPair Generate(string comment)
    {
        using var rsa = RSA.Create(3072);
        var parameters = rsa.ExportParameters(includePrivateParameters: false);

        // The SSH wire form of an RSA public key: string "ssh-rsa", mpint e, mpint n (RFC 4253 §6.6).
        using var blob = new MemoryStream();
        WriteString(blob, Encoding.ASCII.GetBytes("ssh-rsa"));
        WriteString(blob, Mpint(parameters.Exponent!));
        WriteString(blob, Mpint(parameters.Modulus!));
        var bytes = blob.ToArray();

        var fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(bytes)).TrimEnd('=');
        return new SshKeyPair(rsa.ExportRSAPrivateKeyPem(), $"ssh-rsa {Convert.ToBase64String(bytes)} {comment}", fingerprint);
    }

    private static void WriteString(Stream stream, byte[] value)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
        stream.Write(length);
        stream.Write(value);
    }

    /// <summary>An unsigned big-endian number as an mpint: no leading zeros, but one zero byte when the top bit is set.</summary>
    private static byte[] Mpint(byte[] unsigned)
    {
        var start = 0;
        while (start < unsigned.Length - 1 && unsigned[start] == 0)
        {
            start++;
        }

        var trimmed = unsigned[start..];
        return (trimmed[0] & 0x80) != 0 ? [0, .. trimmed] : trimmed;
    }
}
