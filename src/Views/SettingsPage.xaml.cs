/*
 * Settings screen; its bindings read the SettingsViewModel handed to the constructor.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
