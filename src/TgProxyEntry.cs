using System.Text.Json.Serialization;

namespace VpnClient;

/// <summary>
/// This stored pair uses the JSON keys "name" and "link".
/// </summary>
public sealed class TgProxyEntry
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("link")] public string Link { get; set; } = "";
}
