/*
 * Maps a probe outcome for one target to a pair of user-facing strings: a summary of what happened
 * and a remediation saying what to do next. Describe dispatches on the outcome. Outcomes whose
 * wording depends on the protocol or port go to private helpers, and the rest are literals inline.
 * ProbeResult.From calls Describe and stores the pair as Summary and Remediation. No state is
 * kept, so calls can come in any order.
 */
namespace HetznerBackup.Core.Protocols;

/// <summary>
/// Turns a classified outcome into something a person can act on.
/// </summary>
internal static class ProbeMessages
{
    /// <summary>
    /// Returns (Summary, Remediation). Remediation can be string.Empty, as in the plain Available
    /// case. Any outcome without its own arm, ProbeOutcome.Error among them, gets the generic
    /// fallback pair.
    /// </summary>
    public static (string Summary, string Remediation) Describe(ProbeTarget target, ProbeOutcome outcome)
    {
        return outcome switch
        {
            ProbeOutcome.Available => Available(target),

            ProbeOutcome.AuthenticationFailed => AuthenticationFailed(target),

            ProbeOutcome.HostKeyMismatch => ("The host presented a different SSH key than the one saved for this connection.",
                "No password was sent. Either the Storage Box was rebuilt and legitimately has a new key, or something is impersonating it. Confirm the fingerprint in the Hetzner Console before accepting the new key."),

            ProbeOutcome.DisabledOnStorageBox => DisabledOnStorageBox(target),

            ProbeOutcome.BlockedByNetwork => BlockedByNetwork(target),

            ProbeOutcome.CredentialsNotSupported => ("This protocol needs a password, and only an SSH key is configured.",
                $"SSH keys authenticate SFTP only. Add the Storage Box password if you want to use {target.Protocol}, or stay on SFTP — which is the better option anyway."),

            ProbeOutcome.HostNotFound => ("The hostname did not resolve.",
                "Check the Storage Box username: the host is <account>.your-storagebox.de. If the name is right, check this machine's DNS settings."),

            _ => ("The probe failed for an unexpected reason.",
                "Open Settings, copy the diagnostics, and retry. The detail is in the log."),
        };
    }

    private static (string, string) Available(ProbeTarget target)
    {
        // SMB is checked first so its wording separates reachability from a tested login, whatever
        // the port.
        if (target.Protocol == TransferProtocol.Smb)
        {
            return ("Reachable: the service answered an SMB negotiation.",
                "The credentials were not tested over SMB. It is frequently blocked and often unencrypted, so prefer SFTP or WebDAV unless you have a reason not to.");
        }

        if (target.Protocol == TransferProtocol.Ftps)
        {
            return ("Available: TLS was negotiated and the login succeeded.",
                "FTPS is the weakest of the options. Prefer SFTP or WebDAV if either one works.");
        }

        // Compares against SftpHighPort.Port (23) instead of a literal. SFTP on 22 falls through
        // to the plain message with an empty remediation, and so does WebDAV.
        if (target.Protocol == TransferProtocol.Sftp && target.Port == ProtocolCatalog.SftpHighPort.Port)
        {
            return ("Available: SSH support is enabled and the login succeeded.",
                "This is the fastest option on Hetzner's side.");
        }

        return ("Available: the login succeeded.", string.Empty);
    }

    private static (string, string) AuthenticationFailed(ProbeTarget target)
    {
        // The key hint is appended only for SFTP targets, since SupportsKeyAuthentication is true
        // only for Sftp. For WebDAV on 443 the remediation ends after the sub-account sentence.
        var keyNote = target.SupportsKeyAuthentication ? " If you are using an SSH key, confirm its public half is uploaded to this Storage Box." : string.Empty;

        return ("The service answered but rejected the credentials.",
            "Check the username and password in the Hetzner Console. A sub-account has its own password, separate from the main account's." + keyNote);
    }

    private static (string, string) DisabledOnStorageBox(ProbeTarget target)
    {
        // Classify turns a refused connection on port 21 or 22 into BlockedByNetwork and never
        // into this outcome. A caller can still pass it for such a target, so the text treats it
        // as unexpected instead of telling the user to switch something on.
        if (target.AlwaysEnabledOnStorageBox)
        {
            return ("The service did not answer.",
                $"Port {target.Port} cannot be switched off on a Storage Box, so this is " + "unexpected. Check the hostname first, then contact Hetzner support.");
        }

        // Only opt-in ports reach here. A WebDAV target on 443, for example, gets the "Turn on
        // WebDAV" text. Protocols without an arm get the generic enable instruction.
        return target.Protocol switch
        {
            TransferProtocol.Sftp => ("SSH support is switched off on the Storage Box.",
                "Turn on \"SSH support\" for this Storage Box in the Hetzner Console, then probe again. Port 22 already works without it; port 23 is just faster."),
            TransferProtocol.WebDav => ("WebDAV is switched off on the Storage Box.",
                "Turn on \"WebDAV\" for this Storage Box in the Hetzner Console, then probe again."),
            TransferProtocol.Smb => ("Samba/CIFS is switched off on the Storage Box.",
                "Turn on \"Samba/CIFS support\" in the Hetzner Console, then probe again. Note that SMB is unencrypted across the internet."),
            _ => ("The protocol is switched off on the Storage Box.",
                "Enable it for this Storage Box in the Hetzner Console, then probe again."),
        };
    }

    private static (string, string) BlockedByNetwork(ProbeTarget target)
    {
        switch (target.Protocol)
        {
            // This guarded case must stay above the plain Sftp case. The switch takes the first
            // match, so reordering would give port 23 the port-22 text.
            case TransferProtocol.Sftp when target.Port == ProtocolCatalog.SftpHighPort.Port:
                return ("Port 23 is not reachable from this network.",
                    "Corporate firewalls commonly block 22 and 23. Try SFTP on 22, and if that is blocked too, use WebDAV on 443 — 443 nearly always gets through.");

            // Every SFTP target not on port 23 lands here and is described as port 22, whatever
            // its actual port.
            case TransferProtocol.Sftp:
                return ("Port 22 is not reachable from this network.",
                    "Hetzner cannot switch port 22 off, so something between here and the Storage Box is dropping it — usually a corporate firewall. Use WebDAV on 443 instead.");

            // WebDAV is the one case whose summary also covers interception. Classify maps
            // AuthenticationException, which is a TLS failure, to BlockedByNetwork as well as
            // socket errors.
            case TransferProtocol.WebDav:
                return ("Port 443 is unreachable, or the TLS connection was intercepted.",
                    "A proxy or TLS-inspecting firewall is sitting in the path. Try a different network, or ask for <account>.your-storagebox.de to be excluded from inspection.");

            case TransferProtocol.Ftps:
                return ("Port 21 is not reachable from this network.",
                    "Hetzner cannot switch port 21 off, so your network is blocking it. Use SFTP on 22 or WebDAV on 443.");

            case TransferProtocol.Smb:
                return ("Port 445 is not reachable from this network.",
                    "Consumer ISPs block outbound 445 almost universally, and it is rarely worth fighting. Use SFTP or WebDAV instead.");

            // Protocols without their own case still show their real port through interpolation,
            // for example "Port 8080 is not reachable".
            default:
                return ($"Port {target.Port} is not reachable from this network.",
                    "Something on the local network is blocking it. Pick a different protocol.");
        }
    }
}
