/*
 * Serves in-memory routes over HTTP on a loopback port. AcceptLoop hands each request to Handle on
 * the thread pool. Handle counts the request by path, then answers with a 404, a redirect, a fixed
 * status, or the body. Bodies support a single byte range and optional throttling. Routes and
 * counts are concurrent dictionaries because tests change routes and read counts while handlers
 * run.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace BRILAVO.Player.Windows.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 at an ephemeral port that serves bytes the test makes, with
/// byte ranges, redirects, fixed statuses and, when asked, a slow body.
/// </summary>
internal sealed class TestServer : IDisposable
{
    /// <summary>
    /// Location is set only for redirects, and only status 200 sends a body.
    /// </summary>
    private sealed record Route(byte[] Body, string ContentType, int Status, string? Location);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Route> _routes = new();
    public ConcurrentDictionary<string, int> Requests { get; } = new();
    /// <summary>Delay after each 64 KiB sent; zero sends at once.</summary>
    public int SlowMilliseconds { get; set; }
    public string Root { get; }

    public TestServer()
    {
        // Binding port 0 makes the OS pick a free port, which is released and given to the
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Root);
        _listener.Start();
        // Runs until the listener stops.
        _ = Task.Run(AcceptLoop);
    }

    public string Url(string path) => Root + path;

    public void Serve(string path, byte[] body, string contentType = "video/mp4") => _routes[path] = new(body, contentType, 200, null);
    public void Serve(string path, string text, string contentType) => Serve(path, System.Text.Encoding.UTF8.GetBytes(text), contentType);
    public void Redirect(string path, string location) => _routes[path] = new([], "text/plain", 302, location);
    public void Fail(string path, int status) => _routes[path] = new([], "text/plain", status, null);

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is stopped, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            // Counted before the route lookup, so requests for unserved paths show up too; tests
            // rely on this with ContainsKey.
            Requests.AddOrUpdate(path, 1, (_, n) => n + 1);
            if (!_routes.TryGetValue(path, out var route)) { response.StatusCode = 404; return; }
            response.StatusCode = route.Status;
            if (route.Location is not null) { response.RedirectLocation = route.Location; return; }
            if (route.Status != 200) return;
            response.ContentType = route.ContentType;
            // With no range header, the whole body is sent with 200.
            long from = 0, to = route.Body.Length - 1;
            var range = context.Request.Headers["Range"];
            if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal))
            {
                // "bytes=100-199" gives 100 to 199, and "bytes=100-" runs to the last byte. An end
                // past the body is cut to the last byte.
                var parts = range[6..].Split('-');
                from = long.Parse(parts[0]);
                if (parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
                // A start at or past the body's end gets 416 with no body.
                if (from >= route.Body.Length) { response.StatusCode = 416; return; }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{to}/{route.Body.Length}";
            }
            // For a 1,000-byte body and bytes=100-, the length is 900.
            response.ContentLength64 = to - from + 1;
            for (var at = from; at <= to; at += 65536)
            {
                // Sent in 64 KiB chunks, each followed by the throttle delay when it is set.
                await response.OutputStream.WriteAsync(route.Body.AsMemory((int)at, (int)Math.Min(65536, to - at + 1)));
                if (SlowMilliseconds > 0) await Task.Delay(SlowMilliseconds);
            }
        }
        catch { }
        finally
        {
            // Closing sends the status set above, even after an early return or an exception.
            try { response.Close(); } catch { }
        }
    }

    public void Dispose()
    {
        // Stopping the listener also ends AcceptLoop.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
