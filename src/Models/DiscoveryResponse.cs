/*
 * Pairs one shared JSON options object with a positional reply record.
 */
using System.Text.Json;

namespace ClassroomStudentRunner.Models;

public static class ProtocolJson
{
    /// <summary>
    /// Reading ignores property-name case, and writing emits camelCase, so RelayUrl serializes as
    /// relayUrl.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

public sealed record DiscoveryResponseDto(
    string Type,
    string RelayUrl,
    string RelayWsUrl,
    int Port,
    int DiscoveryPort,
    string Host,
    string? Token = null);
