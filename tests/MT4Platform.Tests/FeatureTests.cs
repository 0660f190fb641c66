/*
 * End-to-end feature tests that drive the running app through its view models on the shared
 * fixture, with one server, one phone and one signed-in session for the whole "app" collection.
 * Most tests first call ReadyAsync to get back to the signed-in tabs with no page pushed, then tap
 * a tab and run commands on the main thread through app.Ui. Server replies arrive later, so
 * results are polled with app.Until instead of being read at once. Changes to shared state that
 * later tests rely on, such as account 2's password and the prompt answer, are put back before the
 * test ends.
 */
using Microsoft.Maui.Controls;
using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;
using MT4Platform.Mobile.Views;
using OtpNet;
using Xunit;

namespace MT4Platform.Tests;

[Collection("app")]
public class FeatureTests(AppFixture app)
{
    /// <summary>
    /// Resets the app to the tabs, taps the tab with this title and casts its page's BindingContext
    /// to T. A tab bound to another type throws InvalidCastException here instead of failing later.
    /// </summary>
    private async Task<T> TabVm<T>(string title)
    {
        await app.ReadyAsync();
        return (T)(await app.TabAsync(title)).BindingContext;
    }

    /// <summary>
    /// A fresh ApiService with no token, pointed at an address the tests treat as having no server.
    /// It lets an offline view model be built without touching the fixture's signed-in ApiService.
    /// </summary>
    private static ApiService Unreachable()
    {
        var api = new ApiService();
        api.SetServer("http://127.0.0.1:9");
        return api;
    }

    [Fact] // job 13
    public async Task News_ListsNewestFirst_AndRefreshReloads()
    {
        var vm = await TabVm<NewsViewModel>("News");
        // Waiting for exactly five items also confirms the first load has finished before the
        // order is checked.
        await app.Until(() => vm.Items.Count == 5);
        // OrderByDescending is a stable sort, so this equality holds only if the list already runs
        // newest first by PublishedAt.
        app.Ui(() => Assert.Equal(vm.Items.OrderByDescending(n => n.PublishedAt), vm.Items));
        app.Ui(() => vm.Items.Clear());
        // The list is cleared beforehand, so getting back to five items proves Refresh fetched
        // them again and did not keep the old ones.
        await app.Ui(() => vm.RefreshCommand.ExecuteAsync(null));
        await app.Until(() => vm.Items.Count == 5);
    }

    [Fact] // job 14
    public async Task Alerts_AddRefusesBadPrice_AddsAndDeletes()
    {
        var vm = await TabVm<AlertsViewModel>("Alerts");
        // "abc" does not parse as a price. The command sets ErrorMessage before it returns, so no
        // polling is needed.
        vm.NewPrice = "abc";
        await app.Ui(() => vm.AddCommand.ExecuteAsync(null));
        Assert.Equal("Invalid price", vm.ErrorMessage);

        // The lower-case symbol is expected to come back upper-cased as EURUSD.
        vm.NewSymbol = "eurusd";
        vm.NewDirection = "Below";
        vm.NewPrice = "1.05";
        await app.Ui(() => vm.AddCommand.ExecuteAsync(null));
        await app.Until(() => vm.Items.Any(a => a is { Symbol: "EURUSD", Direction: "Below", TriggerPrice: 1.05 }));
        // The new alert's Id is read on the main thread and then passed to Delete as the command
        // parameter.
        var id = app.Ui(() => vm.Items.First(a => a.TriggerPrice == 1.05)).Id;
        await app.Ui(() => vm.DeleteCommand.ExecuteAsync(id));
        await app.Until(() => vm.Items.All(a => a.Id != id));

        // A refresh that cannot reach the server says so.
        var offline = new AlertsViewModel(Unreachable());
        await app.Ui(() => offline.RefreshCommand.ExecuteAsync(null));
        Assert.True(offline.HasError);
    }

    [Fact] // job 15
    public async Task Funds_SubmitsARequest_AndRefusesABadAmount()
    {
        var vm = await TabVm<FundsViewModel>("Funds");
        await app.Until(() => vm.Items.Count > 0);
        // A negative amount is refused on the client with "Invalid amount".
        vm.NewAmount = "-5";
        await app.Ui(() => vm.SubmitCommand.ExecuteAsync(null));
        Assert.Equal("Invalid amount", vm.ErrorMessage);
        vm.NewType = "Withdrawal";
        vm.NewAmount = "250";
        await app.Ui(() => vm.SubmitCommand.ExecuteAsync(null));
        // A new withdrawal request is expected to come back as Pending with the exact amount
        // entered.
        await app.Until(() => vm.Items.Any(o => o is { Type: "Withdrawal", Amount: 250, Status: "Pending" }));

        // A refresh that cannot reach the server says so.
        var offline = new FundsViewModel(Unreachable());
        await app.Ui(() => offline.RefreshCommand.ExecuteAsync(null));
        Assert.True(offline.HasError);
    }

    [Fact] // job 16
    public async Task Analytics_ComputesKpisCurveAndSymbolsFromClosedTrades()
    {
        var vm = await TabVm<AnalyticsViewModel>("Stats");
        await app.Until(() => vm.HasReport);
        // Reads the "Trades" KPI as an int; int.Parse throws if the label is missing or the value
        // is not numeric.
        int Trades() => int.Parse(vm.Kpis.First(k => k.Label == "Trades").Value);
        var trades = app.Ui(Trades);
        // The equity curve has one more point than there are trades: one point per closed trade
        // plus the starting point.
        Assert.Equal(trades + 1, vm.EquityCurve.Values.Length);
        Assert.Equal(trades, app.Ui(() => vm.BySymbol.Sum(s => (int)s.Trades)));

        // Opens a 0.1-lot USDJPY order through the REST API and closes it over SignalR at its own
        // open price, which adds exactly one closed trade.
        var order = await app.Api.PlaceOrderAsync(new() { Symbol = "USDJPY", Type = 0, Lots = 0.1 });
        await app.Get<SignalRService>().CloseOrderAsync(order.Ticket, order.OpenPrice);
        // The close is confirmed once the dashboard's open-order list drops the ticket, and only
        // then is the report reloaded.
        await app.Until(() => app.Dashboard.OpenOrders.All(o => o.Ticket != order.Ticket));
        await app.Ui(() => vm.LoadCommand.ExecuteAsync(null));
        // Trades() runs on the main thread here because Until evaluates the condition through
        // Phone.Run.
        await app.Until(() => vm.HasReport && Trades() == trades + 1);
        app.Ui(() => Assert.Contains(vm.BySymbol, s => s.Symbol == "USDJPY"));
    }

    [Fact] // job 17
    public async Task Backtest_RunsEachStrategyOnTheSymbolsBars()
    {
        var vm = await TabVm<BacktestViewModel>("Test");
        // Nine symbols means the bar sources have loaded, so each run has data to test.
        await app.Until(() => vm.Symbols.Count == 9);
        foreach (var strategy in vm.Strategies)
        {
            vm.Strategy = strategy;
            // HasResult is reset first, so the Until below waits for this strategy's result and
            // not the previous one.
            app.Ui(() => vm.HasResult = false);
            await app.Ui(() => vm.RunCommand.ExecuteAsync(null));
            await app.Until(() => vm.HasResult);
            Assert.Equal("", vm.ErrorMessage);
            // Every run starts from a balance of 10,000.00; the arrow is followed by the ending
            // balance.
            Assert.StartsWith("10,000.00 → ", vm.ResultSummary);
            app.Ui(() => Assert.Equal(["Net Profit", "Win Rate", "Trades", "Max DD", "Sharpe", "Profit Factor"], vm.Kpis.Select(k => k.Label)));
            // Kpis[2] is "Trades" by the label order asserted just above; the curve again has
            // trades + 1 points.
            Assert.Equal(int.Parse(vm.Kpis[2].Value) + 1, vm.EquityCurve.Values.Length);
        }
    }

    [Fact] // job 18
    public async Task Discovery_ShowsStrengthMoversAndCalendar()
    {
        var vm = await TabVm<DiscoveryViewModel>("Discover");
        // A filled calendar is taken as the sign that the Discover data has loaded before the
        // other lists are checked.
        await app.Until(() => vm.Calendar.Count > 0);
        app.Ui(() =>
        {
            // Order() sorts the currencies, so the test checks which eight are present and ignores
            // the order they are shown in.
            Assert.Equal(["AUD", "CAD", "CHF", "EUR", "GBP", "JPY", "NZD", "USD"], vm.Strength.Select(s => s.Currency).Order());
            // Movers must already be sorted by absolute percent change, largest first, so a big
            // fall ranks above a small rise.
            Assert.Equal(vm.Movers.OrderByDescending(m => Math.Abs(m.ChangePct)), vm.Movers);
            Assert.Equal(9, vm.Movers.Count);
            Assert.Equal(vm.Calendar.OrderBy(e => e.Time), vm.Calendar);
        });
    }

    [Fact] // job 19
    public async Task Pamm_InvestsThroughThePrompt_RefusesBadAmounts_AndWithdraws()
    {
        var vm = await TabVm<PammViewModel>("PAMM");
        await app.Until(() => vm.Funds.Count == 2);
        var fund = vm.Funds[0];
        // The prompt answer is not a number, so Invest stops with "Invalid amount" before calling
        // the server.
        app.PromptAnswer = _ => "lots";
        await app.Ui(() => vm.InvestCommand.ExecuteAsync(fund));
        Assert.Equal("Invalid amount", vm.ErrorMessage);

        app.PromptAnswer = _ => "300";
        await app.Ui(() => vm.InvestCommand.ExecuteAsync(fund));
        await app.Until(() => vm.Positions.Any(p => p.IsActive && p.FundId == fund.Id && p.AllocatedCapital == 300));
        // The message formats the amount with N2 in the current culture, for example 300 becomes
        // 300.00 under an English culture.
        Assert.Equal($"Invested {300:N2} in {fund.Name}", vm.StatusMessage);

        var position = app.Ui(() => vm.Positions.First(p => p.IsActive && p.FundId == fund.Id));
        // Withdraw asks for confirmation through an alert; answering true lets it go ahead.
        app.AlertAnswer = _ => true;
        await app.Ui(() => vm.WithdrawCommand.ExecuteAsync(position));
        await app.Until(() => vm.Positions.Any(p => p.Id == position.Id && p.StatusStr == "Withdrawn"));
        // Puts the prompt back to cancelling, since the fixture's PromptAnswer is shared by every
        // test in the collection.
        app.PromptAnswer = _ => null;
    }

    [Fact] // job 20
    public async Task Signals_SubscribeAfterConfirm_CancelAndOpenTheTrackRecord()
    {
        var vm = await TabVm<SignalMarketViewModel>("Signals");
        await app.Until(() => vm.Listings.Count == 3);
        var listing = app.Ui(() => vm.Listings.First(l => l.DisplayName == "Crypto Swing"));

        // A declined confirmation must leave no active subscription; this is checked as soon as
        // the command returns, with no polling.
        app.AlertAnswer = _ => false;
        await app.Ui(() => vm.SubscribeCommand.ExecuteAsync(listing));
        app.Ui(() => Assert.DoesNotContain(vm.Subscriptions, s => s.IsActive && s.ProviderId == listing.Id));
        app.AlertAnswer = _ => true;
        await app.Ui(() => vm.SubscribeCommand.ExecuteAsync(listing));
        await app.Until(() => vm.Subscriptions.Any(s => s.IsActive && s.ProviderId == listing.Id));

        var sub = app.Ui(() => vm.Subscriptions.First(s => s.IsActive && s.ProviderId == listing.Id));
        // Cancelling keeps the subscription in the list with status "Cancelled" rather than
        // removing it.
        await app.Ui(() => vm.CancelCommand.ExecuteAsync(sub));
        await app.Until(() => vm.Subscriptions.Any(s => s.Id == sub.Id && s.Status == "Cancelled"));

        // ViewRecord pushes the track-record page; the next ReadyAsync pops it again.
        await app.Ui(() => vm.ViewRecordCommand.ExecuteAsync(listing));
        var record = (TrackRecordViewModel)(await app.PageAsync<TrackRecordPage>()).BindingContext;
        await app.Until(() => record.DisplayName == "Crypto Swing");
    }

    [Fact] // job 21
    public async Task TrackRecord_ShowsAVerifiedRecord_AndSaysWhenThereIsNone()
    {
        await app.ReadyAsync();
        // Opens the page by route with login=1002 as a query parameter, the same way the app
        // navigates to it.
        await app.Ui(() => Shell.Current.GoToAsync("trackrecord?login=1002"));
        var vm = (TrackRecordViewModel)(await app.PageAsync<TrackRecordPage>()).BindingContext;
        await app.Until(() => vm.HasRecord);
        Assert.Equal(("Golden Trend", "✓ Verified"), (vm.DisplayName, vm.VerifiedBadge));
        Assert.Equal(7, vm.Kpis.Count);
        // The first point of the equity curve is expected to be exactly 100.
        Assert.Equal(100, vm.EquityCurve.Values[0]);
        // The ledger hash is shown shortened, ending in an ellipsis.
        Assert.EndsWith("…", vm.LedgerHash);

        // The same view model is reloaded for a login with no record; the error replaces the
        // record and HasRecord goes false.
        await app.Ui(() => vm.LoadAsync(999));
        await app.Until(() => vm.ErrorMessage == "No verified track record for #999");
        Assert.False(vm.HasRecord);
    }

    [Fact] // job 22
    public async Task Settings_ChangeAndResetPassword_AndSetUp2faWithARealCode()
    {
        await app.ReadyAsync();
        await app.TabAsync("Account");
        // Settings opens from the dashboard's command while the Account tab is showing.
        await app.Ui(() => app.Dashboard.OpenSettingsCommand.ExecuteAsync(null));
        var vm = (SettingsViewModel)(await app.PageAsync<SettingsPage>()).BindingContext;
        Assert.Equal(app.Url, vm.ServerUrl);

        (vm.PwCurrent, vm.PwNew) = ("wrong", "newpass1");
        // A wrong current password gets the server's refusal as PwMessage, and the password stays
        // unchanged.
        await app.Ui(() => vm.ChangePasswordCommand.ExecuteAsync(null));
        Assert.Equal("Current password is incorrect", vm.PwMessage);
        (vm.PwCurrent, vm.PwNew) = ("demo123", "newpass1");
        await app.Ui(() => vm.ChangePasswordCommand.ExecuteAsync(null));
        Assert.Equal("✓ Password changed.", vm.PwMessage);

        vm.ResetCurrent = "newpass1";
        // Reset needs the current password, which is now newpass1; it returns a generated
        // password.
        await app.Ui(() => vm.ResetPasswordCommand.ExecuteAsync(null));
        Assert.True(vm.HasGeneratedPassword);
        // Signing in on a fresh ApiService proves the generated password works without replacing
        // the fixture's session.
        await new ApiService().LoginAsync(2, vm.GeneratedPassword, app.Url);
        // Sets the password back to demo123, which ReadyAsync uses every time it has to sign in
        // again.
        await app.Api.ChangePasswordAsync(vm.GeneratedPassword, "demo123");

        // 2FA on another account, so account 2 keeps signing in without a code.
        var api = new ApiService();
        // Account 1003 signs in on its own ApiService, so enabling 2FA leaves the shared session
        // untouched.
        await api.LoginAsync(1003, "provider3", app.Url);
        var twoFa = new SettingsViewModel(api);
        await app.Ui(() => twoFa.StartSetupCommand.ExecuteAsync(null));
        Assert.True(twoFa.ShowVerify);
        // The returned Secret is Base32; OtpNet turns it into the same TOTP generator the server
        // checks against.
        var totp = new Totp(Base32Encoding.ToBytes(twoFa.Secret));
        // A code for ten minutes ahead falls outside the accepted time window and must be refused.
        twoFa.VerifyCode = totp.ComputeTotp(DateTime.UtcNow.AddMinutes(10));
        await app.Ui(() => twoFa.VerifyCommand.ExecuteAsync(null));
        Assert.Equal("Invalid code. Try again.", twoFa.StatusMessage);
        // A code for the current time is accepted and enables 2FA.
        twoFa.VerifyCode = totp.ComputeTotp();
        await app.Ui(() => twoFa.VerifyCommand.ExecuteAsync(null));
        Assert.Equal("2FA: enabled ✓", twoFa.TotpStatus);
        // From now on a password-only sign-in as 1003 fails with an HttpRequestException whose
        // message mentions TOTP.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new ApiService().LoginAsync(1003, "provider3", app.Url));
        Assert.Contains("TOTP", refused.Message);
    }
}
