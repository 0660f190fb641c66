using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _vm;
    private readonly ApiService _api;
    private readonly DashboardViewModel _dashboard;
    private bool _started;

    public LoginPage(LoginViewModel vm, ApiService api, DashboardViewModel dashboard)
    {
        InitializeComponent();
        _vm = vm;
        _api = api;
        _dashboard = dashboard;
        BindingContext = vm;
        _vm.LoginSucceeded += OnLoginSucceeded;
    }

    /// <summary>
    /// Resolves its parts from the app's service container; the app handler must already exist.
    /// </summary>
    public LoginPage() : this(Application.Current!.Handler!.MauiContext!.Services) { }

    private LoginPage(IServiceProvider services) : this(services.GetRequiredService<LoginViewModel>(),
        services.GetRequiredService<ApiService>(), services.GetRequiredService<DashboardViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Only the first appearance restores the saved server and tokens and loads the brokers.
        if (_started) return;
        _started = true;
        await _api.RestoreTokensAsync();
        await _vm.InitializeAsync();
    }

    private async void OnLoginSucceeded(LoginResponse result)
    {
        await Shell.Current.GoToAsync("//dashboard");
        // Quotes, Trades and Account share this one view model.
        try { await _dashboard.InitializeAsync(result.Account); }
        catch (Exception ex) { _dashboard.StatusText = "Connect failed: " + ex.Message; }
    }
}
