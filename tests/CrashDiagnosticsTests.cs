/*
 * Checks that a crash or an unended playback recorded in one session comes back exactly once from
 * ConsumePreviousIssue, with secrets redacted. It also checks that a playback which ended cleanly
 * leaves nothing to report.
 */
namespace BRILAVO.Player.Windows.Tests;

public sealed class CrashDiagnosticsTests
{
    public CrashDiagnosticsTests()
    {
        // The diagnostics read LocalApplicationData once, at their first use, which is here.
        var home = Path.Combine(Path.GetTempPath(), "player-diagnostics-tests");
        Directory.CreateDirectory(home);
        // On non-Windows systems .NET resolves LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Drains any issue left behind, so each test starts with nothing stored.
        PlaybackCrashDiagnosticsWindows.ConsumePreviousIssue();
    }

    [Fact]
    public void CrashDuringPlaybackIsReportedOnceAndRedacted()
    {
        PlaybackCrashDiagnosticsWindows.BeginPlayback("offline", "m-1", "Film /movie/alice/secret/1.mp4", "mp4", "webview2");
        // Both the message and the title carry text that must be redacted: a password query value,
        // and path segments after /movie/.
        PlaybackCrashDiagnosticsWindows.RecordCrash(new InvalidOperationException("failed at https://x/get?password=hunter2"), "winui_unhandled");

        var issue = PlaybackCrashDiagnosticsWindows.ConsumePreviousIssue();

        Assert.NotNull(issue);
        Assert.Equal("app_crash", issue.EventName);
        Assert.Equal("critical", issue.Severity);
        Assert.Equal("winui_unhandled", issue.Reason);
        Assert.Equal(typeof(InvalidOperationException).FullName, issue.ErrorType);
        // Only the password value is replaced; the rest of the URL is kept.
        Assert.Equal("failed at https://x/get?password=[redacted]", issue.Message);
        Assert.Equal("m-1", issue.Playback!.PlaybackId);
        // Each path segment between /movie/ and the file name is redacted, but the file name
        // stays.
        Assert.Equal("Film /movie/[redacted]/[redacted]/1.mp4", issue.Playback.Title);
        // The issue was consumed above, so a second read finds nothing.
        Assert.Null(PlaybackCrashDiagnosticsWindows.ConsumePreviousIssue());
    }

    [Fact]
    public void PlaybackWithoutEndIsAnUncleanExitAndEndedPlaybackIsNothing()
    {
        PlaybackCrashDiagnosticsWindows.BeginPlayback("offline", "m-2", "Film", "ts", "webview2");
        // A playback that began and never ended is reported as an unclean exit, as if the app
        // stopped mid-play.
        Assert.Equal("unclean_playback_exit", PlaybackCrashDiagnosticsWindows.ConsumePreviousIssue()?.Reason);

        PlaybackCrashDiagnosticsWindows.BeginPlayback("offline", "m-3", "Film", "ts", "webview2");
        PlaybackCrashDiagnosticsWindows.EndPlayback();
        // A playback that ended leaves nothing to report.
        Assert.Null(PlaybackCrashDiagnosticsWindows.ConsumePreviousIssue());
    }
}
