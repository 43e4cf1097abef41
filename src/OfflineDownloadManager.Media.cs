/*
 * Decides how to fetch a media URL and runs the direct-file download. A probe request reads at
 * most 64 bytes and sorts the source into HLS, DASH or a direct file by its final path, content
 * type and leading text. For direct files that answered with a partial range, a second one-byte
 * range request decides between the parallel ranged path and a single stream. DownloadMedia holds
 * _downloadPermit for the whole run and, on the direct paths, moves Partial(e) to Finished(e)
 * under _sync only while the entry is still the current one.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    /// <summary>
    /// The checks run in a fixed order: HLS first, then DASH, then the HTML rejection. An .m3u8
    /// path or #EXTM3U text therefore wins even when the server labels the body text/html.
    /// </summary>
    private async Task<DownloadSourceProbe> ProbeDownloadSourceAsync(Uri url, CancellationToken token)
    {
        var (response, finalUrl) = await SendSafeMediaWithFinalUriAsync(url, 0L, token, 2048L);
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The numeric status goes into the message, so a 404 becomes "provider_http_404".
                throw new IOException("provider_http_" + (int)response.StatusCode);
            }

            var contentType = (response.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
            var buffer = new byte[64];
            var count = 0;
            await using (var sample = await response.Content.ReadAsStreamAsync(token))
            {
                // A single ReadAsync may return fewer bytes than asked for, so the loop reads
                // until 64 bytes arrive or the stream ends.
                while (count < buffer.Length)
                {
                    var read = await sample.ReadAsync(buffer.AsMemory(count, buffer.Length - count), token);
                    if (read <= 0) break;
                    count += read;
                }
            }

            // A leading BOM and whitespace are trimmed so that "#EXTM3U" or "<MPD" still match at
            // the start. Only ASCII prefixes are tested, so a multi-byte character cut at byte 64
            // does not matter.
            var text = Encoding.UTF8.GetString(buffer, 0, count).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            // Uses finalUrl rather than the requested url, lowercased so extension tests ignore
            // case.
            var path = finalUrl.AbsolutePath.ToLowerInvariant();
            if (path.EndsWith(".m3u8", StringComparison.Ordinal) ||
                contentType.Contains("mpegurl", StringComparison.Ordinal) ||
                contentType.Contains("vnd.apple", StringComparison.Ordinal) ||
                text.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                return new DownloadSourceProbe(finalUrl, "hls", "ts", contentType, false, -1);
            }

            // "<MPD " is also searched anywhere in the sample, which catches manifests with an XML
            // declaration before the root element.
            if (path.EndsWith(".mpd", StringComparison.Ordinal) ||
                contentType.Contains("dash+xml", StringComparison.Ordinal) ||
                text.StartsWith("<MPD", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("<MPD ", StringComparison.OrdinalIgnoreCase))
            {
                return new DownloadSourceProbe(finalUrl, "dash", "mpd", contentType, false, -1);
            }

            if (contentType.Contains("text/html", StringComparison.Ordinal) ||
                text.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("provider_returned_non_video");
            }

            var contentRange = response.Content.Headers.ContentRange;
            // A plain 200 has no Content-Range, so the length stays -1 and ranges count as
            // unsupported. For "bytes 0-2047/5000000" the length is 5000000 and supportsRanges is
            // true.
            var contentLength = contentRange?.Length ?? -1L;
            var supportsRanges = response.StatusCode == HttpStatusCode.PartialContent &&
                                 contentRange?.From == 0 &&
                                 contentLength > 2048L;
            // Content type is checked before the path for mkv and ts. Other containers come only
            // from the path suffix, and anything unmatched falls back to mp4; for example,
            // "/v/clip.MOV" lowercases to "mov".
            var extension = contentType.Contains("matroska", StringComparison.Ordinal) || path.EndsWith(".mkv", StringComparison.Ordinal) ? "mkv" :
                contentType.Contains("mp2t", StringComparison.Ordinal) || path.EndsWith(".ts", StringComparison.Ordinal) ? "ts" :
                path.EndsWith(".avi", StringComparison.Ordinal) ? "avi" :
                path.EndsWith(".mov", StringComparison.Ordinal) ? "mov" :
                path.EndsWith(".m4v", StringComparison.Ordinal) ? "m4v" :
                path.EndsWith(".webm", StringComparison.Ordinal) ? "webm" :
                "mp4";
            return new DownloadSourceProbe(finalUrl, "direct", extension, contentType, supportsRanges, contentLength);
        }
    }

    /// <summary>
    /// Returns null to mean "use a single stream". A plan needs a 206 with Content-Range 0-0 and a
    /// total of at least 12 MiB (12582912 bytes).
    /// </summary>
    private async Task<ProgressiveRangePlan?> ResolveProgressiveRangePlanAsync(Uri url, CancellationToken token)
    {
        using var response = await SendSafeMediaAsync(url, 0L, token, 1L);
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            return null;
        }

        var contentRange = response.Content.Headers.ContentRange;
        if (contentRange is null || contentRange.From != 0 || contentRange.To != 0 || contentRange.Length is not >= 12L * 1024L * 1024L)
        {
            return null;
        }

        var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
        if (contentType.Contains("mpegurl") ||
            contentType == "text/html" ||
            contentType == "application/json")
        {
            return null;
        }

        // The pattern above already rejected a null Length.
        return new ProgressiveRangePlan(contentRange.Length!.Value, contentType);
    }

    /// <summary>
    /// Runs one download of any kind: probes the source, then hands it to the HLS, DASH, parallel
    /// or single-stream path. HLS and DASH complete the entry themselves.
    /// </summary>
    private async Task DownloadMedia(Entry e, Uri url, CancellationToken token)
    {
        // One download at a time; a run paused while it waits stops waiting.
        await _downloadPermit.WaitAsync(token);
        try
        {
            // The probe result is recorded on the entry before branching, whichever path follows.
            var probe = await ProbeDownloadSourceAsync(url, token);
            ApplyDetectedTransferKind(e, probe);
            if (probe.Kind == "hls") await RunPauseAwareHlsDownloadAsync(e, probe.Url, token);
            else if (probe.Kind == "dash") await DownloadStaticDashAsync(e, probe.Url, token);
            else
            {
                // The second range check is made only when the probe already saw usable range
                // support.
                var plan = probe.PartialRanges ? await ResolveProgressiveRangePlanAsync(probe.Url, token) : null;
                if (plan is not null) await RunParallelProgressiveDownloadAsync(e, probe.Url, plan, token);
                else await DownloadSingleStreamAsync(e, probe.Url, token);
                lock (_sync)
                {
                    // As on the HLS path: a removed or replaced entry never gets the finished file.
                    if (!_entries.TryGetValue(e.Id, out var current) || !ReferenceEquals(e, current))
                        throw new OperationCanceledException(token);
                    token.ThrowIfCancellationRequested();
                    // Overwrites any earlier finished file. The sizes below are then read back
                    // from the moved file itself.
                    File.Move(Partial(e), Finished(e), true);
                    var length = new FileInfo(Finished(e)).Length;
                    e.DownloadedBytes = length;
                    e.TotalBytes = length;
                    e.Percentage = 100;
                    e.SpeedBytesPerSecond = 0;
                    e.Status = "completed";
                    e.ResumeOnLaunch = false;
                    e.RetryCount = 0;
                }
            }
        }
        finally
        {
            // Released in finally so that a failed or cancelled run does not block the next one.
            _downloadPermit.Release();
        }
        // Skipped when an exception escapes, so a failed run is neither saved nor published here.
        Save();
        Publish();
    }

    /// <summary>
    /// Downloads a direct file over one stream into Partial(e), resuming from the partial file's
    /// length.
    /// </summary>
    private async Task DownloadSingleStreamAsync(Entry e, Uri url, CancellationToken token)
    {
        var path = Partial(e);
        // Resumes from however many bytes the partial file already holds.
        var offset = File.Exists(path) ? new FileInfo(path).Length : 0;
        using var response = await SendSafeMediaAsync(url, offset, token);
        var code = (int)response.StatusCode;
        // 416 gets its own message, separate from the generic provider_http_ code.
        if (code == 416) throw new IOException("range_not_satisfiable_reopen_media");
        if (!response.IsSuccessStatusCode) throw new IOException("provider_http_" + code);
        var contentRange = response.Content.Headers.ContentRange;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // A 206 must start exactly at the requested offset, or appended bytes would land in
            // the wrong place.
            if (contentRange?.From != offset) throw new IOException("provider_range_mismatch");
        }
        // A whole body is never appended to the bytes already on disk: the file starts again.
        else offset = 0;
        var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
        if (contentType.Contains("html") || contentType.Contains("json") || contentType.Contains("mpegurl"))
            throw new IOException("provider_returned_non_video");
        // 0 marks an unknown total, as on the other paths.
        var total = contentRange?.Length ?? (response.Content.Headers.ContentLength is { } length ? offset + length : 0);
        var downloaded = offset;
        var meterAt = Stopwatch.GetTimestamp();
        var meterBytes = offset;
        await using (var input = await response.Content.ReadAsStreamAsync(token))
        await using (var output = new FileStream(path, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 131072, true))
        {
            var buffer = new byte[131072];
            while (true)
            {
                int read;
                // As on the parallel path, each read gets its own timeout.
                using (var readTimeout = new CancellationTokenSource(ProgressiveStreamReadTimeout))
                {
                    try { read = await input.ReadAsync(buffer, readTimeout.Token); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new IOException("progressive_read_timeout"); }
                }
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                downloaded += read;
                // True roughly once per 4 MiB written.
                if ((downloaded & 0x3FFFFF) < read) EnsureActiveStorageAvailable();
                // Capped at 99.9 because 100 is set only after the move to the finished file; -1
                // marks an unknown total.
                var percentage = total > 0 ? Math.Clamp(downloaded * 100d / total, 0, 99.9) : -1;
                var elapsed = Stopwatch.GetElapsedTime(meterAt);
                // Bytes since the last report divided by elapsed time: 2,000,000 bytes over 0.5 s
                // gives 4,000,000 per second.
                var speed = elapsed.TotalMilliseconds >= 400 ? (long)((downloaded - meterBytes) / elapsed.TotalSeconds) : -1;
                lock (_sync)
                {
                    e.DownloadedBytes = downloaded;
                    e.TotalBytes = total;
                    e.Percentage = percentage;
                    if (speed >= 0) e.SpeedBytesPerSecond = speed;
                }
                // Reported at most every 400 ms.
                if (speed < 0) continue;
                _notify(new { type = "offline.progress", id = e.Id, downloadedBytes = downloaded, totalBytes = total, percentage, speedBytesPerSecond = speed });
                // The meter restarts only after a report, so each speed covers the full window
                // since the previous one.
                meterAt = Stopwatch.GetTimestamp();
                meterBytes = downloaded;
            }
            await output.FlushAsync(token);
        }
        // Throws if this response added no bytes, or if a known total does not match what was
        // written.
        if (downloaded == offset || (total > 0 && downloaded != total)) throw new IOException("incomplete_download");
    }
}
