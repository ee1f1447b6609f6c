/*
 * Carries two lists of ManagedFolder values and a HasManifest flag.
 */
namespace HetznerBackup.Core.Jobs;

public sealed record ArchiveInventory(
  IReadOnlyList<ManagedFolder> Managed,
  IReadOnlyList<ManagedFolder> Unclaimed,
  bool HasManifest);
