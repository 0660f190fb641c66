/*
 * Page that takes its view model through the constructor and binds to it.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class ModifyOrderPage : ContentPage
{
    public ModifyOrderPage(ModifyOrderViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
