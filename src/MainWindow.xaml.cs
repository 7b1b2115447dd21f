/*
 * Main window of a desktop VPN client. It loads settings, exclusion lists, saved AwgProfile files
 * and subscription sources, then shows the resulting servers in ServerList by swapping in one
 * collection per protocol tab. ConnectAsync starts SingBoxRunner for a ServerProfile or
 * AmneziaWgBackend for an AwgProfile, and a TgProxy is only handed to the shell. The fields hold
 * shared state that most handlers read. _connected and _busy block edits while a tunnel is up or
 * starting, _settings is the persisted copy written by SaveSettings, and the tab checkboxes decide
 * which list is active. A 700 ms timer samples interface traffic and pushes a full snapshot to the
 * Desktop control through SyncDesktop, which sends user actions back through DesktopAction. The
 * constructor order matters: the system proxy is restored first, configuration and settings load
 * before ApplyUi, and servers reload only after the window has loaded.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MediaBrush = System.Windows.Media.Brush;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Drawing;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using Size = System.Windows.Size;
using Mb = System.Windows.MessageBox;
using MbButton = System.Windows.MessageBoxButton;
using MbImage = System.Windows.MessageBoxImage;
using MbResult = System.Windows.MessageBoxResult;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfColors = System.Windows.Media.Colors;
using WpfDoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSystemParameters = System.Windows.SystemParameters;
using WpfThickness = System.Windows.Thickness;

namespace VpnClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user roaming application-data folder that holds the settings file, saved AWG configs and
    /// the proxy session file. SaveSettings creates it on demand before writing.
    /// </summary>
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VpnClient");
    private static readonly string SettingsPath = Path.Combine(AppDataDir, "settings.json");
    /// <summary>
    /// Folder of user-imported .conf files. LoadAwgProfiles parses each one at startup and uses the
    /// file name without extension as the profile name. NextAwgName looks here to avoid reusing a
    /// name.
    /// </summary>
    private static readonly string AwgStorePath = Path.Combine(AppDataDir, "awg-profiles");
    /// <summary>
    /// OpenUrl opens a link only when its lowercased host is an exact member of this set, so a
    /// subdomain that is not listed is refused.
    /// </summary>
    private static readonly HashSet<string> AllowedHosts = new()
    {
        "garvebex.vip", "www.garvebex.vip", "garvebex.store", "www.garvebex.store", "t.me", "telegram.me"
    };

    /// <summary>
    /// Every change to the Windows proxy goes through this object: Apply in ConnectAsync, Clear in
    /// network settings, and Restore on startup, disconnect, failed connect and real exit. It is
    /// given a session file under AppDataDir.
    /// </summary>
    private readonly SystemProxy _systemProxy = new(Path.Combine(AppDataDir, "system-proxy-session.json"));
    private readonly SingBoxRunner _runner = new();
    private readonly AmneziaWgBackend _awg = new();
    /// <summary>
    /// One collection per protocol tab. ApplyUi swaps ServerList.ItemsSource between these and _all
    /// instead of filtering a single list.
    /// </summary>
    private readonly ObservableCollection<IServerItem> _vless = new();
    private readonly ObservableCollection<IServerItem> _awgProfiles = new();
    private readonly ObservableCollection<IServerItem> _tg = new();
    /// <summary>
    /// SetState assigns these brushes to ConnectButton.Tag: idle when disconnected, busy while
    /// connecting, and on once connected.
    /// </summary>
    private readonly System.Windows.Media.Brush _idleBrush = Gradient("#8B5CF6", "#3B82F6");
    private readonly System.Windows.Media.Brush _busyBrush = Gradient("#F59E0B", "#EF4444");
    private readonly System.Windows.Media.Brush _onBrush = Gradient("#10B981", "#06B6D4");
    /// <summary>
    /// Loaded from exclusions.json in the runner's data folder. LoadExclusions replaces null
    /// sublists with empty ones, so later code reads Count and Suffix without null checks.
    /// </summary>
    private ExclusionList _exclusions = new();
    /// <summary>
    /// Records which entries in _awgProfiles came from subscriptions. ReloadServersAsync removes
    /// exactly these and leaves profiles loaded from files in AwgStorePath.
    /// </summary>
    private readonly List<AwgProfile> _awgFromSubs = new();
    /// <summary>
    /// Filled by ApplyUi only while the All tab is checked: every VLESS item first, then every AWG
    /// profile. Telegram proxies are never included.
    /// </summary>
    private readonly ObservableCollection<IServerItem> _all = new();
    /// <summary>
    /// Subscription metadata keyed by the normalized source string. It feeds the expiry suffix and
    /// the source-list details and is cleared at the start of every reload.
    /// </summary>
    private readonly Dictionary<string, SubscriptionInfo> _subInfo = new();
    private AppSettings _settings = new();
    private AppConfig _config = new();
    private bool _panelOpen = true;
    /// <summary>
    /// Address shown in the Desktop state. RefreshIp clears it and sets it again, either as the
    /// resolved endpoint while online or as the public address while offline.
    /// </summary>
    private string _ip;
    /// <summary>
    /// Incremented by each RefreshIp call. An awaited lookup compares its captured value with this
    /// one and drops its result when a newer call has started.
    /// </summary>
    private int _ipGeneration;
    /// <summary>
    /// Last "phase|endpoint" key that RefreshIp ran for. SyncDesktop starts a new lookup only when
    /// this key changes.
    /// </summary>
    private string _ipProfile;
    /// <summary>
    /// Online flag seen by the previous SyncDesktop. A change resets the speed baseline so rates
    /// are never computed across two sessions.
    /// </summary>
    private bool _wasOnline;
    private bool _busy;
    /// <summary>
    /// Byte counters from the previous speed sample. A value of zero means no baseline yet, and
    /// SampleSpeed then only records the counters.
    /// </summary>
    private long _lastRx, _lastTx;
    private DateTime _lastSample;
    /// <summary>
    /// Formatted Mbit/s strings. They are sent to the Desktop control only while online and are
    /// reset to null on every online or offline change.
    /// </summary>
    private string _down, _up;
    private bool _connected;
    /// <summary>
    /// True while connected to a free server. It suppresses runner log lines and replaces raw error
    /// text with generic hints.
    /// </summary>
    private bool _hideDetails;
    /// <summary>
    /// Rolling buffer of runner log lines, trimmed to 30 in the LogLine handler and shown by the
    /// Logs action.
    /// </summary>
    private readonly Queue<string> _logLines = new();
    /// <summary>
    /// Normalized sources that threw, returned nothing, or reported expiry during the last reload.
    /// The sources sheet and SaveSource_Click read it.
    /// </summary>
    private readonly HashSet<string> _failedSources = new();
    private IServerItem _connectedItem;
    /// <summary>
    /// Set for the whole of SwitchAsync, so selection changes made during a switch do not start
    /// another switch.
    /// </summary>
    private bool _switching;

    /// <summary>
    /// Maps the string ids sent to the Desktop control back to list items so ServerSelected can
    /// select the real object. It is rebuilt together with _desktopServers.
    /// </summary>
    private readonly Dictionary<string, IServerItem> _desktopIds = new();
    private IReadOnlyList<GarvebexDesktopServer> _desktopServers = Array.Empty<GarvebexDesktopServer>();
    /// <summary>
    /// Concatenated id, title, subtitle and ping of every row. While the signature is unchanged,
    /// SyncDesktop reuses the previously built server list instead of rebuilding it on each timer
    /// tick.
    /// </summary>
    private string _desktopSignature = "";

    /// <summary>
    /// Wires the Desktop control's events to this window and starts the timer that drives speed
    /// sampling and state pushes for the rest of the window's life.
    /// </summary>
    private void InitDesktop()
    {
        // Swaps three caption brushes between dark ink for a light caption and light ink for a
        // dark one. LinkText uses SetResourceReference in SetState, so it follows these resource
        // replacements.
        Desktop.LightCaptionChanged += isLight =>
        {
            Resources["CaptionInk"] = new System.Windows.Media.SolidColorBrush(
                isLight ? WpfColor.FromRgb(36, 29, 56) : WpfColor.FromRgb(226, 232, 240));
            Resources["CaptionMutedInk"] = new System.Windows.Media.SolidColorBrush(
                isLight ? WpfColor.FromRgb(81, 68, 96) : WpfColor.FromRgb(180, 171, 191));
            Resources["CaptionConnectedInk"] = new System.Windows.Media.SolidColorBrush(
                isLight ? WpfColor.FromRgb(8, 118, 87) : WpfColor.FromRgb(110, 231, 183));
        };
        Desktop.ActionRequested += DesktopAction;
        // An id that is not in _desktopIds leaves the current selection as it is, but the control
        // is still resynced so it shows the real selection.
        Desktop.ServerSelected += id =>
        {
            if (_desktopIds.TryGetValue(id, out var item)) ServerList.SelectedItem = item;
            SyncDesktop();
        };
        // Every 700 ms tick samples interface counters first and then pushes state, so the Desktop
        // control always gets the freshest _down and _up values.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700)
        };
        timer.Tick += (_, _) =>
        {
            SampleSpeed();
            SyncDesktop();
        };
        timer.Start();
        SyncDesktop();
    }

    private static string ItemId(IServerItem item) => item switch
    {
        ServerProfile p => $"v:{p.Uuid}@{p.Host}:{p.Port}".ToLowerInvariant(),
        AwgProfile a => "a:" + a.TunnelName,
        TgProxy t => "t:" + t.Link,
        _ => "x:" + item.Title
    };

    /// <summary>
    /// Routes an action from the Desktop control to the same handlers the window's buttons use,
    /// passing this and a fresh RoutedEventArgs. Every path ends with SyncDesktop so the control
    /// sees the result.
    /// </summary>
    private void DesktopAction(GarvebexDesktopAction action)
    {
        // Protocol and routing-mode changes are refused while connected or connecting, because
        // ConnectAsync reads those choices only when a connection starts.
        var active = _connected || _busy;
        switch (action)
        {
            case GarvebexDesktopAction.ToggleConnection:
                // Ignored while busy, so a second connect cannot start during ConnectAsync. While
                // connected, the same handler disconnects instead.
                if (!_busy) ConnectButton_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Vless:
            case GarvebexDesktopAction.Awg:
            case GarvebexDesktopAction.TelegramProxy:
                if (active)
                {
                    HintText.Text = "Сначала отключитесь";
                    break;
                }
                (action == GarvebexDesktopAction.Awg ? AwgTab
                    : action == GarvebexDesktopAction.Vless ? VlessTab : TgTab).IsChecked = true;
                // SaveSettings reads the tab checkboxes back into _settings, so checking the tab
                // first and then saving persists the new protocol.
                SaveSettings();
                break;
            case GarvebexDesktopAction.ExceptRussia:
            case GarvebexDesktopAction.SelectedApps:
                if (active)
                {
                    HintText.Text = "Сначала отключитесь";
                    break;
                }
                (action == GarvebexDesktopAction.ExceptRussia ? ModeExceptTab : ModeOnlyTab).IsChecked = true;
                // Same pattern as the protocol case: the checked mode tab becomes _settings.Mode
                // inside SaveSettings.
                SaveSettings();
                break;
            case GarvebexDesktopAction.Apps:
                AppsButton_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Site:
                SiteButton_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Telegram:
                TelegramButton_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Ping:
                _ = RunPingAsync(userAsked: true);
                break;
            case GarvebexDesktopAction.AddSubscription:
                PlusBtn_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.ManageSubscriptions:
                SourcesBtn_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.NetworkSettings:
                OpenNetworkSettings();
                break;
            case GarvebexDesktopAction.RefreshSubscription:
                RefreshBtn_Click(this, new RoutedEventArgs());
                break;
            case GarvebexDesktopAction.CopyIp:
                // Copying is skipped when no address is known yet. Clipboard access can throw when
                // another process holds it, and that failure is silently ignored.
                if (!string.IsNullOrEmpty(_ip))
                    try { Clipboard.SetText(_ip); } catch { }
                break;
            case GarvebexDesktopAction.Logs:
                // Shows at most the last 30 log lines, newest last, or a placeholder when none
                // have arrived.
                Mb.Show(this, _logLines.Count == 0 ? "Журнал пока пуст" : string.Join("\n", _logLines), "Журнал");
                break;
        }
        SyncDesktop();
    }

    /// <summary>
    /// Builds a GarvebexDesktopState snapshot from fields and controls and hands it to
    /// Desktop.Render. It runs from the timer, from every desktop action, from SetState and after
    /// ConnectAsync, so it must stay cheap and free of side effects apart from the IP refresh it
    /// may trigger.
    /// </summary>
    private void SyncDesktop()
    {
        if (Desktop == null) return;
        var currentlyOnline = _connected;
        // On each transition between online and offline, the counters and speed strings are reset
        // so the first sample of a new session only sets a baseline.
        if (currentlyOnline != _wasOnline)
        {
            _wasOnline = currentlyOnline;
            _lastRx = _lastTx = 0;
            _down = _up = null;
        }
        var status = StatusText.Text ?? "";
        // Connecting means a connect is in flight, or the status text still starts with the
        // connecting or switching prefixes while not yet online.
        var isConnecting = _busy || (!currentlyOnline && (status.StartsWith("Подключение") || status.StartsWith("Переключение")));
        // Priority is Online, then Connecting, then Offline. For example, _connected true with
        // _busy true still reports Online.
        var phase = currentlyOnline ? GarvebexDesktopPhase.Online : isConnecting ? GarvebexDesktopPhase.Connecting : GarvebexDesktopPhase.Offline;
        // Only while online is the endpoint host of the connected item used. Otherwise it is null,
        // so the key does not change with the selection alone.
        var endpoint = currentlyOnline ? _connectedItem?.PingEndpoint?.Host : null;
        var profileKey = $"{phase}|{endpoint}";
        // For example, the sequence "Offline|" → "Connecting|" → "Online|host" → "Offline|" runs
        // RefreshIp four times, and every tick in between skips it.
        if (_ipProfile != profileKey)
        {
            _ipProfile = profileKey;
            RefreshIp(phase, endpoint);
        }
        var rows = ServerList.Items.Cast<IServerItem>().ToList();
        var selected = ServerList.SelectedItem as IServerItem;
        // Ping text is part of the signature, so new ping results rebuild the server list on the
        // next sync.
        var sig = string.Join("|", rows.Select(i => ItemId(i) + "~" + i.Title + "~" + i.Subtitle + "~" + i.PingText));
        if (sig != _desktopSignature)
        {
            _desktopSignature = sig;
            _desktopIds.Clear();
            var servers = new List<GarvebexDesktopServer>();
            foreach (var item in rows)
            {
                var id = ItemId(item);
                // A duplicate id keeps the first row and drops later ones, so every id in
                // _desktopIds maps to exactly one item.
                if (_desktopIds.ContainsKey(id)) continue;
                _desktopIds[id] = item;
                // A blank ping is sent as a dash, and a missing subtitle as an empty string, so
                // the control never receives null text.
                var ping = string.IsNullOrWhiteSpace(item.PingText) ? "—" : item.PingText;
                servers.Add(new GarvebexDesktopServer(id, item.Title, item.Subtitle ?? "", ping, null, item.FlagBrush, item.PingBrush));
            }
            _desktopServers = servers;
        }
        // For the four plain status texts or an empty status, only HintText is used. Any other
        // status is prefixed. Example: status "Ошибка подключения" with hint "timeout" becomes
        // "Ошибка подключения · timeout", and an empty hint shows the status alone.
        var hint = status is "Не подключено" or "Подключено" or "Подключение..." or "Переключение..." or ""
            ? HintText.Text
            : string.IsNullOrWhiteSpace(HintText.Text) ? status : status + " · " + HintText.Text;
        // ConnectAsync puts the connected server's title into HintText. It is dropped here while
        // online because the selected server already identifies it.
        if (currentlyOnline && hint == _connectedItem?.Title) hint = "";
        // In only-selected mode just the user's executables count. Otherwise the built-in Windows
        // apps are added. Example: 2 custom and 5 built-in give 2 in only-selected mode and 7 in
        // the other mode.
        var exceptCount = ModeOnlyTab.IsChecked == true
            ? _settings.CustomExcludedExe.Count
            : _settings.CustomExcludedExe.Count + _exclusions.WindowsApps.Count;
        // The All tab has no separate action, so it is reported as Vless here.
        var protocol = IsAwg ? GarvebexDesktopAction.Awg : IsTg ? GarvebexDesktopAction.TelegramProxy : GarvebexDesktopAction.Vless;
        var mode = ModeOnlyTab.IsChecked == true ? GarvebexDesktopAction.SelectedApps : GarvebexDesktopAction.ExceptRussia;
        // The IP is withheld while connecting, speeds are sent only online, and a blank hint
        // becomes null.
        Desktop.Render(new GarvebexDesktopState(
            phase,
            protocol,
            mode,
            _desktopServers,
            selected == null ? null : ItemId(selected),
            phase == GarvebexDesktopPhase.Connecting ? null : _ip,
            currentlyOnline ? _down : null,
            currentlyOnline ? _up : null,
            exceptCount,
            _settings.Sources.Count > 0,
            string.IsNullOrWhiteSpace(hint) ? null : hint));
    }

    /// <summary>
    /// Async void with no await before the phase checks, so the field is cleared synchronously. It
    /// does nothing while connecting. Online, it uses the endpoint's literal IP or a DNS lookup
    /// with a 4-second limit. Offline, it asks IpService for the public address.
    /// </summary>
    private async void RefreshIp(GarvebexDesktopPhase phase, string endpoint)
    {
        // Captured before any await. Each later check against _ipGeneration tells whether a newer
        // call has superseded this one.
        var generation = ++_ipGeneration;
        _ip = null;
        if (phase == GarvebexDesktopPhase.Connecting) return;
        if (phase == GarvebexDesktopPhase.Online)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) return;
            if (IPAddress.TryParse(endpoint, out var direct))
            {
                _ip = direct.ToString();
                return;
            }
            // A resolver error or the 4-second timeout leaves _ip null. Only the first returned
            // address is kept.
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                var addresses = await Dns.GetHostAddressesAsync(endpoint, timeout.Token);
                // If another RefreshIp started during the lookup, this result is discarded so an
                // older endpoint cannot overwrite a newer state.
                if (generation == _ipGeneration) _ip = addresses.FirstOrDefault()?.ToString();
            }
            catch (SocketException) { }
            catch (OperationCanceledException) { }
            return;
        }
        // The 600 ms wait happens before the first query. If the phase changes during it, the
        // generation check stops the loop before any request.
        await Task.Delay(600);
        // At most 3 attempts, each followed by a 1500 ms pause on failure. With no answer, _ip
        // stays null after about 600 ms plus three lookups plus 4.5 s.
        for (var attempt = 0; attempt < 3 && generation == _ipGeneration; attempt++)
        {
            var fetched = await IpService.GetAsync();
            if (generation != _ipGeneration) return;
            if (fetched != null) { _ip = fetched; return; }
            await Task.Delay(1500);
        }
    }

    /// <summary>
    /// Computes download and upload rates from counters of the tunnel's network interface. The
    /// interface is the AWG tunnel name for an AwgProfile and the fixed runner adapter name
    /// otherwise. Any exception is swallowed so the timer keeps running.
    /// </summary>
    private void SampleSpeed()
    {
        if (!_connected) return;
        try
        {
            var name = _connectedItem is AwgProfile ap ? ap.TunnelName : "VelroVia";
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
            if (nic == null) return; // режим прокси: интерфейса выбранного сервера нет
            var stats = nic.GetIPStatistics();
            var now = DateTime.UtcNow;
            // A rate needs both a previous timestamp and a nonzero baseline. The first sample
            // after a reset only stores counters.
            if (_lastSample != default && _lastRx > 0)
            {
                var dt = (now - _lastSample).TotalSeconds;
                // Intervals of 0.2 s or less are skipped so a near-zero divisor does not produce
                // spikes. The previous strings stay shown.
                if (dt > 0.2)
                {
                    // Byte delta times 8, divided by seconds and by one million, gives Mbit/s.
                    // Example: 1,750,000 bytes in 0.7 s gives 14,000,000 bits, then 20,000,000
                    // bits/s, shown as "20.0".
                    _down = ((stats.BytesReceived - _lastRx) * 8 / dt / 1_000_000).ToString("0.0");
                    _up = ((stats.BytesSent - _lastTx) * 8 / dt / 1_000_000).ToString("0.0");
                }
            }
            _lastRx = stats.BytesReceived;
            _lastTx = stats.BytesSent;
            _lastSample = now;
        }
        catch { }
    }

    /// <summary>
    /// Order matches VpnDnsChoice's items. An unknown saved value has IndexOf −1, which Math.Max
    /// turns into index 0.
    /// </summary>
    private static readonly string[] VpnDnsServers = new[] { "1.1.1.1", "8.8.8.8", "9.9.9.9" };

    /// <summary>
    /// Fills the network sheet from _settings after closing other sheets. Proxy mode maps Set to 1,
    /// Pac to 2 and everything else to 0. Index 3, Clear, is never preselected because Clear is
    /// never stored.
    /// </summary>
    private void OpenNetworkSettings()
    {
        CloseSheets();
        ProxyModeChoice.SelectedIndex = _settings.SystemProxy switch
        {
            SystemProxyMode.Set => 1,
            SystemProxyMode.Pac => 2,
            _ => 0
        };
        VpnDnsChoice.SelectedIndex = Math.Max(0, Array.IndexOf(VpnDnsServers, _settings.VpnDns));
        DirectDnsBox.Text = _settings.DirectDns;
        UseTunChoice.IsChecked = _settings.UseTun;
        NetworkHint.Text = _connected || _busy
            ? "Отключите VPN, чтобы применить изменения."
            : "Прокси и DNS применяются со следующим подключением Xray.";
        NetworkSheet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Checks are ordered: disconnected first, then a valid direct DNS, then a workable proxy/TUN
    /// combination, then confirmation for Clear. Each rejection returns before _settings is
    /// touched.
    /// </summary>
    private void SaveNetworkSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_connected || _busy)
        {
            NetworkHint.Text = "Отключите VPN, чтобы применить изменения.";
            return;
        }
        var directText = DirectDnsBox.Text.Trim();
        if (!IPAddress.TryParse(directText, out var directIp)
            || directIp.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || directText != directIp.ToString()
            || IPAddress.IsLoopback(directIp) || directIp.Equals(IPAddress.Any))
        {
            NetworkHint.Text = "Укажите IPv4-адрес DNS для прямых запросов.";
            return;
        }
        // Maps the selected index to a mode: 1 is Set, 2 is Pac, 3 is Clear, and 0 or any other
        // index is Unchanged.
        var mode = ProxyModeChoice.SelectedIndex switch
        {
            1 => SystemProxyMode.Set,
            2 => SystemProxyMode.Pac,
            3 => SystemProxyMode.Clear,
            _ => SystemProxyMode.Unchanged
        };
        var useTun = UseTunChoice.IsChecked == true;
        // Without TUN, only Set or Pac is accepted. Unchanged and Clear are refused here, as the
        // hint text requires.
        if (!useTun && mode is not (SystemProxyMode.Set or SystemProxyMode.Pac))
        {
            NetworkHint.Text = "Для подключения без TUN выберите системный прокси или PAC.";
            return;
        }
        // Clear asks for confirmation first. Declining returns before anything is saved or
        // changed.
        if (mode == SystemProxyMode.Clear && Mb.Show(this,
            "Отключить ручной прокси, PAC и автообнаружение прокси в Windows?",
            "Системный прокси", MbButton.YesNo) != MbResult.Yes)
        {
            return;
        }

        // Snapshot of the four fields so they can be restored exactly if writing the settings file
        // fails.
        var previous = (_settings.SystemProxy, _settings.VpnDns, _settings.DirectDns, _settings.UseTun);
        // Clear is an immediate one-off action. It is stored as Unchanged, so later connections
        // leave the Windows proxy alone, while _systemProxy.Clear runs below only after the save
        // succeeds.
        _settings.SystemProxy = mode == SystemProxyMode.Clear ? SystemProxyMode.Unchanged : mode;
        // The index is clamped to 0, so an empty selection of −1 falls back to the first DNS
        // server.
        _settings.VpnDns = VpnDnsServers[Math.Max(0, VpnDnsChoice.SelectedIndex)];
        _settings.DirectDns = directIp.ToString();
        _settings.UseTun = useTun;
        if (!SaveSettings())
        {
            (_settings.SystemProxy, _settings.VpnDns, _settings.DirectDns, _settings.UseTun) = previous;
            NetworkHint.Text = "Не удалось сохранить настройки.";
            return;
        }
        try
        {
            if (mode == SystemProxyMode.Clear) _systemProxy.Clear();
            // After a clear, the dropdown returns to index 0 so it matches the stored Unchanged
            // value.
            ProxyModeChoice.SelectedIndex = mode == SystemProxyMode.Clear ? 0 : ProxyModeChoice.SelectedIndex;
            NetworkHint.Text = mode == SystemProxyMode.Clear
                ? "Системный прокси Windows очищен."
                : "Сохранено. Настройки применятся со следующим подключением Xray.";
        }
        catch (Exception ex) { NetworkHint.Text = "Windows не применила настройки прокси: " + ex.Message; }
    }

    /// <summary>
    /// Failures are only traced, with just the exception type name, so callers such as Disconnect
    /// and the closing handler always continue their teardown.
    /// </summary>
    private void RestoreSystemProxy()
    {
        try { _systemProxy.Restore(); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("VelroVia could not restore the previous system proxy: {0}", ex.GetType().Name); }
    }

    /// <summary>
    /// Parses two color strings with ColorConverter into a 45-degree linear gradient. An invalid
    /// string would throw during field initialization.
    /// </summary>
    private static Brush Gradient(string from, string to) => new LinearGradientBrush(
        (WpfColor)WpfColorConverter.ConvertFromString(from),
        (WpfColor)WpfColorConverter.ConvertFromString(to), 45);

    // --- окно: закругление ----------------------------------------------------

    private const double CornerRadiusPx = 28;

    /// <summary>
    /// Startup order: restore the proxy, load configuration, exclusions, settings and saved AWG
    /// profiles, then ApplyUi, then runner event handlers, tray, desktop wiring and the closing
    /// behavior. Server sources are fetched only in Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Runs before anything else, ahead of settings or any tunnel start, so the window begins
        // from whatever state the proxy session object restores.
        RestoreSystemProxy();
        ConnectButton.Tag = _idleBrush;
        // Loaded before ApplyUi, which reads FreeSpeedLabel through UpdatePlanText, and before
        // ReloadServersAsync, which reads FreeServers and TelegramProxies.
        _config = AppConfig.Load();
        RootGrid.SizeChanged += (_, _) => UpdateClip();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) CloseSheets();
        };
        LoadExclusions();
        // Checks the saved tabs during construction. Protocol_Checked returns early while IsLoaded
        // is false, so ApplyUi runs once afterwards.
        LoadSettings();
        LoadAwgProfiles();
        UpdateAppsButtonText();
        ApplyUi();
        // Log lines may come from another thread and are marshalled with BeginInvoke. They are
        // skipped for free servers, capped at 30, and the hint shows at most the first 140
        // characters.
        _runner.LogLine += line => Dispatcher.BeginInvoke(() =>
        {
            if (_hideDetails) return;
            _logLines.Enqueue(line);
            if (_logLines.Count > 30) _logLines.Dequeue();
            HintText.Text = line.Length > 140 ? line[..140] : line;
        });
        // Acts only while _connected. Disconnect clears that flag synchronously right after
        // stopping the runner, so any queued death notice from a normal stop finds it false and
        // does nothing.
        _runner.Died += message => Dispatcher.BeginInvoke(() =>
        {
            if (!_connected) return;
            Disconnect();
            StatusText.Text = "Соединение потеряно";
            HintText.Text = _hideDetails ? "Попробуйте подключиться ещё раз" : message;
        });
        InitTray();
        InitDesktop();
        VersionText.Text = "VelroVia · версия " + AppVersionText();
        // Without _reallyExit, closing only hides the window. A real exit disposes the tray,
        // restores the proxy, disposes the runner and stops AWG, and each AWG call ignores its own
        // failure.
        Closing += (s, e) =>
        {
            if (!_reallyExit)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            _tray?.Dispose();
            RestoreSystemProxy();
            _runner.Dispose();
            try { _awg.Stop(); } catch { }
            try { AmneziaWgBackend.CleanupOrphans(); } catch { }
        };
        Loaded += async (_, _) =>
        {
            // The window starts hidden only when a tray icon exists, so a failed tray setup never
            // leaves the window hidden with no way back.
            if (Environment.GetCommandLineArgs().Contains("--background") && _tray != null) Hide();
            await ReloadServersAsync();
            // Проверка обновлений не должна перегружать запуск: сначала дадим окну стать живым, потом проверим.
            if (!Environment.GetCommandLineArgs().Contains("--background"))
            {
                await Task.Delay(4000);
                await CheckForUpdateAsync(false);
            }
        };
    }

    /// <summary>
    /// Clips the root grid to a rounded rectangle with a 28-pixel radius and square corners when
    /// maximized. It reruns on every size or state change because the geometry holds fixed
    /// dimensions.
    /// </summary>
    private void UpdateClip()
    {
        var radius = WindowState == WindowState.Maximized ? 0 : CornerRadiusPx;
        RootGrid.Clip = new RectangleGeometry(new Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight), radius, radius);
        FrameBorder.CornerRadius = new CornerRadius(radius);
    }

    private void MinBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaxBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized
        ? WindowState.Normal : WindowState.Maximized;
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        UpdateClip();
        // While maximized, padding equal to the system resize border keeps content inside the
        // visible screen area. Otherwise there is no padding.
        Padding = WindowState == WindowState.Maximized ? WpfSystemParameters.WindowResizeBorderThickness : new WpfThickness(0);
        MaxBtn.Content = WindowState == WindowState.Maximized ? "❐" : "▢";
    }

    // --- исключения -----------------------------------------------------------

    private void LoadExclusions()
    {
        try
        {
            // A missing file keeps the default list. An unreadable or invalid file, or one that
            // deserializes to null, also yields a fresh ExclusionList.
            var path = Path.Combine(SingBoxRunner.DataDir, "exclusions.json");
            if (File.Exists(path))
                _exclusions = JsonSerializer.Deserialize<ExclusionList>(File.ReadAllText(path)) ?? new ExclusionList();
        }
        catch { _exclusions = new ExclusionList(); }
        _exclusions.WindowsApps ??= new();
        _exclusions.DomainsDirect ??= new();
        _exclusions.DomainsDirect.Suffix ??= new();
    }

    /// <summary>
    /// Same fallback as exclusions: a missing or invalid file gives default settings. Null lists
    /// are then replaced with empty ones, and the saved mode and protocol are shown by checking the
    /// matching tabs. Any protocol value not matched falls back to the VLESS tab.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                _settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { _settings = new AppSettings(); }
        _settings.Sources ??= new();
        _settings.TgSources ??= new();
        _settings.CustomExcludedExe ??= new();
        (_settings.Mode == TunnelMode.ExceptSelected ? ModeExceptTab : ModeOnlyTab).IsChecked = true;
        (_settings.Protocol switch
        {
            VpnProtocol.All => AllTab,
            VpnProtocol.AmneziaWg => AwgTab,
            VpnProtocol.Telegram => TgTab,
            _ => VlessTab
        }).IsChecked = true;
    }

    /// <returns>true, если файл записан.</returns>
    private bool SaveSettings()
    {
        // Copies the current mode and protocol tabs into _settings before writing, so callers only
        // need to check a tab and then save.
        _settings.Mode = ModeExceptTab.IsChecked == true ? TunnelMode.ExceptSelected : TunnelMode.OnlySelected;
        _settings.Protocol = AllTab.IsChecked == true ? VpnProtocol.All
            : AwgTab.IsChecked == true ? VpnProtocol.AmneziaWg
            : TgTab.IsChecked == true ? VpnProtocol.Telegram
            : VpnProtocol.Vless;
        // Writes to a temporary file and then moves it over the real one, so a failed write leaves
        // the previous settings.json in place. Any exception returns false without rethrowing.
        try
        {
            Directory.CreateDirectory(AppDataDir);
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_settings));
            File.Move(tmp, SettingsPath, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Имя «AmneziaWG N», под которым ещё нет сохранённого файла.</summary>
    private string NextAwgName()
    {
        // Starts at the in-memory count plus one and skips taken file names. Example: 2 profiles
        // loaded and "AmneziaWG 3.conf" already on disk gives "AmneziaWG 4".
        var n = _awgProfiles.Count + 1;
        while (File.Exists(Path.Combine(AwgStorePath, $"AmneziaWG {n}.conf"))) n++;
        return $"AmneziaWG {n}";
    }

    /// <summary>
    /// Files that AwgParser rejects are skipped without any message. A missing folder means no
    /// saved profiles.
    /// </summary>
    private void LoadAwgProfiles()
    {
        if (!Directory.Exists(AwgStorePath)) return;
        foreach (var file in Directory.GetFiles(AwgStorePath, "*.conf"))
        {
            var profile = AwgParser.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file));
            if (profile != null) _awgProfiles.Add(profile);
        }
    }

    /// <summary>
    /// Returns at once while connected. Otherwise it rebuilds the Telegram list, drops VLESS
    /// servers and subscription AWG profiles, and reloads them from sources, or from configured
    /// free servers when there are no sources. It records failures, restores the selection by
    /// title, refreshes the UI and starts a background ping.
    /// </summary>
    private async Task ReloadServersAsync()
    {
        if (_connected) return;
        // The selection is remembered by title because every item object is recreated during the
        // reload.
        var selectedKey = (ServerList.SelectedItem as IServerItem)?.Title;
        LoadTgProxies();
        _vless.Clear();
        _failedSources.Clear();
        _subInfo.Clear();
        // Only subscription-derived profiles are removed. Profiles from files in AwgStorePath stay
        // in the list across reloads.
        foreach (var old in _awgFromSubs) _awgProfiles.Remove(old);
        _awgFromSubs.Clear();
        // Free servers appear only while the user has no sources at all, and each is copied with
        // IsFree set so the plan text and error hiding can recognize it.
        if (_settings.Sources.Count == 0)
        {
            foreach (var link in _config.FreeServers ?? new List<string>())
            {
                var p = SubscriptionService.ParseVless(link.Trim());
                if (p != null) _vless.Add(p with { IsFree = true });
            }
        }
        // Sources are normalized and deduplicated first, so two spellings that normalize to the
        // same string are fetched once.
        foreach (var source in _settings.Sources.Select(SubscriptionService.NormalizeSource).Distinct().ToList())
        {
            try
            {
                // Classification order: a single proxy link, then a single AWG line, then anything
                // else treated as a subscription to download.
                if (ProxyLinks.IsKnownScheme(source))
                {
                    var single = ProxyLinks.ParseAny(source);
                    if (single != null) AddUniqueVless(single);
                    continue;
                }
                if (SubscriptionService.IsAwgLine(source))
                {
                    var awg = SubscriptionService.ParseAwgLine(source);
                    if (awg != null) AddSubAwg(awg);
                    continue;
                }
                StatusText.Text = "Загрузка подписки...";
                var sub = await SubscriptionService.LoadFullAsync(source);
                foreach (var p in sub.Servers) AddUniqueVless(p);
                foreach (var a in sub.Awg) AddSubAwg(a);
                if (sub.Info != null) _subInfo[source] = sub.Info;
                // && binds tighter than ||: a source fails when it has neither servers nor AWG
                // profiles, or when its info says expired. An expired subscription still
                // contributes its servers but is listed as failed.
                if (sub.Servers.Count == 0 && sub.Awg.Count == 0 || sub.Info?.Expired == true) _failedSources.Add(source);
            }
            catch (Exception ex)
            {
                _failedSources.Add(source);
                HintText.Text = "Не удалось загрузить подписку: " + ex.Message;
            }
        }
        StatusText.Text = "Не подключено";
        // The sources sheet opens on its own after failures, except while the add sheet is
        // visible, so it never covers an add in progress.
        if (_failedSources.Count > 0 && !_connected && AddSheet.Visibility != Visibility.Visible)
        {
            StatusText.Text = "Подписка не загружается";
            HintText.Text = "";
            RefreshSourcesList();
            SourcesNote.Text = "Подписка закончилась или не загрузилась (возможно, нет интернета). Если она больше не нужна, удалите её.";
            SourcesSheet.Visibility = Visibility.Visible;
        }
        // The AWG tab keeps its own selection. Elsewhere the previous title is reselected or a
        // default is picked.
        if (!IsAwg) SelectDefault(selectedKey);
        ApplyUi();
        // The ping runs without being awaited. RunPingAsync cancels any earlier run, so repeated
        // reloads do not overlap measurements.
        _ = RunPingAsync(userAsked: false);
    }

    /// <summary>
    /// Drops a profile whose uuid, host, port and transport match one already listed, compared
    /// case-insensitively. The same endpoint over tcp and over ws are both kept.
    /// </summary>
    private void AddUniqueVless(ServerProfile p)
    {
        var key = $"{p.Uuid}@{p.Host}:{p.Port}/{p.Transport}".ToLowerInvariant();
        if (_vless.OfType<ServerProfile>().Any(x =>
            $"{x.Uuid}@{x.Host}:{x.Port}/{x.Transport}".ToLowerInvariant() == key)) return;
        _vless.Add(p);
    }

    private void AddSubAwg(AwgProfile profile)
    {
        // A name already in _awgProfiles, from a file or from an earlier subscription, wins, and
        // the new profile is not added or tracked.
        if (_awgProfiles.OfType<AwgProfile>().Any(x => x.TunnelName == profile.TunnelName)) return;
        _awgFromSubs.Add(profile);
        _awgProfiles.Add(profile);
    }

    private void SelectDefault(string previousKey = null)
    {
        // Preference order: the item with the previous title, then the first supported
        // ServerProfile, then the first item of any kind. An empty list leaves the selection
        // unchanged.
        var all = ServerList.Items.Cast<IServerItem>().ToList();
        var pick = previousKey != null ? all.FirstOrDefault(i => i.Title == previousKey) : null;
        pick ??= all.FirstOrDefault(i => i is ServerProfile { Supported: true });
        pick ??= all.FirstOrDefault();
        if (pick != null) ServerList.SelectedItem = pick;
    }

    private bool IsAwg => AwgTab.IsChecked == true;
    private bool IsTg => TgTab.IsChecked == true;
    private bool IsAll => AllTab.IsChecked == true;

    private void ApplyUi()
    {
        // _all is rebuilt on every call while the All tab is active, so it reflects the current
        // contents of both source collections.
        if (IsAll)
        {
            _all.Clear();
            foreach (var x in _vless) _all.Add(x);
            foreach (var x in _awgProfiles) _all.Add(x);
        }
        ServerList.ItemsSource = IsTg ? _tg : IsAll ? _all : (IsAwg ? _awgProfiles : _vless);
        // Picks a default only when nothing is selected yet, so an existing selection survives tab
        // refreshes.
        if (ServerList.Items.Count > 0 && ServerList.SelectedIndex < 0) SelectDefault();
        // Routing-mode tabs and the apps button are enabled only for VLESS and All. The exclusions
        // and mode reach only the ServerProfile configuration in ConnectAsync.
        ModeOnlyTab.IsEnabled = AppsButton.IsEnabled = ModeExceptTab.IsEnabled = !IsAwg && !IsTg;
        PlusBtn.Visibility = IsTg ? Visibility.Collapsed : Visibility.Visible;
        CabinetBtn.Visibility = IsAll ? Visibility.Visible : Visibility.Collapsed;
        SourcesBtn.Visibility = !IsTg && _settings.Sources.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ListTitle.Text = IsTg ? "Прокси для Telegram" : "Серверы";
        UpdatePlanText();
        // Caption and hint are set only while disconnected, so a connected session keeps its
        // "Отключить" caption and server-title hint.
        if (!_connected)
        {
            SetCaption(IsTg ? "Открыть в Telegram" : "Подключить");
            if (IsTg) HintText.Text = ServerList.Items.Count == 0
                ? "Бесплатные прокси для Telegram скоро появятся"
                : "Выберите прокси и нажмите кнопку: он откроется в Telegram. VPN не нужен.";
            else if (IsAwg) HintText.Text = !_awg.IsAvailable
                ? "Компонент AmneziaWG не найден: переустановите приложение."
                : ServerList.Items.Count == 0 ? "Добавьте подписку или конфиг AmneziaWG кнопкой «Добавить»." : "";
            else HintText.Text = ServerList.Items.Count == 0 ? "Нажмите «+» вверху, чтобы добавить подключение" : "";
        }
    }

    /// <summary>
    /// Priority: the Telegram tab label, then the free-plan label for a free selected server, then
    /// the nearest subscription expiry, then a fixed default.
    /// </summary>
    private void UpdatePlanText()
    {
        // The suffix starts with " · ". Trimming spaces and dots from the front leaves only the
        // days text for display.
        var suffix = SubscriptionSuffix().TrimStart(' ', '·');
        PlanText.Text = IsTg ? "Telegram · бесплатно"
            : (ServerList.SelectedItem as ServerProfile)?.IsFree == true ? "Бесплатный план · " + _config.FreeSpeedLabel
            : suffix.Length > 0 ? suffix
            : "Новости и поддержка · @VelroVia";
    }

    /// <summary>Срок ближайшей по окончанию подписки с префиксом " · " или пустая строка.</summary>
    private string SubscriptionSuffix()
    {
        // The subscription that ends first is the one with the smallest ExpireUnix among those
        // that have an expiry. With none, the result is an empty string.
        var expire = _subInfo.Values.Where(i => i.HasExpire).OrderBy(i => i.ExpireUnix).FirstOrDefault();
        var days = expire?.DaysText();
        return string.IsNullOrEmpty(days) ? "" : " · " + days;
    }

    private void SetCaption(string text)
    {
        // The caption lives inside ConnectButton's template. FindName returns null before the
        // template is applied, and then the call does nothing.
        if (ConnectButton.Template.FindName("Caption", ConnectButton) is TextBlock tb) tb.Text = text;
    }

    private void LoadTgProxies()
    {
        // Entries from the app configuration come first and the user's own lines follow. Lines
        // that fail to parse are skipped.
        _tg.Clear();
        foreach (var e in _config.TelegramProxies ?? new List<TgProxyEntry>())
        {
            var p = TgProxyParser.Parse(e.Link, e.Name);
            if (p != null) _tg.Add(p);
        }
        var n = 0;
        foreach (var line in _settings.TgSources)
        {
            // The counter also increases for lines that fail to parse. Example: a bad first line
            // and a good second line give a proxy named "Мой прокси 2".
            var p = TgProxyParser.Parse(line, $"Мой прокси {++n}");
            if (p != null) _tg.Add(p);
        }
    }

    private void OpenTgProxy(TgProxy proxy)
    {
        try
        {
            // UseShellExecute lets Windows pick the registered handler for the link's scheme. Any
            // failure is reported as a missing Telegram Desktop.
            Process.Start(new ProcessStartInfo(proxy.Link) { UseShellExecute = true });
            StatusText.Text = "Открыто в Telegram";
            HintText.Text = "Подтвердите добавление прокси в окне Telegram";
        }
        catch
        {
            StatusText.Text = "Не удалось открыть";
            HintText.Text = "Установите Telegram Desktop и повторите";
        }
    }

    // --- события списка -------------------------------------------------------

    private void Protocol_Checked(object sender, RoutedEventArgs e)
    {
        // Ignored before the window has loaded, because LoadSettings checks tabs during
        // construction, and ignored while connected, because the tabs are locked then.
        if (!IsLoaded || _connected) return;
        ApplyUi();
    }

    private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePlanText();
        // While connected, choosing a different non-Telegram item reconnects to it. _switching
        // stops the selection changes made inside SwitchAsync from starting another switch.
        if (_connected && !_switching && !IsTg)
        {
            var picked = ServerList.SelectedItem as IServerItem;
            if (picked != null && picked != _connectedItem)
            {
                _ = SwitchAsync(picked);
                return;
            }
        }
        // The unsupported-variant hint appears only while disconnected. During a switch,
        // SwitchAsync reports it instead.
        if (!_connected && ServerList.SelectedItem is ServerProfile p && !p.Supported)
            HintText.Text = $"Сервер «{p.Name}»: вариант {p.ProtocolLabel} / {p.Transport.ToUpperInvariant()} / {p.Security.ToUpperInvariant()} пока не поддерживается.";
    }

    // --- подключение ----------------------------------------------------------

    private void SetState(string state, string caption, Brush brush, WpfColor glow)
    {
        // Derives the dot color and link text from the exact state string. "Подключено" counts as
        // connected, and the connecting or switching prefixes count as in progress, so callers
        // must pass exactly these texts.
        StatusText.Text = state;
        var connected = state == "Подключено";
        var connecting = state.StartsWith("Подключение") || state.StartsWith("Переключение");
        LinkDot.Fill = new System.Windows.Media.SolidColorBrush(connected
            ? WpfColor.FromRgb(52, 211, 153)
            : connecting ? WpfColor.FromRgb(251, 191, 36) : WpfColor.FromRgb(113, 113, 122));
        LinkText.Text = connected ? "Защищено" : connecting ? "Подключение…" : "Не защищено";
        LinkText.SetResourceReference(TextBlock.ForegroundProperty, connected ? "CaptionConnectedInk" : "CaptionMutedInk");
        ConnectButton.Tag = brush;
        // Runs after StatusText is updated, so the Desktop snapshot already reflects the new state
        // before the caption and glow change.
        SyncDesktop();
        if (ConnectButton.Template.FindName("Caption", ConnectButton) is TextBlock tb) tb.Text = caption;
        if (ConnectButton.Template.FindName("Glow", ConnectButton) is DropShadowEffect ds) ds.Color = glow;
    }

    private void StartPulse()
    {
        ((Storyboard)FindResource("PulseStoryboard")).Begin(this, true);
        ((Storyboard)FindResource("SpinStoryboard")).Stop(this);
        // The connected state shows the pulse only, so the spinner arc is stopped and hidden.
        SpinArc.Opacity = 0;
    }

    private void StopPulse()
    {
        ((Storyboard)FindResource("PulseStoryboard")).Stop(this);
        // After the pulse stops, both rings are set to zero opacity so nothing of the pulse stays
        // visible.
        Ring1.Opacity = 0;
        Ring2.Opacity = 0;
    }

    private void StartSpin()
    {
        // The arc is made visible before the spin starts, and StopSpin hides it again.
        SpinArc.Opacity = 0.9;
        ((Storyboard)FindResource("SpinStoryboard")).Begin(this, true);
    }

    private void StopSpin()
    {
        ((Storyboard)FindResource("SpinStoryboard")).Stop(this);
        SpinArc.Opacity = 0;
    }

    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        // Refresh is refused while connected, and ReloadServersAsync would return immediately in
        // that case anyway.
        if (_connected) { HintText.Text = "Отключитесь, чтобы обновить подписку"; return; }
        // The button stays disabled for the whole reload and is re-enabled in finally even if the
        // reload throws.
        RefreshBtn.IsEnabled = false;
        try
        {
            StatusText.Text = "Обновляю подписку…";
            await ReloadServersAsync();
            StatusText.Text = "Подписка обновлена";
        }
        finally { RefreshBtn.IsEnabled = true; }
    }

    /// <summary>
    /// The update currently offered in the update sheet, kept for UpdateYes_Click.
    /// </summary>
    private UpdateInfo _pendingUpdate;
    /// <summary>
    /// Set by "Later". Automatic checks then stay silent for this session unless an update is
    /// mandatory.
    /// </summary>
    private bool _updateDismissed;
    private CancellationTokenSource _updateCts;
    /// <summary>
    /// Path of the installer after a successful download. When it is set, the next click on the
    /// main button installs instead of downloading.
    /// </summary>
    private string _downloadedInstaller;

    private async Task CheckForUpdateAsync(bool userAsked)
    {
        // A null result means no update. Only a check the user asked for reports that.
        var info = await UpdateService.CheckAsync();
        if (info == null)
        {
            if (userAsked) { StatusText.Text = "Обновлений нет"; HintText.Text = "У вас последняя версия " + AppVersionText(); }
            return;
        }
        if (_updateDismissed && !userAsked && !info.Mandatory) return; // уже отказались в этом сеансе
        _pendingUpdate = info;
        // A newly offered update invalidates any installer downloaded for a previous offer.
        _downloadedInstaller = null; // новое обновление: прошлый скачанный файл не для него
        UpdateYesText.Text = "Обновить сейчас";
        UpdateTitle.Text = "Доступно обновление " + info.Version;
        UpdateNotes.Text = string.IsNullOrWhiteSpace(info.Notes) ? "Установлена версия " + AppVersionText() : info.Notes;
        UpdateStatus.Text = "Программа скачает обновление, проверит его и сама перезапустится. Подписки и настройки сохранятся.";
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateYes.IsEnabled = true;
        // A mandatory update hides "Later", so the sheet can only be left by updating.
        UpdateLater.Visibility = info.Mandatory ? Visibility.Collapsed : Visibility.Visible;
        ShowFromTray();
        UpdateSheet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Two-stage button: the first click downloads with progress, and once _downloadedInstaller is
    /// set the next click starts the installer and really exits. Errors at either stage re-enable
    /// both buttons for a retry.
    /// </summary>
    private async void UpdateYes_Click(object sender, RoutedEventArgs e)
    {
        var info = _pendingUpdate;
        if (info == null) return;
        if (_downloadedInstaller != null)
        {
            // Файл уже скачан: запускаем установку без повторной загрузки.
            UpdateYes.IsEnabled = false;
            UpdateLater.IsEnabled = false;
            UpdateStatus.Text = "Устанавливаю обновление. Приложение перезапустится само…";
            await Task.Delay(400); // показать текст «устанавливаю» до возможного отказа UAC
            try
            {
                UpdateService.StartInstall(_downloadedInstaller);
                // Set before Close so the closing handler runs the real teardown instead of hiding
                // to the tray.
                _reallyExit = true;
                Close();
            }
            catch (Exception ex)
            {
                UpdateStatus.Text = "Не удалось запустить установку: " + ex.Message;
                UpdateYes.IsEnabled = true;
                UpdateLater.IsEnabled = true;
            }
            return;
        }
        UpdateYes.IsEnabled = false;
        UpdateLater.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        UpdateStatus.Text = "Скачиваю обновление… 0%";
        _updateCts = new CancellationTokenSource();
        try
        {
            // Progress is created on the UI thread, so its callback updates controls there. The
            // value is a 0–1 fraction: 0.437 shows "43%" because the cast truncates.
            var progress = new Progress<double>(p =>
            {
                UpdateProgress.Value = p;
                UpdateStatus.Text = $"Скачиваю обновление… {(int)(p * 100)}%";
            });
            _downloadedInstaller = await UpdateService.DownloadAsync(info, progress, _updateCts.Token);
            UpdateProgress.Value = 1;
            UpdateStatus.Text = "Обновление скачано и проверено. Нажмите кнопку, чтобы установить его сейчас: приложение перезапустится само, подписки и настройки сохранятся.";
            UpdateYesText.Text = "Установить и перезапустить";
            UpdateYes.IsEnabled = true;
            // After a successful download, "Later" stays disabled for a mandatory update.
            UpdateLater.IsEnabled = !info.Mandatory;
        }
        catch (Exception ex)
        {
            // Error text is cut to 160 characters and the progress bar is hidden again.
            UpdateStatus.Text = "Не удалось скачать обновление: " + (ex.Message.Length > 160 ? ex.Message[..160] : ex.Message);
            UpdateYes.IsEnabled = true;
            UpdateLater.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a download in progress through its token. The cancellation surfaces in
        // UpdateYes_Click's catch.
        _updateCts?.Cancel();
        _updateDismissed = true;
        UpdateSheet.Visibility = Visibility.Collapsed;
        UpdateLater.IsEnabled = true;
    }

    private static string AppVersionText()
    {
        // Shows Major.Minor.Build, or "?" when the assembly has no version.
        var v = typeof(MainWindow).Assembly.GetName().Version;
        return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    private void VersionText_Click(object sender, MouseButtonEventArgs e)
    {
        // Build time comes from the assembly file's last write time. If reading it throws, only
        // the site name is shown.
        var built = "";
        try { built = File.GetLastWriteTime(typeof(MainWindow).Assembly.Location).ToString("dd.MM.yyyy HH:mm"); } catch { }
        StatusText.Text = "VelroVia " + AppVersionText();
        HintText.Text = built.Length > 0 ? "Сборка от " + built + " · garvebex.vip" : "garvebex.vip";
        // Counts as a check the user asked for, so it reports "no updates" and ignores an earlier
        // dismissal.
        _ = CheckForUpdateAsync(true);
    }

    // --- свернуть в трей ------------------------------------------------------

    private NotifyIcon _tray;
    /// <summary>
    /// Read by the closing handler: false turns Close into Hide, true lets the window really close.
    /// </summary>
    private bool _reallyExit;

    /// <summary>
    /// Lets other code make the next Close a real exit instead of a hide.
    /// </summary>
    public void AllowExit() => _reallyExit = true;

    private void InitTray()
    {
        try
        {
            // Any failure while building the icon or menu is swallowed and leaves _tray null. Code
            // that depends on the tray checks for null.
            var icon = Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico"));
            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть VelroVia", null, (_, _) => ShowFromTray());
            menu.Items.Add("Выход", null, (_, _) =>
            {
                // The flag is set before Close so the closing handler tears everything down
                // instead of hiding.
                _reallyExit = true;
                Dispatcher.Invoke(Close);
            });
            _tray = new NotifyIcon
            {
                Icon = new System.Drawing.Icon(icon.Stream),
                Text = "VelroVia",
                Visible = true,
                ContextMenuStrip = menu
            };
            // Only a left click restores the window. A right click opens the context menu.
            _tray.MouseClick += (_, args) => { if (args.Button == MouseButtons.Left) ShowFromTray(); };
        }
        catch { }
    }

    /// <summary>
    /// Uses Dispatcher.Invoke, so it is callable from any thread. It shows the window, leaves
    /// minimized state and brings the window to the front.
    /// </summary>
    public void ShowFromTray() => Dispatcher.Invoke(() =>
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    });

    // --- плавная панель: потяните ручку вниз/вверх ---------------------------

    private bool _dragging;
    private bool _dragMoved;
    private double _dragStartY;
    private double _dragStartHeight;
    private double _fullHeight;

    /// <summary>
    /// Measures the content at the panel's current width, or 400 before the first layout, with
    /// unlimited height, to get its natural open height.
    /// </summary>
    private double PanelFullHeight()
    {
        PanelContent.Measure(new Size(PanelBody.ActualWidth > 0 ? PanelBody.ActualWidth : 400, double.PositiveInfinity));
        return PanelContent.DesiredSize.Height;
    }

    /// <summary>
    /// Animates from the current height to the full height or to zero in 320 ms. FillBehavior.Stop
    /// releases the property when the animation ends, so the target is also set as the local value
    /// at once. On completion an open panel returns to automatic height.
    /// </summary>
    private void AnimatePanel(bool open)
    {
        _panelOpen = open;
        var anim = new WpfDoubleAnimation
        {
            From = double.IsNaN(PanelBody.Height) ? PanelBody.ActualHeight : PanelBody.Height,
            To = open ? _fullHeight : 0,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        anim.Completed += (_, _) =>
        {
            PanelBody.Height = open ? double.NaN : 0;
            PanelContent.Opacity = open ? 1 : 0;
        };
        PanelContent.BeginAnimation(OpacityProperty, new WpfDoubleAnimation(open ? 1 : 0, TimeSpan.FromMilliseconds(260)));
        PanelBody.BeginAnimation(HeightProperty, anim);
        PanelBody.Height = open ? _fullHeight : 0;
    }

    /// <summary>
    /// Stops any running height animation so the drag starts from a fixed value. An open panel
    /// starts from at least its measured full height, and mouse capture keeps move events coming
    /// even when the pointer leaves the handle.
    /// </summary>
    private void PanelHandle_Down(object sender, MouseButtonEventArgs e)
    {
        _fullHeight = PanelFullHeight();
        PanelBody.BeginAnimation(HeightProperty, null);
        _dragStartY = e.GetPosition(this).Y;
        _dragStartHeight = _panelOpen ? Math.Max(PanelBody.ActualHeight, _fullHeight) : 0;
        PanelBody.Height = _dragStartHeight;
        _dragging = true;
        _dragMoved = false;
        PanelHandle.CaptureMouse();
    }

    private void PanelHandle_Move(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        // Dragging down gives a positive delta and shrinks the panel. Example: full height 300,
        // start 300, pointer 120 down gives 180 and opacity 0.6.
        var delta = e.GetPosition(this).Y - _dragStartY;
        // Movement of up to 3 pixels still counts as a click, which toggles the panel on release.
        if (Math.Abs(delta) > 3) _dragMoved = true;
        var height = Math.Clamp(_dragStartHeight - delta, 0, _fullHeight);
        PanelBody.Height = height;
        PanelContent.Opacity = _fullHeight > 0 ? height / _fullHeight : 1;
    }

    private void PanelHandle_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        PanelHandle.ReleaseMouseCapture();
        // After a real drag, the panel opens when more than half of it is shown. Example: full 300
        // released at 140 closes it. A click simply toggles the current state.
        var open = _dragMoved ? PanelBody.Height > _fullHeight / 2 : !_panelOpen;
        AnimatePanel(open);
    }

    // --- пинг -----------------------------------------------------------------

    private CancellationTokenSource _pingCts;

    private void PingBtn_Click(object sender, RoutedEventArgs e) => _ = RunPingAsync(userAsked: true);

    /// <summary>
    /// Cancels any earlier measurement and snapshots the current list, so items added later are not
    /// pinged in this run. Each result is marshalled to the UI thread for that item's NotifyPing.
    /// Cancellation is swallowed.
    /// </summary>
    private async Task RunPingAsync(bool userAsked)
    {
        _pingCts?.Cancel();
        var cts = _pingCts = new CancellationTokenSource();
        var items = ServerList.Items.Cast<IServerItem>().ToList();
        var previousHint = HintText.Text;
        if (userAsked) HintText.Text = "Измеряю пинг...";
        try
        {
            await PingService.MeasureAllAsync(items, item =>
                Dispatcher.BeginInvoke(item.NotifyPing), cts.Token);
            // When the user asked, a connected session gets back its previous hint and a
            // disconnected one gets an empty hint.
            if (userAsked) HintText.Text = _connected ? previousHint : "";
        }
        catch (OperationCanceledException) { }
    }

    // --- список серверов ------------------------------------------------------

    private string _editingSource;

    /// <summary>
    /// Row model for the sources sheet. Index is the position in _settings.Sources when the list
    /// was built, and the edit and remove handlers bounds-check the int Tag against the current
    /// list.
    /// </summary>
    public sealed class SourceEntry
    {
        public int Index { get; init; }
        public string Display { get; init; } = "";
        public string Detail { get; init; } = "";
        public Visibility EditVisibility { get; init; } = Visibility.Collapsed;
    }

    private void SourcesBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only the add and apps sheets are hidden, and any unfinished edit is discarded before the
        // list is rebuilt.
        AddSheet.Visibility = Visibility.Collapsed;
        AppsSheet.Visibility = Visibility.Collapsed;
        ResetSourceEditor();
        RefreshSourcesList();
        SourcesSheet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Classifies each raw source in order: AWG line, single proxy link, absolute URI, anything
    /// else. A subscription's details come from _subInfo by its normalized key. Without info, the
    /// row shows the failure flag or a neutral placeholder.
    /// </summary>
    private void RefreshSourcesList()
    {
        SourcesNote.Text = "Здесь то, что вы добавили сами. Удалите закончившуюся подписку, и снова появятся бесплатные серверы.";
        var rows = new List<SourceEntry>();
        for (var i = 0; i < _settings.Sources.Count; i++)
        {
            var raw = _settings.Sources[i];
            string display, detail;
            if (SubscriptionService.IsAwgLine(raw))
            {
                display = SubscriptionService.ParseAwgLine(raw)?.Name ?? "Профиль AmneziaWG";
                detail = "AmneziaWG";
            }
            else if (ProxyLinks.IsKnownScheme(raw))
            {
                display = ProxyLinks.ParseAny(raw)?.Name ?? "Сервер VLESS";
                detail = "Отдельный сервер";
            }
            else if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                display = "Подписка · " + uri.Host;
                if (_subInfo.TryGetValue(SubscriptionService.NormalizeSource(raw), out var st))
                {
                    var days = st.DaysText();
                    // An expired subscription gets a warning mark. Days and traffic are joined
                    // while empty parts are skipped, and when both are empty the text says there
                    // is no limit.
                    detail = (st.Expired ? "⚠ " : "") + string.Join(" · ", new[] { days, st.TrafficText() }.Where(x => x.Length > 0));
                    if (detail.Length == 0) detail = "Срок не ограничен";
                }
                else
                {
                    detail = _failedSources.Contains(SubscriptionService.NormalizeSource(raw))
                        ? "⚠ Не загружается: возможно, закончилась" : "Адрес скрыт";
                }
            }
            else { display = "Подписка"; detail = ""; }
            // Editing is offered only for absolute HTTPS sources, which is also the only kind
            // SaveSource_Click accepts as a replacement.
            rows.Add(new SourceEntry
            {
                Display = display,
                Detail = detail,
                Index = i,
                EditVisibility = Uri.TryCreate(raw, UriKind.Absolute, out var editable)
                               && editable.Scheme == Uri.UriSchemeHttps
                    ? Visibility.Visible : Visibility.Collapsed
            });
        }
        SourcesList.ItemsSource = rows;
    }

    private void ResetSourceEditor()
    {
        // Clearing _editingSource also makes an in-flight SaveSource_Click discard its result.
        _editingSource = null;
        SourceEditor.Visibility = Visibility.Collapsed;
        SourceUrl.Clear();
    }

    private void EditSource_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int index }
            || index < 0 || index >= _settings.Sources.Count) return;
        // The raw source string is stored rather than the index, because the list can change
        // before saving and the index is looked up again then.
        _editingSource = _settings.Sources[index];
        SourceEditor.Visibility = Visibility.Visible;
        SourceUrl.Clear();
        SourceUrl.Focus();
    }

    /// <summary>
    /// Validates the new HTTPS link by loading it, then checks everything again after the await
    /// because the editor, the connection or the list may have changed. If the save fails, the old
    /// entry is put back.
    /// </summary>
    private async void SaveSource_Click(object sender, RoutedEventArgs e)
    {
        var previous = _editingSource;
        if (previous == null) return;
        if (_connected || _busy)
        {
            SourcesNote.Text = "Отключите VPN перед заменой подписки.";
            return;
        }
        var next = SubscriptionService.NormalizeSource(SourceUrl.Text);
        if (!Uri.TryCreate(next, UriKind.Absolute, out var nextUri) || nextUri.Scheme != Uri.UriSchemeHttps)
        {
            SourcesNote.Text = "Введите ссылку HTTPS.";
            return;
        }
        SaveSource.IsEnabled = false;
        SourcesNote.Text = "Проверяю новую ссылку…";
        try
        {
            SubscriptionService.SubscriptionContent loaded;
            try
            {
                loaded = await SubscriptionService.LoadFullAsync(next);
                // Another source chosen for editing, a reset editor or a closed sheet during the
                // load means the result is dropped without any message.
                if (_editingSource != previous || SourcesSheet.Visibility != Visibility.Visible) return;
                if (loaded.Servers.Count == 0 && loaded.Awg.Count == 0 || loaded.Info?.Expired == true)
                {
                    SourcesNote.Text = "Новая подписка истекла или не содержит серверов.";
                    return;
                }
                var index = _settings.Sources.IndexOf(previous);
                // Skipping the edited entry's own index allows replacing a link with another
                // spelling of itself. A match with any other source is refused.
                if (_connected || _busy || index < 0 || _settings.Sources.Where((_, i) => i != index)
                    .Any(source => SubscriptionService.NormalizeSource(source) == next))
                {
                    SourcesNote.Text = "Исходная подписка недоступна или новая ссылка уже добавлена.";
                    return;
                }
                _settings.Sources[index] = next;
                if (!SaveSettings())
                {
                    _settings.Sources[index] = previous;
                    SourcesNote.Text = "Не удалось сохранить новую ссылку.";
                    return;
                }
                ResetSourceEditor();
                // The editor is reset before reloading so the new link's load status can be
                // checked in _failedSources afterwards.
                await ReloadServersAsync();
                RefreshSourcesList();
                SourcesNote.Text = _failedSources.Contains(next)
                    ? "Ссылка заменена, но повторная загрузка не удалась."
                    : "Подписка заменена.";
            }
            catch (Exception) { SourcesNote.Text = "Не удалось проверить новую ссылку. Проверьте адрес и сеть."; }
        }
        finally { SaveSource.IsEnabled = true; }
    }

    private async void CheckSources_Click(object sender, RoutedEventArgs e)
    {
        if (_connected || _busy) { SourcesNote.Text = "Отключите VPN перед проверкой подписок."; return; }
        CheckSources.IsEnabled = false;
        try
        {
            SourcesNote.Text = "Проверяю подписки…";
            // A full reload is the check itself. The list is rebuilt afterwards so each row shows
            // its new status.
            await ReloadServersAsync();
            RefreshSourcesList();
            SourcesNote.Text = _failedSources.Count == 0
                ? "Проверка завершена."
                : "Некоторые подписки не загрузились. Проверьте статус в списке.";
        }
        finally { CheckSources.IsEnabled = true; }
    }

    private async void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int index } || index < 0 || index >= _settings.Sources.Count) return;
        if (_connected || _busy) { SourcesNote.Text = "Отключите VPN перед удалением подписки."; return; }
        // Nothing is removed unless the user confirms. If saving fails, the entry is inserted back
        // at its old position.
        if (Mb.Show(this, "Удалить подключение из приложения?", "Мои подписки",
            MbButton.YesNo, MbImage.Question) != MbResult.Yes) return;
        var removed = _settings.Sources[index];
        _settings.Sources.RemoveAt(index);
        if (!SaveSettings())
        {
            _settings.Sources.Insert(index, removed);
            SourcesNote.Text = "Не удалось сохранить изменения.";
            return;
        }
        ResetSourceEditor();
        RefreshSourcesList();
        await ReloadServersAsync();
        // With no sources left, the reload has already listed the free servers, so the sheets
        // close and the status says so.
        if (_settings.Sources.Count == 0)
        {
            SourcesSheet.Visibility = Visibility.Collapsed;
            CodeSheet.Visibility = Visibility.Collapsed;
            StatusText.Text = "Показаны бесплатные серверы";
        }
    }

    private void SourcesClose_Click(object sender, RoutedEventArgs e)
    {
        ResetSourceEditor();
        CloseSheets();
    }

    private void CodeOpen_Click(object sender, RoutedEventArgs e)
    {
        AddSheet.Visibility = Visibility.Collapsed;
        CodeBox.Text = "";
        CodeHint.Text = "";
        CodeSheet.Visibility = Visibility.Visible;
        CodeBox.Focus();
    }

    private void CodeBot_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://t.me/VelroVia_bot", "Не удалось открыть бота");

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // KeyEventArgs derives from RoutedEventArgs, so Enter can submit by calling the click
        // handler directly.
        if (e.Key == Key.Enter) CodeGo_Click(sender, e);
    }

    private async void CodeGo_Click(object sender, RoutedEventArgs e)
    {
        // A code that TryNormalize rejects never reaches the server.
        var code = CodeLogin.TryNormalize(CodeBox.Text, out var normalized) ? normalized : null;
        if (code == null) { CodeHint.Text = "Введите 6 цифр из бота"; return; }
        CodeGo.IsEnabled = false;
        CodeHint.Foreground = new SolidColorBrush(WpfColor.FromRgb(161, 161, 170));
        CodeHint.Text = "Проверяю код…";
        try
        {
            // The code box is cleared after any answer. On success the returned URL is added
            // unless its normalized form already exists, then the VLESS tab is selected, settings
            // are saved and servers reloaded. Other results show a red hint.
            var (result, url) = await CodeLogin.ExchangeAsync(code);
            CodeBox.Text = "";
            switch (result)
            {
                case CodeResult.Ok:
                    var norm = SubscriptionService.NormalizeSource(url);
                    if (!_settings.Sources.Select(SubscriptionService.NormalizeSource).Contains(norm))
                        _settings.Sources.Add(url);
                    VlessTab.IsChecked = true;
                    SaveSettings();
                    CloseSheets();
                    await ReloadServersAsync();
                    StatusText.Text = "Вы вошли: подписка добавлена";
                    return;
                case CodeResult.Invalid:
                    CodeHint.Text = "Код неверный, просрочен или уже использован. Получите новый в боте."; break;
                case CodeResult.TooMany:
                    CodeHint.Text = "Слишком много попыток. Подождите пару минут и попробуйте снова."; break;
                case CodeResult.Unavailable:
                    CodeHint.Text = "Сервер временно не принимает коды. Попробуйте позже."; break;
                default:
                    CodeHint.Text = "Нет связи с сервером. Проверьте интернет и попробуйте снова.";
                    break;
            }
            CodeHint.Foreground = new SolidColorBrush(WpfColor.FromRgb(252, 165, 165));
        }
        finally { CodeGo.IsEnabled = true; }
    }

    /// <summary>
    /// Hides the network, sources, code, add and apps sheets. The update and import sheets are left
    /// as they are, so Escape and backdrop clicks do not close them.
    /// </summary>
    private void CloseSheets()
    {
        NetworkSheet.Visibility = Visibility.Collapsed;
        SourcesSheet.Visibility = Visibility.Collapsed;
        CodeSheet.Visibility = Visibility.Collapsed;
        AddSheet.Visibility = Visibility.Collapsed;
        AppsSheet.Visibility = Visibility.Collapsed;
    }

    private void Sheet_BackdropClick(object sender, MouseButtonEventArgs e) => CloseSheets();

    private void PlusBtn_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the sources sheet discards any half-finished source edit.
        if (SourcesSheet.Visibility == Visibility.Visible)
        {
            ResetSourceEditor();
            SourcesSheet.Visibility = Visibility.Collapsed;
        }
        AddBox.Text = "";
        (IsAwg ? AddAwgTab : AddVlessTab).IsChecked = true;
        UpdateAddHint();
        AppsSheet.Visibility = Visibility.Collapsed;
        AddSheet.Visibility = Visibility.Visible;
        AddBox.Focus();
    }

    private void AddProto_Checked(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) UpdateAddHint();
    }

    /// <summary>
    /// The hint text is the same whichever add tab is chosen.
    /// </summary>
    private void UpdateAddHint() =>
        AddHint.Text = "Вставьте ссылку подписки, vless://, awg:// или конфиг AmneziaWG. Всё определится само и добавится сразу.";

    private void AddPaste_Click(object sender, RoutedEventArgs e)
    {
        // Reading the clipboard can throw when another process holds it, and then a hint is shown.
        try { if (Clipboard.ContainsText()) AddBox.Text = Clipboard.GetText(); }
        catch { AddHint.Text = "Не удалось прочитать буфер обмена"; }
    }

    private void AddFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Конфиги (*.conf;*.txt)|*.conf;*.txt|Все файлы|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        // Files over 1,000,000 bytes are refused before reading.
        if (new FileInfo(dialog.FileName).Length > 1_000_000)
        {
            AddHint.Text = "Файл слишком большой";
            return;
        }
        AddBox.Text = File.ReadAllText(dialog.FileName);
        // A match anywhere in the text switches the add tab, while AddConfirm_Click treats text as
        // a config only when it starts with "[Interface]".
        if (AddBox.Text.Contains("[Interface]", StringComparison.OrdinalIgnoreCase))
            AddAwgTab.IsChecked = true;
    }

    private void AddCancel_Click(object sender, RoutedEventArgs e) => CloseSheets();

    private async void ClearMine_Click(object sender, RoutedEventArgs e)
    {
        // Clears every subscription and link source but no AWG files on disk. The reload then
        // shows the free servers.
        if (_connected) { AddHint.Text = "Сначала отключитесь"; return; }
        _settings.Sources.Clear();
        SaveSettings();
        CloseSheets();
        await ReloadServersAsync();
        StatusText.Text = "Показаны бесплатные серверы";
    }

    /// <summary>
    /// Text starting with "[Interface]" is stored as a new AWG profile file. Any other text is
    /// split into source lines, and each accepted, not yet present line is appended to
    /// _settings.Sources before one save and reload.
    /// </summary>
    private async void AddConfirm_Click(object sender, RoutedEventArgs e)
    {
        var text = AddBox.Text.Trim();
        if (text.Length == 0) { AddHint.Text = "Сначала вставьте ссылку или конфиг"; return; }
        try
        {
            if (text.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase))
            {
                // The file is written with the original text under the generated name, so the
                // profile loads under the same name after a restart.
                var name = NextAwgName();
                var profile = AwgParser.Parse(text, name);
                if (profile == null)
                {
                    AddHint.Text = "Конфиг AmneziaWG не принят: нужны [Interface] и [Peer] с ключами и Endpoint, без команд PostUp/PreUp";
                    return;
                }
                Directory.CreateDirectory(AwgStorePath);
                File.WriteAllText(Path.Combine(AwgStorePath, name + ".conf"), text);
                _awgProfiles.Add(profile);
                AwgTab.IsChecked = true;
                SaveSettings();
                CloseSheets();
                ApplyUi();
                StatusText.Text = "Добавлен профиль AmneziaWG";
                return;
            }
            var lines = ExtractSourceLines(text);
            var added = 0;
            foreach (var line in lines)
            {
                // The three nested ifs form one chain: a line is skipped only when it is not a
                // parsable proxy link, not a parsable AWG line, and not an absolute HTTPS URL.
                if (!ProxyLinks.IsKnownScheme(line) || ProxyLinks.ParseAny(line) == null)
                    if (!SubscriptionService.IsAwgLine(line) || SubscriptionService.ParseAwgLine(line) == null)
                        if (!(line.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                              && Uri.TryCreate(line, UriKind.Absolute, out _))) continue;
                // The comparison uses normalized forms and Sources grows inside the loop, so a
                // line repeated within one paste is added once.
                if (_settings.Sources.Select(SubscriptionService.NormalizeSource)
                        .Contains(SubscriptionService.NormalizeSource(line))) continue;
                _settings.Sources.Add(line);
                added++;
            }
            if (added == 0)
            {
                AddHint.Text = "Не нашёл ссылку подписки (https://), ссылку сервера (vless://, vmess://, trojan://, ss://, hy2://), awg:// или конфиг AmneziaWG. Проверьте текст.";
                return;
            }
            VlessTab.IsChecked = true;
            SaveSettings();
            CloseSheets();
            await ReloadServersAsync();
            // Reports the total number of servers and subscription AWG profiles after the reload,
            // not the number of lines added.
            StatusText.Text = $"Добавлено: {_vless.Count + _awgFromSubs.Count}";
        }
        catch (Exception ex) { AddHint.Text = "Ошибка: " + ex.Message; }
    }

    /// <summary>
    /// Splits on CR and LF and trims each line. When no line contains "://", the whole text is
    /// tried as one Base64 block. The result is capped at 300 lines.
    /// </summary>
    private static List<string> ExtractSourceLines(string text)
    {
        static IEnumerable<string> Lines(string t) =>
            t.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var direct = Lines(text).ToList();
        if (!direct.Any(l => l.Contains("://", StringComparison.Ordinal)))
        {
            // Подписку обычно копируют из приложения или сайта целиком: это не кодовая фраза.
            // Берём только один полный Base64-блок ссылок, без перебора произвольных фрагментов.
            try
            {
                var base64 = text.Replace('-', '+').Replace('_', '/')
                    .Replace("\r", "").Replace("\n", "").Trim();
                // Pads to a multiple of four: length 10 gives (4−2)%4 = 2, so 12. Length 12 gives
                // (4−0)%4 = 0, so nothing is added.
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                // The strict decoder throws on invalid UTF-8, and the catch then keeps the
                // original lines. Invalid Base64 is handled the same way.
                var decoded = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(base64));
                direct = Lines(decoded).ToList();
            }
            catch { }
        }
        return direct.Take(300).ToList();
    }

    private void AppsButton_Click(object sender, RoutedEventArgs e)
    {
        AddSheet.Visibility = Visibility.Collapsed;
        RefreshAppsList();
        AppsSheet.Visibility = Visibility.Visible;
    }

    private void RefreshAppsList()
    {
        // Only the user's own entries get a remove button. Built-in Windows apps are listed but
        // cannot be removed here.
        var rows = new List<AppEntry>();
        foreach (var exe in _settings.CustomExcludedExe)
            rows.Add(new AppEntry { Display = exe, Exe = exe, RemoveVisibility = Visibility.Visible });
        foreach (var app in _exclusions.WindowsApps)
            rows.Add(new AppEntry { Display = app.Name + "  ·  " + app.Exe, Exe = app.Exe });
        AppsList.ItemsSource = rows;
        UpdateAppsButtonText();
    }

    /// <summary>
    /// The count always includes both lists, whatever routing mode is active.
    /// </summary>
    private void UpdateAppsButtonText() =>
        AppsButtonText.Text = $"Приложения мимо VPN ({_settings.CustomExcludedExe.Count + _exclusions.WindowsApps.Count})";

    private void AppsPick_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите программу, которая будет работать без VPN",
            Filter = "Программы (*.exe)|*.exe",
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        if (dialog.ShowDialog() != true) return;
        // Only the file name is kept, without the folder. Names already present in any letter case
        // are not added twice.
        foreach (var path in dialog.FileNames)
        {
            var name = Path.GetFileName(path);
            if (!_settings.CustomExcludedExe.Contains(name, StringComparer.OrdinalIgnoreCase))
                _settings.CustomExcludedExe.Add(name);
        }
        SaveSettings();
        RefreshAppsList();
    }

    private void RemoveApp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string exe }) return;
        // Removes every entry equal to the Tag, ignoring case, then saves and rebuilds the list
        // and button text.
        _settings.CustomExcludedExe.RemoveAll(x => x.Equals(exe, StringComparison.OrdinalIgnoreCase));
        SaveSettings();
        RefreshAppsList();
    }

    private void AppsClose_Click(object sender, RoutedEventArgs e) => CloseSheets();

    /// <summary>
    /// Trims the URL and shows the given hint when it is empty. Only an absolute HTTPS URL whose
    /// host is in AllowedHosts is opened. It goes to explorer.exe as a single argument without
    /// shell execution.
    /// </summary>
    private void OpenUrl(string url, string missingHint)
    {
        url = url?.Trim() ?? "";
        if (url.Length == 0) { HintText.Text = missingHint; return; }
        try
        {
            // Принимаем только настроенный HTTPS-хост, не как строку команды:
            // пользовательский путь/аргумент не способен превратиться в опцию.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var site)
                || site.Scheme != Uri.UriSchemeHttps
                || !AllowedHosts.Contains(site.Host.ToLowerInvariant()))
            {
                HintText.Text = "Ссылка не разрешена";
                return;
            }
            var shell = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = false
            };
            // ArgumentList passes the absolute URI as one argument instead of joining it into a
            // command line.
            shell.ArgumentList.Add(site.AbsoluteUri);
            Process.Start(shell);
        }
        catch (Exception ex) { HintText.Text = "Не удалось открыть ссылку: " + ex.Message; }
    }

    /// <summary>
    /// Falls back to the site URL when no cabinet URL is configured.
    /// </summary>
    private void CabinetBtn_Click(object sender, RoutedEventArgs e) =>
        OpenUrl(string.IsNullOrWhiteSpace(_config.CabinetUrl) ? _config.SiteUrl : _config.CabinetUrl,
            "Ссылка на личный кабинет не настроена");

    // --- импорт ссылок --------------------------------------------------------

    private ImportRequest _pendingImport;

    /// <summary>
    /// Public entry point for external links. It always brings the window forward, rejects links
    /// ImportLink cannot parse or any import while connected, and otherwise keeps the request until
    /// the user confirms.
    /// </summary>
    public void HandleImport(string link)
    {
        ShowFromTray();
        var request = ImportLink.TryParse(link, out var error);
        if (request == null)
        {
            StatusText.Text = "Ссылка не принята";
            HintText.Text = error;
            return;
        }
        if (_connected)
        {
            StatusText.Text = "Сначала отключитесь";
            HintText.Text = "Подключение активно: добавить профиль нельзя";
            return;
        }
        _pendingImport = request;
        CloseSheets();
        ImportTitle.Text = "Добавить " + request.KindTitle + "?";
        ImportName.Text = request.DisplayName;
        ImportSheet.Visibility = Visibility.Visible;
    }

    private void ImportNo_Click(object sender, RoutedEventArgs e)
    {
        _pendingImport = null;
        ImportSheet.Visibility = Visibility.Collapsed;
    }

    private async void ImportYes_Click(object sender, RoutedEventArgs e)
    {
        // The pending request is taken and cleared before any await, so a second click finds null
        // and does nothing.
        var request = _pendingImport;
        _pendingImport = null;
        ImportSheet.Visibility = Visibility.Collapsed;
        if (request == null) return;
        try
        {
            // VLESS links and subscriptions both become entries in _settings.Sources. AWG payloads
            // become files in AwgStorePath. Any other kind is ignored.
            if (request.Kind is ImportKind.Vless or ImportKind.Subscription)
            {
                var source = SubscriptionService.NormalizeSource(request.Payload);
                if (!_settings.Sources.Select(SubscriptionService.NormalizeSource).Contains(source))
                    _settings.Sources.Add(request.Payload);
                VlessTab.IsChecked = true;
                SaveSettings();
                await ReloadServersAsync();
                StatusText.Text = $"Серверов в списке: {_vless.Count}";
            }
            else if (request.Kind == ImportKind.AmneziaWg)
            {
                var name = NextAwgName();
                var profile = AwgParser.Parse(request.Payload, name);
                if (profile == null) { HintText.Text = "Некорректный конфиг AmneziaWG"; return; }
                Directory.CreateDirectory(AwgStorePath);
                File.WriteAllText(Path.Combine(AwgStorePath, name + ".conf"), request.Payload);
                _awgProfiles.Add(profile);
                AwgTab.IsChecked = true;
                SaveSettings();
                ApplyUi();
                StatusText.Text = "Добавлен профиль AmneziaWG";
            }
        }
        catch (Exception ex) { HintText.Text = "Ошибка: " + ex.Message; }
    }

    private void UpgradeButton_Click(object sender, RoutedEventArgs e) =>
        OpenUrl(_config.UpgradeUrl, "Ссылка на оплату не настроена: укажите upgradeUrl в data\\app-config.json");

    private void SiteButton_Click(object sender, RoutedEventArgs e) =>
        OpenUrl(_config.SiteUrl, "Ссылка на сайт не настроена: укажите siteUrl в data\\app-config.json");

    private void PlanBadge_Click(object sender, MouseButtonEventArgs e) =>
        OpenUrl(_config.TelegramUrl, "Ссылка на Telegram не настроена");

    private void TelegramButton_Click(object sender, RoutedEventArgs e) =>
        OpenUrl(_config.TelegramUrl, "Ссылка на Telegram не настроена: укажите telegramUrl в data\\app-config.json");

    /// <summary>
    /// Toggles the connection: disconnects when connected, opens a Telegram proxy on that tab, and
    /// otherwise checks that a supported server is selected and that only-selected mode has at
    /// least one app before connecting.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_connected)
        {
            Disconnect();
            return;
        }
        if (IsTg)
        {
            if (ServerList.SelectedItem is TgProxy tp) OpenTgProxy(tp);
            else { StatusText.Text = "Выберите прокси"; HintText.Text = "Выберите прокси из списка"; }
            return;
        }
        if (ServerList.SelectedItem is not IServerItem selected)
        {
            StatusText.Text = "Выберите сервер";
            HintText.Text = "Нажмите «+» вверху, чтобы добавить подключение";
            return;
        }
        if (selected is ServerProfile p && !p.Supported)
        {
            StatusText.Text = "Сервер не поддерживается";
            HintText.Text = $"«{p.Name}»: вариант {p.ProtocolLabel} / {p.Transport.ToUpperInvariant()} пока не поддерживается.";
            return;
        }
        // The app requirement applies only to ServerProfile connections, because AWG connections
        // do not use the routing mode.
        if (selected is ServerProfile && _settings.Mode == TunnelMode.OnlySelected && _settings.CustomExcludedExe.Count == 0)
        {
            StatusText.Text = "Выберите приложения";
            HintText.Text = "В режиме «Только выбранные» добавьте хотя бы одно приложение";
            return;
        }
        await ConnectAsync(selected);
    }

    // Идёт по пути, уже доказанному переходом из отключённого состояния: запуск, мост, PAC и UI-откат.
    private async Task SwitchAsync(IServerItem target)
    {
        // A second call during a switch returns at once. The previous item is remembered so an
        // unsupported target can be rejected without dropping the current connection.
        if (_switching) return;
        _switching = true;
        var previous = _connectedItem;
        try
        {
            if (target is ServerProfile p && !p.Supported)
            {
                HintText.Text = "«" + p.Name + "» пока не поддерживается";
                // Restoring the old selection raises SelectionChanged again, but _switching is
                // still set, so no new switch starts.
                if (previous != null) ServerList.SelectedItem = previous;
                return;
            }
            StatusText.Text = "Переключение...";
            // The old tunnel is fully torn down before the new one starts. Disconnect re-enables
            // the protocol tabs, and ConnectAsync disables them again once connected.
            Disconnect();
            ServerList.SelectedItem = target;
            await ConnectAsync(target);
        }
        finally { _switching = false; }
    }

    /// <summary>
    /// Marks the window busy, starts the backend on a worker thread, waits 900 ms, then applies the
    /// system proxy if a local proxy port was requested. Success locks the protocol tabs, and any
    /// exception restores the proxy, stops both backends and shows the error.
    /// </summary>
    private async Task ConnectAsync(IServerItem selected)
    {
        _hideDetails = selected is ServerProfile sp && sp.IsFree;
        ConnectButton.IsEnabled = false;
        _busy = true;
        SetState("Подключение...", "Подождите", _busyBrush, WpfColors.Orange);
        StartSpin();
        try
        {
            // Current tab choices are persisted first. The network settings are copied into locals
            // on the UI thread before the worker starts.
            SaveSettings();
            int? mixedPort = null;
            var proxyMode = _settings.SystemProxy;
            var vpnDns = _settings.VpnDns;
            var directDns = _settings.DirectDns;
            var useTun = _settings.UseTun;
            await Task.Run(() =>
            {
                if (selected is ServerProfile profile)
                {
                    var bridgePort = SingBoxRunner.FreePort();
                    if (proxyMode is SystemProxyMode.Set or SystemProxyMode.Pac)
                        do mixedPort = SingBoxRunner.FreePort(); while (mixedPort == bridgePort);
                    // Random credentials for the bridge between the two configs: 8 bytes give 16
                    // hex characters and 16 bytes give 32.
                    var bridgeUser = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                    var bridgePassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    var xrayConfig = XrayConfigBuilder.Build(profile, bridgePort, bridgeUser, bridgePassword);
                    var config = ConfigBuilder.Build(bridgePort, _exclusions, _settings.Mode,
                        _settings.CustomExcludedExe,
                        Path.Combine(SingBoxRunner.DataDir, "rule-sets"),
                        bridgeUser, bridgePassword, mixedPort, vpnDns, directDns, useTun);
                    _runner.Start(xrayConfig, config, bridgePort, mixedPort, useTun);
                }
                else if (selected is AwgProfile awg)
                    _awg.Start(awg);
            });
            // A fixed 900 ms wait gives the backend time to start before it is checked.
            await Task.Delay(900);
            if (mixedPort is int port)
            {
                // If the runner has already stopped, the throw sends control to the rollback below
                // before the Windows proxy is pointed at a dead port.
                if (!_runner.IsRunning) throw new InvalidOperationException("Локальный прокси остановился при запуске.");
                // The proxy is pointed at the local mixed port, with the direct-domain suffixes
                // passed as exceptions or an empty list when there are none.
                _systemProxy.Apply(proxyMode, port, _exclusions.DomainsDirect?.Suffix ?? new List<string>());
            }
            _connected = true;
            _connectedItem = selected;
            StopSpin();
            StartPulse();
            SetState("Подключено", "Отключить", _onBrush, WpfColors.LimeGreen);
            HintText.Text = selected.Title;
            // Protocol tabs stay disabled while connected. Disconnect re-enables them.
            AllTab.IsEnabled = VlessTab.IsEnabled = AwgTab.IsEnabled = TgTab.IsEnabled = false;
        }
        catch (Exception ex)
        {
            // Rollback order: restore the proxy first, then stop both backends, ignoring stop
            // errors so the UI always returns to idle.
            RestoreSystemProxy();
            try { _runner.Stop(); _awg.Stop(); } catch { }
            StopSpin();
            SetState("Не подключено", "Подключить", _idleBrush, WpfColors.MediumPurple);
            StatusText.Text = "Ошибка подключения";
            // Free servers get a generic hint. Other errors show up to 200 characters of the
            // message.
            HintText.Text = _hideDetails
                ? "Не удалось подключиться. Попробуйте другой сервер."
                : ex.Message.Length > 200 ? ex.Message[..200] : ex.Message;
        }
        finally
        {
            // Always runs, so the button is re-enabled and _busy cleared even after a failure, and
            // the final state is pushed to the Desktop control.
            ConnectButton.IsEnabled = true;
            _busy = false;
            SyncDesktop();
        }
    }

    /// <summary>
    /// Restores the Windows proxy before stopping the backends, then resets the flags, animation
    /// and tabs. Stop errors are caught so the window still returns to its disconnected state.
    /// </summary>
    private void Disconnect()
    {
        RestoreSystemProxy();
        try { _runner.Stop(); _awg.Stop(); }
        catch (Exception ex) { HintText.Text = ex.Message; }
        _connected = false;
        StopPulse();
        SetState("Не подключено", "Подключить", _idleBrush, WpfColors.MediumPurple);
        HintText.Text = "";
        AllTab.IsEnabled = VlessTab.IsEnabled = AwgTab.IsEnabled = TgTab.IsEnabled = true;
        // ApplyUi runs after _connected is false, so it restores the disconnected caption and
        // tab-specific hints.
        ApplyUi();
    }
}
