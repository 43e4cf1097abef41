/*
 * Fetches an HLS playlist and turns it into a flat list of downloadable segments for offline use,
 * following at most one master-to-media hop. The playlist text is size-capped, checked for its
 * header, then rejected if it uses encryption, discontinuities, gaps, parts, I-frame-only lists or
 * separate audio/subtitle renditions. A master list is resolved to its highest-bandwidth variant
 * and re-read in the same loop. A media list must be a finished VOD: it yields an optional fMP4
 * init map and then the media segments, with byte ranges validated and chained in playlist order.
 */
using System.Text.RegularExpressions;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    private static async Task<HlsPlaylist> ReadSafeVodHlsSegmentsAsync(Uri start, CancellationToken token)
    {
        // Holds the URI that relative entries resolve against; it is replaced by the post-redirect
        // final URI of each fetch.
        Uri currentUri = start;
        // Two passes allow one master playlist followed by one media playlist. A master whose
        // chosen variant is itself a master uses up both passes and ends at the throw after the
        // loop.
        for (var depth = 0; depth < 2; depth++)
        {
            var sent = await SendSafeMediaWithFinalUriAsync(currentUri, 0, token);
            currentUri = sent.FinalUri;
            using var response = sent.Response;
            response.EnsureSuccessStatusCode();
            // The declared length rejects large playlists early. The read loop below enforces the
            // same 1 MiB cap when the header is missing or wrong.
            if (response.Content.Headers.ContentLength > 1024 * 1024)
                throw new IOException("hls_playlist_too_large");
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var bytes = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(), token)) > 0)
            {
                if (bytes.Length + read > 1024 * 1024) throw new IOException("hls_playlist_too_large");
                bytes.Write(buffer, 0, read);
            }
            var text = System.Text.Encoding.UTF8.GetString(bytes.ToArray());
            // A leading byte-order mark is ignored only for this header check.
            if (!text.TrimStart('\uFEFF').StartsWith("#EXTM3U", StringComparison.Ordinal))
                throw new IOException("invalid_hls_playlist");
            // CRLF and LF endings both work. Blank lines are dropped, so each tag and URI occupies
            // one entry and a tag's URI is always the next entry.
            var lines = text.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (lines.Any(line => line.StartsWith("#EXT-X-KEY", StringComparison.OrdinalIgnoreCase) ||
                                  line.StartsWith("#EXT-X-SESSION-KEY", StringComparison.OrdinalIgnoreCase) ||
                                  line.StartsWith("#EXT-X-DISCONTINUITY", StringComparison.OrdinalIgnoreCase) ||
                                  line.StartsWith("#EXT-X-GAP", StringComparison.OrdinalIgnoreCase) ||
                                  line.StartsWith("#EXT-X-I-FRAMES-ONLY", StringComparison.OrdinalIgnoreCase) ||
                                  (line.StartsWith("#EXT-X-MEDIA:", StringComparison.OrdinalIgnoreCase) &&
                                   (line.Contains("TYPE=AUDIO", StringComparison.OrdinalIgnoreCase) ||
                                    line.Contains("TYPE=SUBTITLES", StringComparison.OrdinalIgnoreCase))) ||
                                  line.StartsWith("#EXT-X-PART", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("unsupported_encrypted_or_fragmented_hls");
            var variants = new List<(long Bandwidth, Uri Uri)>();
            // Stops one short of the end because each stream-info tag is paired with the following
            // entry. A tag with no URI after it is skipped.
            for (var i = 0; i < lines.Count - 1; i++)
            {
                if (!lines[i].StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase)) continue;
                var candidate = lines[i + 1];
                if (candidate.StartsWith('#')) continue;
                // A missing or unparsable BANDWIDTH leaves 0, so such variants sort last.
                long.TryParse(Regex.Match(lines[i], "BANDWIDTH=(\\d+)").Groups[1].Value, out var bandwidth);
                variants.Add((bandwidth, ResolveSafeHlsSegment(start, currentUri, candidate)));
            }
            if (variants.Count > 0)
            {
                currentUri = variants.OrderByDescending(x => x.Bandwidth).First().Uri;
                continue;
            }
            // Exact, case-sensitive match on the trimmed line. Without it the list may still grow,
            // so it is treated as live.
            if (!lines.Contains("#EXT-X-ENDLIST")) throw new IOException("live_hls_cannot_be_downloaded_as_vod");
            var segments = new List<HlsSegment>();
            var mapLines = lines.Where(l => l.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase)).ToList();
            if (mapLines.Count > 1) throw new IOException("unsupported_fmp4_multiple_init_maps");
            var hasInitMap = mapLines.Count == 1;
            if (hasInitMap)
            {
                var map = mapLines[0];
                var parameters = map["#EXT-X-MAP:".Length..];
                var uri = Regex.Match(parameters, "(?:^|,)URI=\"([^\"]+)\"", RegexOptions.IgnoreCase);
                // The map needs exactly one quoted URI and must come before the first segment
                // duration tag. If there is no duration tag, FindIndex returns -1 and the map is
                // rejected as well.
                if (!uri.Success ||
                    Regex.Matches(parameters, "(?:^|,)URI=", RegexOptions.IgnoreCase).Count != 1 ||
                    lines.FindIndex(l => l == map) > lines.FindIndex(l => l.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("unsupported_fmp4_init_map");
                var initUri = ResolveSafeHlsSegment(start, currentUri, uri.Groups[1].Value);
                if (!IsFmp4Location(initUri)) throw new IOException("unsupported_fmp4_init_map");
                long? initOffset = null, initLength = null;
                // Unlike segment ranges, an init range must give both length and offset, each up
                // to 17 digits.
                var rangeMatch = Regex.Match(parameters, "(?:^|,)BYTERANGE=\"([0-9]{1,17})@([0-9]{1,17})\"", RegexOptions.IgnoreCase);
                if ((parameters.Contains("BYTERANGE", StringComparison.OrdinalIgnoreCase) && !rangeMatch.Success) ||
                    Regex.Matches(parameters, "(?:^|,)BYTERANGE=", RegexOptions.IgnoreCase).Count > 1)
                    throw new IOException("invalid_hls_byte_range");
                if (rangeMatch.Success)
                {
                    // Length is limited to 256 MiB, and the offset check keeps offset + length
                    // from overflowing long.
                    if (!long.TryParse(rangeMatch.Groups[1].Value, out var initLen) ||
                        !long.TryParse(rangeMatch.Groups[2].Value, out var initOff) ||
                        initLen <= 0 || initLen > 256L * 1024 * 1024 || initOff > long.MaxValue - initLen)
                        throw new IOException("invalid_hls_byte_range");
                    initOffset = initOff; initLength = initLen;
                }
                // The init segment always goes first in the list.
                segments.Add(new HlsSegment(initUri, initOffset, initLength, true));
            }
            // These three values carry byte-range state across lines: the range waiting for its
            // URI, the URI of the previous ranged segment, and where that range ended.
            string? pendingRange = null;
            Uri? previousRangeUri = null;
            long nextRangeOffset = 0;
            foreach (var line in lines)
            {
                if (line.StartsWith("#EXT-X-BYTERANGE:", StringComparison.OrdinalIgnoreCase))
                {
                    // Two range tags with no URI between them are rejected.
                    if (pendingRange != null) throw new IOException("invalid_hls_byte_range");
                    pendingRange = line["#EXT-X-BYTERANGE:".Length..].Trim();
                    continue;
                }
                // Catches the tag written without a colon, which the check above does not match.
                if (line.StartsWith("#EXT-X-BYTERANGE", StringComparison.OrdinalIgnoreCase)) throw new IOException("invalid_hls_byte_range");
                if (line.StartsWith('#')) continue;
                var uri = ResolveSafeHlsSegment(start, currentUri, line);
                // With an init map every segment must pass the fMP4 location check; otherwise the
                // path must end in .ts or .m2ts.
                if (hasInitMap
                        ? !IsFmp4Location(uri)
                        : !uri.AbsolutePath.EndsWith(".ts", StringComparison.OrdinalIgnoreCase) && !uri.AbsolutePath.EndsWith(".m2ts", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("unsupported_hls_segment_container");
                // An unranged segment breaks the chain, so a later range without an offset has
                // nothing to continue from and fails.
                if (pendingRange == null) { segments.Add(new HlsSegment(uri, null, null, false)); previousRangeUri = null; continue; }
                var rangeMatch = Regex.Match(pendingRange, "^(\\d{1,17})(?:@(\\d{1,17}))?$");
                // A range without an offset is only valid right after a ranged segment of the same
                // URI. For example, "1000@0" followed by "500" on the same URI gives offset 1000,
                // length 500.
                if (!rangeMatch.Success ||
                    !long.TryParse(rangeMatch.Groups[1].Value, out var length) ||
                    length <= 0 || length > 256L * 1024 * 1024 ||
                    (!rangeMatch.Groups[2].Success &&
                     (previousRangeUri == null || previousRangeUri != uri)))
                    throw new IOException("invalid_hls_byte_range");
                // An unparsable offset becomes -1 so the bounds check below rejects it.
                var offset = rangeMatch.Groups[2].Success
                    ? (long.TryParse(rangeMatch.Groups[2].Value, out var parsedOffset) ? parsedOffset : -1)
                    : nextRangeOffset;
                if (offset < 0 || offset > long.MaxValue - length) throw new IOException("invalid_hls_byte_range");
                segments.Add(new HlsSegment(uri, offset, length, false));
                previousRangeUri = uri;
                nextRangeOffset = offset + length;
                pendingRange = null;
            }
            // A range tag at the end with no URI after it is invalid.
            if (pendingRange != null) throw new IOException("invalid_hls_byte_range");
            // Requires at least one media segment besides any init map. The total, init included,
            // is capped at 10001.
            if (segments.Count < (hasInitMap ? 2 : 1) || segments.Count > 10001) throw new IOException("unsupported_hls_segment_container");
            return new HlsPlaylist(segments, hasInitMap);
        }
        throw new IOException("unsupported_nested_hls_master");
    }
}
