/*
 * A MAUI news page that binds to a NewsViewModel and loads its items the first time it appears
 * with an empty list.
 */
using Microsoft.Extensions.DependencyInjection;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

public partial class NewsTab : ContentPage
{
    private readonly NewsViewModel _vm;

    public NewsTab(NewsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Resolves the view model from the app's service container, for when the page is created
    /// without injection.
    /// </summary>
    public NewsTab() : this(Application.Current.Handler.MauiContext.Services.GetRequiredService<NewsViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Skips reloading when items already exist.
        if (_vm.Items.Count == 0)
            await _vm.RefreshAsync();
    }
}
