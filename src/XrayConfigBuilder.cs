using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace VpnClient;

public static class XrayConfigBuilder
{
    /// <summary>
    /// Authentication is enabled only when pass is non-empty; an authUser without a pass yields an
    /// inbound with no accounts.
    /// </summary>
    public static string Build(ServerProfile server, int socksPort, string authUser = "", string pass = "")
    {
        // UDP is always on in the inbound and sniffing is off, with log level warning.
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["port"] = socksPort,
                ["protocol"] = "socks",
                ["settings"] = pass.Length != 0
                    ? new JsonObject
                    {
                        ["udp"] = true,
                        ["auth"] = "password",
                        ["accounts"] = new JsonArray(new JsonObject { ["user"] = authUser, ["pass"] = pass }),
                    }
                    : new JsonObject { ["udp"] = true },
                ["sniffing"] = new JsonObject { ["enabled"] = false },
            }),
            ["outbounds"] = new JsonArray(BuildOutbound(server)),
        };
        // Serialises the tree as indented JSON text.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() });
    }

    private static JsonObject BuildOutbound(ServerProfile s)
    {
        var ob = new JsonObject { ["tag"] = "proxy" };
        switch (s.Protocol)
        {
            // An empty Method falls back to "auto" security for the vmess user.
            case "vmess":
                ob["protocol"] = "vmess";
                ob["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(new JsonObject
                    {
                        ["address"] = s.Host,
                        ["port"] = s.Port,
                        ["users"] = new JsonArray(new JsonObject
                        {
                            ["id"] = s.Uuid,
                            ["alterId"] = s.AlterId,
                            ["security"] = string.IsNullOrEmpty(s.Method) ? "auto" : s.Method,
                        }),
                    }),
                };
                break;
            case "trojan":
                ob["protocol"] = "trojan";
                ob["settings"] = new JsonObject
                {
                    ["servers"] = new JsonArray(new JsonObject
                    {
                        ["address"] = s.Host,
                        ["port"] = s.Port,
                        ["password"] = s.Password,
                    }),
                };
                break;
            // The short "ss" key maps to the full protocol name shadowsocks.
            case "ss":
                ob["protocol"] = "shadowsocks";
                ob["settings"] = new JsonObject
                {
                    ["servers"] = new JsonArray(new JsonObject
                    {
                        ["address"] = s.Host,
                        ["port"] = s.Port,
                        ["method"] = s.Method,
                        ["password"] = s.Password,
                    }),
                };
                break;
            // Only address and port go here; the password reaches the config through
            // hysteriaSettings, which BuildStream adds only when the profile's Transport is
            // hysteria, and BuildStream also forces tls for hy2.
            case "hy2":
                ob["protocol"] = "hysteria";
                ob["settings"] = new JsonObject
                {
                    ["version"] = 2,
                    ["address"] = s.Host,
                    ["port"] = s.Port,
                };
                break;
            // Handles "vless" and any other unrecognised protocol string.
            default:
                var user = new JsonObject { ["id"] = s.Uuid, ["encryption"] = "none" };
                // The flow key is written only when Flow is set.
                if (!string.IsNullOrEmpty(s.Flow))
                    user["flow"] = s.Flow;
                ob["protocol"] = "vless";
                ob["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(new JsonObject
                    {
                        ["address"] = s.Host,
                        ["port"] = s.Port,
                        ["users"] = new JsonArray(user),
                    }),
                };
                break;
        }
        // Every protocol branch gets a streamSettings block.
        ob["streamSettings"] = BuildStream(s);
        return ob;
    }

    /// <summary>
    /// Splits a comma list, trimming parts and dropping empty ones: "h2, http/1.1," becomes
    /// ["h2","http/1.1"].
    /// </summary>
    private static JsonArray AlpnArray(string alpn)
    {
        var arr = new JsonArray();
        foreach (var part in alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            arr.Add(part);
        return arr;
    }

    private static JsonObject BuildStream(ServerProfile s)
    {
        // Maps aliases to one name each, e.g. "RAW" becomes tcp and "h2" becomes http; other
        // values such as "WS" pass through lowercased as "ws".
        var transport = s.Transport.ToLowerInvariant() switch
        {
            "raw" or "tcp" => "tcp",
            "kcp" or "mkcp" => "kcp",
            "http" or "h2" => "http",
            "hysteria" => "hysteria",
            var other => other,
        };
        // Empty security becomes "none", but hy2 always uses tls whatever the profile says.
        var security = string.IsNullOrEmpty(s.Security) ? "none" : s.Security.ToLowerInvariant();
        if (s.Protocol == "hy2")
            security = "tls";

        var stream = new JsonObject
        {
            ["network"] = transport,
            ["security"] = security,
        };

        // The fingerprint defaults to chrome, and mldsa65Verify is written only when Pqv is set.
        if (security == "reality")
        {
            var reality = new JsonObject
            {
                ["serverName"] = s.Sni,
                ["fingerprint"] = string.IsNullOrEmpty(s.Fingerprint) ? "chrome" : s.Fingerprint,
                ["publicKey"] = s.PublicKey,
                ["shortId"] = s.ShortId,
                ["spiderX"] = s.SpiderX,
            };
            if (!string.IsNullOrEmpty(s.Pqv))
                reality["mldsa65Verify"] = s.Pqv;
            stream["realitySettings"] = reality;
        }
        else if (security == "tls")
        {
            // serverName falls back from Sni to HostHeader to Host; with Sni empty and HostHeader
            // set, HostHeader is used.
            var tls = new JsonObject
            {
                ["serverName"] = string.IsNullOrEmpty(s.Sni)
                    ? (string.IsNullOrEmpty(s.HostHeader) ? s.Host : s.HostHeader)
                    : s.Sni,
                ["fingerprint"] = string.IsNullOrEmpty(s.Fingerprint) ? "chrome" : s.Fingerprint,
            };
            // ALPN is added only when the profile has one.
            if (!string.IsNullOrEmpty(s.Alpn))
                tls["alpn"] = AlpnArray(s.Alpn);
            stream["tlsSettings"] = tls;
        }

        // Switches on the normalised transport name; tcp and unrecognised names get no settings
        // block.
        switch (transport)
        {
            case "ws":
                // An empty Path defaults to "/"; a Host header is added only when HostHeader is
                // set.
                var wsOb = new JsonObject { ["path"] = string.IsNullOrEmpty(s.Path) ? "/" : s.Path };
                if (!string.IsNullOrEmpty(s.HostHeader))
                    wsOb["headers"] = new JsonObject { ["Host"] = s.HostHeader };
                stream["wsSettings"] = wsOb;
                break;
            case "grpc":
                // ServiceName is passed through unchanged, even when empty.
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = s.ServiceName };
                break;
            case "httpupgrade":
                var hu = new JsonObject { ["path"] = string.IsNullOrEmpty(s.Path) ? "/" : s.Path };
                if (!string.IsNullOrEmpty(s.HostHeader))
                    hu["host"] = s.HostHeader;
                stream["httpupgradeSettings"] = hu;
                break;
            case "xhttp":
                // Only fields that are set are written, so an empty profile yields an empty
                // xhttpSettings object.
                var xh = new JsonObject();
                if (!string.IsNullOrEmpty(s.Path))
                    xh["path"] = s.Path;
                if (!string.IsNullOrEmpty(s.HostHeader))
                    xh["host"] = s.HostHeader;
                if (!string.IsNullOrEmpty(s.Mode))
                    xh["mode"] = s.Mode;
                if (!string.IsNullOrEmpty(s.Extra))
                {
                    try
                    {
                        // Extra is kept only if it parses to a JSON object; invalid JSON, arrays
                        // and scalars are silently dropped.
                        if (JsonNode.Parse(s.Extra) is JsonObject extra)
                            xh["extra"] = extra;
                    }
                    catch { }
                }
                stream["xhttpSettings"] = xh;
                break;
            case "kcp":
                var kcp = new JsonObject();
                // Seed and header type are each optional and written only when set.
                if (!string.IsNullOrEmpty(s.Seed))
                    kcp["seed"] = s.Seed;
                if (!string.IsNullOrEmpty(s.HeaderType))
                    kcp["header"] = new JsonObject { ["type"] = s.HeaderType };
                stream["kcpSettings"] = kcp;
                break;
            case "http":
                var http = new JsonObject { ["path"] = string.IsNullOrEmpty(s.Path) ? "/" : s.Path };
                if (!string.IsNullOrEmpty(s.HostHeader))
                    http["host"] = new JsonArray(s.HostHeader);
                stream["httpSettings"] = http;
                break;
            case "hysteria":
                // The profile's Password is used as the hysteria auth value.
                stream["hysteriaSettings"] = new JsonObject
                {
                    ["version"] = 2,
                    ["auth"] = s.Password,
                };
                break;
        }

        return stream;
    }
}
