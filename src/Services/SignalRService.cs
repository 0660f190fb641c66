/*
 * Opens two token-authenticated SignalR connections to the backend, one for quotes (hubs/quotes)
 * and one for trading (hubs/trading), and turns their pushed messages into C# events for the UI.
 * ConnectAsync must run before any other call, because it builds both connections, wires the
 * handlers and starts them. The subscribe and order methods then invoke server methods on the
 * started connections. Connection-state events come only from the quote connection, plus one true
 * after both have started.
 */
using Microsoft.AspNetCore.SignalR.Client;
using MT4Platform.Mobile.Models;
using System.Text.Json;

namespace MT4Platform.Mobile.Services;

/// <summary>
/// 2 SignalR 连接:
/// - quoteHub    : Quote 推送 (Symbol data)
/// - tradingHub  : 账户/订单推送 (账户监控 + 持仓列表 + 交易操作)
/// </summary>
public class SignalRService
{
    private HubConnection? _quoteHub;
    private HubConnection? _tradingHub;
    private readonly ApiService _api;

    // ── Quote events
    public event Action<Quote>? QuoteReceived;

    // ── Trading events (来自 tradingHub)
    public event Action<Account>?      AccountUpdated;       // 推新账户
    public event Action<Order>?        OrderUpdated;         // 订单新开/修改/更新
    public event Action<Order>?        OrderClosed;          // 平仓
    public event Action<Order>?        OrderDeleted;         // 删除挂单
    public event Action<List<Order>>?  OrdersSnapshot;       // 初始快照
    public event Action<Account>?      AccountSnapshot;      // 初始快照
    public event Action<string>?       TradeError;
    public event Action<bool>?         ConnectionChanged;

    /// <summary>
    /// Reflects only the quote connection, so it can be true while the trading connection is still
    /// reconnecting.
    /// </summary>
    public bool IsConnected => _quoteHub?.State == HubConnectionState.Connected;

    public SignalRService(ApiService api) => _api = api;

    public async Task ConnectAsync()
    {
        // The token is read once here and captured by both providers, so automatic reconnects
        // reuse this value. A missing token becomes an empty string.
        var token   = _api.AccessToken ?? "";
        var baseUrl = _api.BaseUrl;

        _quoteHub = new HubConnectionBuilder()
            .WithUrl($"{baseUrl}/hubs/quotes", opts =>
            {
                opts.AccessTokenProvider = () => Task.FromResult(token);
            })
            .WithAutomaticReconnect()
            .Build();

        // Only the quote connection reports state changes, so drops on the trading connection
        // raise no ConnectionChanged event.
        _quoteHub.Reconnected += _ => { ConnectionChanged?.Invoke(true); return Task.CompletedTask; };
        _quoteHub.Reconnecting += _ => { ConnectionChanged?.Invoke(false); return Task.CompletedTask; };
        _quoteHub.Closed += _ => { ConnectionChanged?.Invoke(false); return Task.CompletedTask; };

        _quoteHub.On<Quote>("Quote", q => QuoteReceived?.Invoke(q));
        // The initial snapshot is split into one QuoteReceived call per quote, so subscribers
        // handle snapshots and live pushes the same way.
        _quoteHub.On<List<Quote>>("Snapshot", qs =>
        {
            foreach (var q in qs) QuoteReceived?.Invoke(q);
        });

        _tradingHub = new HubConnectionBuilder()
            .WithUrl($"{baseUrl}/hubs/trading", opts =>
            {
                opts.AccessTokenProvider = () => Task.FromResult(token);
            })
            .WithAutomaticReconnect()
            .Build();

        _tradingHub.On<Account>("AccountSnapshot", a => AccountSnapshot?.Invoke(a));
        _tradingHub.On<Account>("AccountUpdate", a => AccountUpdated?.Invoke(a));
        _tradingHub.On<List<Order>>("OrdersSnapshot", os => OrdersSnapshot?.Invoke(os));
        // The payload carries an "action" string and an "order" object. If either property is
        // missing, GetProperty throws and the event is lost.
        _tradingHub.On<JsonElement>("OrderUpdate", e =>
        {
            var action = e.GetProperty("action").GetString() ?? "";
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var order = JsonSerializer.Deserialize<Order>(e.GetProperty("order").GetRawText(), opts);
            if (order == null) return;
            // Any action string not listed below is ignored without raising an event.
            switch (action)
            {
                case "opened" or "modified" or "updated":
                    OrderUpdated?.Invoke(order);
                    break;
                case "closed":
                    OrderClosed?.Invoke(order);
                    break;
                case "deleted":
                    OrderDeleted?.Invoke(order);
                    break;
            }
        });
        _tradingHub.On<string>("TradeError", msg => TradeError?.Invoke(msg));

        // The quote connection starts first. If it throws, the trading connection is never started
        // and ConnectionChanged(true) is not raised.
        await _quoteHub.StartAsync();
        await _tradingHub.StartAsync();
        ConnectionChanged?.Invoke(true);
    }

    public async Task SubscribeAsync(string symbol) => await SubscribeAsync(new[] { symbol });

    public async Task SubscribeAsync(string[] symbols)
    {
        // If the quote connection is not connected, or the array is empty, the method returns
        // without sending anything or raising an error.
        if (_quoteHub?.State == HubConnectionState.Connected && symbols.Length > 0)
            await _quoteHub.InvokeAsync("Subscribe", symbols);
    }

    /// <summary>
    /// 下单走 trading hub
    /// </summary>
    public async Task PlaceOrderAsync(object req)
    {
        // This throws InvalidOperationException when ConnectAsync has not run yet (the connection
        // is null) or while the connection is reconnecting. The same guard is repeated in each
        // trading method below.
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Trading hub not connected");
        await _tradingHub.InvokeAsync("PlaceOrder", req);
    }

    public async Task CloseOrderAsync(int ticket, double price, int slippage = 5, double? lotsToClose = null)
    {
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Trading hub not connected");
        // The options travel as one anonymous object, and lotsToClose is sent as null when the
        // caller omits it.
        await _tradingHub.InvokeAsync("CloseOrder", ticket, new { price, slippage, lotsToClose });
    }

    public async Task ModifyOrderAsync(int ticket, double stopLoss, double takeProfit, double price = 0, int trailingStop = 0)
    {
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Trading hub not connected");
        // A price and trailingStop left at their defaults are sent as 0 rather than being left
        // out.
        await _tradingHub.InvokeAsync("ModifyOrder", ticket, new { price, stopLoss, takeProfit, trailingStop });
    }

    public async Task DeletePendingOrderAsync(int ticket)
    {
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Trading hub not connected");
        await _tradingHub.InvokeAsync("DeletePendingOrder", ticket);
    }

    public async Task DisconnectAsync()
    {
        // The quote connection stops first, then the trading connection, and a connection that was
        // never built is skipped.
        if (_quoteHub != null)   await _quoteHub.StopAsync();
        if (_tradingHub != null) await _tradingHub.StopAsync();
    }
}
