using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace VpnClient.Tests;

// Ядра — заглушка stubs/core-standin.py на местах core/xray/xray.exe и core/sing-box/sing-box.exe.
public class ConnectTests
{
    private static readonly string[] Configs =
    [
        Path.Combine(SingBoxRunner.ProtectedDir, "xray-config.json"),
        Path.Combine(SingBoxRunner.ProtectedDir, "sing-box-config.json"),
    ];

    /// <summary>
    /// Bridge and mixed need two distinct free ports, so the loop retries until they differ.
    /// </summary>
    private static (string Xray, string SingBox, int Bridge, int Mixed) BuildConfigs()
    {
        var profile = ProxyLinks.ParseAny("vless://0b5e4c3a-7d1f-4a2b-9c8e-1f2a3b4c5d6e@vpn.example.org:443?security=reality&pbk=KEY#NL")!;
        var bridge = SingBoxRunner.FreePort();
        int mixed;
        do mixed = SingBoxRunner.FreePort(); while (mixed == bridge);
        var xray = XrayConfigBuilder.Build(profile, bridge, "user", "pass");
        var singBox = ConfigBuilder.Build(bridge, new ExclusionList(), TunnelMode.ExceptSelected, ["telegram.exe"],
            "rule-sets", "user", "pass", mixed, useTun: false);
        return (xray, singBox, bridge, mixed);
    }

    private static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void Connect_StartsBothCoresAndStopCleansUp()
    {
        var (xray, singBox, bridge, mixed) = BuildConfigs();
        using var runner = new SingBoxRunner();
        var lines = new List<string>();
        // The list is locked because the test reads it while the handler may still add lines.
        runner.LogLine += line => { lock (lines) lines.Add(line); };

        runner.Start(xray, singBox, bridge, mixed, useTun: false);
        Assert.True(runner.IsRunning);
        Assert.True(Accepts(bridge));
        Assert.True(Accepts(mixed));
        Assert.All(Configs, path => Assert.True(File.Exists(path)));
        // This waits up to 3 s for two log lines, then checks that one mentions the bridge port.
        SpinWait.SpinUntil(() => { lock (lines) return lines.Count >= 2; }, 3000);
        lock (lines) Assert.Contains(lines, l => l.Contains(bridge.ToString()));

        runner.Stop();
        Assert.False(runner.IsRunning);
        // Stop must release both ports and delete both config files.
        Assert.False(Accepts(bridge));
        Assert.False(Accepts(mixed));
        Assert.All(Configs, path => Assert.False(File.Exists(path)));
        // A second Stop must return quietly.
        runner.Stop();
    }

    [Fact]
    public void Connect_CoreEndedFromOutsideRaisesDiedOnce_RefusedConfigLeavesNothing()
    {
        var (xray, singBox, bridge, mixed) = BuildConfigs();
        using var runner = new SingBoxRunner();
        var died = new List<string>();
        runner.Died += message => { lock (died) died.Add(message); };
        runner.Start(xray, singBox, bridge, mixed, useTun: false);

        // The sing-box process is found through /proc, so this test needs Linux. Single fails if
        // more than one process matches.
        var core = Process.GetProcesses().Single(p =>
        {
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("sing-box-config.json"); }
            catch { return false; }
        });
        core.Kill();
        // Died must fire within 5 s of the core being killed from outside.
        Assert.True(SpinWait.SpinUntil(() => { lock (died) return died.Count > 0; }, 5000));
        Assert.False(runner.IsRunning);
        // Stop after the core died must not raise Died again.
        runner.Stop();
        lock (died) Assert.Single(died);

        // Start must reject a config without inbounds and leave no running core, open port or
        // config file behind.
        var ex = Assert.Throws<InvalidOperationException>(() => runner.Start("{\"inbounds\": []}", singBox, bridge, mixed, false));
        Assert.Contains("no inbounds", ex.Message);
        Assert.False(runner.IsRunning);
        Assert.False(Accepts(bridge));
        Assert.All(Configs, path => Assert.False(File.Exists(path)));
        lock (died) Assert.Single(died);
    }

    /// <summary>
    /// This builds a config on mixed port 2080 and returns only its route section.
    /// </summary>
    private static JsonNode Route(TunnelMode mode) =>
        JsonNode.Parse(ConfigBuilder.Build(1080, new ExclusionList(), mode, ["Game.exe"], "rs", mixedPort: 2080))!["route"]!;

    [Fact]
    public void ConfigBuilder_RoutesListedProgramsByMode()
    {
        var except = Route(TunnelMode.ExceptSelected);
        // The listed-program rule is expected to be the last rule.
        var rule = except["rules"]!.AsArray().Last()!;
        Assert.Equal("Game.exe", (string?)rule["process_name"]![0]);
        Assert.Equal(("direct", "proxy"), ((string?)rule["outbound"], (string?)except["final"]));

        var only = Route(TunnelMode.OnlySelected);
        Assert.Equal(("proxy", "direct"), ((string?)only["rules"]!.AsArray().Last()!["outbound"], (string?)only["final"]));

        // ExceptSelected with an empty program list must throw.
        Assert.Throws<ArgumentException>(() =>
            ConfigBuilder.Build(1080, new ExclusionList(), TunnelMode.ExceptSelected, [], "rs", useTun: false));
    }
}
