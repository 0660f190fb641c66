/*
 * Page that binds to an AlertsViewModel, taking it from the app's service container when built
 * without arguments, and loads items on appearing.
 */
using Microsoft.Extensions.DependencyInjection;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class AlertsTab : ContentPage
{
    private readonly AlertsViewModel _vm;

    public AlertsTab(AlertsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    public AlertsTab() : this(
        Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<AlertsViewModel>())
    { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads only while the list is empty, so returning to the tab keeps its items and skips
        // the reload.
        if (_vm.Items.Count == 0)
            await _vm.RefreshAsync();
    }
}
