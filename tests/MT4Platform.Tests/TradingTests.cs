/*
 * End-to-end tests that drive the mobile app's quote, chart, order-entry, position, modify and
 * account screens through a shared AppFixture, which exposes the dashboard view model, an API
 * client, a backend server and UI-thread helpers. Each test first awaits app.ReadyAsync and moves
 * to a tab, then acts on view models inside app.Ui. It polls with app.Until, because quotes,
 * orders and notifications arrive asynchronously. All tests share one dashboard and one server
 * state, so they compare against snapshots such as known tickets and notification counts rather
 * than absolute totals.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;
using MT4Platform.Mobile.Views;
using Plugin.LocalNotification;
using Xunit;

namespace MT4Platform.Tests;

/// <summary>
/// xUnit shares one fixture instance across the "app" collection and does not run the collection's
/// tests in parallel, which the shared dashboard and server state rely on.
/// </summary>
[Collection("app")]
public class TradingTests(AppFixture app)
{
    private DashboardViewModel Vm => app.Dashboard;

    /// <summary>
    /// Counts are read on the UI thread, and callers compare a before and after value because
    /// earlier tests leave their notifications behind.
    /// </summary>
    private int Notified(string text) => app.Ui(() => LocalNotificationCenter.Current.Shown.Count(n => n.Title.Contains(text)));

    private async Task<Order> OpenAsync(string symbol, int type, double lots)
    {
        // The order goes straight to the API, bypassing the order screen, so the test depends only
        // on the live push reaching the dashboard.
        var placed = await app.Api.PlaceOrderAsync(new PlaceOrderRequest { Symbol = symbol, Type = type, Lots = lots });
        await app.Until(() => Vm.OpenOrders.Any(o => o.Ticket == placed.Ticket));
        // The dashboard's own instance is returned, not the API reply, so later checks see values
        // that live updates change.
        return app.Ui(() => Vm.OpenOrders.First(o => o.Ticket == placed.Ticket));
    }

    /// <summary>
    /// Runs the chart page's script on a stand-in chart library that draws as the real one does;
    /// gives what is drawn at load and after a tick at the last bar's close.
    /// </summary>
    private static (string Loaded, string Ticked) DrawAndTick(string html)
    {
        var js = new Jint.Engine();
        // The update stub keeps the real library's rule: an older time throws, an equal time
        // replaces the last bar, and a newer time appends one.
        js.Execute("""
            var drawn = [], element = { classList: { add() {} } };
            var document = { getElementById: () => element }, window = { addEventListener() {} };
            function setTimeout() {}
            var series = {
              setData(data) { drawn = data.slice(); },
              update(bar) {
                const last = drawn.length - 1;
                if (bar.time < drawn[last].time) throw new Error('Cannot update oldest data');
                if (bar.time === drawn[last].time) drawn[last] = bar; else drawn.push(bar);
              }
            };
            var LightweightCharts = { CrosshairMode: {}, createChart: () => ({
              addCandlestickSeries: () => series, timeScale: () => ({ fitContent() {} }), applyOptions() {} }) };
            """);
        // Singleline lets the greedy match span newlines, from the first script tag to the last
        // closing tag.
        js.Execute(Regex.Match(html, "<script>(.*)</script>", RegexOptions.Singleline).Groups[1].Value);
        var loaded = js.Evaluate("JSON.stringify(drawn)").ToString();
        // The pattern depends on the page writing bars exactly as
        // {time:N,open:..,high:..,low:..,close:..}; group 1 is the time and group 2 the close.
        var last = Regex.Matches(html, @"\{time:(\d+),open:[^,]+,high:[^,]+,low:[^,]+,close:([^}]+)\}").Last();
        // The tick repeats the last bar's own close at its own time, so a correct page redraws
        // nothing.
        js.Execute($"window.pushTick({last.Groups[2].Value}, {last.Groups[1].Value}, 60)");
        return (loaded, js.Evaluate("JSON.stringify(drawn)").ToString());
    }

    [Fact] // job 7
    public async Task MarketWatch_ListsAllSymbols_TicksLive_FiltersAndOpensTheChart()
    {
        await app.ReadyAsync();
        var page = await app.TabAsync("Quotes");
        Assert.Same(Vm, page.BindingContext);
        Assert.Equal(9, app.Ui(() => Vm.FilteredQuotes.Count));
        var eur = app.Ui(() => Vm.FilteredQuotes.First(q => q.Symbol == "EURUSD"));
        var bid = eur.Bid;
        // A changed bid proves that ticks reach the quote objects after load.
        await app.Until(() => eur.Bid != bid);

        app.Ui(() => Vm.SearchText = "gold");
        // "gold" must leave only XAUUSD, so the filter has to match more than the symbol text.
        await app.Until(() => Vm.FilteredQuotes.Count == 1 && Vm.FilteredQuotes[0].Symbol == "XAUUSD");
        app.Ui(() => Vm.SearchText = "");
        await app.Until(() => Vm.FilteredQuotes.Count == 9);

        await app.Ui(() => Vm.OpenChartCommand.ExecuteAsync("EURUSD"));
        var chart = await app.PageAsync<ChartPage>();
        Assert.Equal("EURUSD", ((ChartViewModel)chart.BindingContext).Symbol);
    }

    [Fact] // job 8
    public async Task Chart_LoadsBars_SwitchesTimeframeSymbolAndType_TicksAndOpensTheOrderScreen()
    {
        await app.ReadyAsync();
        var page = await app.TabAsync("Chart");
        var vm = (ChartViewModel)page.BindingContext;
        var web = app.Ui(() => page.GetVisualTreeDescendants().OfType<WebView>().Single());
        // Until the source is an HtmlWebViewSource, the empty string keeps the Contains checks
        // false rather than null.
        string Html() => (web.Source as HtmlWebViewSource)?.Html ?? "";
        await app.Until(() => Html().Contains("const bars = [{time:"));

        // One switch at a time: each starts a reload, and reloads are not ordered.
        app.Ui(() => vm.SelectedSymbol = "XAUUSD");
        await app.Until(() => Html().Contains("open:23"));
        // The snapshot lets the timeframe reload be told apart from the page the symbol switch
        // left behind.
        var h1 = app.Ui(Html);
        app.Ui(() => vm.SetTfCommand.Execute("M5"));
        // The title changes as soon as the command runs, before the reload finishes.
        Assert.Equal("XAUUSD M5", vm.Title);
        await app.Until(() => Html() != h1 && Html().Contains("open:23"));
        await app.Until(() => vm.BidStr != "—" && vm.AskStr != "—");

        try
        {
            // The chart type is kept for later charts, so the finally block restores "candle" for
            // the tests that follow.
            app.Ui(() => vm.SetChartCommand.Execute("line"));
            await app.Until(() => Html().Contains("const chartType = \"line\""));
            Assert.True(vm.IsLine);
            // A later chart, as after a restart, starts with the kept type.
            Assert.Equal("line", app.Get<ChartViewModel>().ChartType);

            // A tick that changes no bar leaves the transformed candles as drawn.
            app.Ui(() => vm.SetChartCommand.Execute("renko"));
            await app.Until(() => Html().Contains("const chartType = \"renko\""));
            var (loaded, ticked) = DrawAndTick(app.Ui(Html));
            Assert.NotEqual("[]", loaded);
            // A non-empty first draw that is equal after the tick shows the tick updated the
            // transformed data in place.
            Assert.Equal(loaded, ticked);
        }
        finally { app.Ui(() => vm.SetChartCommand.Execute("candle")); }

        await app.Ui(() => vm.NewOrderCommand.ExecuteAsync("sell"));
        var order = (OrderEntryViewModel)(await app.PageAsync<OrderEntryPage>()).BindingContext;
        // The order screen takes its symbol from the chart, so the earlier XAUUSD switch carries
        // over.
        Assert.Equal(("XAUUSD", "Sell"), (order.Symbol, order.OrderType));
    }

    [Fact] // job 9
    public async Task NewOrder_PlacesMarketAndPendingBracketOrders_AndRefusesBadInput()
    {
        await app.ReadyAsync();
        await app.TabAsync("Trades");
        var opened = Notified("opened");
        var known = app.Ui(() => Vm.OpenOrders.Select(o => o.Ticket).ToHashSet());

        await app.Ui(() => Vm.NewOrderCommand.ExecuteAsync(null));
        var vm = (OrderEntryViewModel)(await app.PageAsync<OrderEntryPage>()).BindingContext;
        // Waiting for a quoted ask ensures the buy has a price to use.
        await app.Until(() => vm.AskStr != "—");
        vm.Lots = "0";
        await app.Ui(() => vm.BuyCommand.ExecuteAsync(null));
        // Zero lots is refused with a message, and no order is sent.
        Assert.Equal("Invalid volume", vm.ErrorMessage);
        vm.Lots = "0.2";
        vm.TakeProfit = "2.5";
        await app.Ui(() => vm.BuyCommand.ExecuteAsync(null));
        // A placed buy returns to the Trades tab; its ticket is the first one missing from the
        // snapshot.
        await app.Until(() => Shell.Current.CurrentPage is TradesTab && Vm.OpenOrders.Any(o => !known.Contains(o.Ticket)));
        var market = app.Ui(() => Vm.OpenOrders.First(o => !known.Contains(o.Ticket)));
        Assert.Equal(("EURUSD", "Buy", 0.2, 2.5), (market.Symbol, market.Type, market.Lots, market.TakeProfit));
        await app.Until(() => Notified("opened") > opened);

        await app.Ui(() => Vm.NewOrderCommand.ExecuteAsync(null));
        vm = (OrderEntryViewModel)(await app.PageAsync<OrderEntryPage>()).BindingContext;
        vm.OrderType = "Buy Limit";
        vm.PendingPrice = "1.2";
        vm.StopLoss = "1.25";
        vm.TakeProfit = "1.1";
        vm.UseBracket = true;
        vm.TimeInForce = "Gtd";
        vm.Expiry = new DateTime(2030, 1, 2);
        // The sell command turns the chosen "Buy Limit" into a "Sell Limit" at the pending price,
        // with the stop loss above and the take profit below it.
        await app.Ui(() => vm.SellCommand.ExecuteAsync(null));
        await app.Until(() => Vm.OpenOrders.Any(o => o.Type == "Sell Limit" && o.OpenPrice == 1.2));
        var pending = app.Ui(() => Vm.OpenOrders.Last(o => o.Type == "Sell Limit"));
        Assert.Equal((1.25, 1.1), (pending.StopLoss, pending.TakeProfit));
        // Time-in-force and expiry are checked in the backend's own state, not on the client
        // order.
        var onServer = app.Server.Services.GetRequiredService<Backend.State>().OpenOrders.First(o => o.Ticket == pending.Ticket);
        Assert.Equal(("Gtd", new DateTime(2030, 1, 2)), (onServer.TimeInForce, onServer.Expiration));
    }

    [Fact] // job 10
    public async Task Positions_UpdateLive_AndCloseFullyOrPartlyThroughThePopup()
    {
        await app.ReadyAsync();
        await app.TabAsync("Trades");
        var order = await OpenAsync("GBPUSD", 1, 0.4);
        await app.Until(() => Vm.OpenOrders.First(o => o.Ticket == order.Ticket).Profit != order.Profit);
        // The total must equal the sum of profit, swap and commission over all open orders, to six
        // decimals.
        Assert.Equal(app.Ui(() => Vm.OpenOrders.Sum(o => o.Profit + o.Swap + o.Commission)), Vm.TotalPnl, 6);

        var closed = Notified("closed");
        void Partial(Popup p)
        {
            p.FindByName<Entry>("LotsEntry").Text = "0.1";
            p.FindByName<Button>("ConfirmButton").SendClicked();
        }
        // Popup.Opened is a static event, so the handler is detached in finally to keep later
        // popups from being answered automatically.
        Popup.Opened += Partial;
        try { await app.Ui(() => Vm.CloseOrderCommand.ExecuteAsync(order)); }
        finally { Popup.Opened -= Partial; }
        // Closing 0.1 of the 0.4 lots must leave 0.3 open.
        await app.Until(() => Vm.OpenOrders.First(o => o.Ticket == order.Ticket).Lots == 0.3);
        await app.Until(() => Notified("closed") > closed);

        void All(Popup p)
        {
            p.FindByName<Button>("QuickAll").SendClicked();
            p.FindByName<Button>("ConfirmButton").SendClicked();
        }
        Popup.Opened += All;
        // The current list instance is passed, because the earlier reference holds lots from
        // before the partial close.
        try { await app.Ui(() => Vm.CloseOrderCommand.ExecuteAsync(app.Ui(() => Vm.OpenOrders.First(o => o.Ticket == order.Ticket)))); }
        finally { Popup.Opened -= All; }
        await app.Until(() => Vm.OpenOrders.All(o => o.Ticket != order.Ticket));

        // A refused close shows the server's message.
        await app.Get<SignalRService>().CloseOrderAsync(order.Ticket, 1);
        await app.Until(() => Vm.StatusText == $"Unknown ticket #{order.Ticket}");
    }

    [Fact] // job 11
    public async Task ModifyOrder_SavesQuickPointAndTypedLevelsOnTheServer()
    {
        await app.ReadyAsync();
        await app.TabAsync("Trades");
        var order = await OpenAsync("EURUSD", 0, 0.1);
        await app.Ui(() => Vm.ModifyOrderCommand.ExecuteAsync(order));
        var vm = (ModifyOrderViewModel)(await app.PageAsync<ModifyOrderPage>()).BindingContext;
        await app.Until(() => vm.Ticket == order.Ticket && vm.CurrentPriceStr != "—");

        app.Ui(() => vm.SetSlPtsCommand.Execute("-50"));
        vm.TakeProfit = "1.5";
        Assert.Equal("-50 pts", vm.SlPtsStr);
        await app.Ui(() => vm.SaveCommand.ExecuteAsync(null));
        // SL points step by 0.00001 here: -50 points from an open of 1.10000 gives 1.09950,
        // rounded to five decimals.
        var sl = Math.Round(order.OpenPrice - 0.0005, 5);
        await app.Until(() => Shell.Current.CurrentPage is TradesTab
            && Vm.OpenOrders.First(o => o.Ticket == order.Ticket) is { TakeProfit: 1.5 } o && Math.Abs(o.StopLoss - sl) < 1e-9);
    }

    [Fact] // job 12
    public async Task Account_ShowsDetailsAndConnection_AndLogoutReturnsToLogin()
    {
        await app.ReadyAsync();
        var page = await app.TabAsync("Account");
        // All values are read in one UI call so labels and view-model strings come from the same
        // moment.
        var (texts, account, pnl, status) = app.Ui(() => (page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList(), Vm.Account, Vm.TotalPnlStr, Vm.StatusText));
        Assert.Contains("Demo Trader", texts);
        Assert.Contains("Account #2", texts);
        Assert.Contains("1:100", texts);
        Assert.Contains(account.BalanceStr, texts);
        Assert.Contains(account.EquityStr, texts);
        Assert.Contains(account.FreeMarginStr, texts);
        Assert.Contains(pnl, texts);
        Assert.Contains(status, texts);
        Assert.True(Vm.IsConnected);
        try
        {
            await app.Ui(() => Vm.LogoutCommand.ExecuteAsync(null));
            await app.Until(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//login"));
            // Logout must drop the API token as well as navigate to the login route.
            Assert.False(app.Api.HasToken);
        }
        finally { await app.ReadyAsync(); }
    }
}
