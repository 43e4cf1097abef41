/*
 * Base class for the download tests. Each test instance gets its own temporary data home, passed
 * through XDG_DATA_HOME, and its own TestServer. NewManager records every manager for disposal and
 * stores each notify message as a JsonElement. EntryOf and WaitForStatus read state only through
 * published offline.list messages, as the page would. Test parallelisation is off because the
 * environment variable is process-wide.
 */
using System.Collections.Concurrent;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BRILAVO.Player.Windows.Tests;

/// <summary>
/// A fresh LocalApplicationData (through XDG_DATA_HOME) and a loopback server for each test, and
/// managers whose notify messages are kept as JSON, as the app's window serialises them.
/// </summary>
public abstract class Harness : IDisposable
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly List<OfflineDownloadManager> _managers = [];
    /// <summary>
    /// Concurrent because download threads enqueue while the test thread reads.
    /// </summary>
    internal readonly ConcurrentQueue<JsonElement> Messages = new();
    internal readonly TestServer Server = new();
    /// <summary>
    /// A new GUID per instance, so no test sees another test's files.
    /// </summary>
    internal readonly string DataHome = Path.Combine(Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The folder the manager is expected to use under the data home.
    /// </summary>
    internal string OfflineFolder => Path.Combine(DataHome, "BRILAVOPlayerPRO", "Offline");

    protected Harness()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    internal OfflineDownloadManager NewManager()
    {
        // Serialised with web options, as MainWindow.Post does, so tests read the same property
        // names.
        var manager = new OfflineDownloadManager(message => Messages.Enqueue(JsonSerializer.SerializeToElement(message, Web)));
        _managers.Add(manager);
        return manager;
    }

    internal static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        // A fixed seed gives the same bytes each time for a given length and seed.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    internal IEnumerable<JsonElement> OfType(string type) => Messages.Where(m => m.GetProperty("type").GetString() == type);

    /// <summary>The entry as the manager lists it now, or null when it is not listed.</summary>
    internal JsonElement? EntryOf(OfflineDownloadManager manager, string id)
    {
        // The latest offline.list is read right after, which relies on Publish having queued it
        // before returning.
        manager.Publish();
        foreach (var entry in OfType("offline.list").Last().GetProperty("entries").EnumerateArray())
            if (entry.GetProperty("id").GetString() == id) return entry;
        return null;
    }

    internal string? StatusOf(OfflineDownloadManager manager, string id) => EntryOf(manager, id)?.GetProperty("status").GetString();

    internal static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            Thread.Sleep(50);
        }
    }

    internal JsonElement WaitForStatus(OfflineDownloadManager manager, string id, string status)
    {
        // Failed also ends the wait, so a broken download stops the test early; the assertion
        // below then shows the entry.
        try { WaitFor(() => StatusOf(manager, id) is { } s && (s == status || s == "failed")); }
        catch (TimeoutException) { throw new TimeoutException(EntryOf(manager, id)?.ToString()); }
        var entry = EntryOf(manager, id)!.Value;
        // On a mismatch, the failure message is the entry's JSON.
        Assert.True(status == entry.GetProperty("status").GetString(), entry.ToString());
        return entry;
    }

    public void Dispose()
    {
        foreach (var manager in _managers) manager.Dispose();
        Server.Dispose();
        // A short pause before deleting lets download threads and server handlers finish. Errors
        // from the delete are ignored.
        Thread.Sleep(100);
        try { Directory.Delete(DataHome, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
