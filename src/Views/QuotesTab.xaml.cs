/*
 * Page that binds to a DashboardViewModel, either passed in or resolved from the app's service
 * container.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class QuotesTab : ContentPage
{
	public QuotesTab(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    /// <summary>
    /// Lets the page be built without arguments, but only once the running app's handler and
    /// services exist.
    /// </summary>
    public QuotesTab() : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<DashboardViewModel>()) { }
}
