namespace HetznerBackup.Core.Jobs;

/// <summary>What a new job leaves out unless the person changes it.</summary>
public static class ExclusionDefaults
{
    /// <summary>
    /// rclone filter patterns for operating-system clutter, lock and temporary files: worthless in a
    /// restore, and often locked or gone by the time they would be copied. A pattern without a
    /// leading slash matches at any depth.
    /// </summary>
    public static IReadOnlyList<string> Patterns { get; } =
    [
        ".DS_Store",
        "._*",
        ".Spotlight-V100/**",
        ".fseventsd/**",
        ".Trashes/**",
        ".Trash-*/**",
        "Thumbs.db",
        "desktop.ini",
        "$RECYCLE.BIN/**",
        "System Volume Information/**",
        "~$*",
        ".~lock.*#",
        "*.tmp",
    ];
}
