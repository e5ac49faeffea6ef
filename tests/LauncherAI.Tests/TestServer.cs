/*
 * Serves a folder over HTTP on a loopback port for the tests. The constructor picks a free port,
 * starts the listener and launches a background loop. That loop answers each request with the file
 * under the URL path, or with 404, until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace LauncherAI.Tests;

// Serves the files of one folder on 127.0.0.1 for the tests, as the update server would; a missing file answers 404.
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public TestServer(string folder)
    {
        _folder = folder;
        // Binding to port 0 lets the OS choose a free port, which is read and then released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var path = Path.Combine(_folder, context.Request.Url.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
