/*
 * Chooses one of two job modes, Mirror or Versioned.
 */
namespace HetznerBackup.Core.Jobs;

public enum JobMode
{
    Mirror = 0,
    Versioned = 1,
}
