namespace HetznerBackup.Core.Rclone;

/// <summary>An rclone command failed; the message is rclone's own reason.</summary>
public sealed class RcloneException : Exception
{
    public RcloneException(string message)
        : base(message)
    {
    }
}
