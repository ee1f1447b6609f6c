using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;

namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Turns raw connection failures into outcomes.
/// </summary>
public static class ProbeDiagnosis
{
    /// <summary>
    /// Classifies a socket error for a target.
    ///
    /// <see cref="SocketError.ConnectionRefused"/> means the packet arrived and was answered with a RST. On a port
    /// that can be switched off on a Storage Box, that means the protocol is off. On a port that cannot be switched
    /// off, something on the route refused it.
    /// </summary>
    public static ProbeOutcome Classify(SocketError error, ProbeTarget target)
    {
        // Only refused connections depend on the target; every other code maps the same way for
        // all ports, and anything unlisted falls to Error.
        return error switch
        {
            SocketError.ConnectionRefused => target.AlwaysEnabledOnStorageBox
                ? ProbeOutcome.BlockedByNetwork
                : ProbeOutcome.DisabledOnStorageBox,

            SocketError.HostNotFound or SocketError.NoData
                => ProbeOutcome.HostNotFound,

            SocketError.AccessDenied or SocketError.NetworkDown or SocketError.NetworkUnreachable
            or SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.TimedOut
            or SocketError.HostUnreachable or SocketError.TryAgain
                => ProbeOutcome.BlockedByNetwork,

            _ => ProbeOutcome.Error,
        };
    }

    /// <summary>
    /// Content inspection: a service that accepts the connection but speaks something else was intercepted.
    /// </summary>
    public static ProbeOutcome WrongProtocolSpoken() => ProbeOutcome.BlockedByNetwork;

    /// <summary>
    /// Walks the exception and its inner chain, outermost first, so the first recognised type wins
    /// even when wrapped by a higher-level client exception.
    /// </summary>
    public static ProbeOutcome Classify(Exception exception, ProbeTarget target)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Socket errors get the port-aware classification, so a refused opt-in port still
            // reads as switched off.
            if (current is SocketException socket)
            {
                return Classify(socket.SocketErrorCode, target);
            }

            if (current is AuthenticationException)
            {
                return ProbeOutcome.BlockedByNetwork;   // cert rewritten or not Hetzner's
            }

            // Cancellation is treated as a timeout here, so a caller cancelling the probe is also
            // reported as a blocked network.
            if (current is OperationCanceledException or TimeoutException)
            {
                return ProbeOutcome.BlockedByNetwork;
            }

            // An IOException wrapping a socket error passes on to that error, so a refused opt-in
            // port still reads as switched off.
            if (current is IOException && current.InnerException is not SocketException)
            {
                return ProbeOutcome.BlockedByNetwork;   // connection reset mid-stream: usually DPI
            }
        }

        // Reached for a null-free chain with no recognised type, including exceptions with no
        // inner exception at all.
        return ProbeOutcome.Error;
    }
}
