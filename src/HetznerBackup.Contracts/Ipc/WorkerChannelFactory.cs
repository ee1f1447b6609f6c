/*
 * Makes a gRPC channel whose HTTP connections are opened by a custom ConnectCallback instead of by
 * name resolution. On Windows the callback connects a named pipe by the scope's pipe name;
 * elsewhere it connects a unix domain socket at the scope's socket path. Either way it hands the
 * connected stream to the handler.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using Grpc.Net.Client;

namespace HetznerBackup.Contracts.Ipc;

/// <summary>Builds the gRPC channel to the worker over the local endpoint of <see cref="IpcEndpoint"/>.</summary>
public static class WorkerChannelFactory
{
    public static GrpcChannel Create(IpcScope scope = IpcScope.User)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                if (IpcEndpoint.UsesNamedPipe)
                {
                    var pipe = new NamedPipeClientStream(".", IpcEndpoint.PipeName(scope), PipeDirection.InOut, PipeOptions.Asynchronous);
                    await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    return pipe;
                }

                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(IpcEndpoint.SocketPath(scope)), cancellationToken).ConfigureAwait(false);
                    // ownsSocket: true ties the socket to the stream, so disposing the stream
                    // closes the socket.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // A failed or cancelled connect leaves a socket that no stream owns, so it is
                    // disposed before the error is rethrown.
                    socket.Dispose();
                    throw;
                }
            },
        };

        // The host name is never resolved: every connection goes through the callback above.
        return GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions { HttpHandler = handler });
    }
}
