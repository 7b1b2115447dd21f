/*
 * Holds settings read from app-config.json in SingBoxRunner.DataDir, with JSON keys mapped by
 * attribute; properties absent from the file keep the defaults below.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VpnClient;

public sealed class AppConfig
{
    [JsonPropertyName("freeSubscriptionUrl")] public string FreeSubscriptionUrl { get; set; } = "";
    [JsonPropertyName("upgradeUrl")] public string UpgradeUrl { get; set; } = "";
    [JsonPropertyName("telegramProxies")] public List<TgProxyEntry> TelegramProxies { get; set; } = new();
    [JsonPropertyName("siteUrl")] public string SiteUrl { get; set; } = "https://vpn-site.example";
    [JsonPropertyName("cabinetUrl")] public string CabinetUrl { get; set; } = "";
    [JsonPropertyName("telegramUrl")] public string TelegramUrl { get; set; } = "https://t.me/example_vpn_channel";
    [JsonPropertyName("freeServers")] public List<string> FreeServers { get; set; } = new();
    [JsonPropertyName("freeSpeedLabel")] public string FreeSpeedLabel { get; set; } = "ограниченная скорость";

    public static AppConfig Load()
    {
        try
        {
            var p = Path.Combine(SingBoxRunner.DataDir, "app-config.json");
            if (File.Exists(p))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(p)) ?? new AppConfig();
        }
        catch { }
        return new AppConfig();
    }
}
