/*
 * Holds the tuning values for remote calls: timeouts per method, retry backoff with jitter,
 * heartbeat and idempotency intervals, a frame size cap and a method allowlist. Callers copy
 * Default with init or with-expressions to change single values.
 */
namespace HetznerBackup.Core.Remote;

public sealed record RemoteOptions
{
    public static RemoteOptions Default { get; } = new();
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan SlowCallTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public IReadOnlySet<string> SlowMethods { get; init; } = new HashSet<string>(StringComparer.Ordinal) { "Restore", "ProbeProtocols", "CreateConnection" };
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaximumBackoff { get; init; } = TimeSpan.FromSeconds(60);
    public double BackoffJitter { get; init; } = 0.2;
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan IdempotencyWindow { get; init; } = TimeSpan.FromMinutes(15);
    public int MaximumFrameBytes { get; init; } = 8 * 1024 * 1024;
    public MethodAllowlist Allowlist { get; init; } = MethodAllowlist.FullAccess;
    /// <summary>
    /// The lookup is ordinal, so it is case-sensitive.
    /// </summary>
    public TimeSpan TimeoutFor(string method) => SlowMethods.Contains(method) ? SlowCallTimeout : CallTimeout;
    /// <summary>
    /// Doubles from InitialBackoff and is capped at MaximumBackoff, then scaled by a random factor
    /// within ±BackoffJitter. For example, attempt 4 gives 8s, and with jitter 0.2 that becomes
    /// 6.4–9.6s. The result never drops below 0.1s.
    /// </summary>
    public TimeSpan BackoffFor(int attempt) { var exponent = Math.Min(attempt - 1, 16); var seconds = Math.Min(InitialBackoff.TotalSeconds * Math.Pow(2, exponent), MaximumBackoff.TotalSeconds); var jitter = 1 + ((Random.Shared.NextDouble() * 2) - 1) * BackoffJitter; return TimeSpan.FromSeconds(Math.Max(0.1, seconds * jitter)); }
}
