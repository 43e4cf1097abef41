/*
 * Downloads media for offline use in one of two ways. A progressive file is split into three byte
 * ranges, fetched in parallel, and then joined into the partial file. An HLS playlist is fetched
 * three segments at a time, and the segments are appended in playlist order to a single partial
 * file. Progressive pieces resume from their length on disk. HLS resumes from a checkpoint that is
 * tied to an HMAC of the playlist. Both paths update the entry's progress fields under _sync and
 * then send an offline.progress notification through _notify.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    /// <summary>
    /// Limits each single read from the response stream, so a stalled connection fails its piece
    /// instead of waiting without end.
    /// </summary>
    private static readonly TimeSpan ProgressiveStreamReadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Fetches each range into its own piece file and sums the bytes of all pieces for progress.
    /// When every piece is complete, it concatenates them in index order into the partial file and
    /// marks the entry at 100 percent.
    /// </summary>
    private async Task RunParallelProgressiveDownloadAsync(Entry e, Uri url, ProgressiveRangePlan plan, CancellationToken token)
    {
        var ranges = SplitRanges(plan.TotalBytes, 3);
        var progress = new long[ranges.Length];
        for (var i = 0; i < ranges.Length; i++)
        {
            // Ranges are inclusive at both ends, so Start 0 and End 99 give 100 expected bytes.
            var expected = ranges[i].End - ranges[i].Start + 1;
            var path = ParallelPiece(e, i);
            if (File.Exists(path))
            {
                // The length of an existing piece becomes its resume offset. A piece longer than
                // its range cannot belong to this split, so it is deleted and restarted from zero.
                var valid = new FileInfo(path).Length;
                if (valid < 0 || valid > expected)
                {
                    File.Delete(path);
                    valid = 0;
                }
                progress[i] = valid;
            }
        }

        var completed = progress.Sum();
        // Percentage is -1 when the total size is not positive. For example, 250 bytes of 1000
        // gives 25.
        var percentage = plan.TotalBytes > 0 ? Math.Clamp(completed * 100d / plan.TotalBytes, 0, 100) : -1;
        lock (_sync)
        {
            e.TotalBytes = plan.TotalBytes;
            e.DownloadedBytes = completed;
            e.Percentage = percentage;
            e.SpeedBytesPerSecond = 0;
        }
        _notify(new { type = "offline.progress", id = e.Id, downloadedBytes = completed, totalBytes = plan.TotalBytes, percentage = percentage, speedBytesPerSecond = 0L });

        // meterLock guards the shared progress array and the speed meter across the concurrent
        // piece tasks, while _sync separately guards the entry's fields.
        var meterLock = new object();
        var meterAt = Stopwatch.GetTimestamp();
        var meterBytes = completed;
        await Task.WhenAll(Enumerable.Range(0, ranges.Length).Select(async i =>
        {
            var range = ranges[i];
            var path = ParallelPiece(e, i);
            var expected = range.End - range.Start + 1;
            // A piece that is already complete makes no request at all.
            if (progress[i] >= expected) return;
            var resumed = progress[i] > 0;
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            ApplyProviderDownloadHeaders(request);
            // Asks only for the bytes still missing. With Start 1000 and 200 bytes already on
            // disk, the request is bytes=1200 up to End.
            request.Headers.Range = new(range.Start + progress[i], range.End);
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // A fresh piece needs a 206 response whose range ends exactly at range.End. Otherwise
            // the task returns quietly, the sum stays short, and the later total check throws
            // incomplete_download.
            if (progress[i] == 0 && (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.To != range.End)) return;
            // A resumed piece only needs a 206 response. Its length is checked after the copy.
            if (progress[i] > 0 && response.StatusCode != HttpStatusCode.PartialContent) return;
            await using var input = await response.Content.ReadAsStreamAsync(token);
            // Append keeps the bytes from earlier attempts when resuming. Create truncates the
            // file for a fresh piece.
            await using var output = new FileStream(path, progress[i] > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 131072, true);
            var buffer = new byte[131072];
            while (true)
            {
                token.ThrowIfCancellationRequested();
                using var readTimeout = new CancellationTokenSource(ProgressiveStreamReadTimeout);
                int n;
                // The filter tells a read timeout apart from caller cancellation. Only the timeout
                // becomes an IOException, while a real cancellation propagates unchanged.
                try { n = await input.ReadAsync(buffer, readTimeout.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new IOException("progressive_read_timeout"); }
                if (n == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, n), token);
                long downloaded;
                // Every piece's bytes count, so the figure is the whole file's progress.
                lock (meterLock) { progress[i] += n; downloaded = progress.Sum(); }
                var now = Stopwatch.GetTimestamp();
                var elapsed = Stopwatch.GetElapsedTime(meterAt);
                long speed;
                lock (meterLock)
                {
                    // Speed covers the bytes from all pieces since the last update by any piece.
                    // For example, 262144 bytes over 0.5 s gives 524288 B/s.
                    speed = elapsed.TotalMilliseconds > 0 ? Math.Max(0, (long)((downloaded - meterBytes) / elapsed.TotalSeconds)) : 0;
                    meterAt = now;
                    meterBytes = downloaded;
                }
                var value = Math.Clamp(downloaded * 100d / plan.TotalBytes, 0, 100);
                lock (_sync) { e.DownloadedBytes = downloaded; e.Percentage = value; e.SpeedBytesPerSecond = speed; }
                _notify(new { type = "offline.progress", id = e.Id, downloadedBytes = downloaded, totalBytes = plan.TotalBytes, percentage = value, speedBytesPerSecond = speed });
            }
            await output.FlushAsync(token);
            // The finished piece must match its range length exactly. A mismatch on a resumed
            // piece is reported as stale_progressive_part.
            if (new FileInfo(path).Length != expected) throw new IOException(resumed ? "stale_progressive_part" : "incomplete_download");
        }));
        token.ThrowIfCancellationRequested();
        // Catches pieces that returned early because of an unexpected response.
        if (progress.Sum() != plan.TotalBytes) throw new IOException("incomplete_download");

        var combined = Partial(e);
        // Piece 0 is moved over any existing partial file and becomes its head. Each later piece
        // is appended and then deleted.
        File.Move(ParallelPiece(e, 0), combined, true);
        await using (var finalOutput = new FileStream(combined, FileMode.Append, FileAccess.Write, FileShare.Read, 131072, true))
        {
            for (var i = 1; i < ranges.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                await using (var input = new FileStream(ParallelPiece(e, i), FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true))
                {
                    await input.CopyToAsync(finalOutput, 131072, token);
                }
                File.Delete(ParallelPiece(e, i));
            }
            await finalOutput.FlushAsync(token);
        }
        // The joined file must equal the planned size before the entry is marked done.
        if (new FileInfo(combined).Length != plan.TotalBytes) throw new IOException("incomplete_download");
        lock (_sync)
        {
            e.DownloadedBytes = plan.TotalBytes;
            e.TotalBytes = plan.TotalBytes;
            e.Percentage = 100;
            e.SpeedBytesPerSecond = 0;
        }
    }

    /// <summary>
    /// Resumes from a checkpoint only when the playlist identity still matches. It downloads up to
    /// three segments at once into temp slots, appends them in order, and writes a checkpoint after
    /// each segment. At the end it moves the partial file to the finished path and marks the entry
    /// completed.
    /// </summary>
    private async Task RunPauseAwareHlsDownloadAsync(Entry e, Uri playlistUrl, CancellationToken token)
    {
        var playlist = await ReadSafeVodHlsSegmentsAsync(playlistUrl, token);
        var segments = playlist.Segments;
        // The byte total is known only when every segment has a Length. Otherwise it is 0, and the
        // percentage is based on segment counts.
        var total = segments.All(segment => segment.Length.HasValue) ? segments.Sum(segment => segment.Length!.Value) : 0;
        var extension = playlist.FragmentedMp4 ? "mp4" : "ts";
        lock (_sync)
        {
            // A change of container discards the partial file and the checkpoint, because bytes of
            // the old kind cannot be continued.
            if (e.Extension != extension)
            {
                try { File.Delete(Partial(e)); }
                catch (IOException) { }
                RemoveCheckpointFile(e);
                _hlsCheckpoints.Remove(e.Id);
                e.Extension = extension;
                e.DownloadedBytes = 0;
                e.TotalBytes = 0;
                e.Percentage = -1;
                e.SpeedBytesPerSecond = 0;
            }
        }
        // The identity covers the container kind plus each segment's kind, URL, offset and length.
        // Any change to the playlist gives a new identity, which forces a fresh start.
        var manifestIdentity = Convert.ToHexString(HMACSHA256.HashData(_hlsIdentityKey, Encoding.UTF8.GetBytes((playlist.FragmentedMp4 ? "fmp4\n" : "mpegts\n") + string.Join("\n", segments.Select(s => (s.Initialization ? "init|" : "media|") + s.Url.AbsoluteUri + "|" + (s.Offset?.ToString(CultureInfo.InvariantCulture) ?? "all") + "|" + (s.Length?.ToString(CultureInfo.InvariantCulture) ?? "all"))))));
        var partial = Partial(e);
        int completed = 0;
        long bytesOnDisk = 0;
        lock (_sync)
        {
            if (!_hlsCheckpoints.TryGetValue(e.Id, out var restored)) restored = ReadCheckpointFile(e);
            // Resume requires a matching identity, a segment count within range, an existing
            // partial file, and acceptance by VerifyCompletedSegment.
            if (restored is not null && restored.ManifestIdentity == manifestIdentity && restored.CompletedSegments <= segments.Count && File.Exists(partial) && VerifyCompletedSegment(partial, restored))
            {
                completed = restored.CompletedSegments;
                bytesOnDisk = restored.CompletedBytes;
                _hlsCheckpoints[e.Id] = restored;
            }
            else
            {
                _hlsCheckpoints[e.Id] = new() { ManifestIdentity = manifestIdentity };
                RemoveCheckpointFile(e);
            }
            e.DownloadedBytes = bytesOnDisk;
            e.TotalBytes = total;
            // Capped at 99.9 until the final move, so 100 means the download has finished.
            e.Percentage = segments.Count == 0 ? -1 : Math.Clamp(completed * 100d / segments.Count, 0, 99.9);
            e.SpeedBytesPerSecond = 0;
        }

        // Clears leftover temp slots from an earlier run before downloading into them again.
        for (var slot = 0; slot < 3; slot++)
        {
            try { File.Delete(HlsSegmentTemp(e, slot)); }
            catch (IOException) { }
        }
        await using (var write = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 131072, FileOptions.Asynchronous))
        {
            // Cuts the partial file back to the checkpointed length, which drops any bytes
            // appended after the last checkpoint.
            write.SetLength(bytesOnDisk);
            write.Position = bytesOnDisk;
            var speedAt = Stopwatch.GetTimestamp();
            var speedBytes = bytesOnDisk;
            // With 4 segments done out of 11, batches start at 4, 7 and 10, and the last batch
            // holds one segment.
            for (var batchStart = completed; batchStart < segments.Count; batchStart += 3)
            {
                token.ThrowIfCancellationRequested();
                var batchCount = Math.Min(3, segments.Count - batchStart);
                var progress = new long[batchCount];
                var tasks = new Task<DownloadedHlsSegment>[batchCount];
                for (var slot = 0; slot < batchCount; slot++)
                {
                    var captureSlot = slot;
                    var segmentIndex = batchStart + slot;
                    // The callback stores the latest byte count for each slot. captureSlot keeps
                    // each lambda on its own slot.
                    tasks[slot] = DownloadHlsSegmentToTempAsync(e, captureSlot, segmentIndex, segments[segmentIndex], playlist.FragmentedMp4, token, value => Interlocked.Exchange(ref progress[captureSlot], value));
                }
                var batchTask = Task.WhenAll(tasks);

                while (!batchTask.IsCompleted)
                {
                    // Wakes when the batch finishes or every 400 ms to report progress. WhenAny
                    // does not throw, so cancellation is checked right after.
                    await Task.WhenAny(batchTask, Task.Delay(400, token));
                    token.ThrowIfCancellationRequested();
                    long batchBytes = 0;
                    for (var i = 0; i < progress.Length; i++) batchBytes += Interlocked.Read(ref progress[i]);
                    var downloadedNow = bytesOnDisk + batchBytes;
                    var elapsedSpeed = Stopwatch.GetElapsedTime(speedAt);
                    var speed = elapsedSpeed.TotalMilliseconds > 0 ? Math.Max(0, (long)((downloadedNow - speedBytes) / elapsedSpeed.TotalSeconds)) : 0;
                    var completedNow = Array.FindAll(tasks, static task => task.IsCompletedSuccessfully).Length;
                    // Uses the byte ratio when the total is known. Otherwise it counts finished
                    // segments, including those that finished in this batch.
                    var value = total > 0 ? Math.Clamp(downloadedNow * 100d / total, 0, 99.9) : Math.Clamp((batchStart + completedNow) * 100d / segments.Count, 0, 99.9);
                    lock (_sync)
                    {
                        e.DownloadedBytes = downloadedNow;
                        e.TotalBytes = total;
                        e.Percentage = value;
                        e.SpeedBytesPerSecond = speed;
                    }
                    EnsureActiveStorageAvailable();
                    _notify(new { type = "offline.progress", id = e.Id, downloadedBytes = downloadedNow, totalBytes = total, percentage = value, speedBytesPerSecond = speed });
                    speedAt = Stopwatch.GetTimestamp();
                    speedBytes = downloadedNow;
                }

                DownloadedHlsSegment[] downloaded;
                // On any failure in the batch, all three temp slots are removed before the
                // exception is rethrown.
                try { downloaded = await batchTask; }
                catch
                {
                    for (var slot = 0; slot < 3; slot++)
                    {
                        try { File.Delete(HlsSegmentTemp(e, slot)); }
                        catch (IOException) { }
                    }
                    throw;
                }
                // Tasks may finish in any order, but sorting by Index keeps the file in playlist
                // order.
                foreach (var item in downloaded.OrderBy(x => x.Index))
                {
                    token.ThrowIfCancellationRequested();
                    await using (var input = new FileStream(item.TempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous))
                    {
                        await input.CopyToAsync(write, 131072, token);
                    }
                    await write.FlushAsync(token);
                    bytesOnDisk += item.Bytes;
                    try { File.Delete(item.TempPath); }
                    catch (IOException) { }
                    lock (_sync)
                    {
                        // If the entry was removed or replaced meanwhile, the run stops as
                        // cancelled, so no checkpoint is written for it.
                        if (!_entries.TryGetValue(e.Id, out var current) || !ReferenceEquals(e, current))
                            throw new OperationCanceledException(token);
                        if (_hlsCheckpoints.TryGetValue(e.Id, out var cp) && cp.ManifestIdentity == manifestIdentity)
                        {
                            // The checkpoint records the state only after the segment has been
                            // flushed, so resuming never counts bytes that are not on disk.
                            cp.CompletedSegments = item.Index + 1;
                            cp.CompletedBytes = bytesOnDisk;
                            cp.LastSegmentBytes = item.Bytes;
                            cp.LastSegmentSha256 = item.Sha256;
                            WriteCheckpointFile(e, cp);
                        }
                        e.DownloadedBytes = bytesOnDisk;
                        e.TotalBytes = total;
                        e.Percentage = Math.Clamp((item.Index + 1) * 100d / segments.Count, 0, 99.9);
                    }
                    _notify(new { type = "offline.progress", id = e.Id, downloadedBytes = bytesOnDisk, totalBytes = total, percentage = Math.Clamp((item.Index + 1) * 100d / segments.Count, 0, 99.9), speedBytesPerSecond = 0L });
                }
                // Restarts the speed meter so the time spent copying temp files is not counted as
                // download time.
                speedAt = Stopwatch.GetTimestamp();
                speedBytes = bytesOnDisk;
            }
        }
        token.ThrowIfCancellationRequested();
        // A playlist that produced no bytes is treated as a failure, not a finished download.
        if (bytesOnDisk <= 0) throw new IOException("empty_hls_download");
        lock (_sync)
        {
            // Checked again under the lock right before the move, so a removed entry never gets a
            // finished file.
            if (!_entries.TryGetValue(e.Id, out var current) || !ReferenceEquals(e, current))
                throw new OperationCanceledException(token);
            token.ThrowIfCancellationRequested();
            File.Move(partial, Finished(e), true);
            e.DownloadedBytes = bytesOnDisk;
            e.TotalBytes = bytesOnDisk;
            e.Percentage = 100;
            e.SpeedBytesPerSecond = 0;
            e.Status = "completed";
            e.ResumeOnLaunch = false;
            e.RetryCount = 0;
            _hlsCheckpoints.Remove(e.Id);
            RemoveCheckpointFile(e);
        }
    }
}
