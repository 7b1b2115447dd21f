using System.Globalization;

namespace VpnClient;

/// <summary>Срок и трафик подписки из заголовка subscription-userinfo.</summary>
public sealed record SubscriptionInfo(long Upload, long Download, long Total, long ExpireUnix)
{
    /// <summary>
    /// An ExpireUnix of zero or less means the subscription has no expiry date.
    /// </summary>
    public bool HasExpire => ExpireUnix > 0;

    /// <summary>
    /// The subscription counts as expired when its expiry time has passed, or when a quota is set
    /// and used traffic reaches it. A zero expire or total never triggers either part.
    /// </summary>
    public bool Expired =>
        HasExpire && ExpireUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        || Total > 0 && Upload + Download >= Total;

    /// <summary>upload=…; download=…; total=…; expire=&lt;unix-секунды&gt;</summary>
    public static SubscriptionInfo Parse(string header)
    {
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            if (eq > 0 && long.TryParse(part[(eq + 1)..].Trim(), out var value)) values[part[..eq].Trim()] = value;
        }
        // Missing or non-numeric keys read as 0, which the properties treat as no limit.
        long V(string key) => values.TryGetValue(key, out var v) ? v : 0;
        return new SubscriptionInfo(V("upload"), V("download"), V("total"), V("expire"));
    }

    public string DaysText()
    {
        if (!HasExpire) return "";
        var left = ExpireUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (left <= 0) return "подписка закончилась";
        // Partial days round up. For example, 90000 seconds left gives (90000 + 86399) / 86400 = 2
        // days.
        var days = (left + 86399) / 86400;
        // These are the Russian plural forms: 1 and 21 take "день", 2–4 and 22 take "дня", and
        // 11–14 and 5–20 take "дней".
        var word = (days % 10, days % 100) switch
        {
            (1, not 11) => "день",
            (>= 2 and <= 4, not (>= 12 and <= 14)) => "дня",
            _ => "дней"
        };
        return $"осталось {days} {word}";
    }

    public string TrafficText() => Total <= 0 ? "" : $"{Gb(Upload + Download)} из {Gb(Total)} ГБ";

    /// <summary>
    /// The divisor is 2^30 bytes. The invariant culture keeps a dot separator, so 1610612736 bytes
    /// gives "1.5".
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.##", CultureInfo.InvariantCulture);
}
