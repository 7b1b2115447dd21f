using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VpnClient;

/// <summary>
/// Системный прокси Windows (WinINet, HKCU). Перед первым изменением сохраняет значения
/// пользователя в файл сессии; Restore возвращает их — в том числе после аварийного выхода.
/// </summary>
public sealed class SystemProxy
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private static readonly string[] Values = ["ProxyEnable", "ProxyServer", "ProxyOverride", "AutoConfigURL"];

    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);

    private readonly string _sessionPath;
    private TcpListener? _pacServer;

    public SystemProxy(string sessionPath) => _sessionPath = sessionPath;

    public void Apply(SystemProxyMode mode, int port, List<string> directDomains)
    {
        // Other modes touch neither the registry nor the session file.
        if (mode is not (SystemProxyMode.Set or SystemProxyMode.Pac)) return;
        // This stops any previous PAC listener, so reapplying never leaves an old port serving a
        // stale script.
        StopPac();
        // This must run before any registry write so the file holds the user's own values. It
        // keeps the first snapshot when Apply is called again.
        SaveSession();
        // Leading dots are stripped and blanks and duplicates are removed. For example,
        // ".example.ru" becomes "example.ru".
        var domains = directDomains.Select(d => d.Trim().TrimStart('.')).Where(d => d.Length > 0).Distinct().ToList();
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true))
        {
            if (mode == SystemProxyMode.Set)
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", $"127.0.0.1:{port}");
                // Each domain bypasses the proxy both bare and with subdomains, so "a.ru" gives
                // "a.ru;*.a.ru;<local>".
                key.SetValue("ProxyOverride", string.Join(';', domains.SelectMany(d => new[] { d, "*." + d }).Append("<local>")));
                key.DeleteValue("AutoConfigURL", false);
            }
            else
            {
                var pacPort = ServePac(PacScript(port, domains));
                // PAC mode only switches the manual proxy off. ProxyServer and ProxyOverride keep
                // their previous values.
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.SetValue("AutoConfigURL", $"http://127.0.0.1:{pacPort}/proxy.pac");
            }
        }
        Notify();
    }

    public void Restore()
    {
        StopPac();
        if (!File.Exists(_sessionPath)) return;
        // Values are stored as strings. A null value means it was absent before, so it is deleted.
        var saved = JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(_sessionPath)) ?? new();
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true))
        {
            foreach (var name in Values)
            {
                if (!saved.TryGetValue(name, out var value) || value is null) key.DeleteValue(name, false);
                else if (name == "ProxyEnable") key.SetValue(name, int.Parse(value), RegistryValueKind.DWord);
                else key.SetValue(name, value);
            }
        }
        Notify();
        // The file is deleted last. If restoring throws, the file stays and a later Restore can
        // try again.
        File.Delete(_sessionPath);
    }

    /// <summary>Без ручного прокси, без PAC и без автоопределения.</summary>
    public void Clear()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true))
        {
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            key.DeleteValue("AutoConfigURL", false);
            using var connections = key.CreateSubKey("Connections", true);
            // Байт 8 DefaultConnectionSettings — флаги подключения; 0x01 — напрямую,
            // без прокси, PAC (0x04) и автоопределения (0x08).
            if (connections.GetValue("DefaultConnectionSettings") is byte[] blob && blob.Length > 8)
            {
                blob[8] = 0x01;
                connections.SetValue("DefaultConnectionSettings", blob, RegistryValueKind.Binary);
            }
        }
        Notify();
    }

    /// <summary>PAC: прямые домены (и их поддомены) и простые локальные имена — DIRECT, остальное — в локальный прокси.</summary>
    public static string PacScript(int port, IEnumerable<string> directDomains) =>
        "function FindProxyForURL(url, host) {\n" +
        "  if (isPlainHostName(host)) return \"DIRECT\";\n" +
        $"  var direct = {JsonSerializer.Serialize(directDomains)};\n" +
        "  for (var i = 0; i < direct.length; i++)\n" +
        "    if (host === direct[i] || dnsDomainIs(host, \".\" + direct[i])) return \"DIRECT\";\n" +
        $"  return \"PROXY 127.0.0.1:{port}\";\n" +
        "}\n";

    /// <summary>
    /// Windows 10/11 не читают PAC по file://, поэтому скрипт отдаётся по http с loopback
    /// (TcpListener не требует резервирования URL, в отличие от HttpListener).
    /// </summary>
    private int ServePac(string script)
    {
        var body = Encoding.UTF8.GetBytes(script);
        var header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        // Port 0 lets the OS pick a free loopback port, which is read back below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener is kept so StopPac can stop it. Stopping makes AcceptTcpClientAsync throw,
        // which ends the accept loop.
        _pacServer = listener;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; } // слушатель остановлен
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            // Сначала дочитываем запрос: закрытие с непрочитанными данными обрывает ответ.
                            var stream = client.GetStream();
                            var buffer = new byte[4096];
                            var request = "";
                            // Reading stops at the end of the headers or when the client closes.
                            // Every request gets the same script, whatever its path.
                            while (!request.Contains("\r\n\r\n"))
                            {
                                var read = await stream.ReadAsync(buffer);
                                if (read == 0) break;
                                request += Encoding.ASCII.GetString(buffer, 0, read);
                            }
                            await stream.WriteAsync(header);
                            await stream.WriteAsync(body);
                        }
                        catch { }
                    }
                });
            }
        });
        // The port is known as soon as Start returns, before any client connects.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void StopPac()
    {
        _pacServer?.Stop();
        _pacServer = null;
    }

    private void SaveSession()
    {
        if (File.Exists(_sessionPath)) return; // значения пользователя уже сохранены
        var saved = new Dictionary<string, string?>();
        using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
            foreach (var name in Values) saved[name] = key?.GetValue(name)?.ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        File.WriteAllText(_sessionPath, JsonSerializer.Serialize(saved));
    }

    private static void Notify()
    {
        // This tells WinINet that settings changed and asks it to reload them. Without it, running
        // programs can keep the old proxy.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }
}
