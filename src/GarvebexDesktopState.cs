/*
 * Immutable records describing what the desktop screen shows: one state holding the connection
 * phase, the chosen protocol and route actions, the list of servers, the selection, traffic
 * figures and a hint.
 */
using System.Collections.Generic;

namespace VpnClient;

/// <summary>
/// Ping is stored as ready-to-show text; Glow, Flag and PingInk default to null.
/// </summary>
public sealed record GarvebexDesktopServer(
    string Id,
    string Name,
    string City,
    string Ping,
    System.Windows.Media.Color? Glow = null,
    System.Windows.Media.Brush? Flag = null,
    // Цвет подписи «N мс» — только визуальная подсказка, как glow карточки.
    System.Windows.Media.Brush? PingInk = null);

/// <summary>
/// SelectedServerId links to a server only by matching an Id in Servers.
/// </summary>
public sealed record GarvebexDesktopState(
    GarvebexDesktopPhase Phase,
    GarvebexDesktopAction Protocol,
    GarvebexDesktopAction Route,
    IReadOnlyList<GarvebexDesktopServer> Servers,
    string? SelectedServerId = null,
    string? Ip = null,
    string? Download = null,
    string? Upload = null,
    int AppCount = 0,
    bool HasSubscription = false,
    string? Hint = null);
