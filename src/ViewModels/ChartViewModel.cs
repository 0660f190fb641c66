/*
 * Drives a chart screen: it keeps the chosen symbol, timeframe and chart type, builds a
 * self-contained HTML page that draws fetched bars with LightweightCharts, and feeds live quotes
 * into the bid/ask text and into the page. The view supplies two callbacks. The property-change
 * hooks at the bottom fire the reload callback whenever symbol, timeframe or chart type changes,
 * and OnQuote fires the tick callback for each quote of the current symbol. BuildChartHtmlAsync is
 * the pull side: it fetches raw bars, converts them to Unix-second objects, then embeds them in
 * the page. Until the callbacks are set, changes and quotes only update the bound properties.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

/// <summary>
/// ViewModel for the Chart screen.
///
/// Layout: Symbol row → Timeframe row →
///         Chart WebView (HTML wrapping LightweightCharts) →
///         Bottom bar (bid | ask).
///
/// The chart HTML is loaded once (or when symbol/tf changes) via the
/// WebView binding in the code-behind, which calls SetReloadAction.
/// Live ticks are pushed through the action registered with SetTickAction.
/// </summary>
public partial class ChartViewModel : ObservableObject
{
    /// <summary>
    /// Source of the symbol list and of the raw bar JSON.
    /// </summary>
    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    /// <summary>
    /// Set by SetReloadAction and null until then, so a reload requested earlier does nothing.
    /// </summary>
    private Action? _reloadChart;
    /// <summary>
    /// Receives bid, ask, quote time and digit count for each quote of the current symbol; null
    /// until SetTickAction is called.
    /// </summary>
    private Action<double, double, DateTime, int>? _pushTick;

    /// <summary>
    /// Buttons pass one of these to SetTf; the chosen string is sent as-is in the bars request.
    /// </summary>
    public string[] Timeframes { get; } = { "M1", "M5", "M15", "M30", "H1", "H4", "D1", "W1", "MN1" };
    /// <summary>
    /// Filled once by LoadSymbolsAsync, with the symbol current at that moment placed first.
    /// </summary>
    public ObservableCollection<string> Symbols { get; } = new();

    // ── Observable properties ────────────────────────────────────────
    [ObservableProperty] private string _symbol = "BTCUSD";
    /// <summary>
    /// Starting symbol and timeframe; changing either runs OnSymbolChanged or OnTimeframeChanged
    /// below.
    /// </summary>
    [ObservableProperty] private string _timeframe = "H1";
    // Persisted chart type. Default "candle".
    [ObservableProperty] private string _chartType = Preferences.Default.Get("chart_type", "candle");
    /// <summary>
    /// A dash shows until the first quote for the current symbol arrives; OnQuote then formats with
    /// that quote's own digit count.
    /// </summary>
    [ObservableProperty] private string _bidStr = "—";
    [ObservableProperty] private string _askStr = "—";

    /// <summary>
    /// Not observable itself; the Symbol and Timeframe hooks raise its change notification.
    /// </summary>
    public string Title => $"{Symbol} {Timeframe}";
    public string SelectedSymbol
    {
        get => Symbol; // switcher stays bound to Symbol
        // Blank or whitespace picks are ignored, so the current symbol and chart stay as they are.
        set { if (!string.IsNullOrWhiteSpace(value)) Symbol = value; }
    }

    /// <summary>
    /// Flags for highlighting the selected chart-type button; OnChartTypeChanged notifies all six,
    /// since one change flips two of them.
    /// </summary>
    public bool IsCandle => ChartType == "candle";
    public bool IsBar => ChartType == "bar";
    public bool IsLine => ChartType == "line";
    public bool IsHeikin => ChartType == "heikinashi";
    public bool IsRenko => ChartType == "renko";
    public bool IsRange => ChartType == "range";

    // ── Constructor ──────────────────────────────────────────────────
    public ChartViewModel(ApiService api, SignalRService signalR)
    {
        _api = api;
        _signalR = signalR;
        // Every quote from the shared service goes through OnQuote, which filters by the current
        // symbol.
        _signalR.QuoteReceived += OnQuote;
    }

    /// <summary>Wire up the WebView reload callback from the code-behind.</summary>
    public void SetReloadAction(Action action) => _reloadChart = action;

    /// <summary>Wire up the WebView tick-push callback from the code-behind.</summary>
    public void SetTickAction(Action<double, double, DateTime, int> push) => _pushTick = push;

    // ── Commands ─────────────────────────────────────────────────────

    [RelayCommand]
    public void SetTf(string tf) => Timeframe = tf;

    /// <summary>
    /// Any string is accepted; the page draws anything other than line, bar, heikinashi, renko or
    /// range as plain candlesticks.
    /// </summary>
    [RelayCommand]
    public void SetChart(string type) => ChartType = type;

    [RelayCommand]
    private async Task NewOrder(string side)
    {
        // The symbol is URL-escaped so characters such as '/' or '&' cannot split the query;
        // EUR/USD becomes EUR%2FUSD.
        await Shell.Current.GoToAsync("orderentry"
            + $"?symbol={Uri.EscapeDataString(Symbol)}&side={side}");
    }

    // ── Data loading ─────────────────────────────────────────────────

    public async Task LoadSymbolsAsync()
    {
        // Runs only on the first call; later calls keep the existing list even if it holds just
        // the initial symbol because the request failed.
        if (Symbols.Count > 0) return;
        var current = Symbol;
        // Added before the request so the picker shows the current symbol even when the server
        // call throws.
        Symbols.Add(current);
        try
        {
            var all = await _api.GetSymbolsAsync();
            // Blank names and the already-added current symbol are dropped, duplicates removed and
            // the rest sorted, so the list reads current symbol first, then alphabetical.
            foreach (var n in all.Select(s => s.Name).Where(n => !string.IsNullOrWhiteSpace(n) && n != current).Distinct().OrderBy(n => n))
                Symbols.Add(n);
        }
        catch { }
    }

    // ── Live tick ────────────────────────────────────────────────────

    private void OnQuote(Quote q)
    {
        // Case-insensitive match, so a quote for btcusd still updates a BTCUSD chart.
        if (!string.Equals(q.Symbol, Symbol, StringComparison.OrdinalIgnoreCase)) return;
        // Digits sets the decimal count: a bid of 1.23456 with Digits 2 shows as 1.23.
        BidStr = q.Bid.ToString($"F{q.Digits}");
        AskStr = q.Ask.ToString($"F{q.Digits}");
        // Raw values are passed on; the page-side callback decides how to merge them into the last
        // bar.
        _pushTick?.Invoke(q.Bid, q.Ask, q.Time, q.Digits);
    }

    // ── Chart HTML ───────────────────────────────────────────────────

    /// <summary>
    /// Build the chart HTML from the current symbol + timeframe, fetching
    /// OHLC bars from the server and embedding them in the LightweightCharts
    /// initialization script.
    /// </summary>
    public async Task<string> BuildChartHtmlAsync()
    {
        // Requests the last 300 bars as raw JSON; symbol and timeframe are read at this moment, so
        // the page shows the values current when the build started.
        var raw = await _api.GetBarsRawAsync(Symbol, Timeframe, 300);
        var barsJson = TransformBars(raw);
        // ChartType is captured now; a later change fires a reload that builds a new page.
        return BuildHtml(barsJson, ChartType);
    }

    /// <summary>
    /// Convert the server's bar array ({time:ISO, open, high, low, close})
    /// into the UNIX-seconds form LightweightCharts expects:
    /// [{time:number,open:number,high:number,low:number,close:number}]
    /// If anything fails to parse, return an empty array (chart shows "No bars").
    /// </summary>
    private static string TransformBars(string raw)
    {
        try
        {
            // Invalid JSON, a root that is not an array, a missing field or an unparseable time
            // all fall to the catch and yield an empty array, which the page reports as no bars.
            using var doc = JsonDocument.Parse(raw);
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // The comma goes before every element except the first, so an empty input array
                // gives "[]".
                if (!first) sb.Append(',');
                first = false;
                var dt = el.GetProperty("time").GetDateTime();
                // The parsed time is treated as UTC: a bar one hour after the Unix epoch becomes
                // 3600.
                var unix = new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds();
                // Keys are unquoted, so the output is a JavaScript object literal for the page
                // script rather than strict JSON.
                sb.Append("{time:").Append(unix);
                // Invariant culture keeps '.' as the decimal separator; a comma-decimal culture
                // would turn 1.5 into 1,5 and break the array literal.
                sb.Append(",open:").Append(el.GetProperty("open").GetDouble().ToString(CultureInfo.InvariantCulture));
                sb.Append(",high:").Append(el.GetProperty("high").GetDouble().ToString(CultureInfo.InvariantCulture));
                sb.Append(",low:").Append(el.GetProperty("low").GetDouble().ToString(CultureInfo.InvariantCulture));
                sb.Append(",close:").Append(el.GetProperty("close").GetDouble().ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }
        catch { return "[]"; }
    }

    /// <summary>
    /// The $$$ raw string makes only triple braces interpolate, leaving CSS and JS braces literal;
    /// barsJson becomes the bars array literal and chartType sits inside quotes. Heikin-ashi, renko
    /// and range use the candlestick series with bars run through transformBars; renko and range
    /// size boxes by a 14-bar average true range, or 0.1% of the first close when that is zero
    /// (50000 gives 50). pushTick buckets ticks: with tfSeconds 3600, a tick at 7250 falls in 7200,
    /// opening a new bar at the previous close if later than the last bar, else updating it.
    /// </summary>
    private string BuildHtml(string barsJson, string chartType)
    {
        // Pinned to v4.2.3: addCandlestickSeries is a v4 API — v5 removed it,
        // and the unpkg default redirects to the latest v5, so an unpinned URL breaks the chart.
        return $$$"""
<!DOCTYPE html>
<html>
<head>
<meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no">
<style>
  * { margin: 0; padding: 0; box-sizing: border-box; }
  html, body { width: 100%; height: 100%; background: #0D1117; overflow: hidden; }
  #chart { position: absolute; inset: 0; }
  #status { position: absolute; left: 8px; right: 8px; top: 8px; z-index: 10;
            padding: 8px 10px; border-radius: 6px; font: 12px -apple-system,Helvetica,sans-serif;
            background: rgba(0,0,0,0.6); color: #94A3B8; pointer-events: none; transition: opacity .4s; }
  #status.ok { color: #22C55E; }
  #status.err { color: #EF4444; background: rgba(127,29,29,0.75); }
  #status.hide { opacity: 0; }
</style>
</head>
<body>
<div id="chart"></div>
<div id="status">Loading chart…</div>
<!-- Pin v4: v5 removed addCandlestickSeries and the unpkg default redirects to v5. -->
<script src="https://unpkg.com/lightweight-charts@4.2.3/dist/lightweight-charts.standalone.production.js"
        onerror="document.getElementById('status').className='err';document.getElementById('status').textContent='Failed to load chart library (offline?)'"></script>
<script>
(function () {
  const status = document.getElementById('status');
  function setStatus(msg, cls) { status.textContent = msg; status.className = cls || ''; }
  function err(msg) { setStatus(msg, 'err'); }

  window.onerror = function (m, src, line, col, e) {
    err('JS error: ' + (m || (e && e.message) || 'unknown'));
    return false;
  };

  if (typeof LightweightCharts === 'undefined') {
    err('LightweightCharts library not loaded');
    return;
  }

  // Advanced chart-type transforms — mirrors the web terminal.
  function heikinAshi(bars){var out=[],po=0,pc=0;for(var i=0;i<bars.length;i++){var b=bars[i];var c=(b.open+b.high+b.low+b.close)/4;var o=i===0?(b.open+b.close)/2:(po+pc)/2;out.push({time:b.time,open:o,high:Math.max(b.high,o,c),low:Math.min(b.low,o,c),close:c});po=o;pc=c;}return out;}
  function atrV(bars,p){if(bars.length<2)return 0;var s=0,n=0;for(var i=Math.max(1,bars.length-p);i<bars.length;i++){var tr=Math.max(bars[i].high-bars[i].low,Math.abs(bars[i].high-bars[i-1].close),Math.abs(bars[i].low-bars[i-1].close));s+=tr;n++;}return n?s/n:0;}
  function renko(bars,brick){if(brick<=0||!bars.length)return[];var out=[],last=0;function push(t,o,c){var time=Math.max(Math.floor(t),last+1);last=time;out.push({time:time,open:o,high:Math.max(o,c),low:Math.min(o,c),close:c});}var base=bars[0].close;for(var i=0;i<bars.length;i++){var b=bars[i];while(b.close-base>=brick){push(b.time,base,base+brick);base+=brick;}while(b.close-base<=-brick){push(b.time,base,base-brick);base-=brick;}}return out;}
  function rangeBars(bars,size){if(size<=0||!bars.length)return[];var out=[],last=0,open=bars[0].open,hi=bars[0].open,lo=bars[0].open;function emit(t,c){var time=Math.max(Math.floor(t),last+1);last=time;out.push({time:time,open:open,high:Math.max(hi,open,c),low:Math.min(lo,open,c),close:c});}for(var i=0;i<bars.length;i++){var b=bars[i];hi=Math.max(hi,b.high);lo=Math.min(lo,b.low);while(Math.abs(b.close-open)>=size){var c=open+Math.sign(b.close-open)*size;emit(b.time,c);open=c;hi=c;lo=c;}}var lb=bars[bars.length-1];if(lb.close!==open||!out.length)emit(lb.time,lb.close);return out;}
  function transformBars(bars,type){if(type==='heikinashi')return heikinAshi(bars);var a=atrV(bars,14);var sz=a>0?a:(bars[0]?bars[0].close*0.001:1);return type==='renko'?renko(bars,sz):rangeBars(bars,sz);}

  const bars = {{{barsJson}}};
  setStatus('Drawing ' + bars.length + ' bars…');

  let chart;
  try {
    chart = LightweightCharts.createChart(document.getElementById('chart'), {
      layout:    { background: { color: '#0D1117' }, textColor: '#94A3B8', fontSize: 11 },
      grid:      { vertLines: { color: '#1E3A5F' }, horzLines: { color: '#1E3A5F' } },
      crosshair: { mode: LightweightCharts.CrosshairMode.Normal },
      rightPriceScale: { borderColor: '#1E3A5F' },
      timeScale:       { borderColor: '#1E3A5F', timeVisible: true },
      width: window.innerWidth, height: window.innerHeight
    });
  } catch (e) { err('createChart: ' + e.message); return; }

  // Selected by the host via ChartViewModel.ChartType — one of candle / bar / line.
  const chartType = "{{{chartType}}}";
  let series;
  try {
    if (chartType === 'line') {
      series = (chart.addLineSeries || chart.addSeries).call(chart,
        chart.addLineSeries ? { color: '#3B82F6', lineWidth: 2 }
                             : LightweightCharts.LineSeries,
        chart.addLineSeries ? undefined : { color: '#3B82F6', lineWidth: 2 });
    } else if (chartType === 'bar') {
      series = (chart.addBarSeries || chart.addSeries).call(chart,
        chart.addBarSeries ? { upColor: '#22C55E', downColor: '#EF4444', thinBars: false }
                            : LightweightCharts.BarSeries,
        chart.addBarSeries ? undefined : { upColor: '#22C55E', downColor: '#EF4444', thinBars: false });
    } else {
      // candle (default) — v4 API first, then v5 fallback
      if (typeof chart.addCandlestickSeries === 'function') {
        series = chart.addCandlestickSeries({
          upColor: '#22C55E', downColor: '#EF4444',
          borderUpColor: '#22C55E', borderDownColor: '#EF4444',
          wickUpColor: '#22C55E', wickDownColor: '#EF4444'
        });
      } else if (typeof chart.addSeries === 'function' && LightweightCharts.CandlestickSeries) {
        series = chart.addSeries(LightweightCharts.CandlestickSeries, {
          upColor: '#22C55E', downColor: '#EF4444',
          borderUpColor: '#22C55E', borderDownColor: '#EF4444',
          wickUpColor: '#22C55E', wickDownColor: '#EF4444'
        });
      } else {
        throw new Error('No compatible candlestick API on ' + (LightweightCharts.version || 'unknown') + ' lightweight-charts');
      }
    }
  } catch (e) { err('addSeries: ' + e.message); return; }

  const adv = (chartType === 'heikinashi' || chartType === 'renko' || chartType === 'range');
  if (bars.length > 0) {
    try {
      const data = chartType === 'line'
        ? bars.map(b => ({ time: b.time, value: b.close }))
        : adv ? transformBars(bars, chartType) : bars;
      series.setData(data);
      chart.timeScale().fitContent();
    } catch (e) { err('setData: ' + e.message); return; }
    setStatus('Loaded ' + bars.length + ' bars', 'ok');
    setTimeout(() => status.classList.add('hide'), 1500);
  } else {
    err('No bars returned from server for this symbol / timeframe');
  }

  window.addEventListener('resize', () =>
    chart.applyOptions({ width: window.innerWidth, height: window.innerHeight }));

  // Exposed for the host (.NET) — pushTick(price, unixSeconds, tfSeconds).
  window.pushTick = function (price, t, tfSeconds) {
    if (!series || !bars.length) return;
    const last = bars[bars.length - 1];
    const bucket = Math.floor(t / tfSeconds) * tfSeconds;
    if (bucket > last.time) {
      bars.push({ time: bucket, open: last.close, high: price, low: price, close: price });
    } else {
      if (price > last.high) last.high = price;
      if (price < last.low)  last.low  = price;
      last.close = price;
    }
    const cur = bars[bars.length - 1];
    // Transformed types redraw from all bars: a tick can change or add several of their candles.
    if (adv) series.setData(transformBars(bars, chartType));
    else series.update(chartType === 'line' ? { time: cur.time, value: cur.close } : cur);
  };
})();
</script>
</body>
</html>
""";
    }

    // Chart-setting changes: rebuild the WebView when symbol / TF / type
    // change. Persist chart_type so it survives restarts (set_chart flows here).
    partial void OnSymbolChanged(string value)
    {
        // Raised even for a blank value so bound views stay in sync; the reload then runs only for
        // a usable symbol.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SelectedSymbol));
        if (string.IsNullOrWhiteSpace(value)) return;
        // The view rebuilds the WebView, which leads back to BuildChartHtmlAsync with the new
        // symbol.
        _reloadChart?.Invoke();
    }
    partial void OnTimeframeChanged(string value)
    {
        OnPropertyChanged(nameof(Title));
        // Unlike the symbol hook there is no blank check here: any value, including an empty one,
        // triggers a reload.
        _reloadChart?.Invoke();
    }
    partial void OnChartTypeChanged(string value)
    {
        // Saved under the key the ChartType field initializer reads, so the last choice is
        // restored when the view model is next created.
        Preferences.Default.Set("chart_type", value);
        OnPropertyChanged(nameof(IsCandle));
        OnPropertyChanged(nameof(IsBar));
        OnPropertyChanged(nameof(IsLine));
        OnPropertyChanged(nameof(IsHeikin));
        OnPropertyChanged(nameof(IsRenko));
        OnPropertyChanged(nameof(IsRange));
        // Runs after the flags are refreshed, so the buttons update even when no reload callback
        // is set yet.
        _reloadChart?.Invoke();
    }
}
