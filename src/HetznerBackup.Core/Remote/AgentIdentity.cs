using System.Text.Json;
using System.Text.Json.Serialization;
using HetznerBackup.Contracts.Ipc;
using Serilog;

namespace HetznerBackup.Core.Remote;

/// <summary>
/// Who this installation is. Generated once, kept for good, in a file of its own under the data
/// directory. The install id is the only name this agent usually has; the customer name is only a label.
/// </summary>
public sealed record AgentIdentity
{
    /// <summary>
    /// WhenWritingNull keeps a cleared token or an absent credential reference out of the file
    /// instead of writing it as null. Case-insensitive reading still binds keys written in another
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Set only through <see cref="RedirectTo"/>, so a test can move the file somewhere of its own.
    /// Production never sets one.
    /// </summary>
    private static string? _directoryOverride;

    /// <summary>
    /// Redirects this install's one fixed file somewhere a test can observe without writing outside
    /// itself. Dispose to restore. Internal because the directory is chosen in one place and read in
    /// exactly one: <see cref="Path"/>.
    /// </summary>
    internal static IDisposable RedirectTo(string directory)
    {
        // The override is process-wide and static, so every reader of Path in the process sees it
        // until disposal.
        _directoryOverride = directory;
        return new Redirection();
    }

    [JsonPropertyName("installId")]
    public Guid InstallId { get; init; }

    /// <summary>
    /// Where the agent connects, persisted so a restart reconnects on its own rather than going quiet
    /// because nobody gave it the address a second time.
    /// </summary>
    [JsonPropertyName("serverUrl")]
    public string? ServerUrl { get; init; }

    /// <summary>
    /// The enrolment credential on a machine that has not been enrolled yet. Cleared once the exchange
    /// succeeds; absent once enrolled, or on every installation that never needed one.
    /// </summary>
    [JsonPropertyName("enrolmentToken")]
    public string? EnrolmentToken { get; init; }

    /// <summary>
    /// The reference naming the credential this agent holds, present only once enrolment has succeeded.
    /// </summary>
    [JsonPropertyName("credentialRef")]
    public string? CredentialReference { get; init; }

    /// <summary>
    /// A label for the machine, never required: nothing the agent does depends on it being here.
    /// </summary>
    [JsonPropertyName("customerName")]
    public string? CustomerName { get; init; }

    /// <summary>
    /// The address this installation reports in: what was configured when there was one, compiled in
    /// otherwise. Null or empty when neither place holds one.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveServerUrl =>
        !string.IsNullOrWhiteSpace(ServerUrl) ? ServerUrl : ManagementChannel.ServerUrl;

    /// <summary>
    /// The token the agent will offer when it next needs to enrol: the one in this file when there is
    /// one, and the compiled default otherwise.
    /// </summary>
    [JsonIgnore]
    public string EffectiveEnrolmentToken =>
        !string.IsNullOrWhiteSpace(EnrolmentToken) ? EnrolmentToken : "ENROLMENT_TOKEN_PLACEHOLDER";

    /// <summary>
    /// Whether this installation presents a credential on connect rather than enrolling with a token first.
    /// </summary>
    [JsonIgnore]
    public bool IsEnrolled => !string.IsNullOrEmpty(CredentialReference);

    /// <summary>
    /// Whether the agent has anything to offer when it next needs to enrol.
    /// </summary>
    [JsonIgnore]
    public bool CanEnrol => !IsEnrolled && !string.IsNullOrWhiteSpace(EffectiveEnrolmentToken);

    /// <summary>
    /// Where the file lives, under the same directory tree as everything else this agent owns
    /// (<see cref="AppPaths.DataDirectory"/>).
    /// </summary>
    public static string Path =>
        System.IO.Path.Combine(
            _directoryOverride ?? AppPaths.DataDirectory(IpcScope.LocalSystem), "agent.json");

    /// <summary>
    /// A malformed file is treated as no file at all rather than a reason to stop: the worst outcome is
    /// that the same installation gets a new name, which is no worse than a fresh install getting its first.
    /// </summary>
    public static AgentIdentity LoadOrCreate()
    {
        var identity = ReadFile() ?? new AgentIdentity();

        // Refuse a persisted address that does not look like a WebSocket address before anything
        // downstream believes it, and say so in the log.
        // Only the value from the file is checked here.
        if (!string.IsNullOrWhiteSpace(identity.ServerUrl) && !IsAcceptable(identity.ServerUrl))
        {
            Log.Error(
                "{Path} names {Url}, which is not an address a management credential may be sent to. " +
                "Ignoring the override",
                Path, identity.ServerUrl);
            // Only the file's address is dropped, so EffectiveServerUrl falls back to the compiled
            // one. The file keeps the rejected value unless the Save below rewrites it, where
            // WhenWritingNull leaves serverUrl out.
            identity = identity with { ServerUrl = null };
        }

        // Guid.Empty covers a missing file, a file without installId, and an unreadable file
        // alike.
        if (identity.InstallId != Guid.Empty)
        {
            return identity;
        }
        identity = identity with { InstallId = Guid.NewGuid() };
        // Persisted before it is announced. If Save fails, this id still serves the current run,
        // but the next start generates another.
        identity.Save();
        Log.Information("This installation is now known as {InstallId}", identity.InstallId);
        return identity;
    }

    /// <summary>
    /// Whether <paramref name="url"/> is one the agent would connect to: wss anywhere, ws only on
    /// loopback.
    /// </summary>
    private static bool IsAcceptable(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && (uri.Scheme == "wss" || (uri.Scheme == "ws" && uri.IsLoopback));

    private static AgentIdentity? ReadFile()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }
            // A file holding the JSON literal null deserializes to null and is treated like a
            // missing file.
            return JsonSerializer.Deserialize<AgentIdentity>(File.ReadAllText(Path), Options);
        }
        catch (Exception exception)
        {
            // IO and JSON failures both land here, so neither stops startup.
            Log.Warning(exception, "Could not read {Path}; starting a fresh identity", Path);
            return null;
        }
    }

    public void Save()
    {
        try
        {
            // Path always ends in a file name under a directory, so GetDirectoryName is non-null.
            // CreateDirectory does nothing when the directory exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception exception)
        {
            // Failing to remember the name costs a changed name on next start, not a hard error.
            Log.Warning(exception, "Could not write {Path}", Path);
        }
    }

    /// <summary>
    /// The state of this installation once enrolment has succeeded: a credential reference naming the
    /// one it holds now, and no longer an enrolment token.
    /// </summary>
    public AgentIdentity Enrolled(string credentialReference) =>
        this with { CredentialReference = credentialReference, EnrolmentToken = null };

    /// <summary>
    /// Restores the default directory when disposed.
    /// </summary>
    private sealed class Redirection : IDisposable
    {
        /// <summary>
        /// Resets to null rather than to any earlier override, so nested redirections do not stack.
        /// </summary>
        public void Dispose() => _directoryOverride = null;
    }
}
