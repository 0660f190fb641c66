// Stand-in for the brokerage's trading server: its two SignalR hubs, the trading desk that places
// and closes orders and pushes the changes, and the ticker that moves prices about once a second.
using Microsoft.AspNetCore.SignalR;

namespace Backend;

public class QuoteHub(State state) : Hub
{
    /// <summary>Sends the caller the current quotes of the symbols, then each later change.</summary>
    public async Task Subscribe(string[] symbols)
    {
        List<Quote> snapshot;
        lock (state.Gate)
            snapshot = symbols.Select(s => s.ToUpperInvariant()).Distinct().Where(state.Quotes.ContainsKey)
                .Select(s => state.Quotes[s]).ToList();
        foreach (var q in snapshot) await Groups.AddToGroupAsync(Context.ConnectionId, "q:" + q.Symbol);
        await Clients.Caller.SendAsync("Snapshot", snapshot);
    }
}

public class TradingHub(State state, Desk desk) : Hub
{
    private long Login => long.Parse(Context.UserIdentifier!);

    public override async Task OnConnectedAsync()
    {
        Account a;
        List<Order> orders;
        lock (state.Gate)
        {
            a = state.Accounts[Login];
            state.Recalc(a);
            orders = state.OpenOrders.Where(o => o.Login == a.Login).ToList();
        }
        await Clients.Caller.SendAsync("AccountSnapshot", a);
        await Clients.Caller.SendAsync("OrdersSnapshot", orders);
    }

    public Task CloseOrder(int ticket, CloseOrderRequest request) => desk.Close(Login, ticket, request.LotsToClose, Clients.Caller);
}

public class Desk(State state, IHubContext<TradingHub> hub)
{
    private static readonly string[] Types = ["Buy", "Sell", "Buy Limit", "Sell Limit", "Buy Stop", "Sell Stop"];

    public Task PushOrder(long login, string action, Order order) =>
        hub.Clients.User(login.ToString()).SendAsync("OrderUpdate", new { action, order });

    public Task PushAccount(Account a) => hub.Clients.User(a.Login.ToString()).SendAsync("AccountUpdate", a);

    /// <summary>A market order opens at the ask (buy) or bid (sell); a pending one waits at its price.</summary>
    public async Task<(Order? Order, string? Error)> Place(long login, PlaceOrderRequest r)
    {
        Order o;
        Account a;
        lock (state.Gate)
        {
            if (!state.Symbols.TryGetValue((r.Symbol ?? "").ToUpperInvariant(), out var s)) return (null, $"Unknown symbol '{r.Symbol}'");
            if (r.Type is < 0 or > 5) return (null, $"Unknown order type {r.Type}");
            if (!State.ValidLots(s, r.Lots)) return (null, $"Invalid volume {r.Lots}: minimum {s.MinLot}, step {s.LotStep}");
            var pending = r.Type >= 2;
            if (pending && r.Price <= 0) return (null, "Invalid price");
            var q = state.Quotes[s.Name];
            o = new Order
            {
                Ticket = state.NextTicket(), Login = login, Symbol = s.Name, Type = Types[r.Type], Lots = r.Lots,
                OpenPrice = pending ? State.Round(s, r.Price) : r.Type == 0 ? q.Ask : q.Bid,
                StopLoss = r.StopLoss, TakeProfit = r.TakeProfit, Comment = r.Comment ?? "", OpenTime = DateTime.UtcNow,
                Digits = s.Digits, TimeInForce = r.TimeInForce, Expiration = r.Expiration, GuaranteedStop = r.GuaranteedStop,
            };
            state.OpenOrders.Add(o);
            a = state.Accounts[login];
            state.Recalc(a);
        }
        await PushOrder(login, "opened", o);
        await PushAccount(a);
        return (o, null);
    }

    /// <summary>
    /// Closes at the current price. Fewer lots than the position close that part: the position
    /// keeps its ticket, and the part becomes a closed order of its own with the position as parent.
    /// </summary>
    public async Task Close(long login, int ticket, double? lotsToClose, IClientProxy caller)
    {
        string? error = null;
        var pushes = new List<(string Action, Order Order)>();
        Account? a = null;
        lock (state.Gate)
        {
            var o = state.OpenOrders.FirstOrDefault(x => x.Ticket == ticket && x.Login == login);
            if (o == null) error = $"Unknown ticket #{ticket}";
            else if (lotsToClose is { } part && (part <= 0 || part > o.Lots + 1e-9 || !State.ValidLots(state.Symbols[o.Symbol], part)))
                error = $"Invalid volume to close: {part}";
            else
            {
                a = state.Accounts[login];
                var price = state.ClosePrice(o);
                var now = DateTime.UtcNow;
                if (o.IsPending)
                {
                    state.OpenOrders.Remove(o);
                    pushes.Add(("deleted", o));
                }
                else
                {
                    var closed = o;
                    if (lotsToClose is { } p && p < o.Lots - 1e-9)
                    {
                        closed = o.Copy();
                        closed.Ticket = state.NextTicket();
                        closed.Lots = p;
                        closed.ParentTicket = o.Ticket;
                        o.Lots = Math.Round(o.Lots - p, 2);
                        pushes.Add(("updated", o));
                    }
                    else state.OpenOrders.Remove(o);
                    closed.ClosePrice = price;
                    closed.CloseTime = now;
                    closed.Profit = state.Profit(closed, price);
                    a.Balance = Math.Round(a.Balance + closed.Profit, 2);
                    a.History.Add(closed);
                    pushes.Add(("closed", closed));
                }
                state.Recalc(a);
            }
        }
        if (error != null)
        {
            await caller.SendAsync("TradeError", error);
            return;
        }
        foreach (var (action, order) in pushes) await PushOrder(login, action, order);
        await PushAccount(a!);
    }
}

public class Ticker(State state, IHubContext<QuoteHub> quotes, Desk desk) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(stop))
        {
            List<Quote> changed;
            var updates = new List<Order>();
            var accounts = new List<Account>();
            lock (state.Gate)
            {
                changed = state.Tick();
                foreach (var a in state.Accounts.Values)
                {
                    var open = state.OpenOrders.Where(o => o.Login == a.Login && !o.IsPending).ToList();
                    if (open.Count == 0) continue;
                    var before = open.Select(o => o.Profit).ToArray();
                    var equity = a.Equity;
                    state.Recalc(a);
                    updates.AddRange(open.Where((o, i) => o.Profit != before[i]));
                    if (a.Equity != equity) accounts.Add(a);
                }
            }
            foreach (var q in changed) await quotes.Clients.Group("q:" + q.Symbol).SendAsync("Quote", q, stop);
            foreach (var o in updates) await desk.PushOrder(o.Login, "updated", o);
            foreach (var a in accounts) await desk.PushAccount(a);
        }
    }
}
