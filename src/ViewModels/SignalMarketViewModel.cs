/*
 * Loads the signal marketplace listings and the user's subscriptions through ApiService. It also
 * exposes commands to subscribe to a listing, cancel a subscription or open a provider's track
 * record. LoadAsync fetches both lists in turn, then refills the two bound collections on the main
 * thread. Subscribe and Cancel confirm on the current Shell page, call the API, report through
 * StatusMessage or ErrorMessage, and end by calling LoadAsync so the lists show the change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class SignalMarketViewModel : ObservableObject
{
    private readonly ApiService _api;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _statusMessage = "";

    public ObservableCollection<SignalListingDto> Listings { get; } = new();
    public ObservableCollection<SignalSubscriptionDto> Subscriptions { get; } = new();

    /// <summary>
    /// HasError and HasStatus are re-raised by the change hooks below, but HasSubscriptions has no
    /// hook and is raised by LoadAsync after it refills the collection.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);
    public bool HasSubscriptions => Subscriptions.Count > 0;

    public SignalMarketViewModel(ApiService api)
    {
        _api = api;
    }

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            // The listings are requested with 50 as the argument. A failure in either request
            // skips the collection update and ends up in ErrorMessage.
            var listings = await _api.GetSignalListingsAsync(50);
            var subs = await _api.GetSignalSubscriptionsAsync();
            // The update is queued rather than awaited, so the finally block can set IsLoading to
            // false before the collections are refilled.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Listings.Clear();
                foreach (var l in listings) Listings.Add(l);
                Subscriptions.Clear();
                // Ordering on the boolean puts active subscriptions (true) ahead of inactive ones.
                foreach (var s in subs.OrderByDescending(s => s.IsActive)) Subscriptions.Add(s);
                OnPropertyChanged(nameof(HasSubscriptions));
            });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task Subscribe(SignalListingDto? listing)
    {
        if (listing == null) return;
        ErrorMessage = StatusMessage = "";
        var page = Shell.Current?.CurrentPage;
        // With no Shell page available the confirmation is skipped and the subscription goes
        // ahead; answering Cancel returns before any API call.
        if (page != null && !await page.DisplayAlert(
            "Subscribe",
            $"Subscribe to {listing.DisplayName} for {listing.PriceStr}? Trades will be auto-copied.",
            "Subscribe", "Cancel")) return;
        try
        {
            await _api.SubscribeSignalAsync(listing.Id);
            StatusMessage = "Subscribed to " + listing.DisplayName;
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task Cancel(SignalSubscriptionDto? sub)
    {
        if (sub == null) return;
        ErrorMessage = StatusMessage = "";
        var page = Shell.Current?.CurrentPage;
        if (page != null && !await page.DisplayAlert(
            "Cancel subscription", $"Stop copying {sub.ProviderName}? Billing and copy will end.",
            "Cancel subscription", "Keep")) return;
        try
        {
            await _api.CancelSignalSubscriptionAsync(sub.Id);
            StatusMessage = "Cancelled " + sub.ProviderName;
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task ViewRecord(SignalListingDto? listing)
    {
        if (listing == null) return;
        await Shell.Current.GoToAsync($"trackrecord?login={listing.OwnerLogin}");
    }
}
