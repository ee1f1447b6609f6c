namespace HetznerBackup.Core.Remote;

/// <summary>The management server compiled into this build.</summary>
public static class ManagementChannel
{
    /// <summary>Null: this build has none compiled in, so only an address in the agent file is used.</summary>
    public static string? ServerUrl => null;
}
