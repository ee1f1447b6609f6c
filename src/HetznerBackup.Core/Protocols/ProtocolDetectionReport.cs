namespace HetznerBackup.Core.Protocols;

/// <summary>Every protocol tried on a Storage Box, best first, and which one to use.</summary>
public sealed class ProtocolDetectionReport
{
    public ProtocolDetectionReport(IEnumerable<ProbeResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        var ordered = results.OrderBy(r => r.Rank).ToArray();
        Results = ordered;
        RecommendedIndex = Array.FindIndex(ordered, r => r.IsUsable);
    }

    /// <summary>Ordered by <see cref="ProbeResult.Rank"/>, most preferred first.</summary>
    public IReadOnlyList<ProbeResult> Results { get; }

    /// <summary>Index into <see cref="Results"/> of <see cref="Recommended"/>; -1 when nothing is usable.</summary>
    public int RecommendedIndex { get; }

    /// <summary>The most preferred usable result; null when none is usable.</summary>
    public ProbeResult? Recommended => RecommendedIndex >= 0 ? Results[RecommendedIndex] : null;

    /// <summary>One sentence summing the report up, for the top of the results.</summary>
    public string Headline
    {
        get
        {
            if (Recommended is { } best)
            {
                return $"{best.Target.DisplayName} works and is the best option here.";
            }

            if (Results.Count == 0)
            {
                return "No protocol was tried.";
            }

            if (Results.All(r => r.Outcome == ProbeOutcome.HostNotFound))
            {
                return "The Storage Box's host name did not resolve.";
            }

            if (Results.Any(r => r.Outcome == ProbeOutcome.AuthenticationFailed))
            {
                return "The Storage Box rejected these credentials.";
            }

            return "No protocol works from this network yet. Each row says what to do.";
        }
    }
}
