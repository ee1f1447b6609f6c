using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;

namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Probes the SMB endpoint of a storage box by sending an SMB2 NEGOTIATE and looking at the reply.
///
/// Only the negotiation is tried, so an answer means reachable with the credentials untested
/// (<see cref="ProbeResult.AuthenticationVerified"/> false). A reply that is not SMB2 is reported as
/// <see cref="ProbeDiagnosis.WrongProtocolSpoken"/>.
/// </summary>
public sealed class SmbProber : IProtocolProber
{
    private static readonly byte[] Smb2ProtocolId = [0xFE, (byte)'S', (byte)'M', (byte)'B'];

    public SmbProber(ProbeTarget target)
    {
        Target = target;
    }

    public ProbeTarget Target { get; }

    public async Task<ProbeResult> ProbeAsync(StorageBoxCredentials credentials, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(credentials.Host, Target.Port, cancellationToken).ConfigureAwait(false);
            await using var network = new NetworkStream(socket, ownsSocket: false);

            await network.WriteAsync(NegotiateRequest(), cancellationToken).ConfigureAwait(false);

            // Four bytes of session header, then the first four of the SMB header.
            var reply = new byte[8];
            var read = await network.ReadAtLeastAsync(reply, reply.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
            if (read < reply.Length || !reply.AsSpan(4, 4).SequenceEqual(Smb2ProtocolId))
            {
                return ProbeResult.From(Target, ProbeDiagnosis.WrongProtocolSpoken(), stopwatch,
                    $"non-SMB2 response: {Convert.ToHexString(reply, 0, read)}");
            }

            return ProbeResult.From(Target, ProbeOutcome.Available, stopwatch, "SMB2 NEGOTIATE answered", authenticationVerified: false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
            return ProbeResult.From(Target, ProbeDiagnosis.Classify(ex, Target), stopwatch, ex.Message);
        }
    }

    /// <summary>
    /// A NetBIOS session header, a 64-byte SMB2 header and a NEGOTIATE body offering 2.0.2 to 3.1.1,
    /// with the preauthentication integrity context that 3.1.1 requires (MS-SMB2 §2.2.3).
    /// </summary>
    private static byte[] NegotiateRequest()
    {
        ushort[] dialects = [0x0202, 0x0210, 0x0300, 0x0302, 0x0311];
        const int header = 64;
        const int contextOffset = 112;          // header, 36-byte body and 10 bytes of dialects, padded to 8
        const int contextData = 2 + 2 + 2 + 32; // hash count, salt length, SHA-512, salt
        var message = new byte[contextOffset + 8 + contextData];
        var m = message.AsSpan();

        Smb2ProtocolId.CopyTo(m);
        BinaryPrimitives.WriteUInt16LittleEndian(m[4..], header);   // StructureSize
        BinaryPrimitives.WriteUInt16LittleEndian(m[14..], 1);       // CreditRequest; Command 0 is NEGOTIATE

        var body = m[header..];
        BinaryPrimitives.WriteUInt16LittleEndian(body, 36);         // StructureSize
        BinaryPrimitives.WriteUInt16LittleEndian(body[2..], (ushort)dialects.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(body[4..], 1);     // SecurityMode: signing enabled
        Guid.NewGuid().TryWriteBytes(body[12..]);                   // ClientGuid
        BinaryPrimitives.WriteUInt32LittleEndian(body[28..], contextOffset);
        BinaryPrimitives.WriteUInt16LittleEndian(body[32..], 1);    // NegotiateContextCount
        for (var i = 0; i < dialects.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(body[(36 + 2 * i)..], dialects[i]);
        }

        var context = m[contextOffset..];
        BinaryPrimitives.WriteUInt16LittleEndian(context, 1);       // SMB2_PREAUTH_INTEGRITY_CAPABILITIES
        BinaryPrimitives.WriteUInt16LittleEndian(context[2..], contextData);
        BinaryPrimitives.WriteUInt16LittleEndian(context[8..], 1);  // HashAlgorithmCount
        BinaryPrimitives.WriteUInt16LittleEndian(context[10..], 32); // SaltLength
        BinaryPrimitives.WriteUInt16LittleEndian(context[12..], 1); // SHA-512
        Random.Shared.NextBytes(context.Slice(14, 32));

        var packet = new byte[4 + message.Length];
        BinaryPrimitives.WriteInt32BigEndian(packet, message.Length); // session message type 0 in the top byte
        message.CopyTo(packet, 4);
        return packet;
    }
}
