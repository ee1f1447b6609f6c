using System.Diagnostics;

namespace HetznerBackup.Core.Updates;

/// <summary>
/// Starts a downloaded installer and leaves it running. Its arguments:
/// <c>[--silent --log PATH] [--restart-user USER] [--restart-agent] [--restart-ui]</c>.
/// </summary>
public static class InstallerLauncher
{
    /// <summary>Starts the installer without its window, logging to <paramref name="logPath"/>.</summary>
    public static void LaunchSilent(InstallerDownload installer, string logPath, RestartPlan plan) =>
        Launch(installer, ["--silent", "--log", logPath, .. PlanArguments(plan)]);

    /// <summary>Starts the installer with its window, for a person watching.</summary>
    public static void LaunchInteractive(InstallerDownload installer, RestartPlan plan) =>
        Launch(installer, PlanArguments(plan));

    private static IEnumerable<string> PlanArguments(RestartPlan plan)
    {
        if (plan.User is not null)
        {
            yield return "--restart-user";
            yield return plan.User;
        }

        if (plan.Agent)
        {
            yield return "--restart-agent";
        }

        if (plan.Ui)
        {
            yield return "--restart-ui";
        }
    }

    private static void Launch(InstallerDownload installer, IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(installer.Path) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var _ = Process.Start(start) ?? throw new InvalidOperationException("The installer did not start.");
    }
}
