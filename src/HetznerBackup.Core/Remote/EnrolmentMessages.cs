using System.Text.Json.Serialization;

namespace HetznerBackup.Core.Remote;

/// <summary>The enrolment handshake's request body: the one-time token plus what the desktop records about the host.</summary>
public sealed record EnrolmentRequest(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("installId")] string InstallId,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("osVersion")] string OsVersion,
    [property: JsonPropertyName("agentVersion")] string AgentVersion);

/// <summary>The enrolment handshake's result: the agent identity and the one credential the agent will ever see.</summary>
public sealed record EnrolmentReply(
    [property: JsonPropertyName("agentId")] string AgentId,
    [property: JsonPropertyName("credential")] string Credential,
    [property: JsonPropertyName("customerName")] string CustomerName);
