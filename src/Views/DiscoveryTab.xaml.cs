using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

/// <summary>
/// Discovery tab — currency-strength bars (FX majors), top movers by absolute
/// percentage change and an economic calendar list. The view is a dumb renderer
/// over <see cref="DiscoveryViewModel"/>.
/// </summary>
public partial class DiscoveryTab : ContentPage
{
    private readonly DiscoveryViewModel _vm;

    /// <summary>
    /// The XAML's compiled bindings assume the binding context is a DiscoveryViewModel.
    /// </summary>
    public DiscoveryTab(DiscoveryViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Parameterless constructor for XAML/Shell creation; resolves the view model from the app's
    /// service provider. Throws if the app, its handler or its MAUI context is not yet set.
    /// </summary>
    public DiscoveryTab() : this(Application.Current!.Handler.MauiContext!.Services
        .GetRequiredService<DiscoveryViewModel>()) { }

    /// <summary>
    /// async void because it overrides an event hook; exceptions thrown by LoadAsync are not
    /// observed by any caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Idempotent: only load on first appearance, not on every tab switch.
        if (_vm.Strength.Count == 0)
            await _vm.LoadAsync();
    }
}
