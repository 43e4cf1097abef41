/*
 * Exercises a job's life beyond a single download: user pause and resume, HLS checkpoints,
 * restoring after a restart, delete, the storage limit, pausing for playback, and retry counting.
 * StartSlow throttles the shared server, so a download is caught partway. Most tests reset
 * SlowMilliseconds to 0 before waiting for completion.
 */
using System.Text.Json;

namespace BRILAVO.Player.Windows.Tests;

/// <summary>Pause, resume, restore, delete, the storage limit, the playback pause and retries.</summary>
public sealed class JobTests : Harness
{
    /// <summary>
    /// Reads 0 when the entry is not listed.
    /// </summary>
    private long Downloaded(OfflineDownloadManager manager, string id) => EntryOf(manager, id)?.GetProperty("downloadedBytes").GetInt64() ?? 0;

    /// <summary>Starts a slow download and returns once some of its bytes are on disk.</summary>
    private byte[] StartSlow(OfflineDownloadManager manager, string id, int seed = 3)
    {
        // 2,000,000 bytes sent in about 31 chunks of 64 KiB with 40 ms after each, roughly 1.2 s
        // in all.
        var body = Bytes(2_000_000, seed);
        Server.Serve(id + ".mp4", body);
        // The throttle applies to the whole server and stays until a test resets it.
        Server.SlowMilliseconds = 40;
        manager.Start(id, id, Server.Url(id + ".mp4"));
        // Returns once the manager has reported some progress, so the job is mid-download.
        WaitFor(() => Downloaded(manager, id) > 0);
        return body;
    }

    [Fact]
    public void PauseThenResumeCompletesWithExactBytes()
    {
        var manager = NewManager();
        var body = StartSlow(manager, "paused");

        manager.Pause("paused");

        var entry = EntryOf(manager, "paused")!.Value;
        Assert.Equal("paused", entry.GetProperty("status").GetString());
        // A pause asked for by the user is not marked to resume on launch.
        Assert.False(entry.GetProperty("resumeOnLaunch").GetBoolean());
        // The throttle is lifted so the resumed download finishes quickly.
        Server.SlowMilliseconds = 0;
        manager.Resume("paused");
        WaitForStatus(manager, "paused", "completed");
        Assert.Equal(body, File.ReadAllBytes(manager.GetPlayablePath("paused")!));
    }

    [Fact]
    public void HlsResumeSkipsCheckpointedSegments()
    {
        // Nine segments of 200,000 bytes, each taking about 400 ms at the 100 ms throttle.
        var segments = Enumerable.Range(0, 9).Select(i => Bytes(200_000, 20 + i)).ToArray();
        var playlist = "#EXTM3U\n";
        for (var i = 0; i < segments.Length; i++)
        {
            Server.Serve($"hls/s{i}.ts", segments[i], "video/mp2t");
            playlist += $"#EXTINF:2,\ns{i}.ts\n";
        }
        Server.Serve("hls/index.m3u8", playlist + "#EXT-X-ENDLIST\n", "application/vnd.apple.mpegurl");
        Server.SlowMilliseconds = 100;
        var manager = NewManager();
        manager.Start("series", "Series", Server.Url("hls/index.m3u8"));
        // The second batch has started, so the first three segments are checkpointed.
        WaitFor(() => Server.Requests.ContainsKey("hls/s3.ts"));

        manager.Pause("series");
        Server.SlowMilliseconds = 0;
        manager.Resume("series");

        WaitForStatus(manager, "series", "completed");
        // Each of the first three segments was requested exactly once, so the resume reused them.
        Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(1, Server.Requests[$"hls/s{i}.ts"]));
        Assert.Equal(segments.SelectMany(s => s).ToArray(), File.ReadAllBytes(manager.GetPlayablePath("series")!));
    }

    [Fact]
    public void RestartRestoresCompletedAndInterruptedEntries()
    {
        var first = NewManager();
        Server.Serve("done.mp4", Bytes(10_000, 4));
        first.Start("done", "Done", Server.Url("done.mp4"));
        WaitForStatus(first, "done", "completed");
        var body = StartSlow(first, "cut");
        // Disposed while "cut" is still downloading, leaving it interrupted.
        first.Dispose();

        var second = NewManager();
        Assert.True(EntryOf(second, "done")!.Value.GetProperty("available").GetBoolean());
        var cut = EntryOf(second, "cut")!.Value;
        Assert.Equal("paused", cut.GetProperty("status").GetString());
        // An interrupted download comes back paused, but marked to resume on launch.
        Assert.True(cut.GetProperty("resumeOnLaunch").GetBoolean());
        second.Resume("cut");
        // The restored entry cannot resume until AttachUrl gives it a source again.
        Assert.Equal("reopen_movie_to_resume", OfType("offline.error").Last().GetProperty("reason").GetString());

        Server.SlowMilliseconds = 0;
        second.AttachUrl("cut", Server.Url("cut.mp4"));
        second.Resume("cut");
        WaitForStatus(second, "cut", "completed");
        // The resumed download completes in the second manager with exact bytes.
        Assert.Equal(body, File.ReadAllBytes(second.GetPlayablePath("cut")!));
    }

    [Fact]
    public void DeleteRemovesFilesOfCompletedAndRunningDownloads()
    {
        var manager = NewManager();
        Server.Serve("kept.mp4", Bytes(10_000, 5));
        manager.Start("kept", "Kept", Server.Url("kept.mp4"));
        WaitForStatus(manager, "kept", "completed");
        var finished = manager.GetPlayablePath("kept")!;
        manager.Delete("kept");
        Assert.False(File.Exists(finished));
        // Deleting a completed download removes both its file and its list entry.
        Assert.Null(EntryOf(manager, "kept"));

        StartSlow(manager, "running");
        manager.Delete("running");
        Assert.Null(EntryOf(manager, "running"));
        // Only the bookkeeping files may remain. This waits up to 5 s because the running job's
        // files are removed asynchronously.
        WaitFor(() => Directory.GetFiles(OfflineFolder).All(f => Path.GetFileName(f) is "index.json" or "settings.json" or "hls-manifest-key.bin"), 5);

        Server.SlowMilliseconds = 0;
        // The deleted id can be reused for a new download.
        manager.Start("running", "Again", Server.Url("running.mp4"));
        WaitForStatus(manager, "running", "completed");
    }

    [Fact]
    public void StorageLimitIsKeptAndEnforced()
    {
        var manager = NewManager();
        manager.SetStorageLimitGb(20);
        Assert.Equal(20, OfType("offline.list").Last().GetProperty("storageLimitGb").GetInt32());
        manager.SetStorageLimitGb(7);
        var reopened = NewManager();
        reopened.Publish();
        // The stored 20 survives the call with 7, as a reopened manager shows.
        Assert.Equal(20, OfType("offline.list").Last().GetProperty("storageLimitGb").GetInt32());
        reopened.SetStorageLimitGb(5);
        manager.Dispose();
        // Both managers are disposed before index.json is written, so the file is what the next
        // manager loads.
        reopened.Dispose();
        // One paused direct entry with 5 GiB (5,368,709,120 bytes) of 6 GiB downloaded.
        File.WriteAllText(Path.Combine(OfflineFolder, "index.json"), JsonSerializer.Serialize(new[] { new { Id = "old", Title = "Old", Extension = "mp4", Kind = "direct", Status = "paused", DownloadedBytes = 5L << 30, TotalBytes = 6L << 30 } }));

        NewManager().Start("new", "New", Server.Url("new.mp4"));

        Assert.Equal("download_storage_limit", OfType("offline.error").Last().GetProperty("reason").GetString());
        // The refusal comes before any request reaches the server.
        Assert.False(Server.Requests.ContainsKey("new.mp4"));
    }

    [Fact]
    public void PlaybackPausesDownloadsAndResumesOnlyItsOwn()
    {
        var manager = NewManager();
        StartSlow(manager, "user", 6);
        manager.Pause("user");
        // One download is paused by the user while another is running.
        var running = StartSlow(manager, "running", 7);

        manager.SetPlaybackActive(true);
        // Turning playback on pauses the running download.
        Assert.Equal("paused", StatusOf(manager, "running"));
        var later = Bytes(30_000, 8);
        Server.Serve("later.mp4", later);
        manager.Start("later", "Later", Server.Url("later.mp4"));
        Thread.Sleep(300);
        Assert.Equal("paused", StatusOf(manager, "later"));
        // A download started during playback stays paused and makes no request within 300 ms.
        Assert.False(Server.Requests.ContainsKey("later.mp4"));

        Server.SlowMilliseconds = 0;
        // Ending playback resumes the downloads paused for it and the one queued meanwhile, but
        // not the one the user paused.
        manager.SetPlaybackActive(false);

        WaitForStatus(manager, "running", "completed");
        WaitForStatus(manager, "later", "completed");
        Assert.Equal(running, File.ReadAllBytes(manager.GetPlayablePath("running")!));
        Assert.Equal(later, File.ReadAllBytes(manager.GetPlayablePath("later")!));
        Assert.Equal("paused", StatusOf(manager, "user"));
    }

    [Fact]
    public void RetryableFailureStaysDownloadingWithARetryCount()
    {
        // Every request to this path gets a 500.
        Server.Fail("broken.mp4", 500);
        var manager = NewManager();

        manager.Start("broken", "Broken", Server.Url("broken.mp4"));

        // After the first retry the entry is still downloading with no error, so a retryable
        // failure is not reported as failed.
        WaitFor(() => EntryOf(manager, "broken")?.GetProperty("retryCount").GetInt32() == 1);
        var entry = EntryOf(manager, "broken")!.Value;
        Assert.Equal("downloading", entry.GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.Null, entry.GetProperty("error").ValueKind);
    }
}
