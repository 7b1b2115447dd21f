/*
 * Tests share-link parsing. ParseAny turns vless, vmess, trojan, ss and hy2 links into a profile,
 * and XrayConfigBuilder turns a profile into Xray JSON. The assertions read back profile fields or
 * nodes of the parsed JSON.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace VpnClient.Tests;

public class ProxyLinksTests
{
    /// <summary>
    /// A Reality VLESS link with flow, fingerprint, a percent-encoded spx path, and a
    /// percent-encoded fragment holding a flag emoji and a name.
    /// </summary>
    private const string RealityLink =
        "vless://0b5e4c3a-7d1f-4a2b-9c8e-1f2a3b4c5d6e@vpn.example.org:443?type=tcp&security=reality&sni=www.example.com&pbk=PUBKEYabc_-123&sid=6ba85179e30d4fc2&fp=chrome&flow=xtls-rprx-vision&spx=%2Fstart#%F0%9F%87%B3%F0%9F%87%B1%20Amsterdam";

    [Fact]
    public void AddConnection_RealityVlessLinkBuildsXrayOutbound()
    {
        var profile = ProxyLinks.ParseAny(RealityLink)!;
        // The fragment is percent-decoded into the name, and the flag is kept.
        Assert.Equal("🇳🇱 Amsterdam", profile.Name);
        Assert.True(profile.Supported);

        // Build takes the profile, a local port and two credentials. The first outbound must be
        // the vless server carrying the user id and flow from the link.
        var root = JsonNode.Parse(XrayConfigBuilder.Build(profile, 10808, "u", "p"))!;
        var outbound = root["outbounds"]![0]!;
        Assert.Equal("vless", (string?)outbound["protocol"]);
        var server = outbound["settings"]!["vnext"]![0]!;
        Assert.Equal("vpn.example.org", (string?)server["address"]);
        Assert.Equal(443, (int)server["port"]!);
        Assert.Equal("0b5e4c3a-7d1f-4a2b-9c8e-1f2a3b4c5d6e", (string?)server["users"]![0]!["id"]);
        Assert.Equal("xtls-rprx-vision", (string?)server["users"]![0]!["flow"]);
        var reality = outbound["streamSettings"]!["realitySettings"]!;
        Assert.Equal("www.example.com", (string?)reality["serverName"]);
        Assert.Equal("PUBKEYabc_-123", (string?)reality["publicKey"]);
        Assert.Equal("6ba85179e30d4fc2", (string?)reality["shortId"]);
        // spx is decoded from %2Fstart into "/start".
        Assert.Equal("/start", (string?)reality["spiderX"]);
    }
}

public class ShareLinkSchemesTests
{
    [Fact]
    public void ParseAny_ReadsEveryScheme()
    {
        // This JSON gives port as a string and aid as a number, and both must come out as integers
        // (8443 and 2).
        var vmessJson = """{"v":"2","ps":"Frankfurt","add":"vm.example.org","port":"8443","id":"11111111-2222-3333-4444-555555555555","aid":2,"scy":"aes-128-gcm","net":"ws","type":"none","host":"cdn.example.org","path":"/ws","tls":"tls","sni":"cdn.example.org","alpn":"h2,http/1.1","fp":"firefox"}""";
        var vmess = ProxyLinks.ParseAny("vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(vmessJson)))!;
        Assert.Equal(("vmess", "Frankfurt", "vm.example.org", 8443), (vmess.Protocol, vmess.Name, vmess.Host, vmess.Port));
        Assert.Equal(("11111111-2222-3333-4444-555555555555", 2, "aes-128-gcm"), (vmess.Uuid, vmess.AlterId, vmess.Method));
        Assert.Equal(("ws", "tls", "cdn.example.org", "/ws", "firefox"), (vmess.Transport, vmess.Security, vmess.HostHeader, vmess.Path, vmess.Fingerprint));
        Assert.True(vmess.Supported);

        // The scheme matches regardless of case, the bracketed IPv6 host loses its brackets, and
        // %40 decodes to '@'. With no security parameter, trojan defaults to tls.
        var trojan = ProxyLinks.ParseAny("TROJAN://s3cr%40t@[2001:db8::1]:443?type=grpc&serviceName=tun#Trojan")!;
        Assert.Equal(("trojan", "2001:db8::1", 443, "s3cr@t"), (trojan.Protocol, trojan.Host, trojan.Port, trojan.Password));
        Assert.Equal(("tls", "grpc", "tun"), (trojan.Security, trojan.Transport, trojan.ServiceName));

        // Two ss forms are tested. In one, standard base64 of method:password sits before the '@'
        // and the host is in clear. In the other, base64url covers method:password@host:port. In
        // both, the password may itself contain ':' or '@'.
        var ssUser = Convert.ToBase64String(Encoding.UTF8.GetBytes("chacha20-ietf-poly1305:pa:ss"));
        var ss = ProxyLinks.ParseAny($"ss://{ssUser}@ss.example.org:8388#SS")!;
        // ss gets security "none" and takes its name from the fragment.
        Assert.Equal(("ss", "chacha20-ietf-poly1305", "pa:ss", "none", "SS"), (ss.Protocol, ss.Method, ss.Password, ss.Security, ss.Name));
        var ssWhole = ProxyLinks.ParseAny("ss://" + TestData.Base64Url("aes-256-gcm:p@ss@ss2.example.org:8389") + "#Second")!;
        Assert.Equal(("aes-256-gcm", "p@ss", "ss2.example.org", 8389), (ssWhole.Method, ssWhole.Password, ssWhole.Host, ssWhole.Port));

        var hy2 = ProxyLinks.ParseAny("hy2://pass@hy.example.org:4443?sni=hy.example.org")!;
        // With no fragment, the name falls back to the host. hy2 with only sni is supported, but
        // not with salamander obfs and insecure=1.
        Assert.Equal(("hy2", "pass", "hysteria", "tls", "hy.example.org"), (hy2.Protocol, hy2.Password, hy2.Transport, hy2.Security, hy2.Name));
        Assert.True(hy2.Supported);
        Assert.False(ProxyLinks.ParseAny("hy2://pass@hy.example.org:4443?obfs=salamander&insecure=1")!.Supported);
    }

    [Fact]
    public void ParseAny_RefusesBadLinksAndJudgesSecurityOfTheLink()
    {
        const string uuid = "0b5e4c3a-7d1f-4a2b-9c8e-1f2a3b4c5d6e";
        var plain = ProxyLinks.ParseAny($"vless://{uuid}@host.example:443?type=ws");
        // Supported judges transport security and not just parsing. No security parameter gives
        // "none" and unsupported, and tls with allowInsecure=1 is also unsupported.
        Assert.Equal("none", plain!.Security);
        Assert.False(plain.Supported);
        Assert.False(ProxyLinks.ParseAny($"vless://{uuid}@host.example:443?type=tcp&security=tls&allowInsecure=1")!.Supported);

        // Each case gives null: port 0, port 70000, a missing user id, vmess that is not base64,
        // or an unknown scheme.
        Assert.Null(ProxyLinks.ParseAny($"vless://{uuid}@host.example:0?security=tls"));
        Assert.Null(ProxyLinks.ParseAny($"vless://{uuid}@host.example:70000?security=tls"));
        Assert.Null(ProxyLinks.ParseAny("vless://host.example:443"));
        Assert.Null(ProxyLinks.ParseAny("vmess://not-base64!"));
        Assert.Null(ProxyLinks.ParseAny("socks://user@host.example:1080"));
        // IsKnownScheme ignores case, accepts hy2 and rejects https.
        Assert.True(ProxyLinks.IsKnownScheme("Hy2://x@y:1"));
        Assert.False(ProxyLinks.IsKnownScheme("https://example.org"));
    }
}
