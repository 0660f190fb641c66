/*
 * Backs a price-alert screen by loading alerts from ApiService into Items and by creating or
 * deleting alerts through the same service, reloading the list after each successful change. Each
 * command reports a failure by putting the exception message into ErrorMessage, which also drives
 * HasError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class AlertsViewModel : ObservableObject
{
    private readonly ApiService _api;

    public ObservableCollection<PriceAlertDto> Items { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _newSymbol = "BTCUSD";
    [ObservableProperty] private string _newDirection = "Above";
    [ObservableProperty] private string _newPrice = "0";
    [ObservableProperty] private string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public string[] Directions { get; } = ["Above", "Below"];

    public AlertsViewModel(ApiService api) { _api = api; }

    /// <summary>
    /// HasError is computed rather than stored, so this generated hook raises its change notice
    /// each time ErrorMessage is set.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true; ErrorMessage = "";
        try
        {
            var rows = await _api.GetAlertsAsync();
            // Items is bound by the UI, so it is cleared and refilled on the main thread, since
            // the await above may resume on another thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Items.Clear();
                foreach (var r in rows) Items.Add(r);
            });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task Add()
    {
        ErrorMessage = "";
        // Text that fails to parse, and zero or negative values such as the default "0" or "-5",
        // stop here with "Invalid price" and no service call.
        if (!double.TryParse(NewPrice, out var p) || p <= 0) { ErrorMessage = "Invalid price"; return; }
        try
        {
            await _api.CreateAlertAsync(new PriceAlertCreate
            {
                Symbol = NewSymbol.ToUpperInvariant(),
                Direction = NewDirection,
                TriggerPrice = p,
            });
            await RefreshAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task Delete(int id)
    {
        // The list is reloaded only if the delete succeeds; ErrorMessage is not cleared first, so
        // an earlier message stays until RefreshAsync clears it or a new failure replaces it.
        try { await _api.DeleteAlertAsync(id); await RefreshAsync(); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}
