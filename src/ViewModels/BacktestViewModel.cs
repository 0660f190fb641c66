/*
 * Drives a backtest screen: the user picks a symbol, timeframe, date range, strategy and that
 * strategy's parameters, and RunAsync sends them to ApiService as a BacktestRequest. The returned
 * result becomes a balance summary, KPI tiles and an equity series, all applied on the main
 * thread. EquityChanged then tells the view to redraw the curve. LoadSymbolsAsync fills the symbol
 * list once. Changing Strategy raises notifications for IsSma, IsRsi and IsBb, so the view can
 * show only the matching parameter inputs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using MT4Platform.Mobile.Drawables;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class BacktestViewModel : ObservableObject
{
    private readonly ApiService _api;

    public string[] Timeframes { get; } = ["M1", "M5", "M15", "M30", "H1", "H4", "D1", "W1", "MN1"];
    /// <summary>
    /// These ids must match the cases in BuildParams and the Is* flags. Any other id is sent with
    /// an empty parameter dictionary.
    /// </summary>
    public string[] Strategies { get; } = ["sma_cross", "rsi_reversal", "bb_bounce"];
    public ObservableCollection<string> Symbols { get; } = new();

    [ObservableProperty] private string _symbol = "EURUSD";
    [ObservableProperty] private string _timeframe = "H1";
    /// <summary>
    /// Both dates start at midnight UTC. RunAsync stretches To to the end of its day.
    /// </summary>
    [ObservableProperty] private DateTime _from = DateTime.UtcNow.Date.AddDays(-30);
    [ObservableProperty] private DateTime _to = DateTime.UtcNow.Date;
    [ObservableProperty] private string _strategy = "sma_cross";
    [ObservableProperty] private double _initialBalance = 10000;
    [ObservableProperty] private double _lotSize = 0.1;

    [ObservableProperty] private int _smaFast = 10;
    [ObservableProperty] private int _smaSlow = 30;
    [ObservableProperty] private int _rsiPeriod = 14;
    [ObservableProperty] private int _rsiOversold = 30;
    [ObservableProperty] private int _rsiOverbought = 70;
    [ObservableProperty] private int _bbPeriod = 20;
    [ObservableProperty] private double _bbStdDev = 2.0;

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _resultSummary = "";

    /// <summary>
    /// These flags are computed, not stored. OnStrategyChanged raises their change notifications.
    /// </summary>
    public bool IsSma => Strategy == "sma_cross";
    public bool IsRsi => Strategy == "rsi_reversal";
    public bool IsBb => Strategy == "bb_bounce";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // Results
    public ObservableCollection<KpiItem> Kpis { get; } = new();
    public EquityCurveDrawable EquityCurve { get; } = new();
    /// <summary>
    /// Raised after EquityCurve.Values is replaced, including when it is cleared to an empty array
    /// because the API returned no result.
    /// </summary>
    public event Action? EquityChanged;

    public BacktestViewModel(ApiService api)
    {
        _api = api;
    }

    partial void OnStrategyChanged(string value)
    {
        OnPropertyChanged(nameof(IsSma));
        OnPropertyChanged(nameof(IsRsi));
        OnPropertyChanged(nameof(IsBb));
    }

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    [RelayCommand]
    public async Task LoadSymbolsAsync()
    {
        // The list loads only once. An empty or failed fetch leaves it empty, so the next call
        // tries again.
        if (Symbols.Count > 0) return;
        try
        {
            var syms = await _api.GetSymbolsAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var s in syms.OrderBy(x => x.Name)) Symbols.Add(s.Name);
                // If the current Symbol is not among the fetched names, the first name in
                // alphabetical order is selected.
                if (Symbols.Count > 0 && !Symbols.Contains(Symbol)) Symbol = Symbols[0];
            });
        }
        catch { }
    }

    /// <summary>
    /// Each strategy uses its own key names. Only stdDev is formatted with the invariant culture,
    /// so 2.5 is always sent as "2.5". The integer values use the current culture.
    /// </summary>
    private Dictionary<string, string> BuildParams() => Strategy switch
    {
        "sma_cross" => new Dictionary<string, string>
        {
            ["fast"] = SmaFast.ToString(),
            ["slow"] = SmaSlow.ToString(),
        },
        "rsi_reversal" => new Dictionary<string, string>
        {
            ["period"] = RsiPeriod.ToString(),
            ["oversold"] = RsiOversold.ToString(),
            ["overbought"] = RsiOverbought.ToString(),
        },
        "bb_bounce" => new Dictionary<string, string>
        {
            ["period"] = BbPeriod.ToString(),
            ["stdDev"] = BbStdDev.ToString(CultureInfo.InvariantCulture),
        },
        _ => new Dictionary<string, string>(),
    };

    [RelayCommand]
    public async Task RunAsync()
    {
        IsRunning = true;
        ErrorMessage = "";
        HasResult = false;
        try
        {
            var req = new BacktestRequest
            {
                Symbol = Symbol,
                TimeFrame = Timeframe,
                From = From.ToString("o"),
                To = To.AddDays(1).AddSeconds(-1).ToString("o"),
                Strategy = Strategy,
                Params = BuildParams(),
                InitialBalance = InitialBalance,
                LotSize = LotSize,
            };
            var r = await _api.RunBacktestAsync(req);
            // The update is queued to the main thread because the collections and properties are
            // bound to the UI. The finally block can therefore reset IsRunning before this block
            // runs.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Kpis.Clear();
                // A null result clears the KPIs and the curve but sets no error message.
                if (r == null)
                {
                    HasResult = false;
                    EquityCurve.Values = Array.Empty<double>();
                    EquityChanged?.Invoke();
                    return;
                }
                ResultSummary = $"{r.InitialBalance:N2} → {r.FinalBalance:N2}";
                Kpis.Add(new KpiItem { Label = "Net Profit", Value = r.TotalProfit.ToString("N2"), ValueColor = SignColor(r.TotalProfit) });
                Kpis.Add(new KpiItem { Label = "Win Rate", Value = r.WinRate.ToString("N1") + "%" });
                // TotalTrades is cast to int, which drops any fractional part.
                Kpis.Add(new KpiItem { Label = "Trades", Value = ((int)r.TotalTrades).ToString() });
                Kpis.Add(new KpiItem { Label = "Max DD", Value = r.MaxDrawdown.ToString("N1") + "%", ValueColor = Color.FromArgb("#EF4444") });
                Kpis.Add(new KpiItem { Label = "Sharpe", Value = r.SharpeRatio.ToString("N2") });
                Kpis.Add(new KpiItem { Label = "Profit Factor", Value = r.ProfitFactor.ToString("N2") });

                EquityCurve.Values = r.EquityCurve.Select(p => p.Equity).ToArray();
                HasResult = true;
                EquityChanged?.Invoke();
            });
        }
        catch (Exception ex)
        {
            // This handler only sees failures from building the request and from the API call.
            // Exceptions thrown inside the queued main-thread block are not caught here.
            ErrorMessage = ex.Message;
            HasResult = false;
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Zero counts as non-negative, so a break-even profit is shown green.
    /// </summary>
    internal static Color SignColor(double v) => v >= 0 ? Color.FromArgb("#22C55E") : Color.FromArgb("#EF4444");
}
