/*
 * Parses velrovia: import links into an ImportRequest without acting on them, and registers the
 * scheme for the current user. TryParse checks the length, scheme and host, then reads the query.
 * A "url" parameter takes priority over "data". A url must be an external https address. Data is
 * decoded from base64url to UTF-8 and classified as a proxy link through ProxyLinks or as an
 * AmneziaWG config through AwgParser. Any exception during parsing becomes a generic error and a
 * null result.
 */
using System.Text;

namespace VpnClient;

/// <summary>Разобранное приглашение, которое нужно подтвердить.</summary>
public sealed record ImportRequest(ImportKind Kind, string Payload, string DisplayName)
{
    /// <summary>
    /// Every kind other than Subscription and Vless maps to the AmneziaWG title.
    /// </summary>
    public string KindTitle => Kind switch
    {
        ImportKind.Subscription => "подписку",
        ImportKind.Vless => "сервер VLESS",
        _ => "профиль AmneziaWG"
    };
}

/// <summary>
/// Формат ссылки: velrovia://import?url=&lt;адрес подписки&gt;&amp;name=&lt;имя&gt;
///                velrovia://import?data=&lt;base64url&gt;&amp;name=&lt;имя&gt;
/// Данные передаются в base64url, чтобы не мешали слеши, ссылки и переносы.
/// </summary>
public static class ImportLink
{
    /// <summary>
    /// The same constant feeds the prefix check, the scheme comparison in TryParse and the registry
    /// key path.
    /// </summary>
    public const string Scheme = "velrovia";

    /// <summary>
    /// Limits the raw link before any Uri parsing.
    /// </summary>
    private const int MaxLink = 100_000;
    /// <summary>
    /// Limits the url parameter after query decoding.
    /// </summary>
    private const int MaxUrl = 2_048;
    /// <summary>
    /// Caps both the decoded byte count and the decoded text length.
    /// </summary>
    private const int MaxData = 65_536;

    /// <summary>
    /// This is only a cheap case-insensitive prefix test, so "VELROVIA:x" passes. Real validation
    /// happens in TryParse.
    /// </summary>
    public static bool LooksLikeImport(string? arg) =>
        arg is not null && arg.StartsWith($"{Scheme}:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Разбирает ссылку. При ошибке вернёт null и сообщение. Ничего не делает сам — только разбор.</summary>
    public static ImportRequest? TryParse(string? raw, out string error)
    {
        // Success paths leave error as an empty string.
        error = "";
        try
        {
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxLink)
            {
                error = "Ссылка пустая или слишком длинная";
                return null;
            }
            if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri) ||
                !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase) ||
                !uri.Host.Equals("import", StringComparison.OrdinalIgnoreCase))
            {
                error = "Неизвестная ссылка";
                return null;
            }

            // uri.Query is still percent-encoded; ParseQuery decodes the values.
            var q = ParseQuery(uri.Query);
            q.TryGetValue("name", out var rawName);
            // An empty sanitized name makes each branch fall back to a default name.
            var name = Sanitize(rawName);

            // Подписка: только https, без логина в адресе и не на локальный адрес.
            if (q.TryGetValue("url", out var payload))
            {
                if (payload.Length > MaxUrl ||
                    !Uri.TryCreate(payload, UriKind.Absolute, out var sub) ||
                    sub.Scheme != Uri.UriSchemeHttps ||
                    !string.IsNullOrEmpty(sub.UserInfo) ||
                    sub.Host.Length == 0 ||
                    sub.IsLoopback)
                {
                    error = "Адрес подписки должен быть https:// и без логина в адресе";
                    return null;
                }
                // AbsoluteUri stores the normalized form. The display name falls back to the host.
                return new ImportRequest(ImportKind.Subscription, sub.AbsoluteUri,
                    name.Length > 0 ? name : sub.Host);
            }

            // This branch is reached only when no "url" parameter is present.
            if (q.TryGetValue("data", out var data))
            {
                var text = DecodeBase64Url(data);
                // A null result covers bad base64, invalid UTF-8 and oversized byte counts. The
                // Length check here counts characters.
                if (text is null || text.Length == 0 || text.Length > MaxData)
                {
                    error = "Данные повреждены";
                    return null;
                }
                text = text.Trim();

                // Every scheme that ProxyLinks recognizes is stored as ImportKind.Vless. The
                // payload is the trimmed text, not the parsed object.
                if (ProxyLinks.IsKnownScheme(text))
                {
                    var p = ProxyLinks.ParseAny(text);
                    if (p is null) { error = "Некорректная ссылка сервера"; return null; }
                    return new ImportRequest(ImportKind.Vless, text, name.Length > 0 ? name : p.Name);
                }
                // AwgParser is called only to validate the config and supply a name. The raw text
                // is what gets stored.
                if (text.Contains("[Interface]", StringComparison.OrdinalIgnoreCase))
                {
                    var awg = AwgParser.Parse(text, name.Length > 0 ? name : "AmneziaWG");
                    if (awg is null) { error = "Некорректный конфиг AmneziaWG"; return null; }
                    return new ImportRequest(ImportKind.AmneziaWg, text, name.Length > 0 ? name : awg.Name);
                }
                error = "Поддерживаются ссылки серверов (vless, vmess, trojan, ss, hy2) и конфиги AmneziaWG";
                return null;
            }

            error = "В ссылке нет данных для добавления";
            return null;
        }
        catch
        {
            // Exceptions from Uri handling or the parsers all end up here.
            error = "Не удалось разобрать ссылку";
            return null;
        }
    }

    /// <summary>
    /// Pairs without '=' or with an empty key are skipped. '+' becomes a space before unescaping,
    /// so a literal plus must be sent as %2B. Keys are compared ignoring case and are not
    /// unescaped. For example, "?name=A&amp;NAME=B" gives name=A.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            if (i <= 0) continue;
            var key = pair[..i];
            if (d.ContainsKey(key)) continue; // первое вхождение побеждает, дубликаты игнорируем
            d[key] = Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
        }
        return d;
    }

    /// <summary>base64url без паддинга в обычный текст. Некорректный ввод даёт null.</summary>
    private static string? DecodeBase64Url(string s)
    {
        try
        {
            // This maps the base64url alphabet back to standard base64.
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            // Pads the string to a multiple of 4. A length of 6 gives (4-2)%4=2, so two '=' are
            // added. A length of 8 gives 0.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(s);
            if (bytes.Length > MaxData) return null;
            // With throwOnInvalid set to true, malformed UTF-8 throws and the method returns null
            // instead of producing replacement characters.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Имя из ссылки показывается пользователю; в нём не должно быть управляющих символов.</summary>
    private static string Sanitize(string? s)
    {
        // Control characters are dropped after trimming, and the result is cut to 40 characters.
        // For example, " Home\nServer " becomes "HomeServer".
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder();
        foreach (var ch in s.Trim())
            if (!char.IsControl(ch)) sb.Append(ch);
        var t = sb.ToString();
        return t.Length > 40 ? t[..40] : t;
    }

    /// <summary>
    /// Регистрация без повышения прав: только HKCU и только наш файл, без записи в HKLM.
    /// Путь к исполняемому файлу берём из ProcessPath.
    /// </summary>
    public static void Register()
    {
        // Writes HKCU\Software\Classes\velrovia with the "URL Protocol" marker, an icon and an
        // open command. Any failure is ignored.
        try
        {
            var exe = Environment.ProcessPath;
            // ProcessPath can be null, for example when no executable path is known; in that case
            // nothing is registered.
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:VelroVia");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // Quoting %1 passes the whole link to the new process as a single argument.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch { /* регистрация по ссылке — удобство, не обязательна */ }
    }
}
