/*
 * Hosts the app page in a WebView2 and routes the page's JSON web messages to the download manager
 * and to the playback crash diagnostics. Replies go back as JSON through Post. Initialisation maps
 * app.local to the wwwroot folder, filters requests to offline.local, and hooks the request,
 * message and navigation events before the first navigation. Play records the folder of the chosen
 * finished download. OnOfflineRequest then serves names from that folder, and only while the
 * manager still reports the path as playable. playback.begin and playback.end bracket each
 * playback, so the diagnostics can tell a clean end from a crash, and the manager is told whether
 * playback is active.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace BRILAVO.Player.Windows;

/// <summary>
/// The app's one window: a WebView2 showing wwwroot/index.html at https://app.local/, joined to
/// the download manager and the crash diagnostics through web messages.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Web defaults give camelCase names and the same shape the page receives from every Post call.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private readonly WebView2 _webView = new();
    private readonly OfflineDownloadManager _downloads;
    /// <summary>
    /// Folder of the file last handed out by Play. While it is null, every offline.local request
    /// gets a 404.
    /// </summary>
    private string? _offlineFolder;
    /// <summary>
    /// Kept from the latest playback.begin because each playback.update passes it again to the
    /// diagnostics.
    /// </summary>
    private string _playbackExtension = "";
    /// <summary>
    /// Set by the first completed navigation so the previous-issue check runs once per window.
    /// </summary>
    private bool _previousIssueChecked;

    public MainWindow()
    {
        Title = "BRILAVO Player";
        Content = _webView;
        // The manager gets Post as its notify callback, so its messages from any thread reach the
        // page through the UI thread's queue.
        _downloads = new OfflineDownloadManager(Post);
        // Disposing the manager when the window closes ends its work along with the window.
        Closed += (_, _) => _downloads.Dispose();
        // Not awaited; InitializeWebViewAsync catches and logs its own failures.
        _ = InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // CoreWebView2 is only usable after this completes, so every setup step below waits
            // for it.
            await _webView.EnsureCoreWebView2Async();
            var core = _webView.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping("app.local", Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
            // offline.local has no folder mapping: a mapped host never raises WebResourceRequested,
            // and every request to it must be checked against the finished downloads.
            core.AddWebResourceRequestedFilter("https://offline.local/*", CoreWebView2WebResourceContext.All);
            // The handlers are attached before Navigate so the first page load's messages and its
            // completion are not missed.
            core.WebResourceRequested += OnOfflineRequest;
            core.WebMessageReceived += OnWebMessage;
            core.NavigationCompleted += OnNavigationCompleted;
            core.Navigate("https://app.local/index.html");
        }
        catch (Exception ex)
        {
            // The failure goes to startup.log and is not rethrown, so the window stays open with
            // an empty WebView.
            StartupDiagnostics.LogException("WebView2 initialisation failed", ex);
        }
    }

    /// <summary>Notify messages come from download threads, so they are posted on the UI thread.</summary>
    private void Post(object message)
    {
        // Serialised on the calling thread, so only the finished JSON string is queued to the UI
        // thread.
        var json = JsonSerializer.Serialize(message, WebJson);
        // The null-conditional skips posting when the WebView has no core yet.
        DispatcherQueue.TryEnqueue(() => _webView.CoreWebView2?.PostWebMessageAsJson(json));
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Only the first load asks: a later reload would take the running playback for a crash.
        if (_previousIssueChecked) return;
        _previousIssueChecked = true;
        // ConsumePreviousIssue returns a stored issue once, so the page hears about a crash from
        // the last run at most once.
        if (PlaybackCrashDiagnosticsWindows.ConsumePreviousIssue() is { } issue)
            Post(new { type = "diagnostics.previousIssue", issue });
    }

    /// <summary>
    /// A missing or non-string property gives "" rather than null; a message without "id" calls the
    /// handlers with an empty id.
    /// </summary>
    private static string Text(JsonElement message, string name)
        => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// Truncates toward zero: 1500.9 becomes 1500. A missing or non-numeric property gives 0.
    /// </summary>
    private static long Number(JsonElement message, string name)
        => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? (long)value.GetDouble() : 0;

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Malformed JSON is dropped silently. Other exceptions are not caught here.
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var message = document.RootElement;
            // A root that is an array, string or number is ignored.
            if (message.ValueKind != JsonValueKind.Object) return;
            var id = Text(message, "id");
            // Unknown message types fall through the switch and do nothing.
            switch (Text(message, "type"))
            {
                case "offline.list": _downloads.Publish(); break;
                case "offline.start": _downloads.Start(id, Text(message, "title"), Text(message, "url"), Text(message, "imageUrl")); break;
                case "offline.pause": _downloads.Pause(id); break;
                case "offline.resume": _downloads.Resume(id); break;
                case "offline.delete": _downloads.Delete(id); break;
                case "offline.attach": _downloads.AttachUrl(id, Text(message, "url")); break;
                // Clamped before the int cast: "gb": 5000 becomes 1000, and -3 becomes 0.
                case "offline.storageLimit": _downloads.SetStorageLimitGb((int)Math.Clamp(Number(message, "gb"), 0, 1000)); break;
                case "offline.play": Play(id); break;
                case "playback.begin":
                    _playbackExtension = Text(message, "sourceExtension");
                    PlaybackCrashDiagnosticsWindows.BeginPlayback("offline", id, Text(message, "title"), _playbackExtension, "webview2");
                    _downloads.SetPlaybackActive(true);
                    break;
                case "playback.update":
                    // Width and height are clamped into the uint range, so a negative value
                    // becomes 0.
                    PlaybackCrashDiagnosticsWindows.UpdatePlayback(Text(message, "state"), Number(message, "positionMs"), Number(message, "durationMs"), _playbackExtension, "webview2",
                        (uint)Math.Clamp(Number(message, "width"), 0, uint.MaxValue), (uint)Math.Clamp(Number(message, "height"), 0, uint.MaxValue), 0, Number(message, "lostPictures"));
                    break;
                case "playback.error": PlaybackCrashDiagnosticsWindows.NotePlaybackError(Text(message, "reason")); break;
                case "playback.end":
                    PlaybackCrashDiagnosticsWindows.EndPlayback();
                    _downloads.SetPlaybackActive(false);
                    break;
            }
        }
        catch (JsonException) { }
    }

    private void Play(string id)
    {
        // Null when the id does not name a finished, playable download.
        var path = _downloads.GetPlayablePath(id);
        if (path is null)
        {
            Post(new { type = "offline.error", id, reason = "offline_file_unavailable" });
            return;
        }
        // Each play replaces the folder, so offline.local serves only from the folder of the
        // latest played file.
        _offlineFolder = Path.GetDirectoryName(path);
        Post(new { type = "offline.playable", id, title = _downloads.GetTitle(id), url = "https://offline.local/" + Uri.EscapeDataString(Path.GetFileName(path)) });
    }

    /// <summary>
    /// Serves a finished download from its folder, and 404 for any other name. A ranged request
    /// gets at most 4 MiB from its start, which is enough for the video element to seek.
    /// </summary>
    private void OnOfflineRequest(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // The reverse of the escaping done in Play, giving back the plain file name.
        var name = Uri.UnescapeDataString(new Uri(args.Request.Uri).AbsolutePath.TrimStart('/'));
        var path = _offlineFolder is null ? null : Path.Combine(_offlineFolder, name);
        // Built once and reused by both refusal paths below.
        var notFound = sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        // Only a path the manager reports as playable is opened; anything else in the folder gets
        // a 404.
        if (path is null || !_downloads.HasPlayablePath(path))
        {
            args.Response = notFound;
            return;
        }
        try
        {
            // Left open on the 200 path because the response reads from the stream after this
            // handler returns.
            var file = File.OpenRead(path);
            var range = args.Request.Headers.Contains("Range") ? args.Request.Headers.GetHeader("Range") : "";
            // Only the start of "bytes=start-end" is read, and the end is ignored. A missing
            // header, another unit, an unparsable start, or a start at or past the file length
            // gives the whole file with 200.
            if (!range.StartsWith("bytes=", StringComparison.Ordinal) || !long.TryParse(range[6..].Split('-')[0], out var from) || from >= file.Length)
            {
                args.Response = sender.Environment.CreateWebResourceResponse(file.AsRandomAccessStream(), 200, "OK", "Accept-Ranges: bytes");
                return;
            }
            using (file)
            {
                // For a 10 MiB file, bytes=0- gives 4 MiB with Content-Range bytes
                // 0-4194303/10485760, while bytes=9437184- gives only the last 1 MiB.
                var slice = new byte[Math.Min(4L * 1024 * 1024, file.Length - from)];
                file.Position = from;
                // A file that shrank after opening makes ReadExactly throw EndOfStreamException,
                // an IOException, which ends in the 404 below.
                file.ReadExactly(slice);
                args.Response = sender.Environment.CreateWebResourceResponse(new MemoryStream(slice).AsRandomAccessStream(), 206, "Partial Content",
                    $"Accept-Ranges: bytes\r\nContent-Range: bytes {from}-{from + slice.Length - 1}/{file.Length}");
            }
        }
        catch (IOException)
        {
            // A file that vanished or is locked between the check and the read gets a 404 instead
            // of an error.
            args.Response = notFound;
        }
    }
}
