namespace HetznerBackup.Core.Scheduling;

public enum PowerEvent
{
    /// <summary>System standby entered.</summary>
    Suspending = 0,

    /// <summary>Woke from sleep.</summary>
    Resumed = 1,

    /// <summary>Clean shutdown.</summary>
    ShuttingDown = 2,
}
