using CommunityToolkit.Mvvm.ComponentModel;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.App.ViewModels;

/// <summary>
/// One protocol probe outcome: the protocol's name, the worker's own sentence, and (when there
/// is one) its remediation.
/// </summary>
public sealed partial class ProtocolRowViewModel : ViewModelBase
{
    public ProtocolRowViewModel(ProbeResultInfo result)
    {
        Result = result;
    }

    public ProbeResultInfo Result { get; }

    /// <summary>
    /// Generates IsSelected with change notification, which the checkbox template binds two-way.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string DisplayName => Result.DisplayName;
    public string Summary => Result.Summary;
    public string Remediation => Result.Remediation;
    /// <summary>
    /// Reads Length directly, so Remediation must never be null; an empty string means no
    /// remediation.
    /// </summary>
    public bool HasRemediation => Result.Remediation.Length > 0;
    /// <summary>
    /// Only Available counts as usable, even when authentication was not verified.
    /// </summary>
    public bool IsUsable => Result.Outcome == ProbeOutcome.Available;

    // A short visual group for the row's status.
    public string StatusKind => Result.Outcome switch
    {
        ProbeOutcome.Available => "ok",
        ProbeOutcome.DisabledOnStorageBox => "disabled",
        ProbeOutcome.HostKeyMismatch => "danger",
        ProbeOutcome.BlockedByNetwork or ProbeOutcome.HostNotFound => "blocked",
        _ => "failed",
    };

    /// <summary>
    /// Available splits on AuthenticationVerified: a probe that reached the service without a verified
    /// login reads "Reachable", not "Available". Any outcome not listed, including ones added
    /// later, falls to "Error".
    /// </summary>
    public string StatusLabel => Result.Outcome switch
    {
        ProbeOutcome.Available => Result.AuthenticationVerified ? "Available" : "Reachable",
        ProbeOutcome.AuthenticationFailed => "Login rejected",
        ProbeOutcome.HostKeyMismatch => "Host key changed",
        ProbeOutcome.DisabledOnStorageBox => "Off on the box",
        ProbeOutcome.BlockedByNetwork => "Blocked here",
        ProbeOutcome.CredentialsNotSupported => "Needs a password",
        ProbeOutcome.HostNotFound => "Host not found",
        _ => "Error",
    };
}
