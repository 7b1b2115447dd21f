/*
 * Starts the app as a single instance and makes sure tunnels are torn down on every exit path. A
 * second copy forwards its import link, or "show", through InstanceBridge and quits. The first
 * copy hooks crash, exit and session-end handlers, clears leftover tunnels, shows the main window
 * and listens for messages from later copies.
 */
using System.Windows;

namespace VpnClient;

public partial class App : Application
{
    private Mutex? _single;
    private InstanceBridge? _bridge;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Только очистка оставшихся туннелей и выход.
        if (e.Args.Contains("--cleanup"))
        {
            // Cleanup mode runs teardown and exits without taking the mutex or showing any window.
            CleanupTunnels();
            Shutdown();
            return;
        }

        // First argument that LooksLikeImport accepts, or null.
        var link = e.Args.FirstOrDefault(ImportLink.LooksLikeImport);

        // The Local\ namespace scopes the mutex to the session; if it already exists, waiting 1.5
        // s lets an exiting owner release it.
        _single = new Mutex(true, "Local\\VelroVia.SingleInstance", out var created);
        if (!created && !_single.WaitOne(1500))
        {
            // Вторая копия: передать ссылку первой и выйти. Если связь
            // недоступна, показываем обычное «уже запущен».
            if (!InstanceBridge.Send(link ?? "show"))
                MessageBox.Show("VelroVia уже запущен (значок в области уведомлений).",
                    "VelroVia", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            // Marked handled so the app can tear down tunnels and close with exit code 1 instead
            // of crashing.
            ex.Handled = true;
            CleanupTunnels();
            MessageBox.Show("Произошла ошибка. Приложение будет закрыто.",
                "VelroVia", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(1);
        };
        // Необработанное исключение и завершение процесса тоже снимают туннели.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => CleanupTunnels();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => CleanupTunnels();

        SessionEnding += (_, _) =>
        {
            (MainWindow as MainWindow)?.AllowExit();
            CleanupTunnels();
        };

        // Остатки прошлого запуска (аварийное завершение).
        CleanupTunnels();

        ImportLink.Register();

        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        _bridge = new InstanceBridge();
        // Messages are marshalled to the UI dispatcher before the window is touched.
        _bridge.Received += msg => Dispatcher.BeginInvoke(() =>
        {
            if (msg == "show") window.ShowFromTray();
            else if (ImportLink.LooksLikeImport(msg)) window.HandleImport(msg);
        });
        _bridge.StartServer();

        if (link is not null)
        {
            // Import is deferred until the window has loaded.
            window.Loaded += (_, _) => window.HandleImport(link);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _bridge?.Dispose();
        // Туннели живут независимо от UI: при выходе всё выключается.
        CleanupTunnels();
        // Wrapped because ReleaseMutex throws when this thread does not own the mutex.
        try { _single?.ReleaseMutex(); _single?.Dispose(); } catch { }
        base.OnExit(e);
    }

    private static void CleanupTunnels()
    {
        // Each teardown has its own try, so a failure in one does not skip the other.
        try { SingBoxRunner.KillOrphans(); } catch { }
        try { AmneziaWgBackend.CleanupOrphans(); } catch { }
    }
}
