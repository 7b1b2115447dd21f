/*
 * Assembles a routing config as a JSON object tree and returns it as indented text, with no string
 * concatenation involved. Route rules are added in a fixed order: loopback processes, sniffing,
 * DNS hijack, private addresses, Max.exe, excluded domains and the geoip-ru rule set, then a
 * process rule that depends on the mode. The mode also decides the final route outbound and the
 * fallback DNS server. Without TUN, the TUN inbound is removed and only the local mixed proxy
 * remains.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace VpnClient;

// Строим конфиг sing-box ОБЪЕКТОМ, а не конкатенацией строк — так нельзя сломать JSON.
public static class ConfigBuilder
{
    /// <summary>
    /// In ExceptSelected mode the listed processes go direct and all other traffic goes to "proxy".
    /// In the other mode the listed processes go to "proxy" and everything else goes direct.
    /// </summary>
    public static string Build(int xraySocksPort, ExclusionList exclusions,
        TunnelMode mode, IEnumerable<string> customExe, string ruleSetDir,
        string user = "", string pass = "", int? mixedPort = null,
        string vpnDns = "1.1.1.1", string directDns = "77.88.8.8", bool useTun = true)
    {
        // With useTun false and no mixedPort the inbounds array would end up empty, so that
        // combination is rejected before anything is built.
        if (!useTun && mixedPort is null)
            throw new ArgumentException("Для работы без TUN требуется локальный прокси.");

        static JsonArray ToArray(IEnumerable<string> items)
        {
            var arr = new JsonArray();
            foreach (var i in items) arr.Add(i);
            return arr;
        }

        // Each name is trimmed, reduced to its file name and deduplicated ignoring case, and the
        // first spelling is kept. For example, " C:\Apps\Foo.exe " and "foo.exe" become one entry,
        // "Foo.exe".
        var exeSet = (exclusions.WindowsApps ?? [])
            .Select(a => a.Exe)
            .Concat(customExe ?? Enumerable.Empty<string>())
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => Path.GetFileName(e.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Домены напрямую: одно имя покрывает и корень, и поддомены (.ru и ru).
        var domains = (exclusions.DomainsDirect?.Suffix ?? [])
            .Select(s => s.TrimStart('.'))
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // These fixed rules always come before any rule built from user settings.
        var route = new JsonArray
        {
            // Петля: сам sing-box и Xray идут напрямую, а не через туннель.
            // Без этого правила трафик Xray уходит в наш же TUN и замыкается.
            new JsonObject
            {
                ["process_name"] = ToArray(new[] { "xray.exe", "sing-box.exe" }),
                ["outbound"] = "direct"
            },
            // Без sniff sing-box не видит домен — исключения по доменам не работают.
            new JsonObject { ["action"] = "sniff" },
            // DNS перехватываем, частные адреса — не в туннель.
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
            // Max.exe — всегда напрямую.
            new JsonObject { ["process_name"] = ToArray(new[] { "Max.exe" }), ["outbound"] = "direct" }
        };
        // The rule is added only when there are domains, so no rule with an empty domain_suffix
        // list is emitted.
        if (domains.Length > 0)
            route.Add(new JsonObject { ["domain_suffix"] = ToArray(domains), ["outbound"] = "direct" });

        // The "geoip-ru" tag must match the tag of the rule_set entry declared under route.
        route.Add(new JsonObject { ["rule_set"] = ToArray(new[] { "geoip-ru" }), ["outbound"] = "direct" });

        if (mode == TunnelMode.ExceptSelected)
        {
            if (exeSet.Length > 0)
                route.Add(new JsonObject { ["process_name"] = ToArray(exeSet), ["outbound"] = "direct" });
        }
        else if (exeSet.Length > 0) // OnlySelected
            route.Add(new JsonObject { ["process_name"] = ToArray(exeSet), ["outbound"] = "proxy" });

        // Backslashes are turned into forward slashes, so "C:\rules" becomes
        // "C:/rules/geoip-ru.srs" and the JSON string holds no escaped backslashes.
        var ruleSetPath = Path.Combine(ruleSetDir, "geoip-ru.srs").Replace('\\', '/');

        var cfg = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },

            // Два DNS-сервера: через туннель и напрямую.
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["tag"] = "remote", ["type"] = "https", ["server"] = vpnDns, ["detour"] = "proxy" },
                    new JsonObject { ["tag"] = "local", ["type"] = "udp", ["server"] = directDns }
                },
                ["rules"] = new JsonArray
                {
                    // Прямые домены резолвим обычным DNS: иначе ru-сайты идут DoH через VPN.
                    new JsonObject
                    {
                        // The user's domains come first, then the fixed suffixes. This Distinct is
                        // case-sensitive, unlike the one that built domains. For example,
                        // ["example.com"] becomes ["example.com","ru","su","xn--p1ai"].
                        ["domain_suffix"] = ToArray(domains.Concat(new[] { "ru", "su", "xn--p1ai" }).Distinct().ToArray()),
                        ["server"] = "local"
                    }
                },
                ["final"] = mode == TunnelMode.ExceptSelected ? "remote" : "local",
                ["strategy"] = "ipv4_only"
            },

            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // This TUN inbound is always built here and is cleared further down when
                    // useTun is false.
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = "VelroVia",
                    ["address"] = ToArray(new[] { "172.19.0.1/30" }),
                    ["auto_route"] = true,
                    ["strict_route"] = true,
                    ["stack"] = "mixed"
                }
            },

            ["outbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // Proxied traffic goes to a local SOCKS5 listener on xraySocksPort. An empty
                    // user or pass is written as an empty string, not left out.
                    ["type"] = "socks",
                    ["tag"] = "proxy",
                    ["version"] = "5",
                    ["server"] = "127.0.0.1",
                    ["server_port"] = xraySocksPort,
                    ["username"] = user,
                    ["password"] = pass
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }
            },

            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "local",
                ["rules"] = route,
                ["rule_set"] = new JsonArray
                {
                    new JsonObject
                    {
                        // This tag is the one the geoip-ru route rule refers to.
                        ["tag"] = "geoip-ru",
                        ["type"] = "local",
                        ["format"] = "binary",
                        ["path"] = ruleSetPath
                    }
                },
                ["final"] = mode == TunnelMode.ExceptSelected ? "proxy" : "direct"
            }
        };

        // The inbounds key was set just above, so the non-null cast holds. Clearing removes only
        // the TUN entry, because the mixed inbound is added afterwards.
        if (!useTun) ((JsonArray)cfg["inbounds"]!).Clear();

        // Локальный входящий прокси: браузер и терминал идут в туннель без прав администратора.
        if (mixedPort is { } mp)
        {
            ((JsonArray)cfg["inbounds"]!).Add(new JsonObject
            {
                ["type"] = "mixed",
                ["tag"] = "local-proxy",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = mp
            });
        }

        // The options object is given a reflection-based type resolver to use for serialization.
        return cfg.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        });
    }
}
