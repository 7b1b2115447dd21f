/*
 * Fetches the external IP address by trying each endpoint in turn and returning the first reply
 * that parses as an IP address. Returns null if none succeeds.
 */
using System.Net;
using System.Net.Http;

namespace VpnClient;

/// <summary>
/// Внешний IP. Раскрывает адрес точке выхода — вызывать только по явному действию пользователя.
/// </summary>
public static class IpService
{
    private static readonly string[] Endpoints =
    {
        "https://api.ipify.org",
        "https://icanhazip.com"
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    public static async Task<string?> GetAsync(CancellationToken ct = default)
    {
        foreach (var ep in Endpoints)
        {
            try
            {
                var s = (await Http.GetStringAsync(ep, ct)).Trim();
                // Only short replies that parse as an address are accepted; anything else moves on
                // to the next endpoint.
                if (s.Length <= 45 && IPAddress.TryParse(s, out var ip)) return ip.ToString();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation stops the loop at once. Timeouts and other errors fall
                // through to the next endpoint.
                return null;
            }
            catch { /* следующая точка */ }
        }
        return null;
    }
}
