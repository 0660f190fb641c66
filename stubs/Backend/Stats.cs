// Stand-in for the brokerage's reporting: the statistics of a list of closed trades, one piece of
// code for the analytics report, the backtest result and the track record.
namespace Backend;

public record ClosedTrade(DateTime Time, string Symbol, double Profit, double Pips);
public record EquityPoint(string Time, double Equity);
public record DailyPnl(string Date, double Profit, double Trades, double CumulativeProfit);
public record SymbolPnl(string Symbol, double Trades, double TotalProfit, double WinRate);

public class Report
{
    public double TotalProfit { get; set; }
    public double TotalPips { get; set; }
    public double TotalTrades { get; set; }
    public double WinTrades { get; set; }
    public double LossTrades { get; set; }
    public double WinRate { get; set; }
    public double MaxDrawdown { get; set; }
    public double SharpeRatio { get; set; }
    public double ProfitFactor { get; set; }
    public double AvgTradeProfit { get; set; }
    public double LargestWin { get; set; }
    public double LargestLoss { get; set; }
    public SymbolPnl[] BySymbol { get; set; } = [];
    public DailyPnl[] DailyPnl { get; set; } = [];
    public EquityPoint[] EquityCurve { get; set; } = [];

    /// <summary>The trades in time order, starting from the given balance.</summary>
    public static T Compute<T>(IEnumerable<ClosedTrade> source, double startBalance) where T : Report, new()
    {
        var trades = source.OrderBy(t => t.Time).ToList();
        var r = new T();
        double equity = startBalance, peak = startBalance, maxDd = 0;
        var curve = new List<EquityPoint> { new((trades.FirstOrDefault()?.Time ?? DateTime.UtcNow).ToString("o"), startBalance) };
        foreach (var t in trades)
        {
            equity += t.Profit;
            peak = Math.Max(peak, equity);
            if (peak > 0) maxDd = Math.Max(maxDd, (peak - equity) / peak * 100);
            curve.Add(new(t.Time.ToString("o"), Math.Round(equity, 2)));
        }
        var profits = trades.Select(t => t.Profit).ToArray();
        double grossWin = profits.Where(p => p > 0).Sum(), grossLoss = -profits.Where(p => p < 0).Sum();
        r.TotalProfit = Math.Round(profits.Sum(), 2);
        r.TotalPips = Math.Round(trades.Sum(t => t.Pips), 1);
        r.TotalTrades = trades.Count;
        r.WinTrades = profits.Count(p => p > 0);
        r.LossTrades = profits.Count(p => p < 0);
        r.WinRate = trades.Count > 0 ? Math.Round(r.WinTrades / trades.Count * 100, 2) : 0;
        r.MaxDrawdown = Math.Round(maxDd, 2);
        r.SharpeRatio = Math.Round(Sharpe(profits), 2);
        // Nothing lost: the factor is capped at 100 rather than infinite (JSON has no infinity).
        r.ProfitFactor = Math.Round(grossLoss > 0 ? grossWin / grossLoss : grossWin > 0 ? 100 : 0, 2);
        r.AvgTradeProfit = profits.Length > 0 ? Math.Round(profits.Average(), 2) : 0;
        r.LargestWin = profits.Length > 0 ? Math.Round(Math.Max(0, profits.Max()), 2) : 0;
        r.LargestLoss = profits.Length > 0 ? Math.Round(Math.Min(0, profits.Min()), 2) : 0;
        r.BySymbol = trades.GroupBy(t => t.Symbol)
            .Select(g => new SymbolPnl(g.Key, g.Count(), Math.Round(g.Sum(t => t.Profit), 2),
                Math.Round(100.0 * g.Count(t => t.Profit > 0) / g.Count(), 2)))
            .ToArray();
        double cumulative = 0;
        r.DailyPnl = trades.GroupBy(t => t.Time.Date)
            .Select(g => new DailyPnl(g.Key.ToString("yyyy-MM-dd"), Math.Round(g.Sum(t => t.Profit), 2), g.Count(),
                Math.Round(cumulative += g.Sum(t => t.Profit), 2)))
            .ToArray();
        r.EquityCurve = curve.ToArray();
        return r;
    }

    /// <summary>Mean of the trade results over their standard deviation.</summary>
    public static double Sharpe(double[] results)
    {
        if (results.Length < 2) return 0;
        var mean = results.Average();
        var sd = Math.Sqrt(results.Sum(p => (p - mean) * (p - mean)) / (results.Length - 1));
        return sd > 0 ? mean / sd : 0;
    }
}

public class BacktestRequest
{
    public string Symbol { get; set; } = "";
    public string TimeFrame { get; set; } = "H1";
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string Strategy { get; set; } = "";
    public Dictionary<string, string> Params { get; set; } = new();
    public double InitialBalance { get; set; } = 10000;
    public double LotSize { get; set; } = 0.1;
}

public record BacktestTrade(string Side, DateTime EntryTime, double EntryPrice, DateTime ExitTime, double ExitPrice, double Profit);

public class BacktestResult : Report
{
    public string Symbol { get; set; } = "";
    public string TimeFrame { get; set; } = "";
    public double InitialBalance { get; set; }
    public double FinalBalance { get; set; }
    public BacktestTrade[] Trades { get; set; } = [];

    /// <summary>
    /// Runs one position at a time over the bars: a signal of +1 wants a long, -1 a short, 0 keeps
    /// what is open. An opposite signal closes the open position and opens the other side; the
    /// last one closes at the last bar.
    /// </summary>
    public static BacktestResult Run(BacktestRequest req, SymbolInfo sym, IReadOnlyList<Bar> bars)
    {
        var signal = Strategy(req.Strategy, req.Params, bars.Select(b => b.Close).ToArray())
            ?? throw new ArgumentException($"Unknown strategy '{req.Strategy}'");
        var trades = new List<BacktestTrade>();
        int side = 0, entry = 0;
        void Close(int i)
        {
            var diff = (bars[i].Close - bars[entry].Close) * side;
            trades.Add(new(side > 0 ? "Buy" : "Sell", bars[entry].Time, bars[entry].Close, bars[i].Time, bars[i].Close,
                Math.Round(sym.ToUsd(diff * req.LotSize * sym.ContractSize, bars[i].Close), 2)));
        }
        for (int i = 0; i < bars.Count; i++)
        {
            var s = signal(i);
            if (s == 0 || s == side) continue;
            if (side != 0) Close(i);
            side = s;
            entry = i;
        }
        if (side != 0 && entry < bars.Count - 1) Close(bars.Count - 1);

        var r = Compute<BacktestResult>(trades.Select(t => new ClosedTrade(t.ExitTime, sym.Name, t.Profit,
            Math.Round((t.ExitPrice - t.EntryPrice) * (t.Side == "Buy" ? 1 : -1) / sym.Point, 1))), req.InitialBalance);
        r.Symbol = sym.Name;
        r.TimeFrame = req.TimeFrame;
        r.InitialBalance = req.InitialBalance;
        r.FinalBalance = Math.Round(req.InitialBalance + r.TotalProfit, 2);
        r.Trades = trades.ToArray();
        return r;
    }

    private static Func<int, int>? Strategy(string name, Dictionary<string, string> p, double[] c)
    {
        int Int(string key, int def) => p.TryGetValue(key, out var v) && int.TryParse(v, out var n) && n > 0 ? n : def;
        double Sma(int i, int n) => i + 1 < n ? double.NaN : c.Skip(i + 1 - n).Take(n).Average();
        switch (name)
        {
            case "sma_cross":
            {
                int fast = Int("fast", 10), slow = Int("slow", 30);
                return i =>
                {
                    if (i < 1 || i < slow) return 0;
                    double now = Sma(i, fast) - Sma(i, slow), before = Sma(i - 1, fast) - Sma(i - 1, slow);
                    return before <= 0 && now > 0 ? 1 : before >= 0 && now < 0 ? -1 : 0;
                };
            }
            case "rsi_reversal":
            {
                int period = Int("period", 14), oversold = Int("oversold", 30), overbought = Int("overbought", 70);
                return i =>
                {
                    if (i < period) return 0;
                    double gain = 0, loss = 0;
                    for (int k = i - period + 1; k <= i; k++)
                    {
                        var d = c[k] - c[k - 1];
                        if (d > 0) gain += d; else loss -= d;
                    }
                    var rsi = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
                    return rsi < oversold ? 1 : rsi > overbought ? -1 : 0;
                };
            }
            case "bb_bounce":
            {
                int period = Int("period", 20);
                var k = p.TryGetValue("stdDev", out var v) && double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var sd) && sd > 0 ? sd : 2;
                return i =>
                {
                    if (i + 1 < period) return 0;
                    var mean = Sma(i, period);
                    var dev = Math.Sqrt(c.Skip(i + 1 - period).Take(period).Sum(x => (x - mean) * (x - mean)) / period);
                    return c[i] <= mean - k * dev ? 1 : c[i] >= mean + k * dev ? -1 : 0;
                };
            }
            default:
                return null;
        }
    }
}
