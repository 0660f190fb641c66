/*
 * Account tab page that binds its view to a dashboard view model, taken from the caller or the
 * app's services.
 */
namespace MT4Platform.Mobile.Views;

using MT4Platform.Mobile.ViewModels;

public partial class AccountTab : ContentPage
{
    /// <summary>
    /// Throws if the app, handler or MAUI context is not yet available.
    /// </summary>
    public AccountTab() : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<DashboardViewModel>()) { }

    public AccountTab(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
