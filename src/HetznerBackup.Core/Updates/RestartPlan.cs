namespace HetznerBackup.Core.Updates;

/// <summary>
/// What the installer starts again when it is done: the <see cref="User"/> whose programs were
/// stopped (null when none), and whether that user's agent and UI run again.
/// </summary>
public sealed class RestartPlan(string? user, bool agent, bool ui)
{
    public string? User { get; } = user;

    public bool Agent { get; } = agent;

    public bool Ui { get; } = ui;

    /// <summary>The plan that restarts what <see cref="AgentRegistry.StopActive"/> stopped.</summary>
    public static RestartPlan From(IEnumerable<AgentRegistration> stopped)
    {
        var userPrograms = stopped.Where(r => r.Kind != AgentKind.Service).ToList();
        return new RestartPlan(userPrograms.FirstOrDefault()?.User,
            userPrograms.Any(r => r.Kind == AgentKind.Agent), userPrograms.Any(r => r.Kind == AgentKind.Ui));
    }
}
