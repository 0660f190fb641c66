/*
 * Tests for the sign-in path: the state restored at start, language switching, broker discovery,
 * the broker-to-server-to-credentials steps, password and 2FA checks, and biometric sign-in with
 * the sign-out on resume. Each test gets its own LoginViewModel through NewLogin, with a fresh
 * ApiService, so a sign-in there does not replace the shared session. Anything shared that a test
 * changes is put back in finally: the language, the discovery host, the fingerprint answers and
 * the session.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile;
using MT4Platform.Mobile.Localization;
using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;
using MT4Platform.Mobile.Views;
using OtpNet;
using Plugin.Fingerprint;
using Xunit;

namespace MT4Platform.Tests;

[Collection("app")]
public class SignInTests(AppFixture app)
{
    /// <summary>
    /// The ApiService comes back through out, so a test can check its token; the BiometricService
    /// is the app's own, so saved credentials carry over between view models.
    /// </summary>
    private LoginViewModel NewLogin(out ApiService api) =>
        new(api = new ApiService(), app.Get<BiometricService>());

    [Fact] // job 1
    public void Start_ShowsLoginAndRestoresSavedServerAndToken()
    {
        // These were captured by the fixture before its own sign-in, which replaces the token.
        Assert.Equal(typeof(LoginPage), app.StartPageType);
        Assert.Equal(app.Url, app.RestoredBaseUrl);
        Assert.Equal("saved-token", app.RestoredToken);
    }

    [Fact] // job 2
    public async Task Language_SwitchesTextsAtOnceAndIsKept()
    {
        await app.Ui(() => Shell.Current.GoToAsync("//login"));
        var page = await app.PageAsync<LoginPage>();
        // The first Picker on the login page is the language picker; the Search button is found by
        // its English text before the switch.
        var picker = app.Ui(() => page.GetVisualTreeDescendants().OfType<Picker>().First());
        var search = app.Ui(() => page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "Search"));
        try
        {
            app.Ui(() => picker.SelectedItem = Loc.Instance.AvailableLanguages.First(l => l.Code == "es"));
            // The text changes as soon as the language is picked, and the choice is saved under
            // the "lang" preference.
            Assert.Equal("Buscar", app.Ui(() => search.Text));
            Assert.Equal("es", Preferences.Default.Get("lang", "en"));
        }
        finally
        {
            // Restoring English and going back to the dashboard in finally keeps later tests on
            // the screen and texts they expect.
            app.Ui(() => Loc.Instance.Language = "en");
            await app.Ui(() => Shell.Current.GoToAsync("//dashboard"));
        }
        Assert.Equal("Search", app.Ui(() => search.Text));
    }

    [Fact] // job 3
    public async Task BrokerSearch_FiltersSaysNoneFoundAndReportsAnUnreachableDirectory()
    {
        var vm = NewLogin(out _);
        await app.Ui(async () =>
        {
            vm.BrokerQuery = "kingdom";
            await vm.SearchCommand.ExecuteAsync(null);
        });
        // The query matches exactly one broker, whose server URL is the fixture's server.
        app.Ui(() => Assert.Equal(["Atlantic Markets"], vm.Brokers.Select(b => b.Name)));
        Assert.Equal(app.Url, vm.Brokers[0].ServerUrl);

        vm.BrokerQuery = "no such broker";
        await app.Ui(() => vm.SearchCommand.ExecuteAsync(null));
        app.Ui(() => Assert.Empty(vm.Brokers));
        // A query with no match empties the list and says so.
        Assert.StartsWith("No brokers found", vm.ErrorMessage);

        Preferences.Default.Set("discovery_host", "http://127.0.0.1:9");
        // The host is pointed at an unreachable address and restored in finally, before the
        // assert, so a failure cannot leave later tests without discovery.
        try { await app.Ui(() => vm.SearchCommand.ExecuteAsync(null)); }
        finally { Preferences.Default.Set("discovery_host", app.Url); }
        Assert.StartsWith("Discovery failed: ", vm.ErrorMessage);
    }

    [Fact] // job 4
    public async Task BrokerAndServerChoice_StepForwardAndBack()
    {
        var vm = NewLogin(out _);
        await app.Ui(() => vm.InitializeAsync());
        var broker = app.Ui(() => vm.Brokers.First(b => b.Name == "Pacific Trade"));
        app.Ui(() => vm.SelectBrokerCommand.Execute(broker));
        // Picking a broker moves to the servers step and lists its servers, Live first, then Demo.
        Assert.True(vm.IsServersStep);
        app.Ui(() => Assert.Equal([("PacificTrade-Live", "Live"), ("Pacific Trade-Demo", "Demo")], vm.Servers.Select(s => (s.Name, s.Type))));

        app.Ui(() => vm.SelectServerCommand.Execute(vm.Servers[1]));
        Assert.True(vm.IsCredentialsStep);
        Assert.True(vm.CanGoBack);

        // Each Back steps one screen and clears that screen's choice, so at the brokers step there
        // is nothing left to go back to.
        app.Ui(() => vm.BackCommand.Execute(null));
        Assert.True(vm.IsServersStep);
        Assert.Null(vm.SelectedServer);
        app.Ui(() => vm.BackCommand.Execute(null));
        Assert.True(vm.IsBrokersStep);
        Assert.Null(vm.SelectedBroker);
        Assert.False(vm.CanGoBack);
    }

    [Fact] // job 5
    public async Task SignIn_OpensTabsWithAccount_RefusesBadPassword_AndAsksFor2faCode()
    {
        // The fixture signed in through the login screen.
        Assert.StartsWith("//dashboard", app.Location);
        Assert.Equal("Demo Trader", app.Dashboard.Account.Name);
        // Twelve tabs are expected on the signed-in shell.
        Assert.Equal(12, app.Ui(() => Shell.Current.CurrentItem.Items.Count));

        var vm = NewLogin(out var api);
        LoginResponse? signedIn = null;
        vm.LoginSucceeded += r => signedIn = r;
        await app.Ui(() => vm.InitializeAsync());
        app.Ui(() => vm.SelectBrokerCommand.Execute(vm.Brokers[0]));
        app.Ui(() => vm.SelectServerCommand.Execute(vm.Servers[0]));

        // With a wrong password the LoginSucceeded event is not raised.
        vm.Password = "wrong";
        await app.Ui(() => vm.LoginCommand.ExecuteAsync(null));
        Assert.Equal("Invalid account or password", vm.ErrorMessage);
        Assert.Null(signedIn);

        // Account 3 has 2FA on, so the right password alone only asks for the code.
        vm.Login = 3;
        vm.Password = "demo123";
        await app.Ui(() => vm.LoginCommand.ExecuteAsync(null));
        Assert.True(vm.IsTotpRequired);
        Assert.Equal("2FA code required", vm.ErrorMessage);

        // The code is computed from account 3's shared secret at the current time; the next Login
        // sends it with the password.
        vm.TotpCode = new Totp(Base32Encoding.ToBytes("JBSWY3DPEHPK3PXPJBSWY3DPEHPK3PXP")).ComputeTotp();
        await app.Ui(() => vm.LoginCommand.ExecuteAsync(null));
        Assert.Equal(3, signedIn?.Account.Login);
        Assert.True(api.HasToken);
    }

    [Fact] // job 6
    public async Task Biometric_SavedCredentialsSignInLater_AndAFailedPromptAfterFiveMinutesSignsOut()
    {
        var finger = CrossFingerprint.Current;
        finger.Enrolled = true;
        finger.Answer = _ => Task.FromResult(true);
        try
        {
            var first = NewLogin(out _);
            await app.Ui(() => first.InitializeAsync());
            app.Ui(() => first.SelectBrokerCommand.Execute(first.Brokers[0]));
            app.Ui(() => first.SelectServerCommand.Execute(first.Servers[0]));
            // Signing in with EnableBiometric saves the credentials through the shared
            // BiometricService.
            first.EnableBiometric = true;
            await app.Ui(() => first.LoginCommand.ExecuteAsync(null));

            var later = NewLogin(out var api);
            LoginResponse? signedIn = null;
            later.LoginSucceeded += r => signedIn = r;
            api.SetServer(app.Url);
            // The fields are emptied, so a sign-in as account 2 can only come from the saved
            // credentials after the fingerprint passes.
            later.Login = 0;
            later.Password = "";
            await app.Ui(() => later.BiometricLoginCommand.ExecuteAsync(null));
            Assert.Equal(2, signedIn?.Account.Login);

            // A sign-in to a server address that is no URL fails and leaves that address in use.
            await Assert.ThrowsAsync<UriFormatException>(() => app.Api.LoginAsync(2, "demo123", "demo server"));
            // Five minutes and more in the background, then the prompt fails.
            var window = app.Phone.Window!;
            app.Phone.Sleep();
            // Sets the private _backgroundedAt on the running App to six minutes ago, so Resume
            // sees a long absence without the test waiting.
            var backgrounded = typeof(App).GetField("_backgroundedAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            backgrounded.SetValue(Application.Current, DateTime.UtcNow.AddMinutes(-6));
            // The fingerprint now fails, so the check on resume signs out, goes to //login and
            // clears the shared session's token.
            finger.Answer = _ => Task.FromResult(false);
            app.Phone.Resume();
            await app.Until(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//login"));
            Assert.False(app.Api.HasToken);
        }
        finally
        {
            finger.Enrolled = false;
            finger.Answer = null;
            // Signs account 2 back in through the login screen, so later tests find the tabs
            // again.
            await app.ReadyAsync();
        }
    }
}
