namespace HetznerBackup.Core.Updates;

/// <summary>Which running component an update is about. The numeric values are persisted — never renumber or reorder.</summary>
public enum AgentKind
{
    Agent = 0,
    Ui = 1,
    /// <summary>
    /// Values are persisted, so new kinds get the next free number.
    /// </summary>
    Service = 2,
}
