/*
 * A content page that binds to a DashboardViewModel, which it gets either from its caller or from
 * the running app's service container.
 */
using Microsoft.Extensions.DependencyInjection;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class TradesTab : ContentPage
{
    /// <summary>
    /// The parameterless constructor below delegates here after resolving the view model.
    /// </summary>
    public TradesTab(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    // Required for XAML instantiation without DI (fallback constructor)
    public TradesTab() : this(Application.Current!.Handler!.MauiContext!.Services
        .GetRequiredService<DashboardViewModel>())
    {
    }
}
