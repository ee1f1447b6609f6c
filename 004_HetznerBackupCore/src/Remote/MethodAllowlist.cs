namespace HetznerBackup.Core.Remote;

/// <summary>Which worker methods the management channel may call on this installation.</summary>
public sealed class MethodAllowlist
{
    /// <summary>Null means every method.</summary>
    private readonly IReadOnlySet<string>? _methods;

    private MethodAllowlist(IReadOnlySet<string>? methods)
    {
        _methods = methods;
    }

    /// <summary>Every method is allowed.</summary>
    public static MethodAllowlist FullAccess { get; } = new(null);

    /// <summary>Method names are matched case-sensitively, as <see cref="RemoteOptions.SlowMethods"/> are.</summary>
    public bool Allows(string method) => _methods is null || _methods.Contains(method);
}
