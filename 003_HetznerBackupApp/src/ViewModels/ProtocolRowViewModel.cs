using CommunityToolkit.Mvvm.ComponentModel;
using HetznerBackup.Contracts.V1;

namespace HetznerBackup.App.ViewModels;

/// <summary>
/// One protocol probe outcome: the protocol's name, the helper's own sentence, and (when there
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
    /// Only Ok counts as usable, even when authentication was not verified.
    /// </summary>
    public bool IsUsable => Result.Outcome == ProbeOutcome.Ok;

    // A short visual group for the row's status.
    public string StatusKind => Result.Outcome switch
    {
        ProbeOutcome.Ok => "ok",
        ProbeOutcome.MaintenanceDisabled => "disabled",
        ProbeOutcome.TrustChanged => "danger",
        ProbeOutcome.Blocked or ProbeOutcome.UnknownHost => "blocked",
        _ => "failed",
    };

    /// <summary>
    /// Ok splits on AuthenticationVerified: a probe that reached the service without a verified
    /// login reads "Reachable", not "Available". Any outcome not listed, including ones added
    /// later, falls to "Error".
    /// </summary>
    public string StatusLabel => Result.Outcome switch
    {
        ProbeOutcome.Ok => Result.AuthenticationVerified ? "Available" : "Reachable",
        ProbeOutcome.AuthFailed => "Login rejected",
        ProbeOutcome.TrustChanged => "Host key changed",
        ProbeOutcome.MaintenanceDisabled => "Off on the box",
        ProbeOutcome.Blocked => "Blocked here",
        ProbeOutcome.NeedsPassword => "Needs a password",
        ProbeOutcome.UnknownHost => "Host not found",
        _ => "Error",
    };
}
