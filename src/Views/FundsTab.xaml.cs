/*
 * Shows a FundsViewModel as the page's binding context, taken from the constructor or the app's
 * service container, and loads its items on first appearance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class FundsTab : ContentPage
{
    private readonly FundsViewModel _vm;

    public FundsTab(FundsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }
    /// <summary>
    /// Resolves the view model from the running app's services; this throws if no FundsViewModel is
    /// registered.
    /// </summary>
    public FundsTab() : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<FundsViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Refreshes only while Items is empty, so coming back to the page keeps already loaded
        // data.
        if (_vm.Items.Count == 0) await _vm.RefreshAsync();
    }
}
