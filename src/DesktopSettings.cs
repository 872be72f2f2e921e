/*
 * Holds the wrapper's user settings, persisted as indented JSON in a per-user local application
 * data file. It also manages a start-with-Windows entry in the current user's Run registry key
 * through static helpers that are independent of the JSON properties. Load and Save never throw:
 * they fall back to defaults or silently drop the write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace PeltaTo.Desktop;

/// <summary>
/// A wrapper beállításai:
/// - StartWithWindows: Windows Run-reg bejegyzés
/// - GlobalHotkeys: globális gyorsbillentyűk be/ki
/// - LanguageCode: wrapper UI fordítás (hu/en/sk)
/// </summary>
public class DesktopSettings
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "PeltaTo";

    public string? LanguageCode { get; set; }

    public bool GlobalHotkeysEnabled { get; set; } = true;

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PeltaTo_WebView2", "settings.json");

    public static DesktopSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A file containing just null deserializes to null, so a default instance is
                // returned. Unreadable or malformed files land in the catch and also yield
                // defaults.
                return JsonSerializer.Deserialize<DesktopSettings>(json) ?? new DesktopSettings();
            }
        }
        catch { }

        return new DesktopSettings();
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    public static bool IsStartWithWindowsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Only the value's presence is checked, not whether it points at the current
            // executable.
            return key?.GetValue(RunValueName) != null;
        }
        catch
        {
            return false;
        }
    }

    public static void SetStartWithWindows(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key == null) return;

            if (enabled)
            {
                var exePath = Environment.ProcessPath
                    ?? Process.GetCurrentProcess().MainModule?.FileName;
                // The path is wrapped in quotes so that a path containing spaces is read as a
                // single command.
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue(RunValueName, $"\"{exePath}\"");
            }
            else
            {
                // A missing value is ignored, so disabling when already disabled is a no-op.
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch { }
    }
}
