/*
 * Fetches currency strength, screener rows and calendar events from ApiService into three bindable
 * collections, exposing loading and error state. LoadAsync awaits the three requests in turn, then
 * replaces each collection's contents. Any exception ends the load and its message becomes
 * ErrorMessage, which drives HasError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class DiscoveryViewModel : ObservableObject
{
    private readonly ApiService _api;

    [ObservableProperty] private bool _isLoading;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    [ObservableProperty] private string _errorMessage = "";

    /// <summary>
    /// HasError is computed from ErrorMessage, so its change notification has to be raised here.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    public ObservableCollection<CurrencyStrengthDto> Strength { get; } = [];
    public ObservableCollection<ScreenerRowDto> Movers { get; } = [];
    public ObservableCollection<EconEventDto> Calendar { get; } = [];

    public DiscoveryViewModel(ApiService api) { _api = api; }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Clearing the message first sets HasError back to false on every retry.
        IsLoading = true; ErrorMessage = "";
        try
        {
            // All three requests finish before any collection is cleared, so if one throws, the
            // collections keep their previous contents.
            var strength = await _api.GetStrengthAsync();
            var screener = await _api.GetScreenerAsync();
            var cal = await _api.GetCalendarAsync();

            Strength.Clear();
            foreach (var s in strength) Strength.Add(s);

            Movers.Clear();
            // Keeps only the first 15 screener rows, in the order the API returned them.
            foreach (var m in screener.Take(15)) Movers.Add(m);

            Calendar.Clear();
            foreach (var e in cal) Calendar.Add(e);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }
}
