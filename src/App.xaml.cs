/*
 * Writes process-level diagnostics to a local log file. When the WPF application is constructed,
 * it runs Velopack's start-up step and then hooks three unhandled-exception channels (AppDomain,
 * dispatcher and task scheduler), so failures are written through DebugLog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace PeltaTo.Desktop;

/// <summary>
/// Process-szintű diagnosztikai logger. Az app ide ír induláskor,
/// illetve akkor is, ha valami kivételesen csendben eltűnne. Olvasd:
///   %LOCALAPPDATA%\PeltaTo_WebView2\debug.log
/// </summary>
internal static class DebugLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PeltaTo_WebView2", "debug.log");

    private static readonly object Sync = new();

    public static void Write(string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The lock keeps concurrent appends from this process from interleaving. Any I/O
            // failure is swallowed below, so logging never throws into its caller.
            lock (Sync)
            {
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

/// <summary>
/// WPF alkalmazás.
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Velopack's start-up step; UpdateManager needs it first
        VelopackApp.Build().Run();
        DebugLog.Write("===== App ctor =====");

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            DebugLog.Write($"FATAL UnhandledException: {e.ExceptionObject}");
        };

        DispatcherUnhandledException += (_, e) =>
        {
            DebugLog.Write($"FATAL DispatcherUnhandledException: {e.Exception}");
            // Leaving Handled false keeps WPF's default handling, so the exception still ends the
            // app after it is logged.
            e.Handled = false;
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            DebugLog.Write($"FATAL UnobservedTaskException: {e.Exception}");
            // Marking the exception observed stops it from being escalated further once it has
            // been logged.
            e.SetObserved();
        };
    }
}
