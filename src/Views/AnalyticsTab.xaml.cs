/*
 * Analytics page bound to a view model: it redraws the equity chart when the model signals a
 * change and loads the report on first appearance.
 */
using Microsoft.Extensions.DependencyInjection;
using MT4Platform.Mobile.ViewModels;
using MT4Platform.Mobile.Drawables;

namespace MT4Platform.Mobile.Views;

public partial class AnalyticsTab : ContentPage
{
    private readonly AnalyticsViewModel _vm;

    public AnalyticsTab(AnalyticsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        // The redraw is posted to the main thread, since the handler runs on whichever thread
        // raises EquityChanged.
        _vm.EquityChanged += () =>
            MainThread.BeginInvokeOnMainThread(() => EquityView.Invalidate());
    }

    /// <summary>
    /// Resolves the view model from the app's service container; GetRequiredService throws if none
    /// is registered.
    /// </summary>
    public AnalyticsTab()
        : this(Application.Current!.Handler!.MauiContext!.Services
            .GetRequiredService<AnalyticsViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loading is skipped once a report exists, so revisiting the tab doesn't reload.
        if (!_vm.HasReport)
            await _vm.LoadAsync();
    }
}
