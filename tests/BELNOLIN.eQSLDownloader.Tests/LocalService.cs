/*
 * Finds a free loopback port by briefly binding a TcpListener to port 0, then serves HttpListener
 * requests there from a background loop until Dispose closes it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BELNOLIN.eQSLDownloader.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1, on a free port, that answers every request with the given
/// status and body.
/// </summary>
public sealed class LocalService : IDisposable
{
    private readonly HttpListener listener = new HttpListener();

    public string Url { get; }

    public LocalService(int status, string body)
    {
        // Port 0 makes the system choose an unused port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
