using System.Windows;
using System.Windows.Controls;

namespace VpnClient;

/// <summary>
/// Заглушка хоста оригинального дизайна экрана: сам дизайн не входит в этот код.
/// Пустой элемент, свёрнутый и не принимающий клики, — виден и работает родной экран
/// GarvebexDesktopView; hideNative не вызывается, держать и освобождать нечего.
/// </summary>
public sealed class OriginalDesignHost : IDisposable
{
    public OriginalDesignHost(Action<GarvebexDesktopAction> onAction, Action<string> onServerSelected,
        Action hideNative, Action showNative, Action<bool> onLightCaption)
    {
    }

    public UIElement Element { get; } = new Border { Visibility = Visibility.Collapsed, IsHitTestVisible = false };

    public void Render(GarvebexDesktopState state)
    {
    }

    public void Dispose()
    {
    }
}
