/*
 * Manages offline video downloads stored in a per-user local application-data folder. Entries are
 * kept in an index persisted to index.json and restored at construction, where an entry is marked
 * completed only if its finished file checks out and is otherwise paused. Callers start, pause,
 * resume, delete and look up downloads through the public methods. Shared dictionaries and sets
 * are guarded by _sync, and most state changes end with Save, which persists the index, and
 * Publish, which pushes an "offline.list" snapshot through the notify callback. Starting a
 * download checks free disk space and a user-chosen storage cap, and playback changes pause and
 * later resume running downloads.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
namespace BRILAVO.Player.Windows;
internal sealed partial class OfflineDownloadManager : IDisposable
{
    /// <summary>
    /// Receives anonymous message objects such as "offline.list" and "offline.error"; it is
    /// sometimes invoked while _sync is held, for example from Start.
    /// </summary>
    private readonly Action<object> _notify;
    /// <summary>
    /// Holds the 32 bytes returned by LoadOrCreateLocalIdentityKey.
    /// </summary>
    private readonly byte[] _hlsIdentityKey;
    private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRILAVOPlayerPRO", "Offline");
    private readonly string _settingsFile;
    /// <summary>
    /// This dictionary is what Save writes to index.json; keys are compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Presence here means a run currently owns the entry's files; Delete relies on this to decide
    /// whether it may remove them itself.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = new(StringComparer.Ordinal);
    /// <summary>
    /// URLs are held only for this process and are never persisted, so after a restart Resume
    /// cannot proceed until AttachUrl or Start supplies one.
    /// </summary>
    private readonly Dictionary<string, Uri> _sessionUrls = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    /// <summary>
    /// Ids whose Resume arrived while the previous run was still cancelling; PauseInternal and
    /// Delete clear them.
    /// </summary>
    private readonly HashSet<string> _resumeAfterCancel = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids paused because playback began; SetPlaybackActive(false) resumes them and empties the
    /// set.
    /// </summary>
    private readonly HashSet<string> _autoPaused = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _downloadPermit = new(1, 1);
    private readonly Dictionary<string, HlsCheckpoint> _hlsCheckpoints = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deleting = new(StringComparer.Ordinal);
    /// <summary>
    /// Only these gigabyte values are accepted from settings.json or SetStorageLimitGb.
    /// </summary>
    private static readonly int[] AllowedStorageLimitsGb = [5, 10, 20, 30, 50];
    private int _storageLimitGb = 10;
    /// <summary>
    /// Start needs 400 MiB free, while EnsureActiveStorageAvailable only needs the 200 MiB below,
    /// so a download that passed the start check can keep writing as space shrinks.
    /// </summary>
    private const long StartFreeSpaceFloorBytes = 400L * 1024 * 1024;
    private const long ActiveFreeSpaceFloorBytes = 200L * 1024 * 1024;
    private bool _playbackActive;
    private bool _disposed;
    private static readonly HttpClient Client = FrozenHttpClient.Shared;

    /// <summary>
    /// If index.json is absent, File.ReadAllText throws FileNotFoundException, an IOException, so
    /// nothing is restored and Save is not called.
    /// </summary>
    public OfflineDownloadManager(Action<object> notify)
    {
        _notify = notify;
        Directory.CreateDirectory(_root);
        _settingsFile = Path.Combine(_root, "settings.json");
        _storageLimitGb = LoadStorageLimitGb();
        _hlsIdentityKey = LoadOrCreateLocalIdentityKey();
        var index = Path.Combine(_root, "index.json");
        try
        {
            var restored = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(index)) ?? [];
            foreach (var entry in restored)
            {
                if (entry is null || !ValidId(entry.Id)) continue;
                var path = Finished(entry);
                var file = new FileInfo(path);
                // TotalBytes <= 0 means the size was unknown, so any non-empty direct file counts
                // as complete; DASH entries are checked with DashLocalFilesComplete instead.
                var validCompleted = File.Exists(path) && file.Length > 0
                    && (entry.Kind == "dash" ? DashLocalFilesComplete(path) : entry.TotalBytes <= 0 || file.Length == entry.TotalBytes);
                // An entry still marked "downloading" was cut off mid-run, so it is flagged to
                // resume just like one explicitly marked ResumeOnLaunch.
                var resume = entry.Status == "downloading" || entry.ResumeOnLaunch;
                entry.Status = validCompleted ? "completed" : "paused";
                entry.ResumeOnLaunch = !validCompleted && resume;
                entry.SpeedBytesPerSecond = 0;
                // For example, 30 MB of 120 MB gives 25; the 99.9 cap keeps unfinished entries
                // below 100, and -1 marks an unknown total.
                entry.Percentage = validCompleted ? 100 : entry.TotalBytes > 0 ? Math.Clamp(entry.DownloadedBytes * 100.0 / entry.TotalBytes, 0, 99.9) : -1;
                entry.Error = null;
                _entries[entry.Id] = entry;
                if (entry.Status == "completed")
                    RemoveCheckpointFile(entry);
            }
            // Rewrites the index so the normalised statuses and percentages are persisted.
            Save();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
    }

    /// <summary>
    /// Returns 10 when the file or the property is missing, or when the value is not one of
    /// AllowedStorageLimitsGb.
    /// </summary>
    private int LoadStorageLimitGb()
    {
        try
        {
            if (!File.Exists(_settingsFile)) return 10;
            using var document = JsonDocument.Parse(File.ReadAllText(_settingsFile));
            var value = document.RootElement.TryGetProperty("storageLimitGb", out var element) ? element.GetInt32() : 10;
            return AllowedStorageLimitsGb.Contains(value) ? value : 10;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return 10; }
    }

    /// <summary>
    /// Writing to a temp file and then moving it over the target means an interrupted write leaves
    /// the previous settings intact; on failure the new limit lives only in memory.
    /// </summary>
    private void SaveStorageLimitGb()
    {
        try
        {
            var temp = _settingsFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new { storageLimitGb = _storageLimitGb }));
            File.Move(temp, _settingsFile, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The int is promoted to long by the 1024L factors, so 50 GB becomes 53,687,091,200 bytes
    /// without int overflow.
    /// </summary>
    private long StorageLimitBytes => _storageLimitGb * 1024L * 1024L * 1024L;

    /// <summary>
    /// Callers must hold _sync; every entry counts, paused ones included, and negative counts count
    /// as zero.
    /// </summary>
    private long UsedDownloadBytesUnsafe() => _entries.Values.Sum(e => Math.Max(0, e.DownloadedBytes));

    /// <summary>
    /// Returns long.MaxValue when the drive cannot be determined or queried, so both free-space
    /// checks then pass.
    /// </summary>
    private long AvailableFreeSpaceBytes()
    {
        try
        {
            var root = Path.GetPathRoot(_root);
            return string.IsNullOrWhiteSpace(root) ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return long.MaxValue; }
    }

    public void SetStorageLimitGb(int gb)
    {
        // Any value outside the list is ignored without notice.
        if (!AllowedStorageLimitsGb.Contains(gb)) return;
        lock (_sync) _storageLimitGb = gb;
        SaveStorageLimitGb();
        Publish();
    }

    private void EnsureActiveStorageAvailable()
    {
        if (AvailableFreeSpaceBytes() < ActiveFreeSpaceFloorBytes)
            throw new IOException("download_insufficient_space");
        lock (_sync)
        {
            // This uses > while Start uses >=, so a running download may reach the cap exactly but
            // a new one cannot begin there.
            if (UsedDownloadBytesUnsafe() > StorageLimitBytes)
                throw new IOException("download_storage_limit");
        }
    }

    /// <summary>
    /// Accepts up to 150 letters, digits, '-', '_', '.' or ':'; for example "movie-42:en" passes
    /// and "a/b" fails.
    /// </summary>
    private static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 150 && id.All(static c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or ':');
    /// <summary>
    /// Null or unrecognised extensions fall back to "mp4".
    /// </summary>
    private static string SafeExtension(string? extension) => extension?.ToLowerInvariant() switch { "mp4" or "mkv" or "avi" or "mov" or "m4v" or "ts" or "webm" => extension.ToLowerInvariant(), _ => "mp4" };
    /// <summary>
    /// Produces 64 lowercase hex characters, so file names never contain id characters and the same
    /// id always maps to the same files.
    /// </summary>
    private static string StemFor(Entry e) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.Id))).ToLowerInvariant();
    private string PathFor(Entry e, string suffix) => Path.Combine(_root, StemFor(e) + "." + e.Extension + suffix);
    /// <summary>
    /// The index is padded to six digits, so index 7 yields "&lt;stem&gt;.dash.000007" followed by
    /// the extension.
    /// </summary>
    private string DashResourcePath(Entry e, int index, string extension) => Path.Combine(_root, $"{StemFor(e)}.dash.{index:D6}{extension}");
    private void DeleteDashResources(Entry e)
    {
        try
        {
            // The first IOException ends the loop and leaves any remaining matching files in
            // place.
            foreach (var file in Directory.EnumerateFiles(_root, StemFor(e) + ".dash.*"))
                File.Delete(file);
        }
        catch (IOException) { }
    }
    private string Partial(Entry e) => PathFor(e, ".part");
    /// <summary>
    /// DeleteEntryFiles only removes pieces 0 to 2.
    /// </summary>
    private string ParallelPiece(Entry e, int index) => PathFor(e, ".part." + index.ToString());
    private string HlsSegmentTemp(Entry e, int index) => PathFor(e, ".hlsseg." + index.ToString() + ".tmp");
    /// <summary>
    /// Has no suffix; this is the playable file that GetPlayablePath returns.
    /// </summary>
    private string Finished(Entry e) => PathFor(e, "");
    private string HlsCheckpointFile(Entry e) => PathFor(e, ".hls.checkpoint.json");

    /// <summary>
    /// A key file is reused only if it is exactly 32 bytes. Any other length yields a random key
    /// for this session only, and the file is left untouched.
    /// </summary>
    private byte[] LoadOrCreateLocalIdentityKey()
    {
        var file = Path.Combine(_root, "hls-manifest-key.bin");
        try
        {
            if (File.Exists(file))
            {
                var existing = File.ReadAllBytes(file);
                if (existing.Length == 32) return existing;
                // Never trust an oversized/corrupt key file. Generate a fresh random key for this session.
                return RandomNumberGenerator.GetBytes(32);
            }

            var key = RandomNumberGenerator.GetBytes(32);
            // CreateNew throws IOException if the file already exists, for instance when another
            // process created it first; the catch below then rereads it.
            using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(key);
            // Flush(true) forces the key to disk before it is used.
            stream.Flush(true);
            return key;
        }
        catch (IOException)
        {
            try { var existing = File.ReadAllBytes(file); if (existing.Length == 32) return existing; } catch (IOException) { }
            return RandomNumberGenerator.GetBytes(32);
        }
        catch (UnauthorizedAccessException) { return RandomNumberGenerator.GetBytes(32); }
    }

    /// <summary>
    /// Files over 4 KiB and any read or parse failure give null, which callers treat as having no
    /// checkpoint.
    /// </summary>
    private HlsCheckpoint? ReadCheckpointFile(Entry e)
    {
        try
        {
            var file = HlsCheckpointFile(e);
            if (!File.Exists(file) || new FileInfo(file).Length > 4 * 1024) return null;
            return JsonSerializer.Deserialize<HlsCheckpoint>(File.ReadAllText(file));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Write-to-temp-then-move keeps the previous checkpoint whole if writing fails; errors are
    /// swallowed.
    /// </summary>
    private void WriteCheckpointFile(Entry e, HlsCheckpoint checkpoint)
    {
        try
        {
            var file = HlsCheckpointFile(e);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(checkpoint));
            File.Move(tmp, file, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Also removes a leftover .tmp file; File.Delete does not throw for a missing file.
    /// </summary>
    private void RemoveCheckpointFile(Entry e)
    {
        try
        {
            File.Delete(HlsCheckpointFile(e));
            File.Delete(HlsCheckpointFile(e) + ".tmp");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Hashes the LastSegmentBytes that end at CompletedBytes and compares them with the recorded
    /// SHA-256. For example, CompletedBytes 5,000,000 and LastSegmentBytes 1,200,000 hash bytes
    /// 3,800,000 through 4,999,999. Bytes beyond CompletedBytes are ignored.
    /// </summary>
    private static bool VerifyCompletedSegment(string partFile, HlsCheckpoint checkpoint)
    {
        // A SHA-256 digest is 32 bytes, so its hex form must be exactly 64 characters.
        if (checkpoint.CompletedSegments < 1
            || checkpoint.CompletedBytes <= 0
            || checkpoint.LastSegmentBytes <= 0
            || checkpoint.LastSegmentBytes > checkpoint.CompletedBytes
            || string.IsNullOrWhiteSpace(checkpoint.LastSegmentSha256)
            || checkpoint.LastSegmentSha256.Length != 64)
            return false;
        try
        {
            // FileShare.ReadWrite allows the check while another handle still has the part file
            // open for writing.
            using var stream = new FileStream(partFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length < checkpoint.CompletedBytes) return false;
            stream.Position = checkpoint.CompletedBytes - checkpoint.LastSegmentBytes;
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1024];
            var remaining = checkpoint.LastSegmentBytes;
            while (remaining > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // A premature end of file means the recorded segment is not fully present.
                if (read <= 0) return false;
                hasher.AppendData(buffer, 0, read);
                remaining -= read;
            }
            var actual = hasher.GetHashAndReset();
            // Non-hex text makes FromHexString throw FormatException, which is caught below and
            // returns false.
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(checkpoint.LastSegmentSha256), actual);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The entries are snapshotted and written while the lock is held; only IOException is
    /// swallowed.
    /// </summary>
    private void Save()
    {
        lock (_sync)
        {
            var entries = _entries.Values.ToList();
            var temp = Path.Combine(_root, "index.json.tmp");
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(entries));
                File.Move(temp, Path.Combine(_root, "index.json"), overwrite: true);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// available is recomputed from disk on each call, so a deleted file shows as unavailable even
    /// while Status says "completed".
    /// </summary>
    private object Public(Entry e) => new { e.Id, e.Title, e.ImageUrl, e.Status, e.DownloadedBytes, e.TotalBytes, e.Percentage, e.SpeedBytesPerSecond, e.ResumeOnLaunch, e.RetryCount, e.Error, available = e.Status == "completed" && File.Exists(Finished(e)) };

    /// <summary>
    /// Copies state under the lock, then queries free space and notifies outside it.
    /// </summary>
    public void Publish()
    {
        object[] entries;
        int limit;
        long used;
        lock (_sync)
        {
            entries = _entries.Values.Select(Public).ToArray();
            limit = _storageLimitGb;
            used = UsedDownloadBytesUnsafe();
        }
        _notify(new { type = "offline.list", entries, storageLimitGb = limit, usedBytes = used, availableBytes = AvailableFreeSpaceBytes() });
    }

    /// <summary>
    /// Rejects bad ids, titles over 250 characters, non-http(s) URLs and URLs carrying user info.
    /// The media type comes from the text after the last dot in the path.
    /// </summary>
    public void Start(string id, string title, string url, string? imageUrl = null)
    {
        if (!ValidId(id) || title.Length > 250 || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || !string.IsNullOrWhiteSpace(uri.UserInfo))
        { _notify(new { type = "offline.error", id, reason = "invalid_download_request" }); return; }
        // "/a/film.MKV" gives "mkv"; a path without a dot yields the whole path, which no check
        // below accepts.
        var extension = uri.AbsolutePath.Split('.').LastOrDefault()?.ToLowerInvariant() ?? "";
        var isHls = extension == "m3u8";
        var isDash = extension == "mpd";
        var supported = new HashSet<string> { "mp4", "mkv", "ts", "avi", "mov", "m4v", "webm" };
        if (!isHls && !isDash && !supported.Contains(extension)) { _notify(new { type = "offline.error", id, reason = "unsupported_media_container" }); return; }
        lock (_sync)
        {
            // Returns silently, without notice, when the manager is disposed, the id is already
            // running or the id is still being deleted.
            if (_disposed || _running.ContainsKey(id) || _deleting.Contains(id)) return;
            if (AvailableFreeSpaceBytes() < StartFreeSpaceFloorBytes)
            { _notify(new { type = "offline.error", id, reason = "download_insufficient_space" }); return; }
            if (UsedDownloadBytesUnsafe() >= StorageLimitBytes)
            { _notify(new { type = "offline.error", id, reason = "download_storage_limit" }); return; }
            if (!_entries.TryGetValue(id, out var entry))
            {
                // HLS output is stored with the "ts" extension and DASH with "mpd".
                entry = new Entry { Id = id, Title = title.Trim(), Extension = isHls ? "ts" : isDash ? "mpd" : SafeExtension(extension), Kind = isHls ? "hls" : isDash ? "dash" : "direct" };
                _entries.Add(id, entry);
            }
            // Already downloaded and present, so only a fresh snapshot is sent; Save is skipped.
            if (entry.Status == "completed" && File.Exists(Finished(entry))) { Publish(); return; }
            // Fills Kind for restored entries that lack it; "hls" or "dash" is chosen only when
            // both the stored extension and the current URL agree.
            if (string.IsNullOrEmpty(entry.Kind)) entry.Kind = entry.Extension == "ts" && isHls ? "hls" : entry.Extension == "mpd" && isDash ? "dash" : "direct";
            entry.Title = title.Trim();
            // A new image URL is kept only if it is absolute http(s) and at most 4096 characters;
            // otherwise the previous one stays.
            if (!string.IsNullOrWhiteSpace(imageUrl) && imageUrl.Length <= 4096 && Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri) && imageUri.Scheme is "http" or "https") entry.ImageUrl = imageUrl;
            // This clamps to 100, unlike the 99.9 cap used on restore.
            entry.Error = null; entry.SpeedBytesPerSecond = 0; if (entry.Status != "completed") entry.Percentage = entry.TotalBytes > 0 ? Math.Clamp(entry.DownloadedBytes * 100.0 / entry.TotalBytes, 0, 100) : -1;
            entry.RetryCount = 0;
            _sessionUrls[id] = uri;
            // During playback the entry is queued as paused instead of started.
            entry.Status = _playbackActive ? "paused" : "downloading";
            entry.ResumeOnLaunch = true;
            // Recorded like a download that playback paused, so it starts when playback ends.
            if (_playbackActive) _autoPaused.Add(id);
            if (!_playbackActive)
            {
                var cts = new CancellationTokenSource();
                _running.Add(id, cts);
                // The returned task is discarded; the run is tracked only through its
                // CancellationTokenSource in _running.
                _ = DownloadAsync(entry, uri, cts);
            }
        }
        // Both run after the lock is released.
        Save(); Publish();
    }

    public void Pause(string id)
        => PauseInternal(id, forPlayback: false);

    /// <summary>
    /// With forPlayback, ResumeOnLaunch and _autoPaused membership are kept so the download can
    /// continue after playback or a relaunch. Cancel only signals the run; it is not removed from
    /// _running here.
    /// </summary>
    private void PauseInternal(string id, bool forPlayback)
    {
        lock (_sync)
        {
            if (_running.TryGetValue(id, out var cts)) cts.Cancel();
            _resumeAfterCancel.Remove(id);
            if (!forPlayback) _autoPaused.Remove(id);
            if (_entries.TryGetValue(id, out var e))
            {
                if (e.Status == "downloading") e.Status = "paused";
                e.SpeedBytesPerSecond = 0;
                if (!forPlayback) e.ResumeOnLaunch = false;
            }
        }
        Save();
        Publish();
    }

    /// <summary>
    /// Start is called after the lock is released, and it repeats every validation and space check.
    /// </summary>
    public void Resume(string id)
    {
        string? title; string? imageUrl; Uri? u;
        lock (_sync)
        {
            if (!_entries.TryGetValue(id, out var entry)) return;
            title = entry.Title; imageUrl = entry.ImageUrl;
            entry.ResumeOnLaunch = true; entry.RetryCount = 0;
            // ResumeOnLaunch and RetryCount are already updated when this notice is sent.
            if (!_sessionUrls.TryGetValue(id, out u)) { _notify(new { type = "offline.error", id, reason = "reopen_movie_to_resume" }); return; }
            // The run is still cancelling, so the restart is deferred through _resumeAfterCancel.
            if (_running.ContainsKey(id)) { _resumeAfterCancel.Add(id); return; }
        }
        Start(id, title!, u.ToString(), imageUrl);
    }

    public void AttachUrl(string id, string url)
    {
        // Invalid input is ignored silently, and a URL is stored only for an id already in the
        // index.
        if (!ValidId(id) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrWhiteSpace(uri.UserInfo)) return;
        lock (_sync) if (_entries.ContainsKey(id)) _sessionUrls[id] = uri;
    }

    public void Delete(string id)
    {
        Entry? entry;
        bool wasRunning;
        lock (_sync)
        {
            wasRunning = _running.TryGetValue(id, out var active);
            if (wasRunning)
            {
                _deleting.Add(id);
                active!.Cancel();
            }
            _resumeAfterCancel.Remove(id);
            _autoPaused.Remove(id);
            // For an unknown id, the cancellation and set removals above still apply, but nothing
            // is saved or published.
            if (!_entries.Remove(id, out entry)) return;
            _sessionUrls.Remove(id);
            _hlsCheckpoints.Remove(id);
            if (entry is not null) RemoveCheckpointFile(entry);
        }
        // Do not delete files while a writer still owns the path; its run deletes them when it ends.
        if (!wasRunning && entry != null) DeleteEntryFiles(entry);
        Save(); Publish();
    }

    /// <summary>
    /// Only the fixed suffixes and indices 0 to 2 are removed; one IOException skips every deletion
    /// after it.
    /// </summary>
    private void DeleteEntryFiles(Entry entry)
    {
        try
        {
            File.Delete(Partial(entry)); File.Delete(Finished(entry));
            for (var i = 0; i < 3; i++)
            {
                File.Delete(ParallelPiece(entry, i));
                File.Delete(HlsSegmentTemp(entry, i));
            }
            DeleteDashResources(entry);
        }
        catch (IOException) { }
    }

    public string? GetPlayablePath(string id)
    {
        // Returns a path only when the entry is completed and the file exists right now.
        lock (_sync) return _entries.TryGetValue(id, out var e) && e.Status == "completed" && File.Exists(Finished(e)) ? Finished(e) : null;
    }

    public string? GetTitle(string id)
    {
        lock (_sync) return _entries.TryGetValue(id, out var entry) && !string.IsNullOrWhiteSpace(entry.Title) ? entry.Title : null;
    }

    /// <summary>
    /// Full paths are compared ignoring case, so different spellings of the same path still match.
    /// </summary>
    public bool HasPlayablePath(string path)
    {
        lock (_sync)
            return _entries.Values.Any(e => e.Status == "completed" && File.Exists(Finished(e))
                && string.Equals(Path.GetFullPath(Finished(e)), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When playback starts, every running download is paused and remembered. When it stops, each
    /// remembered id goes through Resume, which sends "reopen_movie_to_resume" if no URL is known.
    /// </summary>
    public void SetPlaybackActive(bool playing)
    {
        List<string> ids;
        lock (_sync)
        {
            _playbackActive = playing;
            ids = playing ? _running.Keys.ToList() : _autoPaused.ToList();
            if (!playing) _autoPaused.Clear();
        }
        foreach (var id in ids)
        {
            // The id is added after PauseInternal, which keeps _autoPaused membership when
            // forPlayback is true.
            if (playing) { PauseInternal(id, forPlayback: true); lock (_sync) _autoPaused.Add(id); }
            else Resume(id);
        }
    }

    private static void ApplyProviderDownloadHeaders(HttpRequestMessage request)
    {
        request.Headers.TryAddWithoutValidation("User-Agent", "BRILAVO-PLAYER/1.0 Android");
        request.Headers.TryAddWithoutValidation("Accept", "*/*");
        // Identity encoding keeps byte counts and Range offsets tied to the raw media bytes.
        request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
        request.Headers.ConnectionClose = false;
    }

    /// <summary>
    /// Makes up to 8 requests, following 301, 302, 303, 307 and 308. A relative Location is
    /// resolved against the current URL. A redirect to a non-http(s) target, from https to http, or
    /// carrying user info is not followed; the 3xx response is returned instead. The caller must
    /// dispose the returned response.
    /// </summary>
    private static async Task<(HttpResponseMessage Response, Uri FinalUri)> SendSafeMediaWithFinalUriAsync(Uri start, long offset, CancellationToken token, long? byteCount = null)
    {
        var current = start;
        for (var hop = 0; hop < 8; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            ApplyProviderDownloadHeaders(request);
            if (byteCount.HasValue)
            {
                // The subtraction guards against overflow when the range end is computed.
                if (byteCount.Value <= 0 || offset < 0 || offset > long.MaxValue - byteCount.Value) throw new IOException("invalid_hls_byte_range");
                // For example, offset 1000 with byteCount 500 requests bytes 1000 to 1499.
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, offset + byteCount.Value - 1);
            }
            else if (offset > 0)
            {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
            }
            // ResponseHeadersRead returns once headers arrive, leaving the body to be streamed.
            var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            var code = (int)response.StatusCode;
            if (code is not (301 or 302 or 303 or 307 or 308)) return (response, current);
            var location = response.Headers.Location;
            if (location is null) return (response, current);
            var next = location.IsAbsoluteUri ? location : new Uri(current, location);
            if (next.Scheme is not ("http" or "https") || (current.Scheme == "https" && next.Scheme != "https") || !string.IsNullOrEmpty(next.UserInfo))
                return (response, current);
            // Each redirect response is disposed before the next hop, so only the final response
            // stays open.
            response.Dispose();
            current = next;
        }
        throw new IOException("too_many_provider_redirects");
    }

    /// <summary>
    /// Returns the same response as above, dropping the final URI.
    /// </summary>
    private static async Task<HttpResponseMessage> SendSafeMediaAsync(Uri start, long offset, CancellationToken token, long? byteCount = null)
        => (await SendSafeMediaWithFinalUriAsync(start, offset, token, byteCount)).Response;
}
