/*
 * Drives a WPF screen for a VPN client from state snapshots: Render copies a GarvebexDesktopState
 * into texts, Tag-based selection marks and a server list, and user input goes back out through
 * ActionRequested, ServerSelected and LightCaptionChanged. The XAML content is moved into a Grid
 * that also holds an OriginalDesignHost element. That host receives each Render call and can hide
 * or show the native screen through callbacks. A theme click cycles the Themes table, rewrites
 * resource values, re-renders the last state and recolors ping labels. UpdateWave derives gradient
 * colors from phase, server palette and theme and fades them in, while looping animations run only
 * in theme index 0 with client-area animation enabled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace VpnClient;

public partial class GarvebexDesktopView
{
    /// <summary>
    /// Deep paints the window and wave bases, and the other colors become resource brushes in
    /// ApplyTheme. Order matters because code tests theme == 0 and theme == 1 directly: index 0
    /// gets the animated, server-tinted wave and index 1 gets blended ping colors.
    /// </summary>
    static readonly (string Name, string Deep, string Tile, string Ink, string Accent, string AccentInk)[] Themes =
    {
        ("Яркая", "#100E16", "#19FFFFFF", "#FAF8FF", "#EFFC43", "#171900"),
        ("Светлая", "#F1EDF9", "#FCF9FF", "#211D34", "#6344AD", "#FFFFFF"),
        ("Тёмная", "#17151F", "#292635", "#FAF8FF", "#BFA9FF", "#261749")
    };
    /// <summary>
    /// Index into Themes. ThemeClick advances it modulo Themes.Length, so with three entries it
    /// runs 0, 1, 2, 0.
    /// </summary>
    int theme;
    OriginalDesignHost? originalDesign;
    /// <summary>
    /// Seeded offline with no servers, so the constructor's ApplyTheme can call Render(state)
    /// before any state arrives from outside.
    /// </summary>
    GarvebexDesktopState state = new(GarvebexDesktopPhase.Offline, GarvebexDesktopAction.Vless, GarvebexDesktopAction.ExceptRussia,
        Array.Empty<GarvebexDesktopServer>(), null, null, null, null, 0, false, null);
    /// <summary>
    /// Server Id to palette, recomputed only when the server list or selection changes.
    /// </summary>
    IReadOnlyDictionary<string, GarvebexServerPalettes.Palette> palettes = GarvebexServerPalettes.Assign(Array.Empty<string>());
    /// <summary>
    /// UpdateWave returns early when both colors match the last ones applied. ApplyTheme clears
    /// currentWave to force a repaint.
    /// </summary>
    Color? currentWave;
    Color? currentGlint;
    /// <summary>
    /// Compared by reference: a new list instance with identical contents still rebuilds the cards,
    /// but changes made to the same instance do not.
    /// </summary>
    IReadOnlyList<GarvebexDesktopServer>? currentServers;
    string? currentServerId;
    GarvebexDesktopServer? renderedCurrent;
    /// <summary>
    /// Starts at the enum's default value, so a first render in that phase leaves StatusDot.Fill as
    /// XAML set it.
    /// </summary>
    GarvebexDesktopPhase renderedPhase;
    /// <summary>
    /// Each ping TextBlock made by CreateServerCard is kept here with its unadjusted brush, so a
    /// theme change can recompute foregrounds without rebuilding cards.
    /// </summary>
    readonly List<(TextBlock Label, Brush Ink)> pingLabels = new();

    public event Action<GarvebexDesktopAction>? ActionRequested;
    public event Action<string>? ServerSelected;
    public event Action<bool>? LightCaptionChanged;

    public GarvebexDesktopView()
    {
        InitializeComponent();
        // The XAML-built content must be detached from Content before it is added to the Grid,
        // because a WPF element can have only one logical parent.
        var nativeScreen = (UIElement)Content;
        Content = null;
        var host = new Grid();
        host.Children.Add(nativeScreen);
        // The third callback hides the native screen. The fourth shows it again and reports false
        // through LightCaptionChanged. The fifth forwards the host's light flag.
        originalDesign = new OriginalDesignHost(
            action => ActionRequested?.Invoke(action),
            id => ServerSelected?.Invoke(id),
            () => nativeScreen.Visibility = Visibility.Hidden,
            () =>
            {
                nativeScreen.Visibility = Visibility.Visible;
                LightCaptionChanged?.Invoke(false);
            },
            isLight => LightCaptionChanged?.Invoke(isLight));
        // Added second, so it draws above nativeScreen in the same Grid cell.
        host.Children.Add(originalDesign.Element);
        Content = host;
        Loaded += (_, _) =>
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Removing before adding keeps a repeated Loaded event from subscribing
                // CloseOriginalDesign twice.
                window.Closed -= CloseOriginalDesign;
                window.Closed += CloseOriginalDesign;
            }
        };
        // Runs before Loaded and calls Render with the seeded offline state.
        ApplyTheme();
        Loaded += (_, _) => AnimateWave();
        Unloaded += (_, _) =>
        {
            // BeginAnimation with null removes the looping animations once the view leaves the
            // tree. The Loaded handler restarts them.
            WaveMid.BeginAnimation(GradientStop.OffsetProperty, null);
            PowerGlint.BeginAnimation(GradientStop.OffsetProperty, null);
            RibbonTwist.BeginAnimation(RotateTransform.AngleProperty, null);
        };
    }

    /// <summary>
    /// Texts, tags and visibility are rewritten on every call. The status dot brush, the server
    /// cards and the current-server card are rebuilt only when renderedPhase, currentServers,
    /// currentServerId or renderedCurrent show a change.
    /// </summary>
    public void Render(GarvebexDesktopState value)
    {
        state = value;
        originalDesign?.Render(value);
        // Null when SelectedServerId is null or matches no Id. The button then shows the plain
        // choose-server prompt.
        var current = value.Servers.FirstOrDefault(item => item.Id == value.SelectedServerId);
        (string Status, string Button) powerText = value.Phase switch
        {
            GarvebexDesktopPhase.Connecting => ("Подключение…", "Отменить"),
            GarvebexDesktopPhase.Online => ("Подключён", "Отключить"),
            _ => ("Не подключён", "Подключить")
        };
        StatusText.Text = powerText.Status;
        // Online distinguishes TelegramProxy from every other protocol. Phases other than
        // Connecting and Online use the default title.
        HeroTitle.Text = value.Phase switch
        {
            GarvebexDesktopPhase.Connecting => "Установка связи",
            GarvebexDesktopPhase.Online => value.Protocol == GarvebexDesktopAction.TelegramProxy ? "Прокси активен" : "VPN активен",
            _ => "Подключение"
        };
        if (renderedPhase != value.Phase)
        {
            renderedPhase = value.Phase;
            StatusDot.Fill = new SolidColorBrush(Parse(value.Phase switch
            {
                GarvebexDesktopPhase.Connecting => "#FFD68B",
                GarvebexDesktopPhase.Online => "#58DDAE",
                _ => "#A093AD"
            }));
        }
        PowerText.Text = powerText.Button;
        // Appends " VPN" so the automation name states both the action and its target.
        AutomationProperties.SetName(PowerButton, powerText.Button + " VPN");
        IpText.Text = "IP  " + (value.Ip ?? "—");
        HintLine.Text = value.Hint ?? "";
        // A whitespace-only hint is still written into the text but collapsed.
        HintLine.Visibility = string.IsNullOrWhiteSpace(value.Hint) ? Visibility.Collapsed : Visibility.Visible;
        DownloadText.Text = value.Download ?? "—";
        UploadText.Text = value.Upload ?? "—";
        Select(RealityButton, value.Protocol == GarvebexDesktopAction.Vless);
        Select(AwgButton, value.Protocol == GarvebexDesktopAction.Awg);
        Select(TelegramProxyButton, value.Protocol == GarvebexDesktopAction.TelegramProxy);
        Select(ExceptRussiaButton, value.Route == GarvebexDesktopAction.ExceptRussia);
        Select(SelectedAppsButton, value.Route == GarvebexDesktopAction.SelectedApps);
        var mode = value.Route == GarvebexDesktopAction.SelectedApps ? "Приложения через VPN" : "Приложения мимо VPN";
        AppsButton.Content = $"{mode} ({value.AppCount})";
        UpgradeButton.Visibility = value.HasSubscription ? Visibility.Collapsed : Visibility.Visible;
        // The enum name stored as a string is parsed back by ActionClick.
        RefreshButton.CommandParameter = value.HasSubscription
            ? GarvebexDesktopAction.RefreshSubscription.ToString()
            : GarvebexDesktopAction.AddSubscription.ToString();
        // Clearing renderedCurrent forces the current-server card to be rebuilt too, so its ping
        // label is registered again in the freshly cleared pingLabels.
        if (!ReferenceEquals(currentServers, value.Servers) || currentServerId != value.SelectedServerId)
        {
            currentServers = value.Servers;
            currentServerId = value.SelectedServerId;
            renderedCurrent = null;
            pingLabels.Clear();
            palettes = GarvebexServerPalettes.Assign(value.Servers.Select(entry => entry.Id));
            ServerList.Children.Clear();
            foreach (var entry in value.Servers)
            {
                var selected = entry.Id == value.SelectedServerId;
                var button = new Button
                {
                    Content = CreateServerCard(entry, selected ? "✓" : ""),
                    MinHeight = 58,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };
                AutomationProperties.SetName(button, entry.Name);
                Select(button, selected);
                // The view does not change the selection itself. It raises ServerSelected, returns
                // to the home panel and waits for a later Render with the new SelectedServerId.
                button.Click += (_, _) =>
                {
                    ServerSelected?.Invoke(entry.Id);
                    ShowServers(false);
                    CurrentServerButton.Focus();
                };
                ServerList.Children.Add(button);
            }
        }
        // Each rebuild here also appends another ping label to pingLabels.
        if (!Equals(renderedCurrent, current))
        {
            renderedCurrent = current;
            CurrentServerButton.Content = current == null ? "Выбрать сервер  ›" : CreateServerCard(current, "›");
            AutomationProperties.SetName(CurrentServerButton, current == null ? "Выбрать сервер" : "Выбрать сервер: " + current.Name);
        }
        // Called on every Render, but UpdateWave stops early when the wave and glint colors are
        // unchanged.
        UpdateWave(current);
    }

    /// <summary>
    /// Uses three columns: the flag badge (auto), the name and city (star), and the ping plus mark
    /// (auto). A null Flag collapses the badge, and an empty mark adds no mark text.
    /// </summary>
    Grid CreateServerCard(GarvebexDesktopServer server, string mark)
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var badge = new Ellipse
        {
            Width = 36,
            Height = 36,
            Margin = new Thickness(0, 0, 11, 0),
            Fill = server.Flag ?? Brushes.Transparent,
            Stroke = new SolidColorBrush(Color.FromArgb(76, 255, 255, 255)),
            Visibility = server.Flag == null ? Visibility.Collapsed : Visibility.Visible
        };
        grid.Children.Add(badge);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock { Text = server.Name, FontSize = 15, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrWhiteSpace(server.City))
            text.Children.Add(new TextBlock { Text = server.City, FontSize = 12, Opacity = 0.78, TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(text);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        Grid.SetColumn(right, 2);
        var ping = server.PingInk ?? Brushes.Gray;
        var pingText = new TextBlock
        {
            Text = server.Ping,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ReadablePing(ping)
        };
        // The raw brush is stored rather than the adjusted one, so ReadablePing can be reapplied
        // for another theme.
        pingLabels.Add((pingText, ping));
        right.Children.Add(pingText);
        if (mark.Length > 0)
            right.Children.Add(new TextBlock { Text = mark, FontSize = 16, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        grid.Children.Add(right);
        return grid;
    }

    Brush ReadablePing(Brush ink)
    {
        // Only theme index 1 and solid brushes are changed. The ping color is moved 48% of the way
        // from #211D34 toward the ink; for example, pure green (0,255,0) becomes (17,137,27).
        if (theme != 1 || ink is not SolidColorBrush color) return ink;
        return new SolidColorBrush(Mix(Parse("#211D34"), color.Color, 0.48));
    }

    void ApplyTheme()
    {
        var item = Themes[theme];
        ThemeButton.Content = "◐ " + item.Name;
        Resources["Tile"] = new SolidColorBrush(Parse(item.Tile));
        Resources["Ink"] = new SolidColorBrush(Parse(item.Ink));
        Resources["Accent"] = new SolidColorBrush(Parse(item.Accent));
        Resources["AccentInk"] = new SolidColorBrush(Parse(item.AccentInk));
        Resources["Edge"] = new SolidColorBrush(Parse(theme == 1 ? "#260F0030" : "#36FFFFFF"));
        Resources["ToolChip"] = new SolidColorBrush(Parse(theme == 1 ? "#1C6344AD" : "#24FFFFFF"));
        // A double rather than a brush. It is nonzero only in theme 0 with animation enabled.
        Resources["IdleShine"] = theme == 0 && SystemParameters.ClientAreaAnimation ? 0.23 : 0d;
        Resources["SelectedInk"] = new SolidColorBrush(Parse(theme == 0 ? item.Ink : item.AccentInk));
        WindowBase.Color = Parse(item.Deep);
        WaveBase.Color = Parse(item.Deep);
        // Forces the Render below to recolor the wave against the new Deep base.
        currentWave = null;
        Render(state);
        // Render rebuilds cards only when the list changed, so the existing labels are recolored
        // here.
        foreach (var (label, ink) in pingLabels) label.Foreground = ReadablePing(ink);
    }

    void UpdateWave(GarvebexDesktopServer? server)
    {
        // Connecting and the non-online default use fixed palettes. Online uses the selected
        // server's assigned palette, or a fixed one if the server is missing from palettes.
        var fallback = state.Phase switch
        {
            GarvebexDesktopPhase.Connecting => new GarvebexServerPalettes.Palette(Parse("#FF2157"), Parse("#FFAC83")),
            GarvebexDesktopPhase.Online => server != null && palettes.TryGetValue(server.Id, out var own)
                ? own
                : new GarvebexServerPalettes.Palette(Parse("#20D5A5"), Parse("#A0FFE0")),
            _ => new GarvebexServerPalettes.Palette(Parse("#8150FA"), Parse("#D7ADFF"))
        };
        // In theme 0 online, a non-null server Glow overrides the palette wave. Other themes
        // ignore the server and use a fixed wave plus the theme Accent as glint.
        var wave = theme == 0
            ? (state.Phase == GarvebexDesktopPhase.Online ? server?.Glow ?? fallback.Wave : fallback.Wave)
            : Parse(theme == 1 ? "#D8C7F9" : "#514069");
        var glint = theme == 0 ? fallback.Glint : Parse(Themes[theme].Accent);
        if (currentWave == wave && currentGlint == glint) return;
        currentWave = wave;
        currentGlint = glint;
        var deep = WaveBase.Color;
        // A channel-wise average with integer division. Deep (16,14,22) and wave (32,213,165) give
        // (24,113,93).
        var mid = Color.FromRgb((byte)((deep.R + wave.R) / 2), (byte)((deep.G + wave.G) / 2), (byte)((deep.B + wave.B) / 2));
        SetColor(WaveMid, mid);
        SetColor(WaveEdge, theme == 0 ? Mix(deep, wave, 0.68) : mid);
        SetColor(WindowEdge, theme == 0 ? Mix(deep, wave, 0.32) : deep);
        // Alpha is 176 in theme 0 and 52 otherwise.
        SetColor(HeroAura, Color.FromArgb(theme == 0 ? (byte)176 : (byte)52, wave.R, wave.G, wave.B));
        RibbonGlow.Stroke = new SolidColorBrush(Color.FromArgb(theme == 0 ? (byte)170 : (byte)58, glint.R, glint.G, glint.B));
        RibbonFine.Stroke = RibbonGlow.Stroke;
        SetColor(PowerTint, theme == 0 ? wave : Parse(Themes[theme].Accent));
        SetColor(PowerShade, Mix(Parse("#302052"), theme == 0 ? wave : Parse(Themes[theme].Accent), 0.58));
        SetColor(PowerGlint, glint);
        Resources["SelectedTile"] = new SolidColorBrush(theme == 0
            ? Color.FromArgb(70, glint.R, glint.G, glint.B)
            : Parse(Themes[theme].Accent));
        Resources["SelectedEdge"] = new SolidColorBrush(theme == 0
            ? Color.FromArgb(153, glint.R, glint.G, glint.B)
            : Parse(Themes[theme].Accent));
        Resources["ShineTint"] = Color.FromArgb(165, glint.R, glint.G, glint.B);
        // Restarts the loops so their duration matches the current phase.
        AnimateWave();
    }

    void AnimateWave()
    {
        WaveMid.BeginAnimation(GradientStop.OffsetProperty, null);
        PowerGlint.BeginAnimation(GradientStop.OffsetProperty, null);
        RibbonTwist.BeginAnimation(RotateTransform.AngleProperty, null);
        // All three animations are stopped first, so repeated calls don't stack. New ones start
        // only in theme 0 with animation enabled.
        if (theme != 0 || !SystemParameters.ClientAreaAnimation) return;
        // AutoReverse doubles each cycle: 1600 ms while connecting, otherwise 2600 ms.
        var duration = TimeSpan.FromMilliseconds(state.Phase == GarvebexDesktopPhase.Connecting ? 800 : 1300);
        WaveMid.BeginAnimation(GradientStop.OffsetProperty,
            new DoubleAnimation(0.46, 0.76, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        PowerGlint.BeginAnimation(GradientStop.OffsetProperty,
            new DoubleAnimation(0.14, 0.86, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        RibbonTwist.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(-8, 14, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
    }

    /// <summary>
    /// Linear interpolation per channel that yields an opaque color, truncating toward zero. A
    /// fraction of 0 returns from and 1 returns to.
    /// </summary>
    static Color Mix(Color from, Color to, double fraction) => Color.FromRgb(
        (byte)(from.R + (to.R - from.R) * fraction),
        (byte)(from.G + (to.G - from.G) * fraction),
        (byte)(from.B + (to.B - from.B) * fraction));

    static void SetColor(GradientStop stop, Color color)
    {
        // Read before the animation is removed, so the fade starts from the color currently on
        // screen, even in the middle of a transition.
        var previous = stop.Color;
        stop.BeginAnimation(GradientStop.ColorProperty, null);
        stop.Color = color;
        if (!SystemParameters.ClientAreaAnimation) return;
        // FillBehavior.Stop lets the base value set above show once the 420 ms fade ends.
        stop.BeginAnimation(GradientStop.ColorProperty,
            new ColorAnimation(previous, color, TimeSpan.FromMilliseconds(420)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Accepts #RRGGBB and #AARRGGBB. Text the converter rejects throws.
    /// </summary>
    static Color Parse(string text) => (Color)ColorConverter.ConvertFromString(text);
    static void Select(Button button, bool active) => button.Tag = active ? "Active" : null;

    /// <summary>
    /// The sweep takes 4.8 s while idle and 1.4 s under the mouse. Unload passes 0, which stops it.
    /// </summary>
    void GlassButtonLoaded(object sender, RoutedEventArgs e) => SweepGlass(sender, 4.8);
    void GlassButtonUnloaded(object sender, RoutedEventArgs e) => SweepGlass(sender, 0);
    void GlassButtonEnter(object sender, System.Windows.Input.MouseEventArgs e) => SweepGlass(sender, 1.4);
    void GlassButtonLeave(object sender, System.Windows.Input.MouseEventArgs e) => SweepGlass(sender, 4.8);

    static void SweepGlass(object sender, double seconds)
    {
        // Returns silently unless the button's template has a Border named Glow with a
        // LinearGradientBrush background.
        if (sender is not Button button || button.Template?.FindName("Glow", button) is not Border glow || glow.Background is not LinearGradientBrush brush)
            return;
        if (brush.IsFrozen)
        {
            // A frozen brush, for example one shared from a style, cannot be animated, so each
            // button gets its own clone.
            brush = brush.CloneCurrentValue();
            glow.Background = brush;
        }
        if (brush.RelativeTransform is not TranslateTransform move || move.IsFrozen)
        {
            move = new TranslateTransform(-1, 0);
            brush.RelativeTransform = move;
        }
        // Resets X to 0 before deciding whether to restart. The animation then moves the gradient
        // from -1 to 1 brush widths, sweeping it fully across.
        move.BeginAnimation(TranslateTransform.XProperty, null);
        move.X = 0;
        if (seconds == 0 || !SystemParameters.ClientAreaAnimation) return;
        move.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Exactly one of HomePanel and ServerPanel is visible, and the matching nav button is marked
    /// active.
    /// </summary>
    void ShowServers(bool show)
    {
        HomePanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        ServerPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        Select(HomeButton, !show);
        Select(ServersButton, show);
    }

    void HomeClick(object sender, RoutedEventArgs e) => ShowServers(false);
    void ServersClick(object sender, RoutedEventArgs e) => ShowServers(true);
    void ThemeClick(object sender, RoutedEventArgs e)
    {
        theme = (theme + 1) % Themes.Length;
        ApplyTheme();
    }
    void CloseOriginalDesign(object? sender, EventArgs e)
    {
        // Runs when the hosting window closes, as wired in the Loaded handler.
        originalDesign?.Dispose();
    }
    void ActionClick(object sender, RoutedEventArgs e)
    {
        // Ignores senders whose CommandParameter is not a string that Enum.TryParse accepts.
        // Numeric strings also parse.
        if (sender is Button button && button.CommandParameter is string text &&
            Enum.TryParse<GarvebexDesktopAction>(text, out var action))
            ActionRequested?.Invoke(action);
    }
}
