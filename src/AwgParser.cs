using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VpnClient;

/// <summary>
/// Разборщик клиентских AmneziaWG-конфигов: параметры обфускации
/// Jc/Jmin/Jmax/S1-S4/H1-H4/I1-I5 передаются туннелю дословно, не
/// интерпретируются. Отсекает исполняемые хуки и чужие формы ключей.
/// </summary>
public static class AwgParser
{
    public const int MaxConfBytes = 64 * 1024;
    // Key = 43 base64-символа + '=' (32 байта): любая другая форма — отказ.
    private static readonly Regex Base64Key = new(@"^[A-Za-z0-9+/]{43}=$", RegexOptions.Compiled);
    private static readonly string[] Forbidden =
        ["preup", "postup", "predown", "postdown", "saveconfig"];

    public static AwgProfile? Parse(string conf, string fallbackName)
    {
        if (string.IsNullOrWhiteSpace(conf) || conf.Length > MaxConfBytes) return null;
        if (!conf.Contains("[Interface]", StringComparison.OrdinalIgnoreCase)
         || !conf.Contains("[Peer]", StringComparison.OrdinalIgnoreCase)) return null;

        string? privateKey = null, address = null, publicKey = null, endpoint = null;
        // Splitting on '\n' leaves any '\r' from CRLF files; the Trim below removes it.
        foreach (var raw in conf.Split('\n'))
        {
            var s = raw.Trim();
            if (s.Length == 0 || s[0] == '#' || s[0] == '[') continue;
            var eq = s.IndexOf('=');
            // Lines without '=' or with an empty key are ignored rather than rejected.
            if (eq <= 0) continue;
            // Split at the first '=' only, so base64 padding in the value stays intact.
            var key = s[..eq].Trim().ToLowerInvariant();
            var val = s[(eq + 1)..].Trim();
            // Исполняемые хуки, SaveConfig и NUL — отказ.
            if (Forbidden.Contains(key)) return null;
            if (val.Contains('\0')) return null;
            // A repeated key overwrites the earlier value, so the last one wins.
            switch (key)
            {
                case "privatekey": privateKey = val; break;
                case "address": address = val; break;
                case "publickey": publicKey = val; break;
                case "endpoint": endpoint = val; break;
            }
        }
        if (privateKey is null || address is null || publicKey is null
            || string.IsNullOrWhiteSpace(endpoint)) return null;
        if (!Base64Key.IsMatch(privateKey) || !Base64Key.IsMatch(publicKey)) return null;

        var name = string.IsNullOrWhiteSpace(fallbackName) ? "AmneziaWG" : fallbackName.Trim();
        if (name.Length > 60) name = name[..60];
        // Стабильное имя туннеля (имя службы и файла): известный префикс и
        // hex-сумма конфига — для безопасной очистки осиротевших служб по
        // выводу sc.exe query.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(conf)))[..8].ToLowerInvariant();
        return new AwgProfile
        {
            Name = name,
            Endpoint = endpoint!,
            RawConfig = conf,
            TunnelName = "garvebex-" + id,
        };
    }
}
