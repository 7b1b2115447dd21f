/*
 * Tests Telegram proxy link parsing, TCP ping of local ports and the system-proxy PAC script. The
 * ping test opens a real loopback listener. The PAC test runs the generated script with the node
 * executable, so node must be on PATH.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VpnClient.Tests;

public class ProxyAndPingTests
{
    private const string Secret = "ee6a33f6a4666c1b0e69bda9d04357d0355949572dc95331be916c82";

    [Fact]
    public void TgProxyParser_ReadsTgAndTmeLinks()
    {
        var tg = TgProxyParser.Parse($"tg://proxy?server=mt.example.org&port=443&secret={Secret}", "Прокси 1")!;
        Assert.Equal(("Прокси 1", "mt.example.org:443", ("mt.example.org", 443)), (tg.Title, tg.Subtitle, tg.PingEndpoint!.Value));
        Assert.Equal($"tg://proxy?server=mt.example.org&port=443&secret={Secret}", tg.Link);

        var web = TgProxyParser.Parse("https://t.me/proxy?server=1.2.3.4&port=8888&secret=7gAAAAAAAAAAAAAAAAAAAAA_-w", "Web")!;
        Assert.Equal("tg://proxy?server=1.2.3.4&port=8888&secret=7gAAAAAAAAAAAAAAAAAAAAA_-w", web.Link);
        Assert.Equal("1.2.3.4:8888", web.Subtitle);
    }

    [Fact]
    public void TgProxyParser_RefusesBadPortSecretOrServer()
    {
        // Each case gives null: port 70000 is above 65535, the secret contains spaces, the server
        // is missing, or the web host is not t.me.
        Assert.Null(TgProxyParser.Parse($"tg://proxy?server=mt.example.org&port=70000&secret={Secret}", "x"));
        Assert.Null(TgProxyParser.Parse("tg://proxy?server=mt.example.org&port=443&secret=not%20a%20secret", "x"));
        Assert.Null(TgProxyParser.Parse($"tg://proxy?port=443&secret={Secret}", "x"));
        Assert.Null(TgProxyParser.Parse($"https://evil.example/proxy?server=a.b&port=443&secret={Secret}", "x"));
    }

    [Fact]
    public async Task Ping_MeasuresOpenAndClosedPortsAndStopsOnCancel()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The test expects nothing to be listening on the port FreePort returns, so connecting
        // there fails.
        var closed = SingBoxRunner.FreePort();
        var up = new ServerProfile("up", "127.0.0.1", open, "id", "", "", "", "", "");
        var down = up with { Name = "down", Port = closed };
        var measured = new List<IServerItem>();

        // The lock guards the shared list in case the callback runs on several threads at once.
        await PingService.MeasureAllAsync([up, down], item => { lock (measured) measured.Add(item); }, CancellationToken.None);

        Assert.Equal(2, measured.Count);
        // Text reports the measurement for a host and port: milliseconds for the open port,
        // "unavailable" for the closed one, and an empty string for port 1, which was never
        // measured.
        Assert.Matches(@"^\d+ мс$", PingService.Text("127.0.0.1", open));
        Assert.Equal("недоступен", PingService.Text("127.0.0.1", closed));
        Assert.Equal("", PingService.Text("127.0.0.1", 1));
        // A token that is already cancelled must make MeasureAllAsync throw
        // OperationCanceledException or a subclass.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            PingService.MeasureAllAsync([up], _ => { }, new CancellationToken(true)));
    }

    [Fact]
    public void SystemProxy_PacSendsDirectDomainsAroundTheProxy()
    {
        var pac = SystemProxy.PacScript(2080, ["example.ru", "bank.test"]);
        // The PAC script calls the browser helpers isPlainHostName and dnsDomainIs. Minimal
        // versions are appended, then FindProxyForURL runs for five hosts.
        var script = pac + """
            function isPlainHostName(h) { return h.indexOf(".") < 0; }
            function dnsDomainIs(h, d) { return h.length >= d.length && h.substring(h.length - d.length) === d; }
            for (const h of ["example.ru", "www.example.ru", "notexample.ru", "intranet", "google.com"])
                console.log(h + "=" + FindProxyForURL("https://" + h + "/", h));
            """;
        var node = Process.Start(new ProcessStartInfo("node", ["-e", script]) { RedirectStandardOutput = true })!;
        var output = node.StandardOutput.ReadToEnd();
        node.WaitForExit();
        // A direct domain matches itself and its subdomains but not "notexample.ru". A plain
        // hostname goes direct. Everything else goes to the local proxy on port 2080.
        Assert.Equal(
            "example.ru=DIRECT\nwww.example.ru=DIRECT\nnotexample.ru=PROXY 127.0.0.1:2080\nintranet=DIRECT\ngoogle.com=PROXY 127.0.0.1:2080\n",
            output);
    }
}
