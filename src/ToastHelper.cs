using System;
using System.Runtime.Versioning;
using System.Security;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace PeltaTo.Desktop;

/// <summary>
/// Sends native Windows toast notifications via the modern WinRT API.
/// Requires a NuGet package ID (PeltaTo) to be active so Windows can
/// attribute the toast to our application window.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class ToastHelper
{
    private static string AppId => "velopack.PeltaTo";
    // Shared application identity. Tied to package ID so Windows treats
    // all toasts from this app as one logical application for tray grouping,
    // mute settings, etc.

    /// <summary>
    /// Shows a toast notification. Silently no-ops when WinRT activation
    /// is unavailable (e.g. unpackaged .NET Core exe); the caller is
    /// expected to have a Win32 balloon fallback in that case.
    /// </summary>
    internal static bool TryShow(string title, string body)
    {
        try
        {
            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities, so any
            // title or body text stays inside its <text> element instead of breaking the XML that
            // LoadXml parses.
            var xmlDocString = $@"<toast>
  <visual>
    <binding template=""ToastGeneric"">
      <text>{SecurityElement.Escape(title)}</text>
      <text>{SecurityElement.Escape(body)}</text>
    </binding>
  </visual>
</toast>";
            var doc = new XmlDocument();
            doc.LoadXml(xmlDocString);
            var toast = new ToastNotification(doc);
            // The notifier is bound to AppId. If Windows cannot resolve that identity, the call
            // throws and the catch below reports failure.
            var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
            notifier.Show(toast);
            DebugLog.Write($"ToastHelper: toast shown OK — '{title}'");
            return true;
        }
        catch (Exception ex)
        {
            // Every failure becomes a false return, so the caller can switch to its fallback
            // rather than crash.
            DebugLog.Write($"ToastHelper: toast FAILED — {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
