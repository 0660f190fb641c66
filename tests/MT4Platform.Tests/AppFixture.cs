using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile;
using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;
using Phone;
using Xunit;

namespace MT4Platform.Tests;

/// <summary>
/// The app as MauiProgram builds it, on the phone stand-in, against the server stand-in on a free
/// loopback port; signed in as account 2 through the login screen.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public WebApplication Server { get; private set; } = null!;
    public string Url { get; private set; } = "";
    public PhonePlatform Phone { get; private set; } = null!;
    public MauiApp App { get; private set; } = null!;

    // What the app showed and restored at start.
    public Type? StartPageType { get; private set; }
    public string? RestoredBaseUrl { get; private set; }
    public string? RestoredToken { get; private set; }

    // The person answering alerts and prompts.
    public Func<AlertArguments, bool> AlertAnswer { get; set; } = _ => true;
    public Func<PromptArguments, string?> PromptAnswer { get; set; } = _ => null;

    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();
    public ApiService Api => Get<ApiService>();
    public DashboardViewModel Dashboard => Get<DashboardViewModel>();
    public string Location => Phone.Run(() => Shell.Current.CurrentState.Location.OriginalString);
    public Page CurrentPage => Phone.Run(() => Shell.Current.CurrentPage);

    public static async Task<WebApplication> StartServer(TimeSpan tokenLifetime)
    {
        var server = global::BackendApp.Build(0, tokenLifetime);
        await server.StartAsync();
        return server;
    }

    public async Task InitializeAsync()
    {
        Server = await StartServer(TimeSpan.FromHours(1));
        Url = Server.Urls.First();
        Phone = new PhonePlatform(Path.Combine(Path.GetTempPath(), $"mt4-tests-{Guid.NewGuid():N}.json"));
        Phone.Alert = (_, a) => Task.FromResult(AlertAnswer(a));
        Phone.Prompt = (_, a) => Task.FromResult(PromptAnswer(a));
        Preferences.Default.Set("discovery_host", Url);
        // A server and a token saved by an earlier session.
        await SecureStorage.Default.SetAsync("server_url", Url);
        await SecureStorage.Default.SetAsync("access_token", "saved-token");

        App = MauiProgram.CreateMauiApp();
        Phone.Start(App);
        await Until(() => CurrentPage?.BindingContext is LoginViewModel { Brokers.Count: > 0 });
        StartPageType = CurrentPage.GetType();
        RestoredBaseUrl = Api.BaseUrl;
        RestoredToken = Api.AccessToken;
        await ReadyAsync();
    }

    public async Task DisposeAsync() => await Server.StopAsync();

    /// <summary>Runs on the phone's main thread.</summary>
    public Task Ui(Func<Task> action) => Phone.RunAsync(action);
    public void Ui(Action action) => Phone.Run(action);
    public T Ui<T>(Func<T> read) => Phone.Run(read);

    /// <summary>Waits until the condition, read on the main thread, holds.</summary>
    public async Task Until(Func<bool> condition, int seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!Phone.Run(condition))
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("condition not reached");
            await Task.Delay(50);
        }
    }

    /// <summary>Signed in as account 2 with the tabs showing and no page pushed.</summary>
    public async Task ReadyAsync()
    {
        if (!Location.StartsWith("//dashboard") || !Api.HasToken)
        {
            await Until(() => CurrentPage?.BindingContext is LoginViewModel { Brokers.Count: > 0 });
            var vm = (LoginViewModel)CurrentPage.BindingContext;
            await Ui(async () =>
            {
                vm.SelectBrokerCommand.Execute(vm.Brokers[0]);
                vm.SelectServerCommand.Execute(vm.Servers[1]);
                vm.Login = 2;
                vm.Password = "demo123";
                await vm.LoginCommand.ExecuteAsync(null);
            });
            await Until(() => Dashboard.Account?.Login == 2 && Dashboard.FilteredQuotes.Count > 0 && Dashboard.IsConnected);
        }
        while (Ui(() => Shell.Current.Navigation.NavigationStack.Count) > 1)
            await Ui(() => Shell.Current.GoToAsync(".."));
    }

    /// <summary>Taps the tab with this title and returns its page once shown.</summary>
    public async Task<Page> TabAsync(string title)
    {
        Ui(() =>
        {
            var bar = Shell.Current.CurrentItem;
            ((IShellItemController)bar).ProposeSection(bar.Items.First(t => t.Title == title));
        });
        await Until(() => Shell.Current.CurrentItem.CurrentItem.Title == title && Shell.Current.CurrentPage != null);
        return CurrentPage;
    }

    /// <summary>The page pushed last, once it is of type T.</summary>
    public async Task<T> PageAsync<T>() where T : Page
    {
        await Until(() => Shell.Current.CurrentPage is T);
        return (T)CurrentPage;
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;
