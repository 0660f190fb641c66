/*
 * Rule-level tests for token refresh and error messages, the close popup's lot rules, quote
 * formatting, chart data, translation fallback and order validation. The two token tests start
 * their own server with a one-second token lifetime, so an expiry can be reached with a short
 * delay, and stop it in finally. The others build controls and view models on the phone's main
 * thread through app.Ui, using the fixture's shared app.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile.Localization;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;
using MT4Platform.Mobile.Views;
using Xunit;

namespace MT4Platform.Tests;

[Collection("app")]
public class RuleTests(AppFixture app)
{
    [Fact] // job 23
    public async Task ExpiredAccessToken_IsRefreshedAndTheCallSucceeds()
    {
        // With a one-second lifetime, the 1.5 s delay below is enough to be sure the access token
        // has expired.
        var server = await AppFixture.StartServer(TimeSpan.FromSeconds(1));
        try
        {
            var api = new ApiService();
            await api.LoginAsync(2, "demo123", server.Urls.First());
            var (access, refresh) = (api.AccessToken, api.RefreshToken);
            await Task.Delay(1500);
            // Three items back means the expired call was refreshed and retried instead of
            // failing.
            Assert.Equal(3, (await api.GetNewsAsync(3)).Length);
            Assert.NotEqual(access, api.AccessToken);
            // Both tokens change, so a refresh hands out a new refresh token as well as a new
            // access token.
            Assert.NotEqual(refresh, api.RefreshToken);
            // The refreshed access token is also written to SecureStorage, replacing the value the
            // fixture saved at start.
            Assert.Equal(api.AccessToken, await SecureStorage.Default.GetAsync("access_token"));
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task ApiService_AFailedRefreshGivesThe401_AndErrorsCarryTheServersMessageOrTheFallback()
    {
        var server = await AppFixture.StartServer(TimeSpan.FromSeconds(1));
        try
        {
            var api = new ApiService();
            await api.LoginAsync(2, "demo123", server.Urls.First());
            // ThrowsAsync needs the exact type Exception; 0.005 lots is refused by the server, and
            // its text starts the message.
            var bad = await Assert.ThrowsAsync<Exception>(() => api.PlaceOrderAsync(new PlaceOrderRequest { Symbol = "EURUSD", Lots = 0.005 }));
            Assert.StartsWith("Invalid volume 0.005", bad.Message);

            // The refresh token is revoked, then the access token runs out.
            var revoked = new ApiService();
            await revoked.LoginAsync(2, "demo123", server.Urls.First());
            var http = new HttpClient { BaseAddress = new Uri(server.Urls.First()) };
            http.DefaultRequestHeaders.Authorization = new("Bearer", revoked.AccessToken);
            // Logging out directly over HttpClient revokes the refresh token on the server while
            // the revoked ApiService still holds it.
            await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, "/api/auth/logout", new { refreshToken = revoked.RefreshToken });
            await Task.Delay(1500);
            // Once the refresh fails, the news call gives back an empty array instead of throwing.
            Assert.Empty(await revoked.GetNewsAsync());
            // Here the failed refresh throws, and the message is the fixed fallback, not anything
            // from the server.
            var refused = await Assert.ThrowsAsync<Exception>(() => revoked.ChangePasswordAsync("demo123", "whatever1"));
            Assert.Equal("Could not change password", refused.Message);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public void ClosePopup_RoundsToTheLotStep_ClampsBetweenMinimumAndFullSize_AndHintsTheRemainder()
    {
        var result = app.Ui(() =>
        {
            // Judging by the results below, a 1-lot order with 0.1 as the minimum and 0.05 as the
            // lot step.
            var popup = new ClosePositionPopup(new Order { Ticket = 7, Symbol = "EURUSD", Type = "Buy", Lots = 1 }, 0.1, 0.05);
            var closed = new ContentPage().ShowPopupAsync(popup);
            var entry = popup.FindByName<Entry>("LotsEntry");
            var hint = popup.FindByName<Label>("HintLabel");
            var confirm = popup.FindByName<Button>("ConfirmButton");

            // 0.37 rounds to the step as 0.35, so 1 − 0.35 leaves 0.65 open, and the button reads
            // "Partial Close".
            entry.Text = "0.37";
            Assert.Equal(("Remaining 0.65 lots stays open", true, "Partial Close"), (hint.Text, hint.IsVisible, confirm.Text));
            // 5 is clamped to the full 1 lot, so the hint hides and the button reads "Close".
            entry.Text = "5";
            Assert.Equal((false, "Close"), (hint.IsVisible, confirm.Text));
            // A comma is read as the decimal point; 0.01 is raised to the 0.1 minimum, which
            // leaves 0.90 open.
            entry.Text = "0,01";
            Assert.Equal("Remaining 0.90 lots stays open", hint.Text);
            confirm.SendClicked();
            // The click has closed the popup with 0.1, so the task is expected to be complete
            // already and Result returns at once.
            return closed.Result;
        });
        Assert.Equal(0.1, result);
    }

    [Fact]
    public void QuoteItem_ShowsSpreadInPoints_AndColoursEachPriceByItsMove()
    {
        app.Ui(() =>
        {
            var q = new QuoteItem();
            // With 5 digits the spread is (1.10012 − 1.1) / 0.00001 = 12 points, shown as "12.0".
            q.ApplyTick(1.1, 1.10012, 5);
            Assert.Equal(("1.10000", "1.10012", "12.0"), (q.Bid, q.Ask, q.Spread));
            Assert.Equal((Colors.Salmon, Colors.LightGreen), (q.BidColor, q.AskColor));
            // Bid rose from 1.1 and turns LightGreen; ask fell from 1.10012 and turns Salmon.
            q.ApplyTick(1.10005, 1.10010, 5);
            Assert.Equal((Colors.LightGreen, Colors.Salmon), (q.BidColor, q.AskColor));
        });
    }

    [Fact]
    public async Task Chart_AnUnknownSymbolGivesNoBars()
    {
        var vm = app.Get<ChartViewModel>();
        // The view model comes from the container, so this Symbol stays set on it after the test.
        vm.Symbol = "NOPE";
        // A symbol the server does not know gives an empty bars array in the generated page, not
        // an error.
        Assert.Contains("const bars = [];", await vm.BuildChartHtmlAsync());
    }

    [Fact]
    public void Loc_FallsBackToEnglishThenToTheKey_AndUnknownCodesBecomeEnglish()
    {
        app.Ui(() =>
        {
            try
            {
                Loc.Instance.Language = "es";
                // "common.search" has a Spanish text, while "close.title" below does not and falls
                // back to English.
                Assert.Equal("Buscar", Loc.Instance["common.search"]);
                Assert.Equal("Close Position", Loc.Instance["close.title"]);
                // A key missing in every language comes back as the key itself.
                Assert.Equal("no.such.key", Loc.Instance["no.such.key"]);
                Loc.Instance.Language = "fr";
                // An unsupported code is stored as "en".
                Assert.Equal("en", Loc.Instance.Language);
            }
            finally { Loc.Instance.Language = "en"; }
        });
    }

    [Fact]
    public async Task OrderEntry_RefusedInputSendsNothing_AndTheSideButtonKeepsThePendingKind()
    {
        await app.ReadyAsync();
        var vm = app.Get<OrderEntryViewModel>();
        var count = app.Ui(() => app.Dashboard.OpenOrders.Count);
        // A stop order needs a pending price, and PendingPrice is still empty here.
        vm.OrderType = "Buy Stop";
        await app.Ui(() => vm.SellCommand.ExecuteAsync(null));
        Assert.Equal("Invalid price", vm.ErrorMessage);
        vm.PendingPrice = "1.3";
        // A stop loss that does not parse is refused, even with a valid price.
        vm.StopLoss = "x";
        await app.Ui(() => vm.SellCommand.ExecuteAsync(null));
        Assert.Equal("Invalid SL/TP", vm.ErrorMessage);
        // The open-order count is unchanged, so neither refused attempt reached the server.
        Assert.Equal(count, app.Ui(() => app.Dashboard.OpenOrders.Count));

        // An empty stop loss counts as no stop loss and is accepted.
        vm.StopLoss = "";
        await app.Ui(() => vm.SellCommand.ExecuteAsync(null));
        // The Sell button turns "Buy Stop" into "Sell Stop", keeping the pending kind and
        // switching only the side.
        Assert.Equal("Sell Stop", vm.OrderType);
        await app.Until(() => app.Dashboard.OpenOrders.Any(o => o is { Type: "Sell Stop", OpenPrice: 1.3 }));
    }

    [Fact]
    public async Task ModifyOrder_QuickPointsMirrorForASell_AndUnparsableLevelsAreRefused()
    {
        var vm = app.Get<ModifyOrderViewModel>();
        await app.Ui(() => vm.LoadAsync(new Order { Ticket = 1, Symbol = "EURUSD", Type = "Sell", OpenPrice = 1.1, Digits = 5 }));
        // For a Sell the points are mirrored: with 5 digits, −50 points puts SL at 1.1 + 0.00050 =
        // 1.10050 and +100 points puts TP at 1.1 − 0.00100 = 1.09900.
        app.Ui(() => vm.SetSlPtsCommand.Execute("-50"));
        app.Ui(() => vm.SetTpPtsCommand.Execute("100"));
        Assert.Equal(("1.10050", "1.09900"), (vm.StopLoss, vm.TakeProfit));
        Assert.Equal(("-50 pts", "+100 pts"), (vm.SlPtsStr, vm.TpPtsStr));

        vm.TakeProfit = "abc";
        // A take profit that does not parse stops Save with "Invalid SL/TP" before the order is
        // sent.
        await app.Ui(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.Equal("Invalid SL/TP", vm.ErrorMessage);
    }
}
