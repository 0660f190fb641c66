/*
 * Shows a chart for one symbol in a WebView, using HTML built by the view model. The constructor
 * gives the view model two callbacks: one reloads the HTML on the main thread, and one pushes each
 * tick into the page's script. A "symbol" navigation query sets the view model's symbol. Appearing
 * reloads the chart and starts loading symbols.
 */
using System.Text.Json;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

[QueryProperty(nameof(SymbolParam), "symbol")]
public partial class ChartPage : ContentPage
{
    private readonly ChartViewModel _vm;
    private string? _symbolParam;

    public ChartPage(ChartViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;

        // Register action để reload HTML chart khi SetChart/SetTf được gọi
        _vm.SetReloadAction(() => MainThread.BeginInvokeOnMainThread(ReloadAsync));

        // Tick handler — push giá real-time vào chart WebView
        _vm.SetTickAction(PushTickToWebView);
    }

    public string? SymbolParam
    {
        get => _symbolParam;
        set
        {
            _symbolParam = value;
            // A null or empty query value leaves the view model's current symbol unchanged.
            if (!string.IsNullOrEmpty(value))
                _vm.Symbol = value;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Yielding returns control before the chart is rebuilt, so the rest runs as a
        // continuation.
        await Task.Yield();
        ReloadAsync();
        _vm.LoadSymbolsAsync();   // async, không block
    }

    private async void ReloadAsync()
    {
        var html = await _vm.BuildChartHtmlAsync();
        ChartWebView.Source = new HtmlWebViewSource { Html = html };
    }

    private async void PushTickToWebView(double bid, double ask, DateTime time, int digits)
    {
        if (ChartWebView is null) return;

        // The time is read as UTC, so 1970-01-01 00:01 becomes 60.
        var unixSec = new DateTimeOffset(time, TimeSpan.Zero).ToUnixTimeSeconds();
        var tfSec   = TimeframeSeconds(_vm.Timeframe);

        // Gọi JS helper đã define trong chart HTML
        var js = $"if (window.pushTick) pushTick({bid.ToString(System.Globalization.CultureInfo.InvariantCulture)},{unixSec},{tfSec});";

        try { await ChartWebView.EvaluateJavaScriptAsync(js); }
        catch { /* WebView chart chưa load — bỏ qua */ }
    }

    /// <summary>
    /// Unknown timeframes fall back to 3600, the same as H1. MN1 is counted as 30 days, or 30 ×
    /// 86400 = 2592000.
    /// </summary>
    private static int TimeframeSeconds(string tf) => tf switch
    {
        "M1"  => 60,
        "M5"  => 300,
        "M15" => 900,
        "M30" => 1800,
        "H1"  => 3600,
        "H4"  => 14400,
        "D1"  => 86400,
        "W1"  => 604800,
        "MN1" => 2592000,
        _     => 3600
    };
}
