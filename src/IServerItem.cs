/*
 * Describes what a WPF server card binds to: texts, opacity, visibilities and brushes, plus an
 * optional host/port endpoint to ping and a NotifyPing method for ping updates.
 */
using System.Windows;
using System.Windows.Media;

namespace VpnClient;

public interface IServerItem
{
    string Title { get; }
    string Subtitle { get; }
    string Badge { get; }
    double CardOpacity { get; }
    Visibility SubtitleVisibility { get; }
    Visibility BadgeVisibility { get; }
    Brush FlagBrush { get; }
    Brush AccentBrush { get; }
    string PingText { get; }
    Brush PingBrush { get; }
    (string Host, int Port)? PingEndpoint { get; }
    void NotifyPing();
}
