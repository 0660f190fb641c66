/*
 * Fetches up to 50 news items through ApiService when refreshed and replaces the bindable Items
 * list with them, with IsLoading set during the fetch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class NewsViewModel : ObservableObject
{
    private readonly ApiService _api;

    public ObservableCollection<NewsItem> Items { get; } = new();

    [ObservableProperty] private bool _isLoading;

    public NewsViewModel(ApiService api) => _api = api;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // If this call throws, the finally block still clears IsLoading, Items keep their old
            // contents, and the exception propagates to the caller.
            var news = await _api.GetNewsAsync(50);
            // The clear and refill run as one queued action on the UI thread, so IsLoading can
            // turn false before Items is refilled.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Items.Clear();
                foreach (var n in news) Items.Add(n);
            });
        }
        finally { IsLoading = false; }
    }
}
