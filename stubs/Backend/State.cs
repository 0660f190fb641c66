// Stand-in for the brokerage's trading server: all its state in memory, seeded at start with plain
// data, and the rules that change it. One lock guards everything.
using System.Security.Cryptography;

namespace Backend;

public class State
{
    public readonly object Gate = new();
    public readonly DateTime Started = DateTime.UtcNow;
    public readonly TimeSpan TokenLifetime;
    private int _nextTicket = 100000, _nextId = 1;
    private readonly Random _walk = new(7);

    public readonly Dictionary<string, SymbolInfo> Symbols;
    public readonly Dictionary<string, Quote> Quotes = new();
    public readonly Dictionary<long, Account> Accounts = new();
    public readonly List<Order> OpenOrders = new();
    public readonly Dictionary<string, (long Login, DateTime Expires)> AccessTokens = new();
    public readonly Dictionary<string, long> RefreshTokens = new();
    public readonly List<NewsItem> News;
    public readonly List<EconEvent> Calendar;
    public readonly List<Broker> Brokers;
    public readonly List<PriceAlert> Alerts = new();
    public readonly List<BalanceOperation> BalanceOps = new();
    public readonly List<PammFund> Funds;
    public readonly List<PammInvestor> PammPositions = new();
    public readonly List<SignalListing> Listings;
    public readonly List<SignalSubscription> Subscriptions = new();

    public static readonly string[] Majors = ["EURUSD", "GBPUSD", "USDJPY", "USDCHF", "AUDUSD", "USDCAD", "NZDUSD"];

    public static readonly Dictionary<string, TimeSpan> Timeframes = new()
    {
        ["M1"] = TimeSpan.FromMinutes(1), ["M5"] = TimeSpan.FromMinutes(5), ["M15"] = TimeSpan.FromMinutes(15),
        ["M30"] = TimeSpan.FromMinutes(30), ["H1"] = TimeSpan.FromHours(1), ["H4"] = TimeSpan.FromHours(4),
        ["D1"] = TimeSpan.FromDays(1), ["W1"] = TimeSpan.FromDays(7), ["MN1"] = TimeSpan.FromDays(30),
    };

    public State(TimeSpan tokenLifetime)
    {
        TokenLifetime = tokenLifetime;
        Symbols = new SymbolInfo[]
        {
            new("EURUSD", "Euro vs US Dollar", 5, 0.01, 0.01, 100000, 1.08500, 12, "FX"),
            new("GBPUSD", "British Pound vs US Dollar", 5, 0.01, 0.01, 100000, 1.27000, 15, "FX"),
            new("USDJPY", "US Dollar vs Japanese Yen", 3, 0.01, 0.01, 100000, 151.200, 14, "FX"),
            new("USDCHF", "US Dollar vs Swiss Franc", 5, 0.01, 0.01, 100000, 0.88200, 16, "FX"),
            new("AUDUSD", "Australian Dollar vs US Dollar", 5, 0.01, 0.01, 100000, 0.65800, 13, "FX"),
            new("USDCAD", "US Dollar vs Canadian Dollar", 5, 0.01, 0.01, 100000, 1.36100, 17, "FX"),
            new("NZDUSD", "New Zealand Dollar vs US Dollar", 5, 0.01, 0.01, 100000, 0.60900, 18, "FX"),
            new("XAUUSD", "Gold vs US Dollar", 2, 0.01, 0.01, 100, 2350.00, 30, "Metals"),
            new("BTCUSD", "Bitcoin vs US Dollar", 2, 0.01, 0.01, 1, 67000.00, 2500, "Crypto"),
        }.ToDictionary(s => s.Name);
        foreach (var s in Symbols.Values)
            Quotes[s.Name] = MakeQuote(s, s.BasePrice, s.BasePrice, s.BasePrice, 0);

        AddAccount(2, "demo123", "Demo Trader", "demo\\usd", 100, 10000, seed: 2, trades: 40);
        AddAccount(3, "demo123", "Secure Trader", "demo\\usd", 100, 10000, seed: 3, trades: 10)
            .TotpSecret = "JBSWY3DPEHPK3PXPJBSWY3DPEHPK3PXP";
        AddAccount(1001, "provider1", "Alpha FX Signals", "real\\signals", 200, 25000, seed: 1001, trades: 150);
        AddAccount(1002, "provider2", "Golden Trend", "real\\signals", 100, 50000, seed: 1002, trades: 90);
        AddAccount(1003, "provider3", "Crypto Swing", "real\\signals", 50, 15000, seed: 1003, trades: 60);

        var now = Started;
        News =
        [
            new("Central banks", now.AddHours(-1), "ECB holds rates steady", "The ECB left its deposit rate unchanged and kept its guidance data-dependent."),
            new("Macro", now.AddHours(-3), "US payrolls beat forecasts", "Non-farm payrolls rose more than expected; the dollar firmed against the majors."),
            new("Commodities", now.AddHours(-6), "Gold near record high", "Safe-haven demand kept gold bid through the Asian session."),
            new("Crypto", now.AddHours(-9), "Bitcoin volatility returns", "BTCUSD swung 4% intraday as ETF flows turned positive."),
            new("FX", now.AddHours(-20), "Yen weakens past 150", "USDJPY climbed as yield differentials widened."),
        ];
        Calendar =
        [
            new(now.AddHours(30), "USD", "CPI m/m", "High", "0.3%", "0.4%"),
            new(now.AddHours(4), "EUR", "German ZEW Sentiment", "Medium", "12.5", "10.3"),
            new(now.AddHours(52), "GBP", "BoE Rate Decision", "High", "5.25%", "5.25%"),
            new(now.AddHours(12), "JPY", "Tankan Index", "Low", "13", "12"),
            new(now.AddHours(75), "AUD", "Employment Change", "Medium", "25K", "38K"),
        ];
        Brokers =
        [
            new(1, "Demo Brokerage", "demo-brokerage", "Demo accounts with live-like prices", "Cyprus", "", "#0a84ff", "DemoBrokerage-Live", ""),
            new(2, "Atlantic Markets", "atlantic-markets", "FX, metals and crypto CFDs", "United Kingdom", "", "#22c55e", "AtlanticMarkets-Live", ""),
            new(3, "Pacific Trade", "pacific-trade", "Low-spread ECN accounts", "Australia", "", "#f59e0b", "PacificTrade-Live", ""),
        ];
        Funds =
        [
            new() { Id = 1, MasterLogin = 1001, ManagerName = "Alpha FX Signals", Name = "Alpha FX Growth", PerformanceFeePercent = 20, ManagementFeePercent = 2, MaxDrawdownPercent = 25, NavPerUnit = 1.184, TotalUnits = 400000, Aum = 473600, InvestorCount = 12, ReturnPercent = 18.4, CreatedAt = now.AddDays(-400) },
            new() { Id = 2, MasterLogin = 1002, ManagerName = "Golden Trend", Name = "Gold Momentum", PerformanceFeePercent = 25, ManagementFeePercent = 1.5, MaxDrawdownPercent = 30, NavPerUnit = 0.962, TotalUnits = 150000, Aum = 144300, InvestorCount = 5, ReturnPercent = -3.8, CreatedAt = now.AddDays(-200) },
        ];
        foreach (var f in Funds) f.Aum = Math.Round(f.NavPerUnit * f.TotalUnits, 2);
        Listings =
        [
            new() { Id = 1, OwnerLogin = 1001, DisplayName = "Alpha FX Signals", Description = "Intraday FX majors, tight stops", MonthlyPrice = 29 },
            new() { Id = 2, OwnerLogin = 1002, DisplayName = "Golden Trend", Description = "Gold trend following", MonthlyPrice = 49 },
            new() { Id = 3, OwnerLogin = 1003, DisplayName = "Crypto Swing", Description = "Bitcoin swing trades", MonthlyPrice = 0 },
        ];
    }

    private Account AddAccount(long login, string password, string name, string group, int leverage, double deposit, int seed, int trades)
    {
        var a = new Account { Login = login, Password = password, Name = name, Group = group, Leverage = leverage, InitialDeposit = deposit };
        // A history of closed trades over the last 180 days, made from the seed.
        var rnd = new Random(seed);
        var names = Symbols.Keys.ToArray();
        for (int i = 0; i < trades; i++)
        {
            var s = Symbols[names[rnd.Next(names.Length)]];
            var side = rnd.Next(2) == 0 ? 1 : -1;
            var open = Round(s, s.BasePrice * (1 + (rnd.NextDouble() - 0.5) * 0.04));
            var close = Round(s, open * (1 + side * (rnd.NextDouble() - 0.42) * 0.006));
            var o = new Order
            {
                Ticket = ++_nextTicket, Login = login, Symbol = s.Name, Type = side > 0 ? "Buy" : "Sell",
                Lots = s.Name == "BTCUSD" ? 0.1 * rnd.Next(1, 6) : 0.01 * rnd.Next(5, 50),
                OpenPrice = open, ClosePrice = close, Digits = s.Digits,
                CloseTime = Started.AddDays(-180 + 180.0 * (i + rnd.NextDouble()) / trades),
            };
            o.OpenTime = o.CloseTime.Value.AddHours(-rnd.Next(1, 48));
            o.Lots = Math.Round(o.Lots, 2);
            o.Profit = Profit(o, close);
            a.History.Add(o);
        }
        a.Balance = Math.Round(deposit + a.History.Sum(o => o.Profit), 2);
        BalanceOps.Add(new() { Id = _nextId++, Login = login, Type = "Deposit", Amount = deposit, Method = "BankWire", Status = "Completed", RequestedAt = Started.AddDays(-181), ProcessedAt = Started.AddDays(-181) });
        Accounts[login] = a;
        Recalc(a);
        return a;
    }

    public ClosedTrade Closed(Order o) => new(o.CloseTime!.Value, o.Symbol, o.Profit,
        Math.Round((o.ClosePrice - o.OpenPrice) * o.Side / Symbols[o.Symbol].Point, 1));

    public int NextTicket() => ++_nextTicket;
    public int NextId() => _nextId++;

    public static double Round(SymbolInfo s, double price) => Math.Round(price, s.Digits);

    private static Quote MakeQuote(SymbolInfo s, double mid, double high, double low, long volume)
    {
        var half = s.SpreadPoints * s.Point / 2;
        return new Quote { Symbol = s.Name, Bid = Round(s, mid - half), Ask = Round(s, mid + half), High = Round(s, high), Low = Round(s, low), Volume = volume, Time = DateTime.UtcNow, Digits = s.Digits };
    }

    public double Mid(string symbol) => (Quotes[symbol].Bid + Quotes[symbol].Ask) / 2;

    /// <summary>Moves every price by a small random step; returns the new quotes.</summary>
    public List<Quote> Tick()
    {
        var changed = new List<Quote>();
        foreach (var s in Symbols.Values)
        {
            var q = Quotes[s.Name];
            var mid = Mid(s.Name) * (1 + (_walk.NextDouble() - 0.5) * 0.0004);
            Quotes[s.Name] = MakeQuote(s, mid, Math.Max(q.High, mid), Math.Min(q.Low, mid), q.Volume + _walk.Next(1, 20));
            changed.Add(Quotes[s.Name]);
        }
        return changed;
    }

    /// <summary>The price a position closes at now: the bid for a buy, the ask for a sell.</summary>
    public double ClosePrice(Order o) => o.Side > 0 ? Quotes[o.Symbol].Bid : Quotes[o.Symbol].Ask;

    /// <summary>(close − open) × lots × contract size, signed by side, in USD.</summary>
    public double Profit(Order o, double close)
    {
        var s = Symbols[o.Symbol];
        return Math.Round(s.ToUsd((close - o.OpenPrice) * o.Side * o.Lots * s.ContractSize, close), 2);
    }

    /// <summary>Open positions' profit, then the account's equity, margin and free margin.</summary>
    public void Recalc(Account a)
    {
        double floating = 0, margin = 0;
        foreach (var o in OpenOrders.Where(o => o.Login == a.Login && !o.IsPending))
        {
            var close = ClosePrice(o);
            o.ClosePrice = close;
            o.Profit = Profit(o, close);
            floating += o.Profit + o.Swap + o.Commission;
            var s = Symbols[o.Symbol];
            margin += s.ToUsd(o.Lots * s.ContractSize * close, close) / a.Leverage;
        }
        a.Equity = Math.Round(a.Balance + floating, 2);
        a.Margin = Math.Round(margin, 2);
        a.FreeMargin = Math.Round(a.Equity - a.Margin, 2);
    }

    /// <summary>Lots must be at least the minimum and a whole number of steps.</summary>
    public static bool ValidLots(SymbolInfo s, double lots)
    {
        var steps = lots / s.LotStep;
        return lots >= s.MinLot - 1e-9 && Math.Abs(steps - Math.Round(steps)) < 1e-6;
    }

    public static string Secret(int bytes = 12) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public (string Access, string Refresh, DateTime Expires) IssueTokens(long login)
    {
        var expires = DateTime.UtcNow + TokenLifetime;
        var access = Secret(24);
        var refresh = Secret(24);
        AccessTokens[access] = (login, expires);
        RefreshTokens[refresh] = login;
        return (access, refresh, expires);
    }

    /// <summary>
    /// The symbol's bars of one timeframe, made from a walk seeded by symbol and timeframe and
    /// ending at the current price, the last bar being the current period's.
    /// </summary>
    public List<Bar> Bars(SymbolInfo s, TimeSpan tf, int count)
    {
        var rnd = new Random(s.Name.Aggregate(17, (h, c) => h * 31 + c) ^ (int)tf.TotalMinutes);
        var vol = 0.0015 * Math.Sqrt(tf.TotalHours);
        var end = new DateTime(DateTime.UtcNow.Ticks / tf.Ticks * tf.Ticks, DateTimeKind.Utc);
        var bars = new Bar[count];
        var close = Mid(s.Name);
        for (int i = count - 1; i >= 0; i--)
        {
            var open = close / (1 + (rnd.NextDouble() - 0.5) * vol);
            var wick = Math.Abs(open - close) * rnd.NextDouble() + close * vol * 0.1 * rnd.NextDouble();
            bars[i] = new Bar(end - tf * (count - 1 - i), Round(s, open), Round(s, Math.Max(open, close) + wick),
                Round(s, Math.Min(open, close) - wick), Round(s, close));
            close = open;
        }
        return bars.ToList();
    }
}
