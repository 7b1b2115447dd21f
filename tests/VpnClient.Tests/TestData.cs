/*
 * Shared fixtures: a fixed 32-byte key, a minimal AmneziaWG config, a base64url helper and a
 * loopback HTTP server.
 */
using System.Net;

namespace VpnClient.Tests;

internal static class TestData
{
    /// <summary>
    /// Bytes 1 to 32 in standard base64, a well-formed 32-byte key used as both private and public
    /// key.
    /// </summary>
    public static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

    /// <summary>
    /// extra lands at the end of the Interface section, so tests can inject lines such as hooks.
    /// </summary>
    public static string AwgConfig(string extra = "") =>
        $"[Interface]\nPrivateKey = {Key}\nAddress = 10.8.0.2/32\nJc = 4\nH1 = 12345\n{extra}\n[Peer]\nPublicKey = {Key}\nEndpoint = awg.example.net:51820\nAllowedIPs = 0.0.0.0/0\n";

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is removed.
    /// </summary>
    public static string Base64Url(string text) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>HTTP-сервер на 127.0.0.1: каждый запрос отдаётся обработчику.</summary>
    public sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public Loopback(Action<HttpListenerContext> handle)
        {
            Url = $"http://127.0.0.1:{SingBoxRunner.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop serves one request at a time until Dispose closes the listener. Exceptions
            // from the handler or from closing are swallowed.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        handle(context);
                        // Closing the response sends it even when the handler wrote nothing, as
                        // with the status-only 404 handler.
                        context.Response.Close();
                    }
                    catch { }
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
