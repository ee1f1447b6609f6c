using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using HetznerBackup.Contracts.Ipc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog;

namespace HetznerBackup.Worker.Ipc;

/// <summary>
/// Wires Kestrel to the interprocess endpoint for the current operating system.
/// Authorisation lives with the transport: the pipe DACL or the 0700 socket
/// directory decides who may connect, not code inside the worker.
/// </summary>
public static class IpcListener
{
    /// <summary>Configures the host's Kestrel transport for this platform.</summary>
    public static void Configure(WebApplicationBuilder builder, IpcScope scope)
    {
        // Windows uses a named pipe; every other platform uses a unix socket.
        if (OperatingSystem.IsWindows())
        {
            ConfigureNamedPipe(builder, scope);
            return;
        }

        ConfigureUnixSocket(builder, scope);
    }

    /// <summary>Removes the endpoint left behind by a previous run.</summary>
    /// <remarks>
    /// Named pipes disappear with their host; only the unix socket file persists. A
    /// stale file would make the next bind fail until someone deleted it by hand.
    /// </remarks>
    public static void Cleanup(IpcScope scope)
    {
        // Nothing to delete on platforms that use named pipes.
        if (IpcEndpoint.UsesNamedPipe)
        {
            return;
        }

        try
        {
            File.Delete(IpcEndpoint.SocketPath(scope));
        }
        catch (IOException)
        {
            // Gone already, or another instance is still serving on it.
        }
        catch (UnauthorizedAccessException)
        {
            // Running unelevated against a system instance: leave the file for the
            // service account. ConfigureUnixSocket reports the refusal.
        }
    }

    [SupportedOSPlatform("windows")]
    private static void ConfigureNamedPipe(WebApplicationBuilder builder, IpcScope scope)
    {
        builder.WebHost.UseNamedPipes(options =>
        {
            if (scope == IpcScope.User)
            {
                // The user instance runs as the person it serves, so restricting to the current
                // user is enough.
                options.CurrentUserOnly = true;
                return;
            }

            // The system instance serves people who are not the account it runs as,
            // so the plain "current user" default would lock everyone else out.
            options.CurrentUserOnly = false;
            options.PipeSecurity = MachinePipeSecurity();
        });

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ListenNamedPipe(
                IpcEndpoint.PipeName(scope),
                listen => listen.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2);
        });
    }

    /// <summary>
    /// DACL for the machine-wide pipe: the service account and local administrators
    /// get full control, members of the access group may talk to it, anyone else is
    /// refused.
    /// </summary>
    /// <remarks>
    /// Reading and writing data plus synchronise is what the named-pipe stream needs
    /// on both ends, and is already what <c>CurrentUserOnly</c> grants an ordinary
    /// user. It deliberately excludes <see cref="PipeAccessRights.FullControl"/>,
    /// which would also hand over TakeOwnership and let a connecting client take
    /// ownership away from the service.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private static PipeSecurity MachinePipeSecurity()
    {
        PipeSecurity security = new();

        // Full control for SYSTEM and administrators lets the service and an administrator manage
        // the pipe.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));

        // Resolved on every configure, so a group created after install is picked up on the next
        // start.
        IdentityReference accessGroup = ResolveAccessGroup();
        security.AddAccessRule(new PipeAccessRule(
            accessGroup,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// The access group's SID, falling back to the installing account when the group
    /// has not been created yet.
    /// </summary>
    /// <remarks>
    /// The fallback keeps a half-installed machine usable by its administrator.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private static IdentityReference ResolveAccessGroup()
    {
        try
        {
            return new NTAccount("HetznerBackup Users").Translate(typeof(SecurityIdentifier));
        }
        catch (Exception exception)
        {
            // Falls back to whatever account this process runs as; that account alone can then
            // connect.
            SecurityIdentifier fallback = WindowsIdentity.GetCurrent().User!;
            Log.Warning(
                exception,
                "No {Group} group on this machine, so the pipe is granted to {Account} alone. Reinstall to create it",
                "HetznerBackup Users", fallback.Value);
            return fallback;
        }
    }

    /// <summary>
    /// The socket directory is created and tightened before binding so the socket is never
    /// reachable through a wider mode.
    /// </summary>
    private static void ConfigureUnixSocket(WebApplicationBuilder builder, IpcScope scope)
    {
        string socketPath = IpcEndpoint.SocketPath(scope);

        string? directory = Path.GetDirectoryName(socketPath);
        // The socket path from IpcEndpoint is taken to have a parent directory; a null here would
        // throw.
        Directory.CreateDirectory(directory!);

        // Nothing else under the directory may widen what can reach the socket, so
        // the directory itself carries the policy: execute lets the kernel resolve
        // the path, without it the socket inside cannot be reached at all.
        if (!OperatingSystem.IsWindows())
        {
            // Mode 0700 leaves only the owning account able to list, create in or pass through the
            // directory.
            File.SetUnixFileMode(
                directory!,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // A crashed host leaves its socket behind, and Kestrel will not bind over it.
        File.Delete(socketPath);

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // HTTP/2 only, as gRPC requires; the pipe listener is configured the same way.
            kestrel.ListenUnixSocket(
                socketPath,
                listen => listen.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2);
        });
    }
}
