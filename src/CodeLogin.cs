using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VpnClient;

/// Вход по одноразовому коду личного кабинета.
public static class CodeLogin
{
    private static readonly string[] Hosts = ["https://garvebex.example", "https://garvebex-mirror.example"];
    // только эти домены: ссылку на подписку принимаем лишь с нашего хоста.
    private static readonly string[] AllowedHosts = ["garvebex.example", "www.garvebex.example", "garvebex-mirror.example", "www.garvebex-mirror.example"];
    private static readonly Regex SubPath = new(@"^/account/subscription/[A-Za-z0-9_-]{10,128}$", RegexOptions.Compiled);
    // без авто-редиректа: если сервер редиректит, AllowAutoRedirect успел бы сходить на
    // чужой хост до нашей проверки host+path из ValidateSubscriptionUrl.
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };

    static CodeLogin() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("VelroVia-App/1.0");

    /// Формат кода — ровно 6 цифр; пробелы и дефисы допускаются как разделители.
    public static bool TryNormalize(string raw, out string code)
    {
        code = "";
        // Cap the raw input before filtering, so separators alone cannot make an input arbitrarily
        // long; "123 456" and "12-34-56" both fit.
        if (raw == null || raw.Length > 16) return false;
        // пробелы и дефисы пропускаем; любой другой нецифровой символ — отказ.
        string digits = new(raw.Where(c => c is >= '0' and <= '9').ToArray());
        // Only spaces and hyphens are stripped here, so rest equals digits only when every other
        // character is an ASCII digit; letters or non-ASCII digits make them differ.
        string rest = new(raw.Where(c => c != ' ' && c != '-').ToArray());
        if (digits.Length != 6 || rest != digits) return false;
        code = digits; return true;
    }

    /// Ссылку принимаем только такую: https, наш хост, /account/subscription/«token»,
    /// без учётных данных, запроса и фрагмента.
    public static string ValidateSubscriptionUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 300) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
        if (!AllowedHosts.Contains(uri.Host.ToLowerInvariant()) || !SubPath.IsMatch(uri.AbsolutePath)) return null;
        return uri.AbsoluteUri;
    }

    /// code-subscription: основной домен, при сбое сети или неподходящем ответе — следующий.
    public static async Task<(CodeResult Result, string SubUrl)> ExchangeAsync(string code, CancellationToken ct = default)
    {
        string payload = JsonSerializer.Serialize(new { code });
        foreach (string host in Hosts)
        {
            try
            {
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(host + "/account/api/code-subscription", content, ct);
                // 429, 401 and 503 end the loop at once: the mirror is not tried for these.
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) return (CodeResult.TooMany, null);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return (CodeResult.Invalid, null);
                if (resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) return (CodeResult.Unavailable, null);
                // A success without a JSON content type, or a body over 4096 characters, falls
                // through to the next host.
                if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
                {
                    string body = await resp.Content.ReadAsStringAsync(ct);
                    if (body.Length <= 4096)
                    {
                        // Malformed JSON or a non-string subscription_url throws here and is
                        // swallowed below, so the next host is tried.
                        using var doc = JsonDocument.Parse(body);
                        string sub = doc.RootElement.TryGetProperty("subscription_url", out var u) ? u.GetString() : null;
                        var ok = ValidateSubscriptionUrl(sub);
                        // Well-formed JSON with a missing or rejected link stops at this host
                        // instead of trying the mirror.
                        return ok != null ? (CodeResult.Ok, ok) : (CodeResult.Unavailable, null);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
        // Reached only when no host gave a decisive answer.
        return (CodeResult.Network, null);
    }
}
