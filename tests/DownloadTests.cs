/*
 * Drives the download manager against the loopback TestServer for each source form it accepts: a
 * direct file behind a redirect, a large ranged file, an HLS master playlist, HLS with an fMP4
 * init map, static DASH, and refused requests. Each test starts a download and polls the published
 * list until the entry settles. It then compares the bytes on disk with what the server served,
 * and uses Server.Requests to check which URLs were or were not fetched.
 */
using System.Xml.Linq;

namespace BRILAVO.Player.Windows.Tests;

public sealed class DownloadTests : Harness
{
    [Fact]
    public void DirectSingleStreamDownloadFollowsARedirect()
    {
        // 300,000 seeded bytes, so the comparison below is exact and repeatable.
        var body = Bytes(300_000, 1);
        Server.Serve("files/movie.mp4", body);
        // The download starts at the redirect path, so it succeeds only if the 302 is followed to
        // the real file.
        Server.Redirect("go/movie.mp4", Server.Url("files/movie.mp4"));
        var manager = NewManager();

        manager.Start("movie-1", "A Movie", Server.Url("go/movie.mp4"));

        var entry = WaitForStatus(manager, "movie-1", "completed");
        Assert.True(entry.GetProperty("available").GetBoolean());
        var path = manager.GetPlayablePath("movie-1");
        // Finished files live under the per-test data home set up by Harness.
        Assert.StartsWith(OfflineFolder, path);
        Assert.Equal(body, File.ReadAllBytes(path!));
        Assert.Equal("A Movie", manager.GetTitle("movie-1"));
        Assert.True(manager.HasPlayablePath(path!));
        // HasPlayablePath matches the exact finished path only; a neighbouring name is refused.
        Assert.False(manager.HasPlayablePath(path + ".other"));
    }

    [Fact]
    public void LargeFileWithRangesDownloadsInParallel()
    {
        // 13 MiB plus 5 bytes, so splitting the body into pieces leaves a short odd tail.
        var body = Bytes(13 * 1024 * 1024 + 5, 2);
        Server.Serve("big.mp4", body);
        var manager = NewManager();

        manager.Start("big", "Big", Server.Url("big.mp4"));

        WaitForStatus(manager, "big", "completed");
        Assert.Equal(body, File.ReadAllBytes(manager.GetPlayablePath("big")!));
        // More than the probes and one whole-body request: the pieces were fetched as ranges.
        Assert.True(Server.Requests["big.mp4"] >= 5);
        // The last progress report before completion counts every piece, not one.
        var last = OfType("offline.progress").Last(m => m.GetProperty("id").GetString() == "big");
        // Over 90% of the body size, which a report counting only one piece would not reach.
        Assert.True(last.GetProperty("downloadedBytes").GetInt64() > body.Length * 9L / 10, last.ToString());
    }

    [Fact]
    public void HlsMasterPlaylistDownloadsTheHighestVariant()
    {
        // Two variants, 100,000 and 900,000 bits per second; only the higher one should be
        // fetched.
        Server.Serve("hls/master.m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=100000\nlow.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=900000\nhigh.m3u8\n", "application/vnd.apple.mpegurl");
        // The low variant's segment low0.ts is never served. The check at the end asserts it was
        // never requested.
        Server.Serve("hls/low.m3u8", "#EXTM3U\n#EXTINF:2,\nlow0.ts\n#EXT-X-ENDLIST\n", "application/vnd.apple.mpegurl");
        // Four segments of 50,000 to 50,003 bytes with distinct seeds, so any misordering changes
        // the output.
        var segments = Enumerable.Range(0, 4).Select(i => Bytes(50_000 + i, 10 + i)).ToArray();
        var playlist = "#EXTM3U\n#EXT-X-TARGETDURATION:2\n";
        for (var i = 0; i < segments.Length; i++)
        {
            Server.Serve($"hls/high{i}.ts", segments[i], "video/mp2t");
            playlist += $"#EXTINF:2,\nhigh{i}.ts\n";
        }
        Server.Serve("hls/high.m3u8", playlist + "#EXT-X-ENDLIST\n", "application/vnd.apple.mpegurl");
        var manager = NewManager();

        manager.Start("show", "Show", Server.Url("hls/master.m3u8"));

        WaitForStatus(manager, "show", "completed");
        // The output is the segments concatenated in playlist order.
        Assert.Equal(segments.SelectMany(s => s).ToArray(), File.ReadAllBytes(manager.GetPlayablePath("show")!));
        Assert.False(Server.Requests.ContainsKey("hls/low0.ts"));
    }

    [Fact]
    public void HlsWithInitMapGivesAnMp4OfInitAndFragments()
    {
        // A 40-byte box whose header reads as an ftyp box.
        var init = Box("ftyp", 40);
        var fragments = new[] { Box("moof", 30_000), Box("moof", 20_000) };
        Server.Serve("fmp4/init.mp4", init);
        Server.Serve("fmp4/f0.m4s", fragments[0]);
        Server.Serve("fmp4/f1.m4s", fragments[1]);
        Server.Serve("fmp4/index.m3u8", "#EXTM3U\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:2,\nf0.m4s\n#EXTINF:2,\nf1.m4s\n#EXT-X-ENDLIST\n", "application/vnd.apple.mpegurl");
        var manager = NewManager();

        manager.Start("frag", "Frag", Server.Url("fmp4/index.m3u8"));

        WaitForStatus(manager, "frag", "completed");
        var path = manager.GetPlayablePath("frag")!;
        // With an EXT-X-MAP the result is written as an .mp4 file.
        Assert.EndsWith(".mp4", path);
        // The init section comes first, then the fragments in playlist order.
        Assert.Equal(init.Concat(fragments[0]).Concat(fragments[1]).ToArray(), File.ReadAllBytes(path));
    }

    [Fact]
    public void StaticDashKeepsTheHigherRepresentationAndRestoresAsCompleted()
    {
        // The manifest starts with a UTF-8 byte order mark, as many servers send it.
        Server.Serve("dash/movie.mpd", "\uFEFF" + """
            <?xml version="1.0" encoding="UTF-8"?>
            <MPD xmlns="urn:mpeg:dash:schema:mpd:2011" type="static" mediaPresentationDuration="PT4S">
              <Period>
                <AdaptationSet mimeType="video/mp4">
                  <SegmentTemplate initialization="$RepresentationID$/init.mp4" media="$RepresentationID$/s$Number$.m4s" startNumber="1" duration="2" timescale="1"/>
                  <Representation id="low" bandwidth="100000"/>
                  <Representation id="high" bandwidth="900000"/>
                </AdaptationSet>
              </Period>
            </MPD>
            """, "application/dash+xml");
        // Both representations serve all three files. The high ones are 5,000 bytes each and the
        // low ones 10 bytes, so fetching the wrong one would show in the output.
        foreach (var name in new[] { "init.mp4", "s1.m4s", "s2.m4s" })
        {
            Server.Serve("dash/high/" + name, Bytes(5000, name.Length));
            Server.Serve("dash/low/" + name, Bytes(10, 0));
        }
        var manager = NewManager();

        manager.Start("dash-1", "Dash", Server.Url("dash/movie.mpd"));

        WaitForStatus(manager, "dash-1", "completed");
        var manifest = manager.GetPlayablePath("dash-1")!;
        var document = XDocument.Load(manifest);
        // The rewritten manifest keeps exactly one Representation.
        var representation = Assert.Single(document.Descendants(), x => x.Name.LocalName == "Representation");
        Assert.Equal("high", representation.Attribute("id")!.Value);
        // Three references, one init and two media segments, each of which must be a local file
        // next to the manifest.
        var names = document.Descendants().Attributes().Where(a => a.Name.LocalName is "sourceURL" or "media").Select(a => a.Value).ToList();
        Assert.Equal(3, names.Count);
        Assert.All(names, name => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(manifest)!, name)), name));
        Assert.False(Server.Requests.ContainsKey("dash/low/s1.m4s"));

        manager.Dispose();
        // A fresh manager reading the saved index lists the DASH entry as completed again.
        Assert.Equal("completed", StatusOf(NewManager(), "dash-1"));
    }

    [Fact]
    public void BadRequestsAreRefusedAndAnUnsafeSegmentFails()
    {
        var manager = NewManager();
        manager.Start("", "No id", Server.Url("a.mp4"));
        manager.Start("tool", "Tool", Server.Url("setup.exe"));
        // Both refusals are posted before Start returns, since they are read at once without
        // waiting.
        Assert.Equal(["invalid_download_request", "unsupported_media_container"], OfType("offline.error").Select(m => m.GetProperty("reason").GetString()));

        // A segment with an ftp URL in an otherwise valid playlist.
        Server.Serve("bad/index.m3u8", "#EXTM3U\n#EXTINF:2,\nftp://127.0.0.1/s0.ts\n#EXT-X-ENDLIST\n", "application/vnd.apple.mpegurl");
        manager.Start("bad", "Bad", Server.Url("bad/index.m3u8"));

        // WaitForStatus also stops on failed, and here failed is the expected status.
        var entry = WaitForStatus(manager, "bad", "failed");
        Assert.Equal("unsafe_hls_segment_location", entry.GetProperty("error").GetString());
    }

    /// <summary>An MP4 box of the given type and size, the rest random.</summary>
    private static byte[] Box(string type, int size)
    {
        var box = Bytes(size, size);
        // On a little-endian machine, ReverseEndianness yields the big-endian size as the first
        // four bytes: 40 becomes 00 00 00 28.
        BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(size)).CopyTo(box, 0);
        // The four-letter box type fills bytes 4 to 7.
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        return box;
    }
}
