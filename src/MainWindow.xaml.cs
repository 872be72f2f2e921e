/*
 * Hosts the web app in a WebView2 and wraps it with desktop features: a WPF menu, a tray icon,
 * floating widget windows and two global hotkeys. Settings load when the window is created, and
 * the open widgets are tracked by type in a dictionary that drives the menu and tray check marks.
 * Menu clicks go through one handler that dispatches on each item's Tag, and every state change
 * ends by calling ApplyTexts so the labels and check marks match. Closing hides the window to the
 * tray; only ExitApp sets the exit flag that lets widgets and the window really close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;

namespace PeltaTo.Desktop;

/// <summary>
/// Main window: the web app in a WebView2, the menus, the tray icon, the desktop widgets and the global hotkeys.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// An environment variable, when set, replaces the built-in app address for the main view and
    /// the quick popups.
    /// </summary>
    private static readonly string AppUrl = Environment.GetEnvironmentVariable("PELTATO_APP_URL") ?? "https://app.widgethost.example";

    // Shared by the main window and the quick popups, so they share the sign-in
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeltaTo_WebView2");

    /// <summary>
    /// WM_HOTKEY, the message Windows posts when a registered hotkey is pressed; the modifier mask
    /// is MOD_ALT | MOD_CONTROL, and the two ids come back in wParam to tell the hotkeys apart.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const uint ModAltControl = 0x0001 | 0x0002;
    private const int HotkeyExpense = 1, HotkeyIncome = 2;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly DesktopSettings _settings = DesktopSettings.Load();
    private readonly WidgetSettings _widgetSettings = WidgetSettings.Load();
    /// <summary>
    /// At most one window per widget type; the menu and tray check marks read their state from this
    /// dictionary.
    /// </summary>
    private readonly Dictionary<WidgetType, WidgetWindow> _widgets = new();
    private readonly Forms.NotifyIcon _tray;
    private readonly Forms.ToolStripMenuItem _trayOpen, _trayWidgets, _trayUpdate, _trayExit;
    private readonly string _version = UpdateService.CurrentVersion;
    private DesktopLanguage _language;
    /// <summary>
    /// Set only by ExitApp; decides whether closing hides to the tray and whether a closed widget
    /// is saved as disabled.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        DebugLog.Write("MainWindow ctor");
        // A saved language code wins; otherwise the language follows the Windows UI culture.
        _language = _settings.LanguageCode != null
            ? DesktopLanguageManager.Normalize(_settings.LanguageCode)
            : DesktopLanguageManager.FromCulture(CultureInfo.CurrentUICulture);

        // Refresh items carry their minutes as an int Tag; ApplyTexts later gives them headers and
        // a check mark.
        foreach (var minutes in new[] { 5, 15, 30, 60 })
            RefreshTimeMenu.Items.Add(new MenuItem { Tag = minutes });
        AlwaysOnTopItem.IsChecked = _widgetSettings.AlwaysOnTop;
        StartWithWindowsItem.IsChecked = DesktopSettings.IsStartWithWindowsEnabled();
        GlobalHotkeysItem.IsChecked = _settings.GlobalHotkeysEnabled;

        _trayWidgets = new Forms.ToolStripMenuItem();
        // Tray items start with empty text, which ApplyTexts fills; each lambda captures its own
        // loop variable, so each item toggles its own type.
        foreach (var type in Enum.GetValues<WidgetType>())
            _trayWidgets.DropDownItems.Add(new Forms.ToolStripMenuItem("", null, (_, _) => ToggleWidget(type)) { Tag = type });
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "PeltaTo",
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true
        };
        _tray.ContextMenuStrip.Items.AddRange(new Forms.ToolStripItem[]
        {
            _trayOpen = new Forms.ToolStripMenuItem("", null, (_, _) => ShowMain()),
            _trayWidgets,
            _trayUpdate = new Forms.ToolStripMenuItem("", null, async (_, _) => await UpdateService.CheckAndApplyAsync(true)),
            _trayExit = new Forms.ToolStripMenuItem("", null, (_, _) => ExitApp())
        });
        _tray.DoubleClick += (_, _) => ShowMain();

        // The creation properties have to be in place before Source starts the WebView2, or the
        // shared data folder would not be used.
        WebView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = DataFolder };
        WebView.Source = new Uri(AppUrl);

        // Widgets saved as enabled reopen at startup, before ApplyTexts, so their check marks are
        // already right.
        foreach (var type in _widgetSettings.Instances.Where(i => i.Enabled).Select(i => i.Type).ToList())
            OpenWidget(type);
        ApplyTexts();

        // Not awaited, so startup does not wait for the update check.
        _ = UpdateService.CheckAndApplyAsync(false);
    }

    private string T(string key, params object[] args) => DesktopLanguageManager.Text(_language, key, args);

    /// <summary>
    /// Lower-cases only the first letter: a value spelled AbcDef maps to the key widget.abcDef.
    /// </summary>
    private static string WidgetKey(WidgetType type) => "widget." + char.ToLowerInvariant(type.ToString()[0]) + type.ToString()[1..];

    // Menu and tray texts in the current language, and the check marks that follow the state
    private void ApplyTexts()
    {
        LoadingText.Text = T("window.loading");
        foreach (var item in MainMenu.Items.OfType<MenuItem>()) ApplyTexts(item);
        _trayOpen.Text = T("tray.open");
        _trayWidgets.Text = T("tray.widgets");
        foreach (Forms.ToolStripMenuItem item in _trayWidgets.DropDownItems)
        {
            item.Text = T(WidgetKey((WidgetType)item.Tag!));
            item.Checked = _widgets.ContainsKey((WidgetType)item.Tag!);
        }
        _trayUpdate.Text = T("tray.checkUpdate", _version);
        _trayExit.Text = T("menu.exit");
    }

    /// <summary>
    /// Walks the menu tree recursively, and the Tag type chooses the treatment: string keys get a
    /// translated header, ints a minutes header, widget types a header plus open state, and
    /// languages only a check mark.
    /// </summary>
    private void ApplyTexts(MenuItem item)
    {
        switch (item.Tag)
        {
            case string key: item.Header = T(key); break;
            case int minutes:
                item.Header = T("widget.minutes", minutes);
                item.IsChecked = minutes == _widgetSettings.RefreshMinutes;
                break;
            case WidgetType type:
                item.Header = T(WidgetKey(type));
                item.IsChecked = _widgets.ContainsKey(type);
                break;
            case DesktopLanguage language: item.IsChecked = language == _language; break;
        }
        foreach (var child in item.Items.OfType<MenuItem>()) ApplyTexts(child);
    }

    private async void Menu_Click(object sender, RoutedEventArgs e)
    {
        // OriginalSource is the item actually clicked, so one handler serves every nested menu
        // item.
        if (e.OriginalSource is not MenuItem item) return;
        switch (item.Tag)
        {
            case WidgetType type: ToggleWidget(type); break;
            case int minutes:
                // The new interval is saved and pushed to every open widget before the menus
                // re-check the chosen entry.
                _widgetSettings.RefreshMinutes = minutes;
                _widgetSettings.Save();
                foreach (var widget in _widgets.Values) widget.SetRefreshMinutes(minutes);
                ApplyTexts();
                break;
            case DesktopLanguage language:
                _language = language;
                _settings.LanguageCode = DesktopLanguageManager.Code(language);
                _settings.Save();
                foreach (var widget in _widgets.Values) widget.ApplyLanguage(language);
                ApplyTexts();
                break;
            case "menu.quickExpense": OpenQuickPopup(income: false); break;
            case "menu.quickIncome": OpenQuickPopup(income: true); break;
            case "menu.openBrowser":
                Process.Start(new ProcessStartInfo(WebView.Source.AbsoluteUri) { UseShellExecute = true });
                break;
            case "menu.exit": ExitApp(); break;
            case "menu.refresh": WebView.CoreWebView2?.Reload(); break;
            case "menu.home": WebView.CoreWebView2?.Navigate(AppUrl); break;
            case "menu.fullscreen":
                // Passing through Normal before changing the border style and maximizing again
                // lets the window re-maximize with the new style.
                WindowState = WindowState.Normal;
                WindowStyle = item.IsChecked ? WindowStyle.None : WindowStyle.SingleBorderWindow;
                WindowState = item.IsChecked ? WindowState.Maximized : WindowState.Normal;
                break;
            case "menu.devTools": WebView.CoreWebView2?.OpenDevToolsWindow(); break;
            case "widget.alwaysOnTop":
                _widgetSettings.AlwaysOnTop = item.IsChecked;
                _widgetSettings.Save();
                foreach (var widget in _widgets.Values) widget.ApplyAlwaysOnTopMode();
                break;
            case "widget.refresh": RefreshWidgets(); break;
            case "settings.startWithWindows": DesktopSettings.SetStartWithWindows(item.IsChecked); break;
            case "settings.globalHotkeys":
                _settings.GlobalHotkeysEnabled = item.IsChecked;
                _settings.Save();
                SetHotkeys(item.IsChecked);
                break;
            case "settings.clearLogin": await ClearLoginAsync(); break;
            case "settings.checkUpdate": await UpdateService.CheckAndApplyAsync(true); break;
            case "help.about":
                MessageBox.Show($"PeltaTo\n{T("about.version", _version)}\n\n{T("about.tagline")}\n{T("about.features")}",
                    T("about.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }

    // The JWT the web app keeps in localStorage; null before the WebView2 is ready or when nobody is signed in
    private async Task<string?> GetJwtAsync()
    {
        if (WebView.CoreWebView2 == null) return null;
        // ExecuteScriptAsync returns the result as JSON, so a stored token arrives as a quoted
        // string and a missing one as null; deserializing turns both into a C# string or null.
        return JsonSerializer.Deserialize<string?>(await WebView.ExecuteScriptAsync("localStorage.getItem('jwt')"));
    }

    private void OpenWidget(WidgetType type)
    {
        // The widget gets GetJwtAsync as a delegate, so it reads the current token on each refresh
        // instead of a copy taken now.
        var widget = new WidgetWindow(type, GetJwtAsync, _widgetSettings, _language);
        widget.WidgetClosed += (_, _) =>
        {
            // Widgets closed because the app exits stay enabled for the next start
            if (_exiting) return;
            // Removing the entry and saving Enabled = false keeps the menus and the next start in
            // line with the widget the user closed.
            _widgets.Remove(type);
            _widgetSettings.Get(type).Enabled = false;
            _widgetSettings.Save();
            ApplyTexts();
        };
        _widgets[type] = widget;
        widget.Show();
    }

    private void ToggleWidget(WidgetType type)
    {
        // Closing an open widget leaves the cleanup to the WidgetClosed handler attached in
        // OpenWidget.
        if (_widgets.TryGetValue(type, out var open))
        {
            open.Close();
            return;
        }
        // The enabled flag is saved before opening, so the widget comes back at the next start.
        _widgetSettings.Get(type).Enabled = true;
        _widgetSettings.Save();
        OpenWidget(type);
        ApplyTexts();
    }

    private void RefreshWidgets()
    {
        foreach (var widget in _widgets.Values) widget.TriggerRefresh();
    }

    /// <summary>
    /// The popup uses the same data folder as the main view, so it is already signed in; for income
    /// the address becomes the app address plus /quick/income.
    /// </summary>
    private void OpenQuickPopup(bool income) => new Window
    {
        Title = T(income ? "popup.quickIncome.title" : "popup.quickExpense.title"),
        Width = 420,
        Height = 600,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        Content = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = DataFolder },
            Source = new Uri(AppUrl + (income ? "/quick/income" : "/quick/expense"))
        }
    }.Show();

    private async Task ClearLoginAsync()
    {
        // Does nothing while the WebView2 is not ready or when the user answers anything but Yes.
        if (WebView.CoreWebView2 == null || MessageBox.Show(T("dialog.clearLogin.message"), T("dialog.clearLogin.title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Clearing the profile's browsing data removes the stored token, so GetJwtAsync returns
        // null afterwards.
        await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
        // The navigation's NavigationCompleted refreshes the widgets, which then show widget.noLogin
        WebView.CoreWebView2.Navigate(AppUrl);
    }

    private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // Without a successful start no notification handler is attached.
            DebugLog.Write($"MainWindow: WebView2 init FAILED — {e.InitializationException}");
            return;
        }
        // Web notifications: a Windows toast, else the tray balloon
        WebView.CoreWebView2.NotificationReceived += (_, args) =>
        {
            // Handled stops WebView2's own notification UI, and ReportShown tells the page the
            // notification was shown.
            args.Handled = true;
            var notification = args.Notification;
            notification.ReportShown();
            if (!ToastHelper.TryShow(notification.Title, notification.Body))
                // ShowBalloonTip refuses an empty text
                _tray.ShowBalloonTip(5000, notification.Title, notification.Body.Length > 0 ? notification.Body : notification.Title, Forms.ToolTipIcon.Info);
        };
    }

    // The first page hides the loading text; each page load refreshes the widgets, which follow the sign-in
    private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Runs for every navigation, failed ones included.
        LoadingText.Visibility = Visibility.Collapsed;
        RefreshWidgets();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from here on, so the message hook and the first hotkey
        // registration wait for this override rather than the constructor.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        if (_settings.GlobalHotkeysEnabled) SetHotkeys(true);
    }

    // Ctrl+Alt+E quick expense, Ctrl+Alt+I quick income
    private void SetHotkeys(bool enabled)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (!enabled)
        {
            UnregisterHotKey(hwnd, HotkeyExpense);
            UnregisterHotKey(hwnd, HotkeyIncome);
        }
        else
        {
            // The single & runs both registrations even when the first fails; one failure is only
            // logged.
            var registered = RegisterHotKey(hwnd, HotkeyExpense, ModAltControl, 0x45) & RegisterHotKey(hwnd, HotkeyIncome, ModAltControl, 0x49);
            if (!registered) DebugLog.Write("MainWindow: RegisterHotKey failed (taken by another app?)");
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            handled = true;
            // wParam carries the hotkey id; any id other than the income one opens the expense
            // popup.
            OpenQuickPopup(income: wParam.ToInt32() == HotkeyIncome);
        }
        return IntPtr.Zero;
    }

    private void ShowMain()
    {
        Show();
        // Show alone does not undo a minimized state, and Activate brings the window to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    // Closing the window hides it to the tray; Exit quits
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            // Cancelling keeps the WebView2 and widgets alive while the window sits in the tray.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void ExitApp()
    {
        // The flag goes first so the widget handlers keep their Enabled state and OnClosing lets
        // the main window close.
        _exiting = true;
        // Iterates over a copy of the open widgets while each one is closed.
        foreach (var widget in _widgets.Values.ToList()) widget.Close();
        // Disposing removes the tray icon before the application shuts down.
        _tray.Dispose();
        System.Windows.Application.Current.Shutdown();
    }
}
