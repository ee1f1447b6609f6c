namespace HetznerBackup.Core.Updates;

/// <summary>
/// A running program of this product as it registered itself: its process, kind, user
/// (<c>DOMAIN\user</c>) and start time (UTC, to tell a reused process id apart).
/// </summary>
public sealed record AgentRegistration(int ProcessId, AgentKind Kind, string User, DateTime StartedAt);
