/*
 * Checks for, downloads and launches application updates. CheckAsync tries each manifest URL in
 * order and hands the first acceptable JSON body to ParseLatest, which accepts only a newer
 * version whose https URL, host, path, installer file name and SHA-256 value pass strict checks.
 * DownloadAsync streams that installer into a temp folder as a .part file, enforces a size cap,
 * verifies the hash and only then renames it into place. StartInstall runs the installer silently
 * through cmd.exe and relaunches the current executable afterwards. All requests share one
 * HttpClient that does not follow redirects.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VpnClient;

public static class UpdateService
{
    /// <summary>
    /// Manifest sources, tried in this order; LatestUrl is a const, so using it before its
    /// declaration is valid here.
    /// </summary>
    public static readonly string[] LatestUrls = new[]
    {
        LatestUrl,
        "https://garvebex.store/app/latest.json",
    };

    public const string LatestUrl = "https://garvebex.vip/app/latest.json";

    /// <summary>
    /// 300 MiB cap, checked against the declared Content-Length and again against the bytes
    /// actually read.
    /// </summary>
    private const long MaxInstallerBytes = 300L * 1024 * 1024;

    /// <summary>
    /// Compared against the lowercased URL host in ParseLatest.
    /// </summary>
    private static readonly string[] AllowedHosts = { "garvebex.store", "garvebex.vip", "www.garvebex.vip", "www.garvebex.store" };

    /// <summary>
    /// Accepts names such as VelroVia-Setup-1.4.12.exe; each version part must be digits.
    /// </summary>
    private static readonly Regex InstallerName = new(@"^VelroVia-Setup-\d+\.\d+\.\d+\.exe$", RegexOptions.Compiled);
    private static readonly Regex Hex64 = new(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// With redirects off, a 3xx response is non-success: CheckAsync moves on to the next URL and
    /// DownloadAsync throws from EnsureSuccessStatusCode. The long timeout has to cover a whole
    /// installer download.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(15),
    };

    static UpdateService()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("VelroVia-Updater/1.0");
    }

    public static Version CurrentVersion
    {
        get
        {
            var v = typeof(UpdateService).Assembly.GetName().Version;
            return v == null ? new Version(0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public static UpdateInfo? ParseLatest(string json, Version current)
    {
        try
        {
            // Rejects empty input or input over 64K characters before any parsing.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024)
                return null;
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("windows", out var win))
                return null;

            // Missing or non-string properties yield an empty string, so the checks below fail and
            // return null instead of throwing.
            string S(string name)
                => win.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? ""
                    : "";

            var version = S("version");
            var url = S("url");
            var sha = S("sha256");
            var notes = S("notes");
            // Only a literal JSON true counts; the string "true" or the number 1 gives false.
            var mandatory = win.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;

            // Equal or older versions mean no update, e.g. manifest 1.2.3 with current 1.2.3
            // returns null.
            if (!Version.TryParse(version, out var latest) || latest <= current)
                return null;
            if (!Hex64.IsMatch(sha))
                return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                return null;
            // Also rejects URLs carrying user info, such as user:pass@host.
            if (!AllowedHosts.Contains(u.Host.ToLowerInvariant()) || !string.IsNullOrEmpty(u.UserInfo))
                return null;
            var name = Path.GetFileName(u.AbsolutePath);
            if (!InstallerName.IsMatch(name) || !u.AbsolutePath.StartsWith("/app/", StringComparison.Ordinal))
                return null;
            if (notes.Length > 600) notes = notes[..600];
            // The hash is stored lowercase to match the lowercase hex DownloadAsync computes.
            return new UpdateInfo(version, url, sha.ToLowerInvariant(), notes, mandatory);
        }
        catch { return null; }
    }

    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        foreach (var url in LatestUrls)
        {
            try
            {
                using var response = await Http.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                    continue;
                // A declared length over 64 KB skips this source; a missing length passes, and
                // ParseLatest's character limit applies instead.
                if (response.Content.Headers.ContentLength > 64 * 1024)
                    continue;
                var media = response.Content.Headers.ContentType?.MediaType;
                // A missing content type is accepted; only a declared non-JSON type is skipped.
                if (media != null && !media.Contains("json", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The first source that gets past these header checks decides the result, even
                // when ParseLatest returns null; later URLs are not tried.
                return ParseLatest(await response.Content.ReadAsStringAsync(ct), CurrentVersion);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates, while any other failure falls through to the next URL.
                throw;
            }
            catch
            {
            }
        }
        return null;
    }

    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        var dir = Path.Combine(Path.GetTempPath(), "VelroVia-update");
        Directory.CreateDirectory(dir);
        // The file name comes from the URL path, which ParseLatest restricted to the installer
        // name pattern.
        var target = Path.Combine(dir, Path.GetFileName(new Uri(info.Url).AbsolutePath));
        var part = target + ".part";
        // Clears leftovers from an earlier attempt; failures are ignored because FileMode.Create
        // and the overwriting Move replace them anyway.
        try { if (File.Exists(target)) File.Delete(target); if (File.Exists(part)) File.Delete(part); } catch { }
        using var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1L;
        // Early rejection based on the declared size; an unknown length (-1) passes and is caught
        // by the byte count below.
        if (total > MaxInstallerBytes) throw new InvalidOperationException("Файл обновления слишком большой");
        await using (var src = await response.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buf = new byte[80 * 1024];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                read += n;
                // This count enforces the cap even when the length is missing or understated.
                if (read > MaxInstallerBytes) throw new InvalidOperationException("Файл обновления слишком большой");
                // Progress is reported only when the total is known, e.g. 40 MiB of 80 MiB reports
                // 0.5.
                if (total > 0) progress?.Report((double)read / total);
            }
        }
        // Reopened after the write stream is disposed, so the hash covers all flushed data.
        await using (var f = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
            // Fixed-time comparison of the two lowercase hex strings, each 64 ASCII bytes.
            if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(hash), System.Text.Encoding.ASCII.GetBytes(info.Sha256)))
            {
                try { File.Delete(part); } catch { }
                throw new InvalidOperationException("Контрольная сумма не совпала: обновление не установлено");
            }
        }
        // Renamed only after the hash matches, so the target path never holds unverified bytes.
        File.Move(part, target, true);
        progress?.Report(1);
        return target;
    }

    public static void StartInstall(string installerPath)
    {
        var exe = Environment.ProcessPath ?? "";
        // The outer quotes wrap the whole cmd /c command. The installer runs silently, and after
        // it exits, start relaunches this executable; the empty "" is the window title start
        // expects. The & runs start whatever the installer's exit code.
        var args = $"/c \"\"{installerPath}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART & start \"\" \"{exe}\"\"";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
