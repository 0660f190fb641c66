/*
 * Binds the signal market page to its view model, resolved from the app's services when built
 * without arguments.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class SignalMarketTab : ContentPage
{
    private readonly SignalMarketViewModel _vm;

    public SignalMarketTab(SignalMarketViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    public SignalMarketTab() : this(
        Application.Current!.Handler!.MauiContext!.Services
            .GetRequiredService<SignalMarketViewModel>())
    { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads only while the list is empty, so returning to the tab keeps the listings already
        // loaded.
        if (_vm.Listings.Count == 0)
            await _vm.LoadAsync();
    }
}
