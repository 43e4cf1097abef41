/*
 * Starts the WinUI app. The constructor sets WebView2 options through process environment
 * variables, sends three crash sources to the same record-then-log pair and then loads XAML
 * resources. OnLaunched then builds and shows the main window. Each step writes a
 * StartupDiagnostics checkpoint, so the last logged line shows how far startup got.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace BRILAVO.Player.Windows;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        StartupDiagnostics.Log("App ctor: entered");
        // These variables must be set before any WebView2 control creates its browser environment,
        // which reads them at that point. A failure here is only logged, so startup continues.
        try
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FF070A0E");
            Environment.SetEnvironmentVariable(
                "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                "--autoplay-policy=no-user-gesture-required");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.LogException("WebView2 default background colour skipped", ex);
        }

        // Each crash source passes its own label to RecordCrash, so recorded crashes can be told
        // apart.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            PlaybackCrashDiagnosticsWindows.RecordCrash(e.ExceptionObject as Exception, "appdomain_unhandled");
            StartupDiagnostics.Log($"AppDomain.UnhandledException: {e.ExceptionObject}");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            PlaybackCrashDiagnosticsWindows.RecordCrash(e.Exception, "unobserved_task");
            StartupDiagnostics.LogException("TaskScheduler.UnobservedTaskException", e.Exception);
        };
        StartupDiagnostics.Log("App ctor: before InitializeComponent");
        InitializeComponent();
        StartupDiagnostics.Log("App ctor: after InitializeComponent");
        UnhandledException += OnUnhandledException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupDiagnostics.Log("App.OnLaunched: entered");
        try
        {
            StartupDiagnostics.Log("App.OnLaunched: before MainWindow ctor");
            _window = new MainWindow();
            StartupDiagnostics.Log("App.OnLaunched: after MainWindow ctor");
            _window.Activate();
            StartupDiagnostics.Log("App.OnLaunched: after Activate");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.LogException("App.OnLaunched failed", ex);
            // Rethrows after logging, so the launch failure still propagates instead of being
            // swallowed.
            throw;
        }
    }

    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        PlaybackCrashDiagnosticsWindows.RecordCrash(e.Exception, "winui_unhandled");
        StartupDiagnostics.LogException("Microsoft.UI.Xaml.UnhandledException", e.Exception);
    }
}
