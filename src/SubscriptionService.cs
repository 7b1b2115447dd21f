using System.IO;
using System.Net.Http;
using System.Text;

namespace VpnClient;

/// <summary>
/// Подписки: список ссылок серверов (строками или одним base64-блоком), строки awg://
/// и срок/трафик из заголовка subscription-userinfo.
/// </summary>
public static class SubscriptionService
{
    private const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// One client is shared by every load, and each request times out after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static SubscriptionService() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("VelroVia-App/1.0");

    public sealed class SubscriptionContent
    {
        public List<ServerProfile> Servers { get; } = new();
        public List<AwgProfile> Awg { get; } = new();
        public SubscriptionInfo? Info { get; init; }
    }

    public static ServerProfile? ParseVless(string link) => ProxyLinks.FromLink(link, "vless", "none");

    public static string NormalizeSource(string source) => (source ?? "").Trim();

    public static bool IsAwgLine(string line) =>
        line.TrimStart().StartsWith("awg://", StringComparison.OrdinalIgnoreCase);

    /// <summary>awg://&lt;base64url конфига AmneziaWG&gt;[#имя]</summary>
    public static AwgProfile? ParseAwgLine(string line)
    {
        if (!IsAwgLine(line)) return null;
        var body = line.Trim()["awg://".Length..];
        var hash = body.IndexOf('#');
        // The name after '#' is percent-decoded. Without a '#', the name is empty.
        var name = hash >= 0 ? Uri.UnescapeDataString(body[(hash + 1)..]) : "";
        var conf = ProxyLinks.DecodeBase64(hash >= 0 ? body[..hash] : body);
        return conf is null ? null : AwgParser.Parse(conf, name);
    }

    public static async Task<SubscriptionContent> LoadFullAsync(string url)
    {
        // Only the headers are read here, so the size checks below run before the body is
        // buffered.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"сервер ответил {(int)response.StatusCode}");
        // Content-Length can be missing, so the read loop below enforces the same 2 MiB cap on the
        // bytes actually received.
        if (response.Content.Headers.ContentLength > MaxBytes)
            throw new InvalidOperationException("Подписка слишком большая");
        var bytes = new MemoryStream();
        await using (var stream = await response.Content.ReadAsStreamAsync())
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
            {
                bytes.Write(buffer, 0, n);
                // The check runs after every write, so at most one buffer past the cap is read
                // before this throws.
                if (bytes.Length > MaxBytes) throw new InvalidOperationException("Подписка слишком большая");
            }
        }
        var body = Encoding.UTF8.GetString(bytes.ToArray()).Trim();
        // A body with no "://" anywhere is treated as one base64 block. If it does not decode, the
        // raw text is kept.
        if (!body.Contains("://", StringComparison.Ordinal)) body = ProxyLinks.DecodeBase64(body) ?? body;

        var content = new SubscriptionContent
        {
            Info = response.Headers.TryGetValues("subscription-userinfo", out var values)
                ? SubscriptionInfo.Parse(string.Join(";", values))
                : null
        };
        foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (ProxyLinks.ParseAny(line) is { } server) content.Servers.Add(server);
            else if (ParseAwgLine(line) is { } awg) content.Awg.Add(awg);
        }
        return content;
    }
}
