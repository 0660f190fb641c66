/*
 * Hosts the dashboard shell and binds its XAML to the constructor-supplied view model.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class DashboardPage : Shell
{
    public DashboardPage(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
