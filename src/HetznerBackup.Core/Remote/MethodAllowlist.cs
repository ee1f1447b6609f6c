namespace HetznerBackup.Core.Remote;

/// <summary>Which worker methods the management channel may call on this installation.</summary>
public sealed class MethodAllowlist
{
    private MethodAllowlist()
    {
    }

    /// <summary>Every method is allowed.</summary>
    public static MethodAllowlist FullAccess { get; } = new();
}
