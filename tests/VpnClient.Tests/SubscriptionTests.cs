/*
 * Tests import links, subscription download and parsing of subscription-userinfo. Download tests
 * serve fixed bodies from TestData.Loopback on a free local port, so they need no outside network.
 */
using System.Net.Http;
using System.Text;
using Xunit;

namespace VpnClient.Tests;

public class SubscriptionTests
{
    private const string Vless = "vless://0b5e4c3a-7d1f-4a2b-9c8e-1f2a3b4c5d6e@nl.example.org:443?type=tcp&security=reality&pbk=KEY&sid=ab#NL";

    [Fact]
    public void ImportLink_ReadsServerAndAmneziaWgAndRefusesPlainHttp()
    {
        // The payload travels as base64url in data. A vless payload takes its name from its
        // fragment, and an AmneziaWG config takes its name from the name parameter.
        var server = ImportLink.TryParse("velrovia://import?data=" + TestData.Base64Url(Vless), out _);
        Assert.Equal((ImportKind.Vless, "NL"), (server!.Kind, server.DisplayName));

        var awg = ImportLink.TryParse("velrovia://import?data=" + TestData.Base64Url(TestData.AwgConfig()) + "&name=Home", out _);
        Assert.Equal((ImportKind.AmneziaWg, "Home"), (awg!.Kind, awg.DisplayName));

        // A url parameter with plain http is refused, and the error text mentions https.
        Assert.Null(ImportLink.TryParse("velrovia://import?url=http://sub.example.org/s", out var error));
        Assert.Contains("https://", error);
    }

    [Fact]
    public async Task LoadFullAsync_ReadsBase64BodyAwgLinesAndUserInfo()
    {
        var expire = DateTimeOffset.UtcNow.AddDays(10).ToUnixTimeSeconds();
        var awgLine = "awg://" + TestData.Base64Url(TestData.AwgConfig()) + "#Office%20WG";
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{Vless}\nnot a link\ntrojan://pw@tr.example.org:443#TR\n{awgLine}\n"));
        string? agent = null;
        using var server = new TestData.Loopback(c =>
        {
            agent = c.Request.UserAgent;
            // The header sets traffic and an expiry ten days ahead, which must come back as
            // ExpireUnix and not expired.
            c.Response.Headers["subscription-userinfo"] = $"upload=1; download=2; total=1073741824; expire={expire}";
            c.Response.OutputStream.Write(Encoding.ASCII.GetBytes(body));
        });

        var sub = await SubscriptionService.LoadFullAsync(server.Url + "sub");
        Assert.Equal(["NL", "TR"], sub.Servers.Select(s => s.Name));
        Assert.Equal("Office WG", Assert.Single(sub.Awg).Name);
        Assert.Equal(expire, sub.Info!.ExpireUnix);
        Assert.False(sub.Info.Expired);
        // Each request must carry the app's User-Agent prefix.
        Assert.StartsWith("VelroVia-App/", agent);
    }

    [Fact]
    public async Task LoadFullAsync_ThrowsOnErrorStatus()
    {
        using var server = new TestData.Loopback(c => c.Response.StatusCode = 404);
        // A 404 must surface as HttpRequestException whose message names the status.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => SubscriptionService.LoadFullAsync(server.Url + "gone"));
        Assert.Contains("404", ex.Message);
    }

    [Fact]
    public void SubscriptionInfo_ExpiryTrafficAndTexts()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expired holds both for a past expiry and when upload plus download (600 + 400) reaches
        // the total of 1000.
        Assert.True(SubscriptionInfo.Parse($"upload=0; download=0; total=0; expire={now - 60}").Expired);
        Assert.True(SubscriptionInfo.Parse("upload=600; download=400; total=1000").Expired);

        // 0.5 GiB up plus 1 GiB down out of 10 GiB gives "1.5 из 10 ГБ". An expiry 100 seconds
        // short of three days still reads as three days left, not two.
        var live = SubscriptionInfo.Parse($"upload=536870912; download=1073741824; total=10737418240; expire={now + 3 * 86400 - 100}");
        Assert.False(live.Expired);
        Assert.Equal("осталось 3 дня", live.DaysText());
        Assert.Equal("1.5 из 10 ГБ", live.TrafficText());
        // A total of zero with no expiry gives empty texts for both days and traffic.
        Assert.Equal("", SubscriptionInfo.Parse("total=0").DaysText() + SubscriptionInfo.Parse("total=0").TrafficText());
    }
}
