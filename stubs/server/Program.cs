// Stand-in for the PeltaTo web app and API (not the real service). Every figure is computed from data.json
// beside it; quick expenses and incomes change the cash in memory. Sign-in is a stand-in: no password check.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var tokens = new ConcurrentDictionary<string, bool>();

// Any /api/ call but the sign-in needs a token issued here
app.Use(async (context, next) =>
{
    var auth = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/api/login"
        && !(auth.StartsWith("Bearer ") && tokens.ContainsKey(auth["Bearer ".Length..])))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/", () => Results.Content(Pages.Home, "text/html"));
app.MapGet("/quick/{kind:regex(^(expense|income)$)}", (string kind) => Results.Content(Pages.Quick.Replace("{kind}", kind), "text/html"));

app.MapPost("/api/login", () =>
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = true;
    return new { token };
});

app.MapPost("/api/quick/{kind:regex(^(expense|income)$)}", (string kind, QuickEntry entry) =>
{
    lock (data) data.Cash[entry.Currency] = data.Cash.GetValueOrDefault(entry.Currency) + (kind == "income" ? entry.Amount : -entry.Amount);
    return Results.NoContent();
});

app.MapGet("/api/dashboard/summary", () =>
{
    var value = data.Holdings.Sum(h => h.Quantity * h.Price);
    var cost = data.Holdings.Sum(h => h.Cost);
    return new
    {
        totalValueDefault = value,
        totalCostDefault = cost,
        totalPnlAmountDefault = value - cost,
        totalPnlPercentDefault = cost == 0 ? 0 : Math.Round((value - cost) / cost * 100, 2),
        defaultCurrency = data.DefaultCurrency
    };
});

app.MapGet("/api/dashboard/full", () =>
{
    lock (data)
        return new
        {
            cashByCurrency = data.Cash.Select(c => new { currency = c.Key, amount = c.Value }).ToList(),
            marketPulse = data.Market.Select(m => new
            {
                label = m.Label,
                value = m.Value.ToString("N2", CultureInfo.InvariantCulture),
                changeText = ChangePct(m.Value, m.PreviousClose).ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + "%",
                positive = m.Value >= m.PreviousClose,
                accentClass = m.AccentClass
            }).ToList()
        };
});

app.MapGet("/api/watchlist/dashboard", () => data.Watchlist.Select(w => new
{
    symbol = w.Symbol,
    currency = w.Currency,
    price = w.Price,
    changePct = ChangePct(w.Price, w.PreviousClose)
}));

app.Run(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");

static decimal ChangePct(decimal value, decimal previousClose) =>
    previousClose == 0 ? 0 : Math.Round((value - previousClose) / previousClose * 100, 2);

record Holding(string Symbol, decimal Quantity, decimal Cost, decimal Price);
record Quote(string Symbol, string Currency, decimal Price, decimal PreviousClose);
record MarketItem(string Label, decimal Value, decimal PreviousClose, string AccentClass);
record StubData(string DefaultCurrency, List<Holding> Holdings, Dictionary<string, decimal> Cash, List<Quote> Watchlist, List<MarketItem> Market);
record QuickEntry(decimal Amount, string Currency);

static class Pages
{
    public const string Home = """
        <!doctype html>
        <meta charset="utf-8">
        <title>PeltaTo (stand-in)</title>
        <h1>PeltaTo stand-in</h1>
        <p id="state"></p>
        <button onclick="signIn()">Sign in</button>
        <button onclick="signOut()">Sign out</button>
        <button onclick="notify()">Notify</button>
        <script>
          function show() {
            document.getElementById('state').textContent = localStorage.getItem('jwt') ? "You're signed in." : "You're not signed in.";
          }
          async function signIn() {
            const response = await fetch('/api/login', { method: 'POST' });
            localStorage.setItem('jwt', (await response.json()).token);
            show();
          }
          function signOut() {
            localStorage.removeItem('jwt');
            show();
          }
          async function notify() {
            if (await Notification.requestPermission() === 'granted')
              new Notification('PeltaTo', { body: 'A notification from the stand-in.' });
          }
          show();
        </script>
        """;

    public const string Quick = """
        <!doctype html>
        <meta charset="utf-8">
        <title>Quick {kind}</title>
        <form onsubmit="send(event)">
          <label>Amount <input name="amount" type="number" step="0.01" min="0" required></label>
          <label>Currency <input name="currency" value="EUR" required></label>
          <button>Save</button>
        </form>
        <p id="result"></p>
        <script>
          async function send(e) {
            e.preventDefault();
            const form = new FormData(e.target);
            const response = await fetch('/api/quick/{kind}', {
              method: 'POST',
              headers: { 'Authorization': 'Bearer ' + localStorage.getItem('jwt'), 'Content-Type': 'application/json' },
              body: JSON.stringify({ amount: Number(form.get('amount')), currency: form.get('currency') })
            });
            document.getElementById('result').textContent = response.ok ? 'Saved.' : 'Error: ' + response.status;
          }
        </script>
        """;
}
