/*
 * Runs a named pipe per user so a second process can hand a message to the one already running.
 * StartServer loops on a background task: it accepts one client at a time, reads up to ImportMax
 * bytes within 3 seconds and raises Received with the UTF-8 text. Send is the client side and
 * returns false when no server answers. Dispose cancels the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace VpnClient;

/// <summary>
/// Вторая копия передаёт ссылку в уже запущенную и сразу же выходит — иначе на каждый клик
/// по ссылке появлялось бы новое окно. Канал строго под своего пользователя.
/// </summary>
public sealed class InstanceBridge : IDisposable
{
    private const int ImportMax = 120_000;

    /// <summary>
    /// The current user's SID is part of the pipe name, so each user gets a separate pipe. The name
    /// falls back to "user" when no SID is available.
    /// </summary>
    private static string PipeName
    {
        get
        {
            var user = WindowsIdentity.GetCurrent().User?.Value ?? "user";
            return $@"VelroVia.Bridge.{user}";
        }
    }

    private readonly CancellationTokenSource _cts = new();

    public event Action<string>? Received;

    public void StartServer()
    {
        // The pipe ACL grants read/write to the current user's SID only.
        var security = new PipeSecurity();
        var me = WindowsIdentity.GetCurrent().User!;
        security.AddAccessRule(new PipeAccessRule(me, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Allows a single server instance. A fresh pipe is created for each message
                    // and disposed after it.
                    using var server = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 0, 0, security);
                    await server.WaitForConnectionAsync(_cts.Token);

                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    // Sets a 3-second read deadline. When it expires the exception is caught, _cts
                    // is still live, and the loop goes on waiting; the partial text is dropped.
                    limit.CancelAfter(3000);

                    var buf = new byte[ImportMax];
                    var total = 0;
                    int n;
                    // Reading stops when the client closes (a read returns 0) or the buffer fills.
                    while (total < buf.Length && (n = await server.ReadAsync(buf.AsMemory(total), limit.Token)) > 0)
                        total += n;

                    var text = Encoding.UTF8.GetString(buf, 0, total);
                    // Handlers run on the thread-pool thread, not the caller's thread.
                    if (text.Length > 0) Received?.Invoke(text);
                }
                catch (OperationCanceledException)
                {
                    if (_cts.IsCancellationRequested) break;
                }
                catch
                {
                    await Task.Delay(200); // при ошибке не крутим процессор
                }
            }
        });
    }

    /// <summary>Возвращает false, если до запущенной копии не удалось достучаться.</summary>
    public static bool Send(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(3000);
            // Sends at most 60,000 characters, encoded as UTF-8.
            var bytes = Encoding.UTF8.GetBytes(message.Length > 60_000 ? message[..60_000] : message);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cancelling makes WaitForConnectionAsync throw, which exits the server loop.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
