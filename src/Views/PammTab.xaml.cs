/*
 * Binds the page to a PAMM view model, resolved from the app's service container when built
 * without arguments, and loads its data when the page appears with nothing loaded.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class PammTab : ContentPage
{
    private readonly PammViewModel _vm;

    public PammTab(PammViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    public PammTab() : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<PammViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads only while both lists are empty, so coming back to a populated page does not fetch
        // again.
        if (_vm.Funds.Count == 0 && _vm.Positions.Count == 0)
            await _vm.LoadAsync();
    }
}
