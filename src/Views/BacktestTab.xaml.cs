using Microsoft.Extensions.DependencyInjection;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class BacktestTab : ContentPage
{
    private readonly BacktestViewModel _vm;

    public BacktestTab(BacktestViewModel vm)
    {
        InitializeComponent();
        // Set before subscribing to EquityChanged, which the handler below uses.
        _vm = vm;
        BindingContext = vm;
        // Redraw the equity curve whenever the ViewModel reports new data
        _vm.EquityChanged += () => MainThread.BeginInvokeOnMainThread(() => EquityView.Invalidate());
    }

    // Parameterless overload — resolves the ViewModel from the app's service provider
    public BacktestTab() : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<BacktestViewModel>()) { }

    /// <summary>
    /// async void is required by the override signature; an exception from LoadSymbolsAsync is not
    /// observed by any caller. Runs on every appearance, so symbols reload each time the tab is
    /// shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadSymbolsAsync();
    }
}
