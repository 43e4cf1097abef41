/*
 * Records what was playing and any fatal crash to small JSON files so the next launch can report
 * how the previous process ended. An in-memory snapshot, guarded by one lock, is started by
 * BeginPlayback, refreshed by UpdatePlayback and NotePlaybackError, and written to disk: forced
 * writes go at once, routine updates at most every 5 seconds. EndPlayback deletes the snapshot, so
 * a clean stop leaves no trace. RecordCrash adds a pending-crash file. On the next launch
 * ConsumePreviousIssue reads and deletes both files and turns them into one report. All text
 * passes through SafeText before it is stored.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BRILAVO.Player.Windows;

internal static class PlaybackCrashDiagnosticsWindows
{
    /// <summary>
    /// Serializes all access to _current, _lastPersistTick and the diagnostics files.
    /// </summary>
    private static readonly object Gate = new();
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRILAVOPlayerPRO", "Diagnostics");
    private static readonly string SnapshotPath = Path.Combine(Root, "playback-context.json");
    private static readonly string PendingCrashPath = Path.Combine(Root, "pending-crash.json");
    private static PlaybackSnapshot? _current;
    /// <summary>
    /// Tick count of the last successful snapshot write; 0 means none yet.
    /// </summary>
    private static long _lastPersistTick;

    internal sealed class PreviousIssue
    {
        public PlaybackSnapshot? Playback { get; set; }
        public string EventName { get; set; } = "previous_process_exit";
        public string Severity { get; set; } = "error";
        public string Reason { get; set; } = "unclean_exit";
        public string ErrorType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    internal sealed class PlaybackSnapshot
    {
        public bool PlaybackActive { get; set; }
        public string MediaType { get; set; } = string.Empty;
        public string PlaybackId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string SourceExtension { get; set; } = string.Empty;
        public string HostId { get; set; } = string.Empty;
        public string PlaybackState { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
        public long PositionMs { get; set; }
        public long DurationMs { get; set; }
        public uint VideoWidth { get; set; }
        public uint VideoHeight { get; set; }
        public float VideoFps { get; set; }
        public long LostPictures { get; set; }
        public long UpdatedAtUnixMs { get; set; }
    }

    private sealed class PendingCrash
    {
        public long RecordedAtUnixMs { get; set; }
        public string Source { get; set; } = string.Empty;
        public string ErrorType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Replaces any earlier snapshot and writes it at once, so even a crash during opening leaves
    /// an active record.
    /// </summary>
    internal static void BeginPlayback(string mediaType, string playbackId, string title, string sourceExtension, string hostId)
    {
        lock (Gate)
        {
            _current = new PlaybackSnapshot
            {
                PlaybackActive = true,
                MediaType = SafeText(mediaType, 32),
                PlaybackId = SafeText(playbackId, 160),
                Title = SafeText(title, 240),
                SourceExtension = SafeText(sourceExtension, 24),
                HostId = SafeText(hostId, 120),
                PlaybackState = "opening",
                UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            PersistSnapshotLocked(force: true);
        }
    }

    /// <summary>
    /// Does nothing unless BeginPlayback ran first. Negative times and lost counts are clamped to
    /// 0, and a NaN, infinite or non-positive frame rate is stored as 0.
    /// </summary>
    internal static void UpdatePlayback(string state, long positionMs, long durationMs, string sourceExtension, string hostId, uint width, uint height, float fps, long lostPictures)
    {
        lock (Gate)
        {
            if (_current is null) return;
            _current.PlaybackState = SafeText(state, 40);
            _current.PositionMs = Math.Max(0, positionMs);
            _current.DurationMs = Math.Max(0, durationMs);
            _current.SourceExtension = SafeText(sourceExtension, 24);
            _current.HostId = SafeText(hostId, 120);
            _current.VideoWidth = width;
            _current.VideoHeight = height;
            _current.VideoFps = float.IsFinite(fps) && fps > 0 ? fps : 0;
            _current.LostPictures = Math.Max(0, lostPictures);
            _current.UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Unforced, so frequent progress updates reach disk at most once per 5-second window.
            PersistSnapshotLocked(force: false);
        }
    }

    internal static void NotePlaybackError(string reason)
    {
        lock (Gate)
        {
            if (_current is null) return;
            _current.LastError = SafeText(reason, 160);
            _current.PlaybackState = "error";
            _current.UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            PersistSnapshotLocked(force: true);
        }
    }

    /// <summary>
    /// With the snapshot gone, the next launch sees no active playback and reports nothing unless a
    /// crash file exists.
    /// </summary>
    internal static void EndPlayback()
    {
        lock (Gate)
        {
            _current = null;
            TryDelete(SnapshotPath);
        }
    }

    /// <summary>
    /// Every exception is swallowed, so a failure to record never adds to the original failure. The
    /// current snapshot is written first, making the playback context match the crash.
    /// </summary>
    internal static void RecordCrash(Exception? exception, string source)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Root);
                if (_current is not null) PersistSnapshotLocked(force: true);
                var crash = new PendingCrash
                {
                    RecordedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Source = SafeText(source, 80),
                    ErrorType = SafeText(exception?.GetType().FullName ?? "UnknownException", 200),
                    Message = SafeText(exception?.Message ?? "Application terminated unexpectedly", 1000)
                };
                AtomicWrite(PendingCrashPath, JsonSerializer.Serialize(crash));
            }
        }
        catch { }
    }

    /// <summary>
    /// Files that are missing or fail to parse count as absent. Both files are deleted before
    /// returning, so each issue is reported once.
    /// </summary>
    internal static PreviousIssue? ConsumePreviousIssue()
    {
        lock (Gate)
        {
            PendingCrash? crash = null;
            PlaybackSnapshot? playback = null;
            try { if (File.Exists(PendingCrashPath)) crash = JsonSerializer.Deserialize<PendingCrash>(File.ReadAllText(PendingCrashPath)); } catch { }
            try { if (File.Exists(SnapshotPath)) playback = JsonSerializer.Deserialize<PlaybackSnapshot>(File.ReadAllText(SnapshotPath)); } catch { }
            TryDelete(PendingCrashPath); TryDelete(SnapshotPath); _current = null;
            // Returns null when there is no crash and the snapshot is missing or shows playback
            // already inactive. A crash report can carry a null Playback.
            if (crash is null && playback?.PlaybackActive != true) return null;
            return new PreviousIssue
            {
                EventName = crash is null ? "previous_process_exit" : "app_crash",
                Severity = crash is null ? "error" : "critical",
                Reason = crash is null ? "unclean_playback_exit" : SafeText(crash.Source, 80),
                ErrorType = crash?.ErrorType ?? "UncleanProcessExit",
                Message = crash?.Message ?? "Previous process ended while playback was active",
                Playback = playback
            };
        }
    }

    private static void PersistSnapshotLocked(bool force)
    {
        if (_current is null) return;
        var now = Environment.TickCount64;
        // Example: a write at tick 7000 followed by an unforced update at tick 10000 is skipped
        // because the gap is under 5000. The tick only advances after a successful write, so a
        // failed write is retried on the next update.
        if (!force && _lastPersistTick > 0 && now - _lastPersistTick < 5000) return;
        try
        {
            Directory.CreateDirectory(Root);
            AtomicWrite(SnapshotPath, JsonSerializer.Serialize(_current));
            _lastPersistTick = now;
        }
        catch { }
    }

    /// <summary>
    /// Writes a side file first and then moves it over the target, so a reader sees the old or the
    /// new content, never half a file.
    /// </summary>
    private static void AtomicWrite(string path, string text)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        // Also removes any temp file a failed atomic write left behind.
        try { File.Delete(path); File.Delete(path + ".tmp"); } catch { }
    }

    private static string SafeText(string? value, int max)
    {
        var text = value ?? string.Empty;
        text = Regex.Replace(text, "/(live|movie|series)/[^/\\s]+/[^/\\s]+/", "/$1/[redacted]/[redacted]/", RegexOptions.IgnoreCase);
        // Hides the values of credential-like query parameters, matched case-insensitively, up to
        // the next & or whitespace.
        text = Regex.Replace(text, "(?i)(username|user|password|passwd|token|device_token)=([^&\\s]+)", "$1=[redacted]");
        text = Regex.Replace(text, "://[^/@\\s]+@", "://***@");
        // Newlines become spaces, so each stored value stays on one line.
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length <= max ? text : text[..max];
    }
}
