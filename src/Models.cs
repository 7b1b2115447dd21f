/*
 * Declares three enums: tunnel protocols, split-tunnel selection mode, and system proxy handling.
 */
using System.Text.Json.Nodes;

namespace VpnClient;

public enum VpnProtocol
{
    Vless,
    AmneziaWg,
    Telegram,
    All,
}

public enum TunnelMode
{
    ExceptSelected,
    OnlySelected,
}

public enum SystemProxyMode
{
    Unchanged,
    Set,
    Pac,
    Clear,
}
