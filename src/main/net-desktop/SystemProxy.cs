using System.IO;
using System.Runtime.InteropServices;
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

    public SystemProxy(string sessionPath) => _sessionPath = sessionPath;

    private string PacPath => Path.Combine(Path.GetDirectoryName(_sessionPath)!, "proxy.pac");

    public void Apply(SystemProxyMode mode, int port, List<string> directDomains)
    {
        if (mode is not (SystemProxyMode.Set or SystemProxyMode.Pac)) return;
        SaveSession();
        var domains = directDomains.Select(d => d.Trim().TrimStart('.')).Where(d => d.Length > 0).Distinct().ToList();
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true))
        {
            if (mode == SystemProxyMode.Set)
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", $"127.0.0.1:{port}");
                key.SetValue("ProxyOverride", string.Join(';', domains.SelectMany(d => new[] { d, "*." + d }).Append("<local>")));
                key.DeleteValue("AutoConfigURL", false);
            }
            else
            {
                File.WriteAllText(PacPath, PacScript(port, domains));
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.SetValue("AutoConfigURL", new Uri(PacPath).AbsoluteUri);
            }
        }
        Notify();
    }

    public void Restore()
    {
        if (!File.Exists(_sessionPath)) return;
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
        File.Delete(_sessionPath);
        try { File.Delete(PacPath); } catch { }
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
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }
}
