/*
 * Runs a tunnel through the bundled amneziawg.exe: the profile's config goes to a file under the
 * protected directory, and the exe installs that file as a Windows service. Start checks the exe's
 * SHA-256 and stops any previous tunnel. It then writes the config, installs the service, sets it
 * to manual start and waits for a matching network interface to come up; if any step fails, it
 * undoes its work and rethrows. Stop and CleanupOrphans also remove leftover services: they find
 * them by parsing sc.exe query output against TunnelServiceName and delete matching config files.
 * The instance state is _confPath and ActiveTunnel, which Start sets and Stop clears.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace VpnClient;

/// <summary>
/// Запуск AmneziaWG-туннеля бинарём amneziawg.exe: конфиг кладётся в
/// защищённый каталог, установка/удаление службы — /installtunnelservice
/// /uninstalltunnelservice. Бинарь проверяется по SHA-256.
/// </summary>
public sealed class AmneziaWgBackend
{
    /// <summary>
    /// Lowercase hex digest that VerifyExe compares against, so replacing the exe requires changing
    /// this value.
    /// </summary>
    public const string ExeSha256 = "ba446f6e1a4093e43a65d6ff45f4b8c7b6485dc419327eedaa1a218549740e3a";
    // Только службы наших туннелей: AmneziaWGTunnel$garvebex-… или WireGuardTunnel$garvebex-….
    private static readonly Regex TunnelServiceName =
        new(@"^(AmneziaWG|WireGuard)Tunnel\$(garvebex-[0-9a-f]{8})$", RegexOptions.Compiled);
    /// <summary>
    /// Config written by the last Start; TryDeleteConf deletes it and resets the field to null.
    /// </summary>
    private string? _confPath;

    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "core", "amneziawg", "amneziawg.exe");
    public bool IsAvailable => File.Exists(ExePath);
    public string? ActiveTunnel { get; private set; }

    private static string ConfDir => Path.Combine(SingBoxRunner.ProtectedDir, "awg");

    public void Start(AwgProfile profile)
    {
        if (!IsAvailable) throw new InvalidOperationException("Компонент AmneziaWG не найден: переустановите приложение");
        // The hash is checked before Stop or any install, so an exe that does not match is never
        // run.
        VerifyExe();
        Stop();
        Directory.CreateDirectory(SingBoxRunner.ProtectedDir);
        Directory.CreateDirectory(ConfDir);
        // The file is named after TunnelName; SetManualStart, WaitForService and cleanup find the
        // service and adapter by that same name.
        var path = Path.Combine(ConfDir, profile.TunnelName + ".conf");
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var w = new StreamWriter(fs)) w.Write(profile.RawConfig);
        // Recorded before installing so the catch block's TryDeleteConf can remove the file if
        // installation fails.
        _confPath = path;
        try
        {
            // На случай, если прошлый запуск оставил службу с тем же именем:
            // иначе /installtunnelservice упадёт «has already been installed».
            try { Run("/uninstalltunnelservice " + profile.TunnelName); } catch { }
            Run($"/installtunnelservice \"{path}\"");
            // Set right after install so the Stop in the catch block uninstalls the service if
            // SetManualStart or WaitForService throws.
            ActiveTunnel = profile.TunnelName;
            // Служба ставится с автозапуском — переводим на ручной.
            SetManualStart(profile.TunnelName);
            WaitForService(profile.TunnelName);
        }
        catch
        {
            Stop();
            TryDeleteConf();
            throw;
        }
    }

    public void Stop()
    {
        // With nothing active or the exe missing, only the uninstall is skipped; config deletion
        // and the orphan sweep still run.
        if (ActiveTunnel is not null && IsAvailable)
        {
            try { Run("/uninstalltunnelservice " + ActiveTunnel); } catch { }
        }
        ActiveTunnel = null;
        TryDeleteConf();
        // Заодно убрать службы, оставшиеся от прошлых запусков.
        try { CleanupOrphans(); } catch { }
    }

    /// <summary>
    /// Returns sc.exe's stdout, or an empty string on a 10-second timeout or any exception; callers
    /// then see no services.
    /// </summary>
    private static string RunSc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
            // stall the child; stderr is discarded.
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(10000)) { try { p.Kill(entireProcessTree: true); } catch { } return ""; }
            return stdout.Result;
        }
        catch { return ""; }
    }

    // Имена туннельных служб из вывода sc query (тестируемо без системы).
    public static List<string> ParseTunnelServices(string scQueryOutput)
    {
        var found = new List<string>();
        // For example, "SERVICE_NAME: WireGuardTunnel$garvebex-0a1b2c3d" is kept and
        // "SERVICE_NAME: Dnscache" is dropped; uppercase hex or other lengths are also dropped.
        foreach (Match m in Regex.Matches(scQueryOutput, @"SERVICE_NAME:\s*(\S+)"))
            if (TunnelServiceName.IsMatch(m.Groups[1].Value)) found.Add(m.Groups[1].Value);
        return found;
    }

    public static List<string> FindTunnelServices() =>
        ParseTunnelServices(RunSc("query type= service state= all"));

    /// <summary>Удаляет оставшиеся службы туннелей и их конфиги. Что не снялось
    /// через /uninstalltunnelservice, останавливается и удаляется через sc.exe.</summary>
    public static void CleanupOrphans()
    {
        foreach (var svc in FindTunnelServices())
        {
            // Group 2 is the tunnel name, e.g. "garvebex-0a1b2c3d", which /uninstalltunnelservice
            // expects.
            var tunnel = TunnelServiceName.Match(svc).Groups[2].Value;
            if (File.Exists(ExePath)) try { Run("/uninstalltunnelservice " + tunnel); } catch { }
            // Fallback: stop via sc.exe, then poll up to 20 times at 250 ms (about 5 s). A delete
            // is issued at i == 8 (about 2 s), and one final delete follows if the service is
            // still listed.
            if (FindTunnelServices().Contains(svc))
            {
                RunSc("stop " + svc);
                for (var i = 0; i < 20 && FindTunnelServices().Contains(svc); i++)
                {
                    if (i == 8) RunSc("delete " + svc);
                    Thread.Sleep(250);
                }
                if (FindTunnelServices().Contains(svc)) RunSc("delete " + svc);
            }
        }
        try
        {
            // Only garvebex-*.conf files are removed; other files in the directory stay.
            if (Directory.Exists(ConfDir))
                foreach (var f in Directory.GetFiles(ConfDir, "garvebex-*.conf"))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    private static void SetManualStart(string tunnel)
    {
        // Suffix match covers both the AmneziaWG and WireGuard service prefixes.
        foreach (var svc in FindTunnelServices().Where(s => s.EndsWith("$" + tunnel, StringComparison.OrdinalIgnoreCase)))
            RunSc("config " + svc + " start= demand");
    }

    private void TryDeleteConf()
    {
        try { if (_confPath is not null) File.Delete(_confPath); } catch { }
        // Cleared even if deletion failed, so a later call will not retry the same path.
        _confPath = null;
    }

    private static void VerifyExe()
    {
        using var fs = File.OpenRead(ExePath);
        // Lowercased because ToHexString yields uppercase and the constant is lowercase.
        var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        if (hash != ExeSha256)
            throw new InvalidOperationException(
                "Компонент AmneziaWG повреждён или подменён. Переустановите приложение.");
    }

    private static void WaitForService(string tunnelName)
    {
        // Readiness means an adapter with the tunnel's name is Up; 40 polls at 250 ms give about
        // 10 s before throwing.
        for (var i = 0; i < 40; i++)
        {
            var up = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.Name.Equals(tunnelName, StringComparison.OrdinalIgnoreCase)
                && n.OperationalStatus == OperationalStatus.Up);
            if (up) return;
            Thread.Sleep(250);
        }
        throw new InvalidOperationException("Туннель AmneziaWG не запустился. Проверьте конфигурацию.");
    }

    private static void Run(string args)
    {
        var psi = new ProcessStartInfo(ExePath, args)
        { UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var outTask = p.StandardOutput.ReadToEndAsync();
        // After 20 s the process tree is killed; a nonzero exit throws with stderr and stdout
        // joined.
        if (!p.WaitForExit(20000))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new InvalidOperationException("AmneziaWG не отвечает");
        }
        if (p.ExitCode != 0)
            throw new InvalidOperationException("AmneziaWG: " + (err.Result + outTask.Result).Trim());
    }
}
