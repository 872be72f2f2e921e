/*
 * Runs the desktop code against a throwaway data folder and checks what it reads back. A module
 * initializer points XDG_DATA_HOME at a fresh temp folder before any test runs, so the settings
 * files and debug.log written by the code under test land there. The tests then read those files
 * through TestData.File. Language tests check culture-aware formatting and the fallback to
 * Hungarian. Settings tests save, reload, then overwrite the file with broken JSON and expect
 * defaults. The update test checks the skip message in the log and the three-part version string.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Velopack;
using Xunit;

namespace PeltaTo.Desktop.Tests;

internal static class TestData
{
    // Settings and debug.log live under LocalApplicationData ($XDG_DATA_HOME here): never the real user's
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "peltato-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Module initializers run before any other code in this assembly, so the variable is set
    /// before the first test touches settings or logging.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataHomeAtTemp()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }

    /// <summary>
    /// Paths the tests expect the desktop code to write, all under the PeltaTo_WebView2 subfolder.
    /// </summary>
    public static string File(string name) => Path.Combine(Folder, "PeltaTo_WebView2", name);
}

public class LanguageTests
{
    // Theory data names languages by code: xunit 2 drops theories whose data are this assembly's enums
    [Theory]
    [InlineData("hu", "Frissítve: 14:05", "Hiba: 1,5", "15 perc")]
    [InlineData("en", "Updated: 14:05", "Error: 1.5", "15 min")]
    [InlineData("sk", "Aktualizované: 14:05", "Chyba: 1,5", "15 min")]
    public void TextFormatsArgumentsInTheLanguagesCulture(string code, string updated, string error, string minutes)
    {
        var language = DesktopLanguageManager.Normalize(code);
        // The same arguments come out with the culture's decimal separator, for example 1.5m gives
        // "1,5" in hu and sk but "1.5" in en.
        Assert.Equal(updated, DesktopLanguageManager.Text(language, "widget.updated", new DateTime(2026, 1, 2, 14, 5, 0)));
        Assert.Equal(error, DesktopLanguageManager.Text(language, "widget.errorStatus", 1.5m));
        Assert.Equal(minutes, DesktopLanguageManager.Text(language, "widget.minutes", 15));
    }

    [Fact]
    public void UnknownKeyGivesTheKeyBack() => Assert.Equal("no.such.key", DesktopLanguageManager.Text(DesktopLanguage.En, "no.such.key"));

    /// <summary>
    /// Only the language part of a code counts, in any case: "en-US" gives en and "SK" gives sk.
    /// Null and an unsupported "de" both fall back to hu.
    /// </summary>
    [Theory]
    [InlineData("en-US", "en")]
    [InlineData("SK", "sk")]
    [InlineData(null, "hu")]
    [InlineData("de", "hu")]
    public void NormalizeTakesTheLanguagePartOfACode(string? code, string expected)
        => Assert.Equal(expected, DesktopLanguageManager.Code(DesktopLanguageManager.Normalize(code)));

    [Fact]
    public void FromCultureFallsBackToHungarian()
    {
        Assert.Equal(DesktopLanguage.Sk, DesktopLanguageManager.FromCulture(CultureInfo.GetCultureInfo("sk-SK")));
        // fr-FR has no matching language, so the Hungarian default applies.
        Assert.Equal(DesktopLanguage.Hu, DesktopLanguageManager.FromCulture(CultureInfo.GetCultureInfo("fr-FR")));
    }
}

public class SettingsTests
{
    [Fact]
    public void WidgetSettingsRoundTripAndCorruptFile()
    {
        var settings = new WidgetSettings { AlwaysOnTop = true, RefreshMinutes = 30 };
        var watchlist = settings.Get(WidgetType.Watchlist);
        watchlist.Enabled = true;
        watchlist.Left = 100; watchlist.Top = 200;
        // Get creates an entry on first use and returns that same object afterwards. Watchlist
        // plus TotalPnl therefore makes exactly two instances.
        Assert.Same(watchlist, settings.Get(WidgetType.Watchlist));
        settings.Get(WidgetType.TotalPnl);
        Assert.Equal(2, settings.Instances.Count);
        settings.Save();

        // Widget types are expected by name in the saved JSON.
        Assert.Contains("\"Watchlist\"", System.IO.File.ReadAllText(TestData.File("widget-settings.json")));
        var loaded = WidgetSettings.Load();
        Assert.True(loaded.AlwaysOnTop);
        Assert.Equal(30, loaded.RefreshMinutes);
        var back = loaded.Get(WidgetType.Watchlist);
        Assert.True(back.Enabled);
        Assert.Equal((100.0, 200.0), (back.Left, back.Top));
        // TotalPnl was only created, never enabled, and stays disabled after the round trip.
        Assert.False(loaded.Get(WidgetType.TotalPnl).Enabled);

        // Unparseable JSON must not throw. Load falls back to the defaults: no widgets, 15
        // minutes, not on top.
        System.IO.File.WriteAllText(TestData.File("widget-settings.json"), "{ not json");
        var defaults = WidgetSettings.Load();
        Assert.Empty(defaults.Instances);
        Assert.Equal(15, defaults.RefreshMinutes);
        Assert.False(defaults.AlwaysOnTop);
    }

    [Fact]
    public void DesktopSettingsRoundTripAndCorruptFile()
    {
        new DesktopSettings { LanguageCode = "sk", GlobalHotkeysEnabled = false }.Save();
        var loaded = DesktopSettings.Load();
        Assert.Equal("sk", loaded.LanguageCode);
        Assert.False(loaded.GlobalHotkeysEnabled);

        System.IO.File.WriteAllText(TestData.File("settings.json"), "[1,");
        var defaults = DesktopSettings.Load();
        Assert.Null(defaults.LanguageCode);
        Assert.True(defaults.GlobalHotkeysEnabled);
    }
}

public class UpdateTests
{
    [Fact]
    public async Task UpdateCheckSkipsANotInstalledBuild()
    {
        // Velopack's startup hook runs first, as at app start, before the update check.
        VelopackApp.Build().Run();
        await UpdateService.CheckAndApplyAsync(false);

        Assert.Contains("UpdateService: not running as a Velopack-installed app, skipping.", System.IO.File.ReadAllText(TestData.File("debug.log")));
        var version = typeof(UpdateService).Assembly.GetName().Version!;
        Assert.Equal($"{version.Major}.{version.Minor}.{version.Build}", UpdateService.CurrentVersion);
    }
}
