/*
 * Maps language codes and cultures to the supported DesktopLanguage values and serves localized UI
 * strings for the desktop wrapper. An incoming code or culture is reduced to a two-letter code and
 * looked up case-insensitively in CodeMap, falling back to Hu. Code and Culture map back from the
 * enum. Text picks a key's translation by the enum's integer value and formats it with that
 * language's culture. All tables are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeltaTo.Desktop;

/// <summary>
/// Desktop wrapper beállítás nyelve. A desktop UI, tray és popupok erre a modulra figyelnek.
/// </summary>
public static class DesktopLanguageManager
{
    public const string DefaultCode = "hu";

    /// <summary>
    /// The map is case-insensitive, so "EN" and "en" both resolve. It is the only lookup used by
    /// FromCulture and Normalize, so a language added here also needs entries in CodeByLanguage,
    /// CultureByLanguage and every Texts array.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DesktopLanguage> CodeMap = new Dictionary<string, DesktopLanguage>(StringComparer.OrdinalIgnoreCase)
    {
        ["hu"] = DesktopLanguage.Hu,
        ["en"] = DesktopLanguage.En,
        ["sk"] = DesktopLanguage.Sk
    };

    private static readonly IReadOnlyDictionary<DesktopLanguage, string> CodeByLanguage = new Dictionary<DesktopLanguage, string>
    {
        [DesktopLanguage.Hu] = "hu",
        [DesktopLanguage.En] = "en",
        [DesktopLanguage.Sk] = "sk"
    };

    /// <summary>
    /// This is the formatting culture that Text uses. English maps to en-GB, so formatted numbers
    /// and times follow British conventions.
    /// </summary>
    private static readonly IReadOnlyDictionary<DesktopLanguage, CultureInfo> CultureByLanguage = new Dictionary<DesktopLanguage, CultureInfo>
    {
        [DesktopLanguage.Hu] = CultureInfo.GetCultureInfo("hu-HU"),
        [DesktopLanguage.En] = CultureInfo.GetCultureInfo("en-GB"),
        [DesktopLanguage.Sk] = CultureInfo.GetCultureInfo("sk-SK")
    };

    /// <summary>
    /// Each array holds the Hungarian, English and Slovak text in that order, and Text indexes it
    /// by the enum's integer value. The order must therefore match DesktopLanguage's underlying
    /// values, and every array needs one entry per language. Keys are compared ordinally, so they
    /// are case-sensitive. Placeholders such as {0} or {0:HH:mm} are filled only when arguments are
    /// passed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["window.loading"] = new[] { "Betöltés...", "Loading...", "Načítava sa..." },

        ["menu.file"] = new[] { "_Fájl", "_File", "_Súbor" },
        ["menu.quickExpense"] = new[] { "Gyors kiadás", "Quick expense", "Rýchly výdavok" },
        ["menu.quickIncome"] = new[] { "Gyors bevétel", "Quick income", "Rýchly príjem" },
        ["menu.openBrowser"] = new[] { "Megnyitás böngészőben", "Open in browser", "Otvoriť v prehliadači" },
        ["menu.exit"] = new[] { "Kilépés", "Exit", "Koniec" },

        ["menu.view"] = new[] { "_Nézet", "_View", "_Zobrazenie" },
        ["menu.refresh"] = new[] { "Frissítés", "Refresh", "Obnoviť" },
        ["menu.home"] = new[] { "Kezdőlap", "Home", "Domov" },
        ["menu.fullscreen"] = new[] { "Teljes képernyő", "Fullscreen", "Celá obrazovka" },
        ["menu.devTools"] = new[] { "Fejlesztői eszközök", "Developer tools", "Vývojárske nástroje" },

        ["menu.widgets"] = new[] { "_Widgetek", "_Widgets", "_Widgety" },
        ["widget.portfolioValue"] = new[] { "Portfólió összértéke", "Portfolio value", "Hodnota portfólia" },
        ["widget.totalPnl"] = new[] { "Teljes P/L", "Total P/L", "Celkové P/L" },
        ["widget.investedVsValue"] = new[] { "Befektetett vs jelenlegi", "Invested vs current", "Investované vs aktuálne" },
        ["widget.cashAvailable"] = new[] { "Készpénz", "Cash", "Hotovosť" },
        ["widget.watchlist"] = new[] { "Figyelőlista", "Watchlist", "Zoznam sledovania" },
        ["widget.marketIndices"] = new[] { "Indexek", "Indices", "Indexy" },
        ["widget.alwaysOnTop"] = new[] { "Mindig előtérben", "Always on top", "Vždy navrchu" },
        ["widget.refreshTime"] = new[] { "Frissítési idő", "Refresh interval", "Interval obnovy" },
        ["widget.refresh"] = new[] { "Frissítés", "Refresh", "Obnovovanie" },
        ["widget.minutes"] = new[] { "{0} perc", "{0} min", "{0} min" },

        ["settings.menu"] = new[] { "_Beállítások", "_Settings", "_Nastavenia" },
        ["settings.startWithWindows"] = new[] { "Indítás a Windows-szal", "Start with Windows", "Spustiť s Windows" },
        ["settings.globalHotkeys"] = new[] { "Globális gyorsbillentyűk", "Global hotkeys", "Globálne klávesové skratky" },
        ["settings.language"] = new[] { "Nyelv", "Language", "Jazyk" },
        ["settings.clearLogin"] = new[] { "Bejelentkezési adatok törlése", "Clear login data", "Vymazať prihlasovacie údaje" },
        ["settings.checkUpdate"] = new[] { "Frissítés keresése...", "Check for updates...", "Skontrolovať aktualizácie..." },

        ["help.menu"] = new[] { "_Súgó", "_Help", "_Pomoc" },
        ["help.about"] = new[] { "Névjegy...", "About...", "O aplikácii..." },

        ["tray.open"] = new[] { "Megnyitás", "Open", "Otvoriť" },
        ["tray.widgets"] = new[] { "Asztali widgetek", "Desktop widgets", "Widgety na ploche" },
        ["tray.checkUpdate"] = new[] { "Frissítés keresése (v{0})", "Check for updates (v{0})", "Skontrolovať aktualizácie (v{0})" },

        ["dialog.clearLogin.title"] = new[] { "Bejelentkezés törlése", "Clear login", "Vymazať prihlásenie" },
        ["dialog.clearLogin.message"] = new[] {
            "Biztosan törlöd a bejelentkezési adatokat?\nA művelet után újra be kell jelentkezned.",
            "Are you sure you want to clear login data?\nYou will need to sign in again afterwards.",
            "Naozaj chcete vymazať prihlasovacie údaje?\nPotom sa budete musieť znova prihlásiť."
        },

        ["popup.quickExpense.title"] = new[] { "Gyors kiadás", "Quick expense", "Rýchly výdavok" },
        ["popup.quickIncome.title"] = new[] { "Gyors bevétel", "Quick income", "Rýchly príjem" },

        ["widget.closeTooltip"] = new[] { "Widget bezárása", "Close widget", "Zavrieť widget" },
        ["widget.invested"] = new[] { "Befektetett", "Invested", "Investované" },
        ["widget.current"] = new[] { "Jelenlegi", "Current", "Aktuálne" },
        ["widget.noLogin"] = new[] { "Nincs bejelentkezés", "Not signed in", "Nie ste prihlásený" },
        ["widget.updated"] = new[] { "Frissítve: {0:HH:mm}", "Updated: {0:HH:mm}", "Aktualizované: {0:HH:mm}" },
        ["widget.errorStatus"] = new[] { "Hiba: {0}", "Error: {0}", "Chyba: {0}" },
        ["widget.pnl"] = new[] { "P/L", "P/L", "P/L" },

        ["about.title"] = new[] { "PeltaTo névjegy", "About PeltaTo", "O aplikácii PeltaTo" },
        ["about.version"] = new[] { "Verzió {0}", "Version {0}", "Verzia {0}" },
        ["about.tagline"] = new[] { "Portfolio & Personal Finance Tracker", "Portfolio & Personal Finance Tracker", "Tracker portfolia a osobnych financii" },
        ["about.features"] = new[] { "Részvények - Crypto - Ingatlan - Kiadások - FIRE", "Stocks - Crypto - Real estate - Expenses - FIRE", "Akcie - Crypto - Nehnuteľnosti - Výdavky - FIRE" },
        ["about.ok"] = new[] { "OK", "OK", "OK" }
    };

    /// <summary>
    /// Only the culture's two-letter ISO code is used, so hu-HU gives Hu. Any language outside the
    /// map, such as German, falls back to Hu rather than English.
    /// </summary>
    public static DesktopLanguage FromCulture(CultureInfo culture)
        => CodeMap.TryGetValue(culture.TwoLetterISOLanguageName, out var language) ? language : DesktopLanguage.Hu;

    public static DesktopLanguage Normalize(string? code)
    {
        // Null becomes DefaultCode, and the part before the first hyphen is lowercased. For
        // example, "EN-us" gives "en" and so En, while an empty or unknown code like "de" ends as
        // Hu.
        var two = (code ?? DefaultCode).Split('-')[0].ToLowerInvariant();
        return CodeMap.TryGetValue(two, out var language) ? language : DesktopLanguage.Hu;
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for any enum value outside the three mapped ones.
    /// The same holds for Culture.
    /// </summary>
    public static string Code(DesktopLanguage language) => CodeByLanguage[language];

    public static CultureInfo Culture(DesktopLanguage language) => CultureByLanguage[language];

    public static string Text(DesktopLanguage language, string key, params object[] args)
    {
        // An unknown key returns the key itself, so a missing translation shows up as, for
        // example, "menu.foo" instead of failing.
        if (!Texts.TryGetValue(key, out var values)) return key;
        var template = values[(int)language];
        // With no arguments the template is returned unformatted, so its braces stay literal. With
        // arguments it is formatted in the language's culture: Text(En, "widget.minutes", 5)
        // yields "5 min", and Text(Hu, "widget.updated", t) yields "Frissítve: 14:05" for a time
        // of 14:05.
        return args.Length == 0 ? template : string.Format(Culture(language), template, args);
    }
}
