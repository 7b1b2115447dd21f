/*
 * Unit tests for login-code normalization, subscription URL checks, AmneziaWG config parsing,
 * tunnel-service filtering and title cleanup. Each test calls static helpers with inline input, so
 * the tests share no state and need no call order.
 */
using Xunit;

namespace VpnClient.Tests;

public class LoginAndProfilesTests
{
    [Fact]
    public void CodeLogin_AcceptsSixDigitsWithSeparatorsOnly()
    {
        // Surrounding spaces and a dash are dropped, so " 123-456 " gives "123456". Five digits, a
        // letter or seven digits all fail.
        Assert.True(CodeLogin.TryNormalize(" 123-456 ", out var code));
        Assert.Equal("123456", code);
        Assert.False(CodeLogin.TryNormalize("12345", out _));
        Assert.False(CodeLogin.TryNormalize("12a456", out _));
        Assert.False(CodeLogin.TryNormalize("1234567", out _));
    }

    [Fact]
    public void CodeLogin_SubscriptionUrlOnlyFromOwnHostAndPath()
    {
        // Only https with this exact host, the /account/subscription/ path and a token passes.
        // Plain http, another host, a query, user info or another path segment each give null.
        const string good = "https://garvebex.example/account/subscription/AbCdEf123456";
        Assert.Equal(good, CodeLogin.ValidateSubscriptionUrl(good));
        Assert.Null(CodeLogin.ValidateSubscriptionUrl("http://garvebex.example/account/subscription/AbCdEf123456"));
        Assert.Null(CodeLogin.ValidateSubscriptionUrl("https://evil.example/account/subscription/AbCdEf123456"));
        Assert.Null(CodeLogin.ValidateSubscriptionUrl(good + "?x=1"));
        Assert.Null(CodeLogin.ValidateSubscriptionUrl("https://user@garvebex.example/account/subscription/AbCdEf123456"));
        Assert.Null(CodeLogin.ValidateSubscriptionUrl("https://garvebex.example/account/other/AbCdEf123456"));
    }

    [Fact]
    public void AwgParser_GivesStableTunnelNameAndRefusesHooksAndBadKeys()
    {
        var profile = AwgParser.Parse(TestData.AwgConfig(), "Мой WG");
        Assert.NotNull(profile);
        Assert.Equal("Мой WG", profile.Name);
        Assert.Equal("awg.example.net:51820", profile.Endpoint);
        // The tunnel name is the prefix plus eight lowercase hex characters. Parsing the same
        // config under another display name gives the same name, so the name follows the config
        // and not the title.
        Assert.Matches("^garvebex-[0-9a-f]{8}$", profile.TunnelName);
        Assert.Equal(profile.TunnelName, AwgParser.Parse(TestData.AwgConfig(), "другое имя")!.TunnelName);

        // A PostUp line, or a PrivateKey that is not a full key, makes Parse return null.
        Assert.Null(AwgParser.Parse(TestData.AwgConfig("PostUp = calc.exe"), "x"));
        Assert.Null(AwgParser.Parse(TestData.AwgConfig().Replace("PrivateKey = " + TestData.Key, "PrivateKey = short="), "x"));
    }

    [Fact]
    public void AmneziaWgBackend_FindsOnlyOurTunnelServices()
    {
        const string sc = """
            SERVICE_NAME: AmneziaWGTunnel$garvebex-0a1b2c3d
            SERVICE_NAME: WireGuardTunnel$garvebex-deadbeef
            SERVICE_NAME: WireGuardTunnel$office
            SERVICE_NAME: AmneziaWGTunnel$garvebex-XYZ
            SERVICE_NAME: Dnscache
            """;
        // Only names ending in the prefix plus eight lowercase hex digits are kept, from either
        // tunnel service kind, in input order. "XYZ", a tunnel without the prefix and unrelated
        // services are dropped.
        Assert.Equal(["AmneziaWGTunnel$garvebex-0a1b2c3d", "WireGuardTunnel$garvebex-deadbeef"],
            AmneziaWgBackend.ParseTunnelServices(sc));
    }

    [Fact]
    public void TitleClean_DropsFlagEmoji()
    {
        // A leading flag and its space are removed. A title that is only a flag comes back
        // unchanged instead of empty.
        Assert.Equal("Amsterdam", TitleClean.Strip("🇳🇱 Amsterdam"));
        Assert.Equal("🇳🇱", TitleClean.Strip("🇳🇱"));
    }
}
