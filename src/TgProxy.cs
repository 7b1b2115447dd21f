using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Media;

namespace VpnClient;

/// <summary>MTProto-прокси для Telegram: открывается в Telegram Desktop по ссылке tg://proxy.</summary>
public sealed class TgProxy : IServerItem, INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string Server { get; init; } = "";
    public int Port { get; init; }
    public string Link { get; init; } = "";

    public string Title => Name;
    public string Subtitle => $"{Server}:{Port}";
    public string Badge => "MTProto";
    public double CardOpacity => 1.0;
    public Visibility SubtitleVisibility => Visibility.Visible;
    public Visibility BadgeVisibility => Visibility.Visible;
    public Brush FlagBrush => CardArt.Flag(Name);
    public Brush AccentBrush => CardArt.Accent(Name);
    public string PingText => PingService.Text(Server, Port);
    public Brush PingBrush => PingService.BrushFor(Server, Port);
    /// <summary>
    /// Pings go straight to the proxy server itself.
    /// </summary>
    public (string Host, int Port)? PingEndpoint => (Server, Port);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Both ping properties are raised so bindings re-read the values from PingService.
    /// </summary>
    public void NotifyPing()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
    }
}

public static class TgProxyParser
{
    // Секрет MTProto: hex (в том числе с префиксом dd/ee) или base64url.
    private static readonly Regex Secret = new(@"^(?:[0-9a-fA-F]{32,}|[A-Za-z0-9_-]{22,}={0,2})$", RegexOptions.Compiled);
    /// <summary>
    /// Entries must be lowercase because the host is lowercased before the lookup.
    /// </summary>
    private static readonly string[] WebHosts = ["t.me", "telegram.me"];

    /// <summary>tg://proxy?server=…&amp;port=…&amp;secret=… или https://t.me/proxy?… Некорректная ссылка даёт null.</summary>
    public static TgProxy? Parse(string link, string name)
    {
        // Anything that is not an absolute URI after trimming is rejected.
        if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)) return null;
        var tg = uri.Scheme == "tg" && uri.Host.Equals("proxy", StringComparison.OrdinalIgnoreCase);
        var web = uri.Scheme == Uri.UriSchemeHttps && WebHosts.Contains(uri.Host.ToLowerInvariant())
                  && uri.AbsolutePath.Equals("/proxy", StringComparison.OrdinalIgnoreCase);
        if (!tg && !web) return null;

        var query = HttpUtility.ParseQueryString(uri.Query);
        var server = query["server"]?.Trim() ?? "";
        var secret = query["secret"]?.Trim() ?? "";
        // An empty or missing server gives Unknown and is rejected.
        if (Uri.CheckHostName(server) == UriHostNameType.Unknown) return null;
        // A missing port fails TryParse and is rejected along with out-of-range values.
        if (!int.TryParse(query["port"], out var port) || port is < 1 or > 65535) return null;
        if (!Secret.IsMatch(secret)) return null;
        return new TgProxy
        {
            Name = name,
            Server = server,
            Port = port,
            Link = $"tg://proxy?server={Uri.EscapeDataString(server)}&port={port}&secret={Uri.EscapeDataString(secret)}",
        };
    }
}
