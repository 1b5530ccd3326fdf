/*
 * Serves HTTP on a loopback port found by briefly binding a TcpListener to port 0, then passes
 * each request to respond on a background loop, counts it and closes its response.
 */
using System.Net;
using System.Net.Sockets;

namespace ResonanceCloudBridge.Tests;

/// <summary>
/// An HTTP server on a free loopback port; respond handles each request before its response is
/// closed.
/// </summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackHttpServer(Action<HttpListenerContext> respond)
    {
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        }
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes this wait throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Requests++;
                respond(context);
                // The client gets its response only after this close, so respond has finished by
                // then.
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public int Requests { get; private set; }

    public void Dispose() => _listener.Close();
}
