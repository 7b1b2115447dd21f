/*
 * Defines the desktop actions a user can trigger, from toggling the connection to opening logs,
 * and a three-step connection phase.
 */
namespace VpnClient;

public enum GarvebexDesktopAction
{
    ToggleConnection,
    Vless,
    Awg,
    TelegramProxy,
    ExceptRussia,
    SelectedApps,
    Apps,
    Site,
    Telegram,
    Ping,
    AddSubscription,
    RefreshSubscription,
    ManageSubscriptions,
    NetworkSettings,
    CopyIp,
    Logs,
}

/// <summary>
/// Phase values are pinned explicitly, so the integer order Offline &lt; Connecting &lt; Online
/// holds regardless of member order.
/// </summary>
public enum GarvebexDesktopPhase
{
    Offline = 0,
    Connecting = 1,
    Online = 2,
}
