using System.Diagnostics;

namespace HetznerBackup.Core.Protocols;

/// <summary>
/// The outcome of testing one protocol/port.
/// </summary>
public sealed record ProbeResult
{
    /// <summary>
    /// Required, and its Rank is forwarded by this record's Rank property for sorting results.
    /// </summary>
    public required ProbeTarget Target { get; init; }

    public required ProbeOutcome Outcome { get; init; }

    /// <summary>
    /// Sentence-case, without engine jargon. This is what the UI shows verbatim.
    /// </summary>
    public required string Summary { get; init; }

    /// <summary>
    /// What the person should do about it. Empty when there is nothing to do.
    /// </summary>
    public required string Remediation { get; init; }

    /// <summary>
    /// Zero unless set; results built without From carry no timing.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// False when the target could only be reached over the network: credentials were never applied, so
    /// "credentials were never tested" is distinguishable from "credentials work".
    /// </summary>
    public bool AuthenticationVerified { get; init; } = true;

    /// <summary>Low-level detail for the log file. Never shown to the user by default.</summary>
    public string? Diagnostic { get; init; }

    /// <summary>
    /// The server's host key, recorded so it can be checked. Null on transports without one; absence is not an error.
    /// </summary>
    public string? HostKeyFingerprint { get; init; }

    /// <summary>
    /// Only Available counts; AuthenticationVerified is not consulted, so a reachable SMB target
    /// with untested credentials is still usable.
    /// </summary>
    public bool IsUsable => Outcome == ProbeOutcome.Available;

    /// <summary>
    /// Rank of this result's target.
    /// </summary>
    public int Rank => Target.Rank;

    public override string ToString() => $"{Target}: {Outcome} ({Summary})";

    /// <summary>
    /// Stopwatch is read, not stopped, so Duration is the elapsed time at the moment of this call;
    /// stop it first for an exact figure.
    /// </summary>
    internal static ProbeResult From(ProbeTarget target, ProbeOutcome outcome, Stopwatch stopwatch,
        string? diagnostic = null, bool authenticationVerified = true, string? hostKeyFingerprint = null)
    {
        // Summary and remediation always come from ProbeMessages, keeping UI text consistent for
        // the same target and outcome.
        var (summary, remediation) = ProbeMessages.Describe(target, outcome);

        return new ProbeResult
        {
            Target = target,
            Outcome = outcome,
            Summary = summary,
            Remediation = remediation,
            Duration = stopwatch.Elapsed,
            Diagnostic = diagnostic,
            AuthenticationVerified = authenticationVerified,
            HostKeyFingerprint = hostKeyFingerprint,
        };
    }
}
