/*
 * Helpers for offline DASH downloads: checking that a saved manifest points only at local files,
 * parsing byte ranges, resolving BaseURL chains under scheme rules, working out period lengths,
 * turning SegmentTemplate or SegmentTimeline data into numbered, timed segments, filling in URL
 * templates, and streaming one resource to disk. DashPeriodDuration yields the optional TimeSpan
 * that ExpandDashTimeline uses to bound open-ended or duration-based segment lists. Errors are
 * raised as IOException with short code strings.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager
{
    /// <summary>
    /// Returns true only when every sourceURL or media attribute and every BaseURL element is a
    /// non-empty relative path that resolves inside the manifest's folder to an existing, non-empty
    /// file. Any absolute URI means the manifest still points online, so the result is false. A
    /// manifest with no such references passes, and any exception, such as a missing or malformed
    /// file, gives false.
    /// </summary>
    private static bool DashLocalFilesComplete(string manifestPath)
    {
        try
        {
            var document = XDocument.Load(manifestPath, LoadOptions.None);
            var root = Path.GetDirectoryName(manifestPath) ?? string.Empty;
            foreach (var attribute in document.Descendants().Attributes().Where(a =>
                a.Name.LocalName is "sourceURL" or "media"))
            {
                var value = attribute.Value.Trim();
                if (string.IsNullOrEmpty(value) || Uri.TryCreate(value, UriKind.Absolute, out _))
                    return false;
                var resolved = Path.GetFullPath(Path.Combine(
                    root, value.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator stops a sibling folder sharing the prefix from passing;
                // for example, root C:\a\b must not accept C:\a\bc\x.
                if (!resolved.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(resolved) || new FileInfo(resolved).Length <= 0)
                    return false;
            }
            // BaseURL is matched by local name only, so any namespace counts.
            foreach (var element in document.Descendants().Where(x => x.Name.LocalName == "BaseURL"))
            {
                var value = element.Value.Trim();
                if (string.IsNullOrEmpty(value) || Uri.TryCreate(value, UriKind.Absolute, out _))
                    return false;
                var resolved = Path.GetFullPath(Path.Combine(
                    root, value.Replace('/', Path.DirectorySeparatorChar)));
                if (!resolved.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(resolved) || new FileInfo(resolved).Length <= 0)
                    return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads an inclusive "first-last" range as offset and length; "100-199" gives (100, 100).
    /// Blank input means no range. An open end such as "100-", or last below first, throws.
    /// </summary>
    private static (long? Offset, long? Length) ParseDashRange(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return (null, null);
        var parts = raw.Trim().Split('-', 2);
        if (parts.Length != 2 ||
            !long.TryParse(parts[0], out var first) ||
            !long.TryParse(parts[1], out var last) ||
            first < 0 || last < first)
            throw new IOException("invalid_dash_byte_range");
        return (first, last - first + 1);
    }

    /// <summary>
    /// Walks from the root element down to the given element, resolving the first BaseURL child at
    /// each level against the URI built so far. Each step must stay http or https, carry no user
    /// info, and never fall from https to http compared with the level above.
    /// </summary>
    private static Uri ResolveDashBase(
        Uri manifestUri, XElement element, XNamespace ns)
    {
        var current = manifestUri;
        foreach (var node in element.AncestorsAndSelf().Reverse())
        {
            var value = node.Elements(ns + "BaseURL").FirstOrDefault()?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(value))
                continue;
            if (!Uri.TryCreate(current, value, out var resolved) ||
                resolved.Scheme is not ("http" or "https") ||
                !string.IsNullOrEmpty(resolved.UserInfo) ||
                (current.Scheme == "https" && resolved.Scheme != "https"))
                throw new IOException("unsafe_dash_segment_location");
            current = resolved;
        }
        return current;
    }

    /// <summary>
    /// Unlike ResolveDashBase, the https downgrade rule here is checked against the manifest's own
    /// scheme, not the base URI's.
    /// </summary>
    private static Uri ResolveDashResource(
        Uri manifestUri, Uri baseUri, string value)
    {
        if (!Uri.TryCreate(baseUri, value, out var resolved) ||
            resolved.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(resolved.UserInfo) ||
            (manifestUri.Scheme == "https" && resolved.Scheme != "https"))
            throw new IOException("unsafe_dash_segment_location");
        return resolved;
    }

    /// <summary>
    /// Fallback order: the period's own duration; otherwise the next Period's start minus this
    /// start; otherwise mediaPresentationDuration minus this start; otherwise null. For example,
    /// start PT10S followed by a period starting at PT30S gives 20 seconds.
    /// </summary>
    private static TimeSpan? DashPeriodDuration(XElement mpd, XElement period)
    {
        var declared = ParseIso8601Duration(
            period.Attribute("duration")?.Value);
        if (declared is not null)
            return declared;
        var start = ParseIso8601Duration(
            period.Attribute("start")?.Value) ?? TimeSpan.Zero;
        var next = ParseIso8601Duration(
            period.ElementsAfterSelf(mpd.Name.Namespace + "Period")
                .FirstOrDefault()?.Attribute("start")?.Value);
        if (next is { } nextStart && nextStart > start)
            return nextStart - start;
        var presentation = ParseIso8601Duration(
            mpd.Attribute("mediaPresentationDuration")?.Value);
        return presentation is { } total && total > start ? total - start : null;
    }

    private static string ExpandDashTemplate(
        string template, string representationId, long bandwidth,
        long number, long time)
    {
        // "$$" is swapped for a sentinel first, so an escaped dollar cannot be read as an
        // identifier delimiter. It is turned back into a single "$" at the end.
        const string escapedDollar = "\0BRILAVO_DOLLAR\0";
        var expanded = template.Replace("$$", escapedDollar,
            StringComparison.Ordinal);
        var replaced = Regex.Replace(
            expanded,
            @"\$(RepresentationID|Bandwidth|Number|Time)(?:%0(\d+)d)?\$",
            match =>
            {
                var identifier = match.Groups[1].Value;
                // The width is clamped to 1..18 and applied only to Number and Time, so
                // "$Number%05d$" with 42 gives "00042". A width on RepresentationID or Bandwidth
                // is ignored, and identifiers outside the pattern stay as written.
                var width = match.Groups[2].Success &&
                    int.TryParse(match.Groups[2].Value, out var parsedWidth)
                    ? Math.Clamp(parsedWidth, 1, 18) : 0;
                var raw = identifier switch
                {
                    "RepresentationID" => representationId,
                    "Bandwidth" => bandwidth.ToString(CultureInfo.InvariantCulture),
                    "Number" => number.ToString(CultureInfo.InvariantCulture),
                    "Time" => time.ToString(CultureInfo.InvariantCulture),
                    _ => string.Empty
                };
                return width > 0 &&
                    identifier is "Number" or "Time" &&
                    long.TryParse(raw, out var numeric)
                    ? numeric.ToString(
                        $"D{width}", CultureInfo.InvariantCulture)
                    : raw;
            });
        return replaced.Replace(
            escapedDollar, "$", StringComparison.Ordinal);
    }

    /// <summary>
    /// startNumber defaults to 1 and is raised to 0 if negative. The result lists (number, time)
    /// pairs in timescale units, capped at 20000 entries.
    /// </summary>
    private static List<(long Number, long Time)> ExpandDashTimeline(
        XElement template, XNamespace ns, TimeSpan? periodDuration)
    {
        var start = long.TryParse(
            template.Attribute("startNumber")?.Value,
            out var parsedStart) ? Math.Max(0, parsedStart) : 1;
        var timeline = template.Element(ns + "SegmentTimeline");
        var output = new List<(long Number, long Time)>();
        if (timeline is not null)
        {
            var entries = timeline.Elements(ns + "S").ToList();
            // Time begins at 0 and carries on from the end of the previous S entry unless an entry
            // gives t.
            long time = 0;
            var number = start;
            var timescale = long.TryParse(
                template.Attribute("timescale")?.Value,
                out var parsedTimescale) && parsedTimescale > 0
                    ? parsedTimescale : 1;
            // With no period length, periodEnd is -1. An open repeat on the last entry then fails
            // the end <= time check, as long as time is not negative.
            var periodEnd = periodDuration is { } periodLength
                ? (long)Math.Ceiling(periodLength.TotalSeconds * timescale) : -1;
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (!long.TryParse(entry.Attribute("d")?.Value, out var duration) ||
                    duration <= 0)
                    throw new IOException("unsupported_dash_timeline");
                if (long.TryParse(entry.Attribute("t")?.Value, out var parsedTime))
                    time = parsedTime;
                var repeat = long.TryParse(
                    entry.Attribute("r")?.Value, out var parsedRepeat)
                        ? parsedRepeat : 0;
                long count;
                // A negative r repeats until the next entry's t or the period end. For example,
                // time 0, d 4 and next t 10 give ceil(10/4) = 3 segments.
                if (repeat >= 0)
                {
                    count = repeat + 1;
                }
                else
                {
                    var end = i + 1 < entries.Count &&
                        long.TryParse(entries[i + 1].Attribute("t")?.Value,
                            out var nextTime)
                        ? nextTime : periodEnd;
                    if (end <= time)
                        throw new IOException("unsupported_dash_open_timeline");
                    count = Math.Max(1, (long)Math.Ceiling(
                        (end - time) / (double)duration));
                }
                // Both the count for one entry and the running total are capped, so a huge r fails
                // before the list grows.
                if (count > 20000 || output.Count + count > 20000)
                    throw new IOException("dash_too_many_segments");
                for (long k = 0; k < count; k++)
                {
                    output.Add((number++, time));
                    time += duration;
                }
            }
            return output;
        }
        // Without a timeline, both a positive duration and a known period length are needed. For
        // example, 60 s at timescale 1000 with duration 4000 gives ceil(15) = 15 segments at times
        // 0, 4000, and so on.
        if (!long.TryParse(template.Attribute("duration")?.Value,
                out var segmentLength) || segmentLength <= 0 ||
            periodDuration is null)
            throw new IOException("unsupported_dash_template");
        var unitsPerSecond = long.TryParse(
            template.Attribute("timescale")?.Value,
            out var templateTimescale) && templateTimescale > 0 ? templateTimescale : 1;
        var segmentCount = (long)Math.Ceiling(
            periodDuration.Value.TotalSeconds * unitsPerSecond / segmentLength);
        if (segmentCount <= 0 || segmentCount > 20000)
            throw new IOException("dash_too_many_segments");
        for (long i = 0; i < segmentCount; i++)
            output.Add((start + i, i * segmentLength));
        return output;
    }

    /// <summary>
    /// Keeps the URL path's extension only when it is 1 to 7 letters or digits after the dot,
    /// otherwise using ".bin". Only the file-name part of DashResourcePath's result is returned.
    /// </summary>
    private string DashLocalName(
        Entry e, int index, Uri source)
    {
        var extension = Path.GetExtension(source.AbsolutePath).ToLowerInvariant();
        if (extension.Length is < 2 or > 8 ||
            !extension[1..].All(char.IsLetterOrDigit))
            extension = ".bin";
        return Path.GetFileName(DashResourcePath(e, index, extension));
    }

    /// <summary>
    /// Fetches one resource into its local path and returns the bytes written, calling progress
    /// with the running total after each chunk.
    /// </summary>
    private async Task<long> DownloadDashResourceAsync(
        DashResource resource,
        CancellationToken token, Action<long> progress)
    {
        // Clears any earlier file first; only IOException is ignored here.
        try { File.Delete(resource.LocalPath); } catch (IOException) { }
        try
        {
            using var response = await SendSafeMediaAsync(
                resource.Url, resource.Offset ?? 0, token,
                resource.Length);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"provider_http_{(int)response.StatusCode}");
            // For ranged requests, only a 206 reply whose Content-Range matches offset through
            // offset+length-1 exactly is accepted.
            if (resource.Length is { } expected)
            {
                var actual = response.Content.Headers.ContentRange;
                if (response.StatusCode != System.Net.HttpStatusCode.PartialContent ||
                    actual?.From != resource.Offset ||
                    actual?.To != resource.Offset + expected - 1)
                    throw new IOException("dash_provider_invalid_byte_range");
            }
            var type = response.Content.Headers.ContentType?.MediaType
                ?.ToLowerInvariant() ?? string.Empty;
            // HTML or JSON bodies are taken as error pages, not media.
            if (type is "text/html" or "application/json")
                throw new IOException("dash_segment_not_media");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(
                resource.LocalPath, FileMode.Create, FileAccess.Write,
                FileShare.Read, 131072, true);
            var buffer = new byte[131072];
            long written = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                // Stops as soon as the body would overrun the expected length, rather than writing
                // extra bytes.
                if (resource.Length is { } max && written + read > max)
                    throw new IOException("dash_provider_invalid_byte_range");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                written += read;
                progress(written);
                // True when this chunk crossed a 4 MiB boundary, so storage is checked about every
                // 4 MiB. For example, going from 4,100,000 to 4,231,072 bytes leaves low bits of
                // 36,768, which is less than 131,072.
                if ((written & 0x3FFFFF) < read)
                    EnsureActiveStorageAvailable();
            }
            await output.FlushAsync(token);
            // An empty body, or a size that differs from the expected range length, counts as
            // incomplete.
            if (written <= 0 || resource.Length is { } exact && written != exact)
                throw new IOException("incomplete_dash_segment");
            return written;
        }
        catch
        {
            // On any failure, including cancellation, the partial file is removed before the
            // exception is rethrown.
            try { File.Delete(resource.LocalPath); } catch (IOException) { }
            throw;
        }
    }
}
