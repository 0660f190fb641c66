/*
 * Drives the main trading screen. InitializeAsync stores the account, connects SignalR, loads the
 * symbol list (or five fixed names when the request fails or returns none), fills AllQuotes and
 * subscribes to those names. The SignalR handlers, wired in the constructor, post their work to
 * the main thread and update Account, quote rows and OpenOrders; every order change recomputes the
 * total P&L header. Commands navigate through Shell or send close requests, using _symbolInfo for
 * lot limits in the close popup.
 */
#nullable disable
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

/// <summary>
/// Main trading screen: account header + SignalR-driven Quotes & Positions.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    private readonly NotificationService _notif;

    [ObservableProperty] private Account _account;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private double _totalPnl;
    [ObservableProperty] private string _statusText = "Connecting...";
    [ObservableProperty] private string _totalPnlStr = "+0.00";
    [ObservableProperty] private Color _totalPnlColor = Colors.Gray;
    [ObservableProperty] private string _searchText = "";

    /// <summary>Full symbol universe from the server (scrollable, search-filtered).</summary>
    public ObservableCollection<QuoteItem> AllQuotes { get; } = new();
    /// <summary>Search-filtered window actually shown in the CollectionView.</summary>
    public ObservableCollection<QuoteItem> FilteredQuotes { get; } = new();
    public ObservableCollection<Order> OpenOrders { get; } = new();

    /// <summary>
    /// Case-insensitive metadata by symbol name, rebuilt by InitializeAsync and read by CloseOrder
    /// for MinLot and LotStep.
    /// </summary>
    private readonly Dictionary<string, Symbol> _symbolInfo = new(StringComparer.OrdinalIgnoreCase);

    public DashboardViewModel(ApiService api, SignalRService signalR, NotificationService notif)
    {
        _api = api;
        _signalR = signalR;
        _notif = notif;
        // Started without awaiting, so the constructor returns before the permission result
        // arrives.
        _ = _notif.RequestPermissionAsync();

        // Each handler posts to the main thread before changing bound state, so the UI is only
        // touched from that thread.
        _signalR.AccountSnapshot += a => MainThread.BeginInvokeOnMainThread(() => Account = a);
        _signalR.AccountUpdated += a => MainThread.BeginInvokeOnMainThread(() => Account = a);
        _signalR.QuoteReceived += OnQuote;
        _signalR.OrdersSnapshot += OnOrdersSnapshot;
        _signalR.OrderUpdated += OnOrderUpdate;
        _signalR.OrderClosed += OnOrderClosed;
        // Deleted orders take the same path as closed ones, so they are removed and also raise a
        // "closed" notification.
        _signalR.OrderDeleted += OnOrderClosed;
        _signalR.TradeError += msg => MainThread.BeginInvokeOnMainThread(() => StatusText = msg);
        _signalR.ConnectionChanged += c => MainThread.BeginInvokeOnMainThread(() =>
        {
            IsConnected = c;
            StatusText = c ? "Connected" : "Reconnecting...";
        });
    }

    public async Task InitializeAsync(Account account)
    {
        Account = account;
        await _signalR.ConnectAsync();

        Symbol[] syms;
        // Any exception is swallowed and treated as an empty list, which falls through to the
        // fixed set below.
        try { syms = await _api.GetSymbolsAsync(); }
        catch { syms = Array.Empty<Symbol>(); }
        if (syms.Length == 0) // server offline → demo universe
            syms = new[] { "EURUSD", "GBPUSD", "USDJPY", "XAUUSD", "BTCUSD" }
                .Select(n => new Symbol { Name = n, Digits = 5 }).ToArray();

        // Cleared so a repeat call keeps no old symbols; the indexer means a duplicate name keeps
        // its last entry.
        _symbolInfo.Clear();
        foreach (var s in syms) _symbolInfo[s.Name] = s;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            AllQuotes.Clear();
            // Sorted by name, so the 200-row cap in RefreshFiltered keeps the alphabetically first
            // symbols.
            foreach (var s in syms.OrderBy(x => x.Name))
                AllQuotes.Add(new QuoteItem { Symbol = s.Name, Description = s.Description, Digits = s.Digits });
            RefreshFiltered();
        });

        var names = syms.Select(s => s.Name).ToArray();
        if (names.Length > 0) await _signalR.SubscribeAsync(names);
        IsConnected = true;
        StatusText = "Connected";
    }

    /// <summary>
    /// Keep FilteredQuotes as a bounded window over the full universe.
    /// With a search term → symbols whose name or description contains it; with no term → all symbols.
    /// Either way at most 200 rows are shown.
    /// </summary>
    private void RefreshFiltered()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A null or all-space query becomes empty, which shows every symbol up to the cap.
            var query = (SearchText ?? "").Trim();
            FilteredQuotes.Clear();

            IEnumerable<QuoteItem> source = AllQuotes;
            // Matching is case-insensitive on name or description, so "usd" matches both EURUSD
            // and USDJPY.
            if (query.Length > 0)
                source = source.Where(x => x.Symbol.Contains(query, StringComparison.OrdinalIgnoreCase)
                                        || (x.Description ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));

            // Cap to 200 rows
            foreach (var s in source.Take(200)) FilteredQuotes.Add(s);
        });
    }

    /// <summary>
    /// Generated hook for SearchText, so the list is rebuilt on each change of the search box.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshFiltered();

    private void OnQuote(Quote q)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Ticks for symbols not in AllQuotes are ignored.
            var item = AllQuotes.FirstOrDefault(x => string.Equals(x.Symbol, q.Symbol, StringComparison.OrdinalIgnoreCase));
            item?.ApplyTick(q.Bid, q.Ask, q.Digits);
            // FilteredQuotes items ARE the same reference objects from AllQuotes, so
            // INPC updates them in place — no RefreshFiltered needed on every tick.
        });
    }

    private void OnOrdersSnapshot(List<Order> orders)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A snapshot replaces the whole list rather than merging.
            OpenOrders.Clear();
            foreach (var o in orders) OpenOrders.Add(o);
            RecalcPnL();
        });
    }

    private void OnOrderUpdate(Order order)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Orders match by Ticket; a known ticket is replaced at its index so its row keeps its
            // place, and only a new ticket raises the "opened" notification.
            var existing = OpenOrders.FirstOrDefault(o => o.Ticket == order.Ticket);
            bool isNew = existing == null;
            if (existing != null)
            {
                var idx = OpenOrders.IndexOf(existing);
                OpenOrders[idx] = order;
            }
            else OpenOrders.Add(order);
            RecalcPnL();
            // The open price is always shown with five decimals, whatever the symbol's Digits.
            if (isNew) _ = _notif?.ShowLocalAsync($"Order #{order.Ticket} opened",
                $"{order.Type} {order.Lots} {order.Symbol} @ {order.OpenPrice:F5}");
        });
    }

    private void OnOrderClosed(Order order)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var o = OpenOrders.FirstOrDefault(x => x.Ticket == order.Ticket);
            // The notification below is sent even when the ticket was not in the list.
            if (o != null) OpenOrders.Remove(o);
            RecalcPnL();
            // A profit of 3 gives "+3.00"; -12.5 gives "-12.50".
            var pnlStr = order.Profit >= 0 ? $"+{order.Profit:F2}" : $"{order.Profit:F2}";
            _ = _notif?.ShowLocalAsync($"Order #{order.Ticket} closed",
                $"{order.Symbol} P&L {pnlStr} ({order.Comment ?? "manual"})");
        });
    }

    private void RecalcPnL()
    {
        // The total includes swap and commission: profit 10, swap -1.5 and commission -2 give 6.5,
        // shown as "+6.50" in LightGreen; exactly zero shows "+0.00" in Gray.
        TotalPnl = OpenOrders.Sum(o => o.Profit + o.Swap + o.Commission);
        TotalPnlStr = (TotalPnl >= 0 ? "+" : "") + TotalPnl.ToString("F2");
        TotalPnlColor = TotalPnl > 0 ? Colors.LightGreen : TotalPnl < 0 ? Colors.Salmon : Colors.Gray;
    }

    [RelayCommand]
    private async Task CloseOrder(Order order)
    {
        try
        {
            // A Sell order closes at the Ask and any other type at the Bid; with no quote row the
            // open price is used, and a price of zero or less stops the close.
            var quote = AllQuotes.FirstOrDefault(q => q.Symbol == order.Symbol);
            double price = order.OpenPrice;
            if (quote != null)
                price = order.Type.StartsWith("Sell", StringComparison.OrdinalIgnoreCase) ? quote.AskRaw : quote.BidRaw;
            if (price <= 0) { StatusText = "No live quote for " + order.Symbol; return; }

            double? lotsToClose = null; // null → close full volume (MT4 default)
            var page = Shell.Current?.CurrentPage;
            if (page != null)
            {
                // Defaults of 0.01 apply when the symbol has no metadata or a value of zero or
                // less.
                var minLot = 0.01;
                var lotStep = 0.01;
                if (_symbolInfo.TryGetValue(order.Symbol, out var info))
                {
                    if (info.MinLot > 0) minLot = info.MinLot;
                    if (info.LotStep > 0) lotStep = info.LotStep;
                }
                var popup = new MT4Platform.Mobile.Views.ClosePositionPopup(order, minLot, lotStep);
                var resultObj = await page.ShowPopupAsync(popup);
                // Any result that is not a double, such as a dismissed popup, ends without sending
                // a close.
                if (resultObj is not double desired) return; // cancelled
                // The 1e-9 margin absorbs rounding: on a 1.00 lot order, 0.50 closes part of it,
                // while 1.00 leaves lotsToClose null for a full close.
                if (desired < order.Lots - 1e-9) lotsToClose = desired;
            }

            // Failures here or in the popup are caught below and shown in StatusText.
            await _signalR.CloseOrderAsync(order.Ticket, price, 5, lotsToClose);
        }
        catch (Exception ex) { StatusText = "Close failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task NewOrder(string? symbol = null)
    {
        // The symbol is escaped for the query string, so "EUR/USD" is sent as "EUR%2FUSD"; an
        // empty symbol opens the form with no symbol.
        var q = string.IsNullOrEmpty(symbol) ? "" : "?symbol=" + Uri.EscapeDataString(symbol);
        await Shell.Current.GoToAsync("orderentry" + q);
    }

    [RelayCommand]
    private async Task ModifyOrder(Order order) =>
        await Shell.Current.GoToAsync("modifyorder", new Dictionary<string, object> { ["order"] = order });

    [RelayCommand]
    private async Task OpenSettings() => await Shell.Current.GoToAsync("settings");

    [RelayCommand]
    private async Task OpenChart(string symbol)
    {
        if (string.IsNullOrEmpty(symbol)) return;
        await Shell.Current.GoToAsync("chart?symbol=" + Uri.EscapeDataString(symbol));
    }

    [RelayCommand]
    private async Task Logout()
    {
        // Disconnects first so no further events arrive, then ends the session and resets
        // navigation to the absolute login route.
        await _signalR.DisconnectAsync();
        await _api.LogoutAsync();
        await Shell.Current.GoToAsync("//login");
    }
}
