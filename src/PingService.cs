/*
 * Measures latency to each item's endpoint, at most eight at a time, and caches the milliseconds
 * by host and port for display. MeasureAllAsync stores each result before calling the callback, so
 * Text and BrushFor already return the new value for that item. Nonzero ports are timed by a TCP
 * connect and port 0 by an ICMP echo, with a two-second limit per probe.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Media;

namespace VpnClient;

/// <summary>
/// Пинг карточек: время открытия TCP-соединения с host:port, для порта 0 (UDP-туннель
/// AmneziaWG) — ICMP-эхо. Результат хранится по host и port.
/// </summary>
public static class PingService
{
    private const int Parallel = 8;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);
    // -1 — ответа не было.
    private static readonly ConcurrentDictionary<(string, int), long> Results = new();

    public static async Task MeasureAllAsync(IEnumerable<IServerItem> items, Action<IServerItem> measured, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Items whose PingEndpoint is null are filtered out, so they start no probe and get no
        // callback.
        using var gate = new SemaphoreSlim(Parallel);
        await Task.WhenAll(items.Where(i => i.PingEndpoint is not null).Select(async item =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var (host, port) = item.PingEndpoint!.Value;
                // The result is written before measured runs, so the callback reads the fresh
                // value.
                Results[(host, port)] = await MeasureAsync(host, port, ct);
                measured(item);
            }
            finally { gate.Release(); }
        }).ToList());
    }

    private static async Task<long> MeasureAsync(string host, int port, CancellationToken ct)
    {
        // The linked source still cancels when the caller's token does, and CancelAfter adds the
        // per-probe timeout on top.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        try
        {
            if (port == 0)
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(host, Timeout, cancellationToken: limit.Token);
                return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
            }
            var watch = Stopwatch.StartNew();
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, limit.Token);
            // The measured time includes host name resolution, because ConnectAsync gets the name
            // rather than an address.
            return watch.ElapsedMilliseconds;
        }
        catch
        {
            // Caller cancellation is rethrown, while a timeout or a network error becomes -1.
            ct.ThrowIfCancellationRequested();
            return -1;
        }
    }

    /// <summary>"" до замера, «N мс» после, «недоступен» без ответа.</summary>
    public static string Text(string host, int port) =>
        !Results.TryGetValue((host, port), out var ms) ? "" : ms < 0 ? "недоступен" : $"{ms} мс";

    /// <summary>
    /// For example, 120 ms is green, 150 to 399 ms amber and 400 ms or more red; no result and -1
    /// are both gray.
    /// </summary>
    public static Brush BrushFor(string host, int port) =>
        !Results.TryGetValue((host, port), out var ms) || ms < 0 ? Inks.Gray
        : ms < 150 ? Inks.Green
        : ms < 400 ? Inks.Amber
        : Inks.Red;

    // Кисти WPF создаются при первом обращении, а не в инициализаторе PingService.
    private static class Inks
    {
        public static readonly Brush Gray = Make(0x71, 0x71, 0x7A);
        public static readonly Brush Green = Make(0x34, 0xD3, 0x99);
        public static readonly Brush Amber = Make(0xFB, 0xBF, 0x24);
        public static readonly Brush Red = Make(0xF8, 0x71, 0x71);

        private static Brush Make(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush is immutable, so it can be shared across threads.
            brush.Freeze();
            return brush;
        }
    }
}
