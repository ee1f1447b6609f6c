namespace HetznerBackup.Core.Updates;

/// <summary>A downloaded installer failed a check and must not run.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);
