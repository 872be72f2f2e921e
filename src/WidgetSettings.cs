/*
 * Keeps the desktop widget preferences as indented JSON in the user's local application data
 * folder. Load reads that file and falls back to a fresh default object when the file is missing,
 * holds JSON null, or fails to parse. Get finds or creates the entry for a widget type, and
 * callers change that entry and then call Save to write the whole object back. Load and Save log
 * their errors and swallow them, so a failure never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeltaTo.Desktop;

/// <summary>
/// Per-instance settings. Each instance of a widget type has its own
/// type, on/off state, and saved position on screen.
/// </summary>
public class WidgetInstanceSettings
{
    public WidgetType Type { get; set; }
    public bool Enabled { get; set; } = false;

    /// <summary>Null means "use the default position for this widget type".</summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
}

/// <summary>
/// User preferences for the desktop widgets. Stored per-user in AppData.
/// </summary>
public class WidgetSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PeltaTo_WebView2", "widget-settings.json");

    /// <summary>
    /// The enum converter writes WidgetType as its name rather than its number. Load uses the same
    /// options, so those names read back as the same members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public List<WidgetInstanceSettings> Instances { get; set; } = new();
    public bool AlwaysOnTop { get; set; } = false;
    public int RefreshMinutes { get; set; } = 15;

    public WidgetInstanceSettings Get(WidgetType type)
    {
        // Only the first entry with a matching type is returned, so any later duplicates of that
        // type are never reached.
        var existing = Instances.FirstOrDefault(i => i.Type == type);
        if (existing is null)
        {
            // A new entry starts disabled with a null position. It is kept in Instances, so the
            // next Save writes it to the file.
            existing = new WidgetInstanceSettings { Type = type };
            Instances.Add(existing);
        }
        return existing;
    }

    public static WidgetSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Properties missing from the file keep their initializer defaults. For example, a
                // file with no RefreshMinutes loads as 15.
                var s = JsonSerializer.Deserialize<WidgetSettings>(File.ReadAllText(SettingsPath), JsonOpts);
                if (s is not null)
                {
                    DebugLog.Write($"WidgetSettings.Load OK — Instances={s.Instances.Count}, " +
                        $"enabled=[{string.Join(", ", s.Instances.Where(i => i.Enabled).Select(i => i.Type))}]");
                    return s;
                }
                DebugLog.Write("WidgetSettings.Load: Deserialize returned null, using defaults.");
            }
            else
            {
                DebugLog.Write($"WidgetSettings.Load: file not found at {SettingsPath}, using defaults.");
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write($"WidgetSettings.Load EXCEPTION: {ex.GetType().Name}: {ex.Message}");
        }
        return new WidgetSettings();
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole file is replaced on each call, and on failure the old contents stay in
            // place.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOpts));
            DebugLog.Write($"WidgetSettings.Save OK — Instances={Instances.Count}, " +
                $"enabled=[{string.Join(", ", Instances.Where(i => i.Enabled).Select(i => i.Type))}]");
        }
        catch (Exception ex)
        {
            DebugLog.Write($"WidgetSettings.Save EXCEPTION: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
