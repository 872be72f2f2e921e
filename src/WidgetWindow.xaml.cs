/*
 * A WPF desktop widget window shows one portfolio or market figure, fetched over HTTP with a
 * bearer token and refreshed on a timer. The constructor chooses the layout and the texts. On
 * Loaded the window sets its topmost or desktop-parented mode, restores its saved position, starts
 * the timer and runs a first fetch. Each refresh gets a JWT from the injected callback, then
 * switches on Type to one loader; the loader calls GetJsonAsync and fills the visible layout.
 * GetJsonAsync sets _requestFailed so that RefreshAsync keeps an HTTP error status instead of
 * overwriting it. The window position is written back into the shared settings on drag and on
 * close.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PeltaTo.Desktop;

/// <summary>
/// The member order matters: ApplyPosition casts Type to int for the default cascade, so
/// PortfolioValue is 0 and MarketIndices is 5, each shifted 30 px further.
/// </summary>
public enum WidgetType { PortfolioValue, TotalPnl, InvestedVsValue, CashAvailable, Watchlist, MarketIndices }

public enum DesktopLanguage { Hu, En, Sk }

public partial class WidgetWindow : Window
{
    public WidgetType Type { get; }
    public event EventHandler? WidgetClosed;

    /// <summary>
    /// Read once when the type is first used. Paths passed to GetJsonAsync start with a slash and
    /// are concatenated directly, so a base ending in a slash would produce a double slash.
    /// </summary>
    private static readonly string ApiBase = Environment.GetEnvironmentVariable("PELTATO_API_BASE") ?? "https://api.widgethost.example";
    /// <summary>
    /// One client per window, disposed in the Closed handler.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Called on every refresh, so each request uses whatever token the callback returns at that
    /// moment; a null or empty result means no login.
    /// </summary>
    private readonly Func<Task<string?>> _getJwtAsync;
    private readonly WidgetSettings _settings;
    /// <summary>
    /// The per-type entry from the shared settings; SavePosition mutates its Left and Top and then
    /// persists the whole settings object.
    /// </summary>
    private readonly WidgetInstanceSettings _instance;
    private readonly DispatcherTimer _refreshTimer;
    private DesktopLanguage _language;
    /// <summary>
    /// Tracks whether the window is currently parented to the desktop window, so
    /// ApplyAlwaysOnTopMode calls SetParent only when the mode actually changes.
    /// </summary>
    private bool _pinnedToDesktop;
    /// <summary>
    /// Set by GetJsonAsync on a non-success status, cleared at the start of each refresh and
    /// checked at its end.
    /// </summary>
    private bool _requestFailed;

    /// <summary>
    /// Looked up on every access, so after ApplyLanguage the numbers use the new culture from the
    /// next refresh onward.
    /// </summary>
    private CultureInfo FormatCulture => DesktopLanguageManager.Culture(_language);
    private static readonly Brush PositiveBrush = new SolidColorBrush(Color.FromRgb(74, 222, 128));
    private static readonly Brush NegativeBrush = new SolidColorBrush(Color.FromRgb(248, 113, 113));
    private static readonly Brush NeutralBrush = new SolidColorBrush(Color.FromRgb(160, 160, 192));

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    public WidgetWindow(WidgetType type, Func<Task<string?>> getJwtAsync, WidgetSettings settings, DesktopLanguage language)
    {
        InitializeComponent();
        Type = type;
        _getJwtAsync = getJwtAsync;
        _settings = settings;
        _instance = settings.Get(type);
        _language = language;

        // Zero or negative RefreshMinutes becomes one minute; SetRefreshMinutes applies the same
        // floor.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Math.Max(1, _settings.RefreshMinutes)) };
        // Exceptions from the refresh are caught inside RefreshAsync, so this async void handler
        // does not surface them.
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();

        // This sets Width and Height, which ApplyPosition later uses for clamping and the default
        // corner, so it has to run before Loaded.
        ApplyLayoutForType();
        ApplyLanguage(language);

        // The native handle and IsLoaded are only available after load, and ApplyAlwaysOnTopMode
        // returns early before then. The timer starts before the first fetch is awaited.
        Loaded += async (_, _) =>
        {
            ApplyAlwaysOnTopMode();
            ApplyPosition();
            _refreshTimer.Start();
            await RefreshAsync();
        };
        Closed += (_, _) =>
        {
            // The timer is stopped before the client is disposed, so no later tick starts a
            // request on the disposed client.
            _refreshTimer.Stop();
            _http.Dispose();
            SavePosition();
            WidgetClosed?.Invoke(this, EventArgs.Empty);
        };
    }

    public void SetRefreshMinutes(int minutes) => _refreshTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, minutes));

    /// <summary>
    /// Lets the owner force an immediate fetch; errors end up in the status text through
    /// RefreshAsync.
    /// </summary>
    public async void TriggerRefresh() => await RefreshAsync();

    /// <summary>
    /// Only the static labels and the header change here; already displayed values keep their old
    /// formatting until the next refresh.
    /// </summary>
    public void ApplyLanguage(DesktopLanguage language)
    {
        _language = language;
        CloseButton.ToolTip = T("widget.closeTooltip");
        InvestedLabelText.Text = T("widget.invested");
        CurrentLabelText.Text = T("widget.current");
        ApplyLayoutForType();
    }

    private string T(string key, params object[] args) => DesktopLanguageManager.Text(_language, key, args);

    /// <summary>
    /// In always-on-top mode a pinned window is first detached from the desktop, then made topmost.
    /// Otherwise it stops being topmost and is parented to the Progman desktop window. If Progman
    /// is not found, the flag stays false and the next call tries again.
    /// </summary>
    public void ApplyAlwaysOnTopMode()
    {
        if (!IsLoaded) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (_settings.AlwaysOnTop)
        {
            if (_pinnedToDesktop)
            {
                SetParent(hwnd, IntPtr.Zero);
                _pinnedToDesktop = false;
            }
            Topmost = true;
        }
        else
        {
            Topmost = false;
            if (!_pinnedToDesktop)
            {
                var progman = FindWindow("Progman", null);
                if (progman != IntPtr.Zero)
                {
                    SetParent(hwnd, progman);
                    _pinnedToDesktop = true;
                }
            }
        }
    }

    /// <summary>
    /// All six layouts are collapsed first so that exactly one is visible; each type also gets its
    /// own header text and fixed size.
    /// </summary>
    private void ApplyLayoutForType()
    {
        PortfolioValueLayout.Visibility = Visibility.Collapsed;
        TotalPnlLayout.Visibility = Visibility.Collapsed;
        InvestedVsValueLayout.Visibility = Visibility.Collapsed;
        CashAvailableLayout.Visibility = Visibility.Collapsed;
        WatchlistLayout.Visibility = Visibility.Collapsed;
        MarketIndicesLayout.Visibility = Visibility.Collapsed;
        switch (Type)
        {
            case WidgetType.PortfolioValue:
                HeaderText.Text = T("widget.portfolioValue");
                PortfolioValueLayout.Visibility = Visibility.Visible;
                Width = 240; Height = 110;
                break;
            case WidgetType.TotalPnl:
                HeaderText.Text = T("widget.totalPnl");
                TotalPnlLayout.Visibility = Visibility.Visible;
                Width = 240; Height = 120;
                break;
            case WidgetType.InvestedVsValue:
                HeaderText.Text = T("widget.investedVsValue");
                InvestedVsValueLayout.Visibility = Visibility.Visible;
                Width = 280; Height = 130;
                break;
            case WidgetType.CashAvailable:
                HeaderText.Text = T("widget.cashAvailable");
                CashAvailableLayout.Visibility = Visibility.Visible;
                Width = 240; Height = 150;
                break;
            case WidgetType.Watchlist:
                HeaderText.Text = T("widget.watchlist");
                WatchlistLayout.Visibility = Visibility.Visible;
                Width = 280; Height = 220;
                break;
            case WidgetType.MarketIndices:
                HeaderText.Text = T("widget.marketIndices");
                MarketIndicesLayout.Visibility = Visibility.Visible;
                Width = 260; Height = 200;
                break;
        }
    }

    /// <summary>
    /// Reports problems only through StatusText: a missing token, an HTTP error set by
    /// GetJsonAsync, or any exception. Values shown by earlier refreshes remain in place in all
    /// three cases.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var jwt = await _getJwtAsync();
            // Without a token no loader runs, and _requestFailed keeps its previous value.
            if (string.IsNullOrEmpty(jwt))
            {
                StatusText.Text = T("widget.noLogin");
                return;
            }
            _requestFailed = false;
            switch (Type)
            {
                case WidgetType.PortfolioValue: await LoadPortfolioValueAsync(jwt); break;
                case WidgetType.TotalPnl: await LoadTotalPnlAsync(jwt); break;
                case WidgetType.InvestedVsValue: await LoadInvestedVsValueAsync(jwt); break;
                case WidgetType.CashAvailable: await LoadCashAvailableAsync(jwt); break;
                case WidgetType.Watchlist: await LoadWatchlistAsync(jwt); break;
                case WidgetType.MarketIndices: await LoadMarketIndicesAsync(jwt); break;
            }
            // If a loader hit a non-success status, the error written by GetJsonAsync stays
            // visible instead of the timestamp.
            if (!_requestFailed)
                StatusText.Text = T("widget.updated", DateTime.Now);
        }
        catch (Exception ex)
        {
            // Catches exceptions from the token callback, the network, JSON parsing or unexpected
            // JSON shapes, and shows a shortened message.
            StatusText.Text = TruncateError(ex.Message);
        }
    }

    /// <summary>
    /// Returns null after setting the error status on a non-success response; the caller owns the
    /// returned document and disposes it with using. Parse errors propagate to RefreshAsync.
    /// </summary>
    private async Task<System.Text.Json.JsonDocument?> GetJsonAsync(string jwt, string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ApiBase + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            _requestFailed = true;
            StatusText.Text = T("widget.errorStatus", (int)resp.StatusCode);
            return null;
        }
        var content = await resp.Content.ReadAsStringAsync();
        return System.Text.Json.JsonDocument.Parse(content);
    }

    private async Task LoadPortfolioValueAsync(string jwt)
    {
        // PortfolioValue, TotalPnl and InvestedVsValue all read this summary, and each refresh
        // fetches it on its own.
        using var doc = await GetJsonAsync(jwt, "/api/dashboard/summary");
        if (doc == null) return;
        var root = doc.RootElement;
        // The field in the default currency is preferred, with the EUR field as the fallback. With
        // an English culture, 12345.4 shows as "12,345 EUR".
        var value = TryGetDecimal(root, "totalValueDefault") ?? TryGetDecimal(root, "totalValueEur");
        var currency = TryGetString(root, "defaultCurrency") ?? "EUR";
        PortfolioValueLayout.Text = value.HasValue ? $"{value.Value.ToString("N0", FormatCulture)} {currency}" : "—";
    }

    private async Task LoadTotalPnlAsync(string jwt)
    {
        using var doc = await GetJsonAsync(jwt, "/api/dashboard/summary");
        if (doc == null) return;
        var root = doc.RootElement;
        var pnlAmount = TryGetDecimal(root, "totalPnlAmountDefault") ?? TryGetDecimal(root, "totalPnlAmount");
        var pnlPercent = TryGetDecimal(root, "totalPnlPercentDefault") ?? TryGetDecimal(root, "totalPnlPercent");
        var currency = TryGetString(root, "defaultCurrency") ?? "EUR";
        if (pnlAmount.HasValue)
        {
            // Zero gets "+" and the neutral brush. Negative values get no explicit sign because N0
            // already prints the minus, so -1234.4 gives "-1,234 EUR" in red. The percent reuses
            // the amount's sign and brush.
            var brush = pnlAmount.Value > 0 ? PositiveBrush : (pnlAmount.Value < 0 ? NegativeBrush : NeutralBrush);
            var sign = pnlAmount.Value >= 0 ? "+" : "";
            TotalPnlAmountText.Text = $"{sign}{pnlAmount.Value.ToString("N0", FormatCulture)} {currency}";
            TotalPnlAmountText.Foreground = brush;
            if (pnlPercent.HasValue)
            {
                TotalPnlPercentText.Text = $"{sign}{pnlPercent.Value.ToString("N2", FormatCulture)}%";
                TotalPnlPercentText.Foreground = brush;
            }
            else TotalPnlPercentText.Text = "";
        }
        else
        {
            TotalPnlAmountText.Text = "—";
            TotalPnlPercentText.Text = "";
        }
    }

    private async Task LoadInvestedVsValueAsync(string jwt)
    {
        using var doc = await GetJsonAsync(jwt, "/api/dashboard/summary");
        if (doc == null) return;
        var root = doc.RootElement;
        var cost = TryGetDecimal(root, "totalCostDefault") ?? TryGetDecimal(root, "totalCostEur");
        var value = TryGetDecimal(root, "totalValueDefault") ?? TryGetDecimal(root, "totalValueEur");
        var pnl = TryGetDecimal(root, "totalPnlAmountDefault") ?? TryGetDecimal(root, "totalPnlAmountEur");
        var pnlPercent = TryGetDecimal(root, "totalPnlPercentDefault") ?? TryGetDecimal(root, "totalPnlPercentEur");
        var currency = TryGetString(root, "defaultCurrency") ?? "EUR";
        InvestedText.Text = cost.HasValue ? $"{cost.Value.ToString("N0", FormatCulture)} {currency}" : "—";
        CurrentValueText.Text = value.HasValue ? $"{value.Value.ToString("N0", FormatCulture)} {currency}" : "—";
        // The P&L line changes only when both the amount and the percent are present; otherwise it
        // keeps its previous text and colour.
        if (pnl.HasValue && pnlPercent.HasValue)
        {
            var brush = pnl.Value > 0 ? PositiveBrush : (pnl.Value < 0 ? NegativeBrush : NeutralBrush);
            var sign = pnl.Value >= 0 ? "+" : "";
            InvestedPnlText.Text = $"{T("widget.pnl")}: {sign}{pnl.Value.ToString("N0", FormatCulture)} {currency} ({sign}{pnlPercent.Value.ToString("N2", FormatCulture)}%)";
            InvestedPnlText.Foreground = brush;
        }
    }

    private async Task LoadCashAvailableAsync(string jwt)
    {
        // Cash comes from the full dashboard; a missing or non-array cashByCurrency shows the
        // empty text.
        using var doc = await GetJsonAsync(jwt, "/api/dashboard/full");
        if (doc == null) return;
        var root = doc.RootElement;
        if (!root.TryGetProperty("cashByCurrency", out var cashArr) || cashArr.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            CashItems.ItemsSource = null;
            CashEmptyText.Visibility = Visibility.Visible;
            return;
        }
        var items = new List<CashRow>();
        foreach (var c in cashArr.EnumerateArray())
        {
            var currency = TryGetString(c, "currency") ?? "?";
            // An entry without a numeric amount shows 0, and one without a currency string shows
            // "?".
            var amount = TryGetDecimal(c, "amount") ?? 0;
            items.Add(new CashRow { Currency = currency, FormattedAmount = $"{amount.ToString("N0", FormatCulture)} {currency}" });
        }
        if (items.Count == 0)
        {
            CashItems.ItemsSource = null;
            CashEmptyText.Visibility = Visibility.Visible;
        }
        else
        {
            CashEmptyText.Visibility = Visibility.Collapsed;
            CashItems.ItemsSource = items;
        }
    }

    private class CashRow { public string Currency { get; set; } = ""; public string FormattedAmount { get; set; } = ""; }

    private async Task LoadWatchlistAsync(string jwt)
    {
        using var doc = await GetJsonAsync(jwt, "/api/watchlist/dashboard");
        if (doc == null) return;
        var root = doc.RootElement;
        // For this endpoint the root itself must be an array of watchlist entries.
        if (root.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            WatchlistItems.ItemsSource = null;
            WatchlistEmptyText.Visibility = Visibility.Visible;
            return;
        }
        var items = new List<WatchlistRow>();
        foreach (var w in root.EnumerateArray())
        {
            var symbol = TryGetString(w, "symbol") ?? "?";
            var currency = TryGetString(w, "currency") ?? "";
            var price = TryGetDecimal(w, "price");
            var changePct = TryGetDecimal(w, "changePct");
            // A null changePct matches neither pattern and gets the neutral brush. Because null >=
            // 0 is false, the sign is empty, and the change then shows "—".
            var brush = changePct is > 0 ? PositiveBrush : (changePct is < 0 ? NegativeBrush : NeutralBrush);
            var sign = changePct >= 0 ? "+" : "";
            items.Add(new WatchlistRow
            {
                Symbol = symbol,
                FormattedPrice = price.HasValue ? $"{price.Value.ToString("N2", FormatCulture)} {currency}" : "—",
                FormattedChange = changePct.HasValue ? $"{sign}{changePct.Value.ToString("N2", FormatCulture)}%" : "—",
                ChangeBrush = brush
            });
        }
        if (items.Count == 0)
        {
            WatchlistItems.ItemsSource = null;
            WatchlistEmptyText.Visibility = Visibility.Visible;
        }
        else
        {
            WatchlistEmptyText.Visibility = Visibility.Collapsed;
            WatchlistItems.ItemsSource = items;
        }
    }

    private class WatchlistRow { public string Symbol { get; set; } = ""; public string FormattedPrice { get; set; } = ""; public string FormattedChange { get; set; } = ""; public Brush ChangeBrush { get; set; } = NeutralBrush; }

    private async Task LoadMarketIndicesAsync(string jwt)
    {
        using var doc = await GetJsonAsync(jwt, "/api/dashboard/full");
        if (doc == null) return;
        var root = doc.RootElement;
        // Only entries whose accentClass is exactly "accent-index" are kept, so an array with no
        // such entries shows the empty text.
        if (!root.TryGetProperty("marketPulse", out var marketArr) || marketArr.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            IndicesItems.ItemsSource = null;
            IndicesEmptyText.Visibility = Visibility.Visible;
            return;
        }
        var items = new List<IndexRow>();
        foreach (var m in marketArr.EnumerateArray())
        {
            var accentClass = TryGetString(m, "accentClass");
            if (accentClass != "accent-index") continue;
            var label = TryGetString(m, "label") ?? "?";
            // Value and change are shown exactly as the server formatted them, not with
            // FormatCulture.
            var value = TryGetString(m, "value") ?? "";
            var changeText = TryGetString(m, "changeText") ?? "";
            // Only JSON true or false sets a colour; a missing property or any other kind leaves
            // the neutral brush.
            bool? positive = null;
            if (m.TryGetProperty("positive", out var posEl))
            {
                if (posEl.ValueKind == System.Text.Json.JsonValueKind.True) positive = true;
                else if (posEl.ValueKind == System.Text.Json.JsonValueKind.False) positive = false;
            }
            items.Add(new IndexRow
            {
                Label = label,
                Value = value,
                Change = changeText,
                ChangeBrush = positive switch { true => PositiveBrush, false => NegativeBrush, _ => NeutralBrush }
            });
        }
        if (items.Count == 0)
        {
            IndicesItems.ItemsSource = null;
            IndicesEmptyText.Visibility = Visibility.Visible;
        }
        else
        {
            IndicesEmptyText.Visibility = Visibility.Collapsed;
            IndicesItems.ItemsSource = items;
        }
    }

    private class IndexRow { public string Label { get; set; } = ""; public string Value { get; set; } = ""; public string Change { get; set; } = ""; public Brush ChangeBrush { get; set; } = NeutralBrush; }

    /// <summary>
    /// Only JSON numbers are read; a numeric string returns null. TryGetProperty throws if the
    /// element is not an object, and GetDecimal throws if the number does not fit a decimal; both
    /// reach the catch in RefreshAsync.
    /// </summary>
    private static decimal? TryGetDecimal(System.Text.Json.JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.Number)
            return prop.GetDecimal();
        return null;
    }

    private static string? TryGetString(System.Text.Json.JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String)
            return prop.GetString();
        return null;
    }

    /// <summary>
    /// Keeps at most the first 40 characters of the message, so a 100-character message shows only
    /// its first 40, inside the same error template used for HTTP status codes.
    /// </summary>
    private string TruncateError(string s) => T("widget.errorStatus", s.Substring(0, Math.Min(40, s.Length)));

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove returns after the button is released, so SavePosition records the final
        // position and writes the settings once per drag.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
            SavePosition();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A saved position is clamped into the work area of the screen containing it, with a 10 px
    /// margin. For example, a 0–1920 area, width 240 and saved Left 1900 give Left = 1920 − 240 −
    /// 10 = 1670. Without a saved position, the window sits 20 px from the bottom-right of the
    /// primary work area, shifted 30 px per type, so Watchlist (4, width 280) on 1920 gets Left =
    /// 1920 − 280 − 20 − 120 = 1500.
    /// </summary>
    private void ApplyPosition()
    {
        if (_instance.Left.HasValue && _instance.Top.HasValue)
        {
            var work = GetWorkAreaForPoint(_instance.Left.Value, _instance.Top.Value);
            Left = Clamp(_instance.Left.Value, work.Left + 10, work.Right - Width - 10);
            Top = Clamp(_instance.Top.Value, work.Top + 10, work.Bottom - Height - 10);
        }
        else
        {
            var wa = SystemParameters.WorkArea;
            int offset = (int)Type;
            Left = wa.Right - Width - 20 - offset * 30;
            Top = wa.Bottom - Height - 20 - offset * 30;
        }
    }

    private static System.Windows.Rect GetWorkAreaForPoint(double x, double y)
    {
        // The saved coordinates are truncated to integers to pick the screen.
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)x, (int)y));
        var wa = screen.WorkingArea;
        return new System.Windows.Rect(wa.Left, wa.Top, wa.Width, wa.Height);
    }

    /// <summary>
    /// When the range is inverted because the window is larger than the work area, min wins, so the
    /// window keeps the left or top margin: min 10 and max 5 return 10.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        max < min ? min : Math.Max(min, Math.Min(value, max));

    /// <summary>
    /// Writes the shared settings object through to storage each time it is called, on every drag
    /// and on close.
    /// </summary>
    private void SavePosition()
    {
        _instance.Left = Left;
        _instance.Top = Top;
        _settings.Save();
    }
}
