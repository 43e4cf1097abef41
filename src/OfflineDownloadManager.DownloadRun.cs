/*
 * Runs one offline download per entry and decides what happens when it ends: done, paused,
 * restarted, retried after a delay, or failed with a fixed error code. Shared state (_entries,
 * _running, _resumeAfterCancel, _autoPaused, _deleting, _disposed) is only touched under _sync.
 * Each run owns the CancellationTokenSource stored for its id in _running, and only the run whose
 * source is still stored there may remove it. Network and file work happens outside the lock,
 * while Save and Publish follow every status change.
 */
using System.Xml;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    /// <summary>
    /// Mutable state of one download, changed by the run under _sync and persisted through Save.
    /// </summary>
    private sealed class Entry
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Extension { get; set; } = "mp4";
        public string Kind { get; set; } = "";
        public string Status { get; set; } = "paused";
        public double Percentage { get; set; } = -1;
        public string? ImageUrl { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public long SpeedBytesPerSecond { get; set; }
        public bool ResumeOnLaunch { get; set; }
        public int RetryCount { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Splits length bytes into inclusive ranges, giving the remainder to the first ranges. For
    /// example, length 10 with 3 connections gives (0,3), (4,6), (7,9). Length 2 gives only two
    /// ranges, and length 0 gives the single range (0,-1).
    /// </summary>
    private static (long Start, long End)[] SplitRanges(long length, int connections = 3)
    {
        var count = Math.Max(1, Math.Min(connections, (int)Math.Min(length, Int32.MaxValue)));
        var ranges = new (long Start, long End)[count];
        var baseLength = length / count;
        var remainder = length % count;
        long start = 0;
        for (var index = 0; index < count; index++)
        {
            var segment = baseLength + (index < remainder ? 1 : 0);
            ranges[index] = (start, start + segment - 1);
            start += segment;
        }
        return ranges;
    }

    /// <summary>
    /// Maps an exception to a fixed error code. Only the listed IOException messages, or
    /// provider_http_ followed by exactly three digits, pass through. Any other IOException becomes
    /// download_io_error, and any other exception becomes download_failed.
    /// </summary>
    private static string SafeDownloadError(Exception ex)
    {
        if (ex is HttpRequestException)
            return "network_or_provider_error";
        if (ex is UnauthorizedAccessException)
            return "storage_permission_denied";
        if (ex is IOException io)
        {
            if (io.Message is "too_many_provider_redirects" or "unsafe_hls_segment_location" or "download_insufficient_space" or "provider_returned_non_video" or "hls_segment_not_video" or "invalid_dash_manifest" or "empty_hls_segment" or "empty_hls_download" or "hls_playlist_too_large" or "invalid_hls_byte_range" or "dash_too_many_segments" or "dash_segment_not_media" or "download_storage_limit" or "invalid_hls_playlist" or "unsupported_drm_dash" or "unsupported_encrypted_or_fragmented_hls" or "live_hls_cannot_be_downloaded_as_vod" or "unsupported_hls_segment_container" or "unsupported_nested_hls_master" or "unsupported_dash_segment_list" or "hls_provider_invalid_byte_range" or "unsupported_fmp4_init_map" or "unsupported_dash_timeline" or "unsupported_dash_template" or "unsupported_fmp4_multiple_init_maps" or "unsupported_fmp4_fragment_layout" or "dash_provider_invalid_byte_range" or "live_dash_cannot_be_downloaded_as_vod" or "invalid_dash_byte_range" or "incomplete_dash_segment" or "unsupported_dash_layout" or "provider_range_mismatch" or "unsafe_dash_segment_location" or "unsupported_dash_open_timeline" or "range_not_satisfiable_reopen_media" or "incomplete_download")
                return io.Message;
            if (System.Text.RegularExpressions.Regex.IsMatch(io.Message, "^provider_http_[0-9]{3}$"))
                return io.Message;
            return "download_io_error";
        }
        return "download_failed";
    }

    /// <summary>
    /// Storage limits, an invalid request and every code starting with unsafe_ end the download for
    /// good. Any other code may be retried.
    /// </summary>
    private static bool IsRetryableDownloadError(string error) =>
        error is not ("download_storage_limit" or "download_insufficient_space" or "invalid_download_request" or "unsafe_dash_segment_location")
        && !error.StartsWith("unsafe_", StringComparison.Ordinal);

    /// <summary>
    /// Waits 30, 60 and then 120 seconds for attempts 1, 2 and 3 or more. It restarts only if the
    /// entry is still the same object, still downloading with ResumeOnLaunch set, and has no run
    /// registered.
    /// </summary>
    private async Task RetryAfterFailureAsync(Entry e, Uri url, int attempt)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(attempt switch { 1 => 30, 2 => 60, _ => 120 })); }
        catch { return; }
        lock (_sync)
        {
            if (_disposed || !_entries.TryGetValue(e.Id, out var current) || !ReferenceEquals(current, e) || !e.ResumeOnLaunch || e.Status != "downloading" || _running.ContainsKey(e.Id))
                return;
            // While playback is active, a retry becomes an app pause so it can be resumed later
            // instead of competing with playback.
            if (_playbackActive)
            {
                e.Status = "paused";
                _autoPaused.Add(e.Id);
                Save();
                Publish();
                return;
            }
            var cts = new CancellationTokenSource();
            // Registered before starting, so a Pause or Dispose arriving at once can already
            // cancel the new run.
            _running[e.Id] = cts;
            _ = DownloadAsync(e, url, cts);
        }
    }

    private async Task DownloadAsync(Entry e, Uri url, CancellationTokenSource cts)
    {
        // The reset state is saved and published before any media work, so a crash leaves the
        // entry marked downloading.
        var token = cts.Token;
        var completed = false;
        try
        {
            e.Status = "downloading";
            e.Error = null;
            e.SpeedBytesPerSecond = 0;
            e.Percentage = -1;
            Save();
            Publish();
            await DownloadMedia(e, url, token);
            completed = true;
            return;
        }
        catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested && ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            lock (_sync)
            {
                // A removed or replaced entry belongs to someone else, so the run leaves it
                // untouched.
                if (_disposed || !_entries.TryGetValue(e.Id, out var current) || !ReferenceEquals(current, e)) return;
                // A Resume that arrived while cancelling restarts at once with a new source. The
                // finally block then sees it no longer owns _running and leaves the new run alone.
                if (_resumeAfterCancel.Remove(e.Id))
                {
                    e.Status = "downloading";
                    Save();
                    Publish();
                    var nextToken = new CancellationTokenSource();
                    _running[e.Id] = nextToken;
                    _ = DownloadAsync(e, url, nextToken);
                    return;
                }
                // An app-paused entry keeps the status it was already given.
                if (!_autoPaused.Contains(e.Id))
                    e.Status = "paused";
                e.Error = null;
                Save();
                Publish();
            }
            return;
        }
        catch (Exception ex)
        {
            Entry? retryEntry = null; var retryAttempt = 0;
            lock (_sync)
            {
                if (_disposed || !_entries.TryGetValue(e.Id, out var current) || !ReferenceEquals(current, e)) return;
                _resumeAfterCancel.Remove(e.Id);
                var safe = SafeDownloadError(ex);
                var pausedByApp = _autoPaused.Contains(e.Id);
                e.SpeedBytesPerSecond = 0;
                // A failure during an app pause stays paused but keeps its error code.
                if (pausedByApp || !IsRetryableDownloadError(safe))
                {
                    e.Status = pausedByApp ? "paused" : "failed";
                    e.Error = safe;
                }
                else
                {
                    // RetryCount only grows here, so the fourth retryable failure, or one without
                    // ResumeOnLaunch, becomes failed. While a retry is pending the status stays
                    // downloading, which RetryAfterFailureAsync checks.
                    retryAttempt = ++e.RetryCount;
                    if (retryAttempt <= 3 && e.ResumeOnLaunch)
                    {
                        e.Status = "downloading"; e.Error = null; retryEntry = e;
                    }
                    else { e.Status = "failed"; e.Error = safe; }
                }
                Save();
                Publish();
            }
            // Scheduled outside the lock; it takes _sync itself after the delay.
            if (retryEntry is not null)
                _ = RetryAfterFailureAsync(retryEntry, url, retryAttempt);
        }
        finally
        {
            var disposed = false;
            var resume = false;
            lock (_sync)
            {
                // Only the run that still owns the id clears it, so a newer run's source is never
                // removed.
                var owned = _running.TryGetValue(e.Id, out var running) && ReferenceEquals(running, cts);
                if (owned) _running.Remove(e.Id);
                // A Resume that came after the catch block still restarts the download below.
                resume = _resumeAfterCancel.Remove(e.Id) && owned && !completed;
                disposed = _disposed;
                // Delete left a running download's files to this writer; they go now that it
                // has stopped, and the id can be started again.
                if (_deleting.Remove(e.Id)) DeleteEntryFiles(e);
            }
            // Disposed only once no Pause, Delete or Dispose can reach it through _running.
            cts.Dispose();
            // A completed run publishes nothing here.
            if (!completed && !disposed)
                Publish();
            // Called outside the lock after this run's source is gone, so the restart can register
            // a new one.
            if (resume && !disposed) Resume(e.Id);
        }
    }

    private sealed record DownloadedHlsSegment(int Index, string TempPath, long Bytes, string Sha256);
    private readonly record struct HlsSegment(Uri Url, long? Offset, long? Length, bool Initialization = false);
    private readonly record struct HlsPlaylist(List<HlsSegment> Segments, bool FragmentedMp4);
    private sealed record DashResource(int Index, Uri Url, long? Offset, long? Length, string LocalPath, string LocalName);
    private sealed class HlsCheckpoint
    {
        public int CompletedSegments { get; set; }
        public long CompletedBytes { get; set; }
        public long LastSegmentBytes { get; set; }
        public string ManifestIdentity { get; set; } = "";
        public string LastSegmentSha256 { get; set; } = "";
    }

    /// <summary>
    /// The flag makes any run that ends afterwards return early. Clearing pending resumes and app
    /// pauses keeps cancelled runs from restarting.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _resumeAfterCancel.Clear();
            _autoPaused.Clear();
            foreach (var cts in _running.Values)
                cts.Cancel();
        }
        Save();
    }

    internal static TimeSpan? ParseIso8601Duration(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Parses an xs:duration, for example PT1M30S becomes 90 seconds. Text that does not parse
        // gives null instead of throwing.
        try { return XmlConvert.ToTimeSpan(value); }
        catch { return null; }
    }
}
