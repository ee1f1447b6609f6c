namespace HetznerBackup.Worker;

/// <summary>Where a Storage Box account is reached.</summary>
public static class StorageBoxHost
{
    public const string Variable = "HETZNERBACKUP_STORAGEBOX_HOST";

    /// <summary>The host the variable sets, else the account's own Hetzner host.</summary>
    public static string For(string username)
    {
        var configured = Environment.GetEnvironmentVariable(Variable);
        return string.IsNullOrWhiteSpace(configured) ? $"{username}.your-storagebox.de" : configured;
    }
}
