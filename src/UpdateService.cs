using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace PeltaTo.Desktop;

/// <summary>
/// Velopack-based auto-updater. Pulls the release manifest from the server
/// and, if a newer version is available, downloads it in the background.
///
/// Lifecycle:
///   1. CheckAndApplyAsync() is called once the app is running as an installed build.
///   2. If an update is found, it's downloaded.
///      - If restartIfUpdated is true: the update is applied right away and
///        the app restarts.
///      - If restartIfUpdated is false: the update is applied on the next restart.
/// </summary>
internal static class UpdateService
{
    private const string FeedUrl = "https://updates.example/desktop-updates/";

    /// <summary>
    /// The version currently running, formatted as "1.2.3". Falls back to
    /// "unknown" if Velopack metadata isn't available (e.g. when running
    /// from source via `dotnet run` instead of an installed build).
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            try
            {
                // Each read builds a fresh UpdateManager. Any exception it raises drops through to
                // the assembly-version fallback below.
                var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));

                // CurrentVersion is null when the app isn't running from an
                // actual Velopack install (e.g. source-run via `dotnet run`)
                if (mgr.IsInstalled && mgr.CurrentVersion != null)
                {
                    return mgr.CurrentVersion.ToString();
                }
            }
            catch { }

            // Fallback to assembly version if not running as a Velopack-installed app
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Checks for updates and applies if found and restartIfUpdated is true.
    /// Silent if there's no update or if we're not running as a Velopack install.
    /// </summary>
    public static async Task CheckAndApplyAsync(bool restartIfUpdated)
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));

            // This check runs before any feed request, so source runs return without touching the
            // network.
            if (!mgr.IsInstalled)
            {
                DebugLog.Write("UpdateService: not running as a Velopack-installed app, skipping.");
                return;
            }

            DebugLog.Write("UpdateService: checking for updates...");
            var info = await mgr.CheckForUpdatesAsync();
            // A null result means the feed holds nothing newer than the running version.
            if (info == null)
            {
                DebugLog.Write("UpdateService: no update available.");
                return;
            }

            DebugLog.Write($"UpdateService: update found, target version {info.TargetFullRelease.Version}, downloading...");
            // The download finishes before any apply step. If it throws, control jumps to the
            // catch and the running version stays as is.
            await mgr.DownloadUpdatesAsync(info);

            if (restartIfUpdated)
            {
                DebugLog.Write("UpdateService: applying update and restarting.");
                // Velopack applies the downloaded package and relaunches the app, so this is the
                // last step here.
                mgr.ApplyUpdatesAndRestart(info);
            }
            else
            {
                DebugLog.Write("UpdateService: update downloaded; will be applied on next restart.");
            }
        }
        catch (Exception ex)
        {
            // Network, feed and apply errors are all logged and swallowed, so the caller never
            // sees an update failure.
            DebugLog.Write($"UpdateService EXCEPTION: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
