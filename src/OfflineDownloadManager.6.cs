using System.Buffers;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    private async Task<DownloadSourceProbe?> ProbeDownloadSourceAsync(Uri url, CancellationToken token)
    {
        var (response, finalUrl) = await SendSafeMediaWithFinalUriAsync(url, 0L, token, 2048L);
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new IOException("provider_http_" + (int)response.StatusCode);
            }

            var contentType = (response.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
            // Only the first 64 bytes are sniffed, enough to find #EXTM3U or an MPD or HTML
            // opening tag.
            var buffer = new byte[64];
            var count = 0;
            await using (var sample = await response.Content.ReadAsStreamAsync(token))
            {
                while (count < buffer.Length)
                {
                    var read = await sample.ReadAsync(buffer.AsMemory(count, buffer.Length - count), token);
                    if (read <= 0) break;
                    count += read;
                }
            }

            // Leading BOM and whitespace are stripped so that the marker checks below still match
            // bodies that begin with them.
            var text = Encoding.UTF8.GetString(buffer, 0, count).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            var path = finalUrl.AbsolutePath.ToLowerInvariant();
            // HLS is tested before DASH and HTML, so a link that matches both counts as HLS.
            if (path.EndsWith(".m3u8", StringComparison.Ordinal) ||
                contentType.Contains("mpegurl", StringComparison.Ordinal) ||
                contentType.Contains("vnd.apple", StringComparison.Ordinal) ||
                text.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                return new DownloadSourceProbe(finalUrl, "hls", "ts", contentType, false, -1);
            }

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
            // The total size comes from Content-Range, not Content-Length; it stays -1 when the
            // server sent no range.
            var contentLength = contentRange?.Length ?? -1L;
            // Ranges count as supported only when the server answered 206 starting at byte 0 and
            // the total exceeds 2048, the same figure passed to the probe request; a plain 200 or
            // a shorter file falls back to a single download.
            var supportsRanges = response.StatusCode == HttpStatusCode.PartialContent &&
                                 contentRange?.From == 0 &&
                                 contentLength > 2048L;
            // Matroska and MPEG-TS are known by content type or path, the others only by path;
            // anything unmatched is saved as mp4.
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

    private async Task<ProgressiveRangePlan?> ResolveProgressiveRangePlanAsync(Uri url, CancellationToken token)
    {
        using var response = await SendSafeMediaAsync(url, 0L, token, 1L);
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            return null;
        }

        var contentRange = response.Content.Headers.ContentRange;
        // A one-byte answer must read exactly 0-0 with a known total of at least 12 MiB (12 × 1024
        // × 1024 = 12,582,912 bytes); otherwise no range plan is made and null is returned.
        if (contentRange is null || contentRange.From != 0 || contentRange.To != 0 || contentRange.Length is not >= 12L * 1024L * 1024L)
        {
            return null;
        }

        var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
        // Playlists, HTML and JSON answers are never split into ranges.
        if (contentType.Contains("mpegurl") ||
            contentType == "text/html" ||
            contentType == "application/json")
        {
            return null;
        }

        return new ProgressiveRangePlan(contentRange.Length!.Value, contentType);
    }
}
