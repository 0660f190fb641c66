/*
 * Loads a trading analytics report for a date range and turns it into state a view can bind to.
 * LoadAsync asks ApiService for the report. On the main thread it then rebuilds the KPI list, the
 * per-symbol list sorted by profit and the equity-curve values, and raises EquityChanged so a
 * listener can redraw the curve. IsLoading, ErrorMessage and HasReport track the request. A null
 * report empties everything and clears HasReport, while a thrown exception stores its message
 * instead.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Drawables;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public class KpiItem : ObservableObject
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public Color ValueColor { get; set; } = Colors.White;
}

public partial class AnalyticsViewModel : ObservableObject
{
    private readonly ApiService _api;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasReport;
    /// <summary>
    /// The default range covers the 90 days up to the current UTC date, and both bounds are dates
    /// at midnight.
    /// </summary>
    [ObservableProperty] private DateTime _from = DateTime.UtcNow.Date.AddDays(-90);
    [ObservableProperty] private DateTime _to   = DateTime.UtcNow.Date;

    public ObservableCollection<KpiItem>    Kpis     { get; } = new();
    public ObservableCollection<SymbolPnl>  BySymbol { get; } = new();
    public EquityCurveDrawable              EquityCurve { get; } = new();

    public event Action? EquityChanged;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public AnalyticsViewModel(ApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// HasError is computed from ErrorMessage and has no notification of its own, so this hook
    /// raises it whenever the generated ErrorMessage setter changes the value.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading    = true;
        ErrorMessage = "";
        try
        {
            // The end bound is moved to the last second of the To day, so a To at midnight becomes
            // 23:59:59 that same day and that day's trades are included.
            var r = await _api.GetAnalyticsAsync(From, To.AddDays(1).AddSeconds(-1));
            // The bound collections and the drawable are changed only inside this main-thread
            // callback.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Kpis.Clear();
                BySymbol.Clear();
                if (r == null) { HasReport = false; EquityCurve.Values = Array.Empty<double>(); EquityChanged?.Invoke(); return; }

                Kpis.Add(new KpiItem { Label = "Total Profit", Value = r.TotalProfit.ToString("N2"), ValueColor = r.TotalProfit >= 0 ? Color.FromArgb("#22C55E") : Color.FromArgb("#EF4444") });
                Kpis.Add(new KpiItem { Label = "Win Rate",     Value = r.WinRate.ToString("N1") + "%" });
                Kpis.Add(new KpiItem { Label = "Trades",       Value = ((int)r.TotalTrades).ToString() });
                Kpis.Add(new KpiItem { Label = "Max DD",       Value = r.MaxDrawdown.ToString("N1") + "%", ValueColor = Color.FromArgb("#EF4444") });
                Kpis.Add(new KpiItem { Label = "Sharpe",       Value = r.SharpeRatio.ToString("N2") });
                Kpis.Add(new KpiItem { Label = "Profit Factor",Value = r.ProfitFactor.ToString("N2") });
                Kpis.Add(new KpiItem { Label = "Largest Win",  Value = r.LargestWin.ToString("N2"),  ValueColor = Color.FromArgb("#22C55E") });
                Kpis.Add(new KpiItem { Label = "Largest Loss", Value = r.LargestLoss.ToString("N2"), ValueColor = Color.FromArgb("#EF4444") });

                foreach (var s in r.BySymbol.OrderByDescending(x => x.TotalProfit))
                    BySymbol.Add(s);

                // Only the equity values are kept for drawing, and EquityChanged is raised after
                // Values is replaced so the view can redraw.
                EquityCurve.Values = r.EquityCurve.Select(p => p.Equity).ToArray();
                HasReport = true;
                EquityChanged?.Invoke();
            });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; HasReport = false; }
        finally { IsLoading = false; }
    }
}
