using System.Text;
using System.Text.Json;

namespace VpnClient;

/// <summary>
/// Ссылки серверов: vless://, vmess://, trojan://, ss://, hy2://. Разбор в ServerProfile,
/// нечитаемая ссылка даёт null.
/// </summary>
public static class ProxyLinks
{
    private static readonly string[] Schemes = ["vless://", "vmess://", "trojan://", "ss://", "hy2://"];

    public static bool IsKnownScheme(string line) =>
        Schemes.Any(s => line.StartsWith(s, StringComparison.OrdinalIgnoreCase));

    public static ServerProfile? ParseAny(string link)
    {
        try
        {
            link = link.Trim();
            var at = link.IndexOf("://", StringComparison.Ordinal);
            if (at <= 0) return null;
            return link[..at].ToLowerInvariant() switch
            {
                "vless" => SubscriptionService.ParseVless(link),
                "vmess" => ParseVmess(link),
                "trojan" => FromLink(link, "trojan", "tls"),
                "ss" => ParseSs(link),
                "hy2" => FromLink(link, "hy2", "tls") is { } hy2
                    ? hy2 with { Transport = "hysteria", Security = "tls" }
                    : null,
                _ => null
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Общая форма scheme://user@host:port?query#name. Ключи запроса — стандартные для
    /// ссылок-приглашений; user — UUID для vless, пароль для остальных.
    /// </summary>
    internal static ServerProfile? FromLink(string link, string protocol, string defaultSecurity)
    {
        link = link.Trim();
        var prefix = protocol + "://";
        if (!link.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = link[prefix.Length..];

        var name = "";
        var hash = rest.IndexOf('#');
        if (hash >= 0) { name = Uri.UnescapeDataString(rest[(hash + 1)..]).Trim(); rest = rest[..hash]; }
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mark = rest.IndexOf('?');
        if (mark >= 0)
        {
            foreach (var pair in rest[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0) query.TryAdd(pair[..eq], Uri.UnescapeDataString(pair[(eq + 1)..]));
            }
            rest = rest[..mark];
        }
        rest = rest.TrimEnd('/');

        var userEnd = rest.LastIndexOf('@');
        if (userEnd <= 0) return null;
        var user = Uri.UnescapeDataString(rest[..userEnd]);
        var hostPort = rest[(userEnd + 1)..];
        var colon = hostPort.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(hostPort[(colon + 1)..], out var port) || port is < 1 or > 65535) return null;
        var host = hostPort[..colon];
        if (host.StartsWith('[') && host.EndsWith(']')) host = host[1..^1];
        if (host.Length == 0 || user.Length == 0) return null;

        string Q(string key) => query.TryGetValue(key, out var v) ? v : "";
        var vless = protocol == "vless";
        return new ServerProfile(name.Length > 0 ? name : host, host, port, vless ? user : "",
            Q("flow"), Q("sni"), Q("pbk"), Q("sid"), Q("fp"))
        {
            Protocol = protocol,
            Password = vless ? "" : user,
            Transport = Q("type") is { Length: > 0 } type ? type : "tcp",
            Security = Q("security") is { Length: > 0 } security ? security : defaultSecurity,
            SpiderX = Q("spx"),
            Pqv = Q("pqv"),
            Path = Q("path"),
            HostHeader = Q("host"),
            Mode = Q("mode"),
            Extra = Q("extra"),
            ServiceName = Q("serviceName"),
            HeaderType = Q("headerType"),
            Seed = Q("seed"),
            Alpn = Q("alpn"),
            AllowInsecure = Q("allowInsecure") == "1" || Q("insecure") == "1",
            Obfs = Q("obfs"),
        };
    }

    /// <summary>vmess:// + base64 JSON (ps, add, port, id, aid, scy, net, type, host, path, tls, sni, alpn, fp).</summary>
    private static ServerProfile? ParseVmess(string link)
    {
        var json = DecodeBase64(link["vmess://".Length..]);
        if (json is null) return null;
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string J(string key) => root.TryGetProperty(key, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";

        var host = J("add").Trim('[', ']');
        if (host.Length == 0 || J("id").Length == 0 || !int.TryParse(J("port"), out var port) || port is < 1 or > 65535)
            return null;
        var transport = J("net") is { Length: > 0 } net ? net : "tcp";
        return new ServerProfile(J("ps") is { Length: > 0 } ps ? ps : host, host, port, J("id"), "", J("sni"), "", "", J("fp"))
        {
            Protocol = "vmess",
            AlterId = int.TryParse(J("aid"), out var aid) ? aid : 0,
            Method = J("scy"),
            Transport = transport,
            Security = J("tls") == "tls" ? "tls" : "none",
            HeaderType = J("type"),
            HostHeader = J("host"),
            Path = J("path"),
            // в JSON-форме vmess имя gRPC-сервиса передаётся в path
            ServiceName = transport == "grpc" ? J("path") : "",
            Alpn = J("alpn"),
        };
    }

    /// <summary>ss://base64(method:password)@host:port#name или ss://base64(method:password@host:port)#name.</summary>
    private static ServerProfile? ParseSs(string link)
    {
        var body = link["ss://".Length..];
        var hash = body.IndexOf('#');
        var main = hash >= 0 ? body[..hash] : body;
        if (!main.Contains('@'))
        {
            var decoded = DecodeBase64(main.TrimEnd('/'));
            if (decoded is null) return null;
            link = "ss://" + decoded + (hash >= 0 ? body[hash..] : "");
        }
        if (FromLink(link, "ss", "none") is not { } profile) return null;
        var credentials = DecodeBase64(profile.Password) ?? profile.Password;
        var colon = credentials.IndexOf(':');
        if (colon <= 0) return null;
        return profile with
        {
            Method = credentials[..colon],
            Password = credentials[(colon + 1)..],
            Security = "none",
            Transport = "tcp",
        };
    }

    /// <summary>base64 или base64url, с паддингом или без. Некорректный ввод даёт null.</summary>
    internal static string? DecodeBase64(string s)
    {
        try
        {
            s = string.Concat(s.Where(c => !char.IsWhiteSpace(c))).TrimEnd('=').Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(s));
        }
        catch { return null; }
    }
}
