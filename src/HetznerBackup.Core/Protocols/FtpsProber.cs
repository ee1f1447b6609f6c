using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Probes the FTPS endpoint of a storage box.
///
/// FTPS, not classic FTP: the server must answer <c>220</c> and then accept
/// <c>AUTH TLS</c>.
///
/// A server that does not answer with <c>220</c> is reported as
/// <see cref="ProbeDiagnosis.WrongProtocolSpoken"/>, which keeps that distinct
/// from "the credentials are wrong".
/// </summary>
public sealed class FtpsProber : IProtocolProber
{
    private const int ServiceReady = 220;
    private const int SecurityDataExchangeComplete = 234;
    private const int PasswordRequired = 331;
    private const int LoggedIn = 230;
    private const int NotLoggedIn = 530;
    private const int MaxLineLength = 1024;

    public FtpsProber(ProbeTarget target)
    {
        Target = target;
    }

    public ProbeTarget Target { get; }

    public async Task<ProbeResult> ProbeAsync(StorageBoxCredentials credentials, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        if (!credentials.HasPassword)
        {
            return ProbeResult.From(Target, ProbeOutcome.CredentialsNotSupported, stopwatch);
        }

        try
        {
            using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(credentials.Host, Target.Port, cancellationToken).ConfigureAwait(false);

            // ownsSocket is false because the socket's own using disposes it; the TLS stream below
            // likewise leaves this stream open.
            await using var network = new NetworkStream(socket, ownsSocket: false);

            var greeting = await ReadReplyAsync(network, cancellationToken).ConfigureAwait(false);
            if (greeting.Code != ServiceReady)
            {
                return ProbeResult.From(Target, ProbeDiagnosis.WrongProtocolSpoken(), stopwatch, Describe(greeting));
            }

            var authTls = await CommandAsync(network, "AUTH TLS", cancellationToken).ConfigureAwait(false);
            if (authTls.Code != SecurityDataExchangeComplete)
            {
                return ProbeResult.From(Target, ProbeOutcome.Error, stopwatch, $"server refused AUTH TLS: {Describe(authTls)}");
            }

            await using var tls = new SslStream(network, leaveInnerStreamOpen: true);
            await tls.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions { TargetHost = credentials.Host },
                cancellationToken).ConfigureAwait(false);

            var user = await CommandAsync(tls, $"USER {credentials.Username}", cancellationToken).ConfigureAwait(false);
            // A 230 reply right after USER means no password was needed, so PASS is skipped and
            // this reply stands for the login.
            if (user.Code is not (LoggedIn or PasswordRequired))
            {
                return ProbeResult.From(Target, ProbeOutcome.AuthenticationFailed, stopwatch, Describe(user));
            }

            var login = user.Code == LoggedIn
                ? user
                : await CommandAsync(tls, $"PASS {credentials.Password}", cancellationToken).ConfigureAwait(false);

            // QUIT releases the session on the server; the reply is not interesting.
            try
            {
                await SendAsync(tls, "QUIT", cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The server may close as soon as it has replied.
            }

            // Only 530 counts as bad credentials; any other non-230 reply after PASS is reported
            // as an error.
            return login.Code switch
            {
                LoggedIn => ProbeResult.From(Target, ProbeOutcome.Available, stopwatch, $"TLS {tls.SslProtocol}"),
                NotLoggedIn => ProbeResult.From(Target, ProbeOutcome.AuthenticationFailed, stopwatch, Describe(login)),
                _ => ProbeResult.From(Target, ProbeOutcome.Error, stopwatch, Describe(login)),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
            return ProbeResult.From(Target, ProbeDiagnosis.Classify(ex, Target), stopwatch, ex.Message);
        }
    }

    private static string Describe(FtpReply reply)
    {
        return reply.Code < 0
            ? $"non-FTP response: {Truncate(reply.Text)}"
            : $"FTP {reply.Code}: {Truncate(reply.Text)}";
    }

    private static string Truncate(string value)
    {
        // For example, a 200-character reply is cut to 120 characters followed by an ellipsis.
        return value.Length <= 120 ? value : value[..120] + "…";
    }

    private static async Task<FtpReply> CommandAsync(Stream stream, string command, CancellationToken cancellationToken)
    {
        await SendAsync(stream, command, cancellationToken).ConfigureAwait(false);
        return await ReadReplyAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    private static async Task SendAsync(Stream stream, string command, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(command + "\r\n");
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a complete (possibly multi-line) reply.
    ///
    /// A multi-line reply begins <c>123-</c> and ends with a line of the same
    /// code followed by a space: RFC 959 §4.2.1. Reading only the first line
    /// would leave the rest of the reply buffered and mis-read the next reply.
    /// </summary>
    private static async Task<FtpReply> ReadReplyAsync(Stream stream, CancellationToken cancellationToken)
    {
        var first = await ReadLineAsync(stream, cancellationToken).ConfigureAwait(false);

        // A line shorter than four characters or without a leading three-digit code is reported as
        // code -1, which Describe shows as a non-FTP response and which never matches the greeting
        // check.
        if (first.Length < 4 || !int.TryParse(first.AsSpan(0, 3), out var code))
        {
            return new FtpReply(Code: -1, Text: first);
        }

        if (first[3] != '-')
        {
            return new FtpReply(code, first);
        }

        var terminator = code.ToString();

        string line;
        do
        {
            line = await ReadLineAsync(stream, cancellationToken).ConfigureAwait(false);
            // An empty line ends the loop as well, since it can mean end of stream; without it a
            // closed connection would spin forever returning empty strings.
            if (line.Length == 0)
            {
                return new FtpReply(code, first);
            }
        }
        while (line.Length < 4 || line[3] != ' ' || !line.StartsWith(terminator, StringComparison.Ordinal));

        return new FtpReply(code, first);
    }

    /// <summary>
    /// Reads one LF-terminated line without buffering: the plaintext channel
    /// must not be read past the end of the AUTH TLS reply before the
    /// <see cref="SslStream"/> takes over, so everything is consumed a byte at a time.
    /// </summary>
    private static async Task<string> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        // One byte per read keeps the plaintext stream positioned exactly at the end of the AUTH
        // TLS reply, so the TLS handshake sees the server's first handshake byte rather than a
        // lost one.
        var buffer = new byte[1];
        var line = new StringBuilder();

        // Stops at MaxLineLength characters, so an endless stream without a newline cannot grow
        // the line without bound; the rest of that line is then read as the next line.
        while (line.Length < MaxLineLength)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
            if (read == 0 || buffer[0] == '\n')
            {
                break;
            }

            // Each byte is cast straight to a char, so non-ASCII UTF-8 text in a reply comes out
            // garbled; this is harmless for the three-digit code and the separator.
            line.Append((char)buffer[0]);
        }

        return line.ToString().TrimEnd('\r');
    }

    private readonly record struct FtpReply(int Code, string Text);
}
