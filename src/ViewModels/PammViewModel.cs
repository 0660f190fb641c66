/*
 * Drives a PAMM fund screen by loading funds and the user's positions through ApiService, and lets
 * the user invest in a fund or withdraw a position. LoadAsync fetches funds, then positions, and
 * refills both collections on the main thread. Invest and Withdraw clear both messages and ask via
 * a dialog on the current Shell page. They then call the API, set StatusMessage and reload; any
 * exception ends up in ErrorMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class PammViewModel : ObservableObject
{
    private readonly ApiService _api;

    public ObservableCollection<PammFundDto> Funds { get; } = new();
    public ObservableCollection<PammInvestorDto> Positions { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _statusMessage = "";
    /// <summary>
    /// Pre-fills the invest prompt; the amount the user types is never written back here.
    /// </summary>
    [ObservableProperty] private string _investAmount = "1000";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);
    public bool HasPositions => Positions.Count > 0;

    public PammViewModel(ApiService api) => _api = api;

    /// <summary>
    /// HasError and HasStatus are computed, so bindings only see them change because these hooks
    /// raise their notifications.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true; ErrorMessage = "";
        try
        {
            var funds = await _api.GetPammFundsAsync();
            var positions = await _api.GetPammPositionsAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Funds.Clear();
                // Inactive funds are dropped; the rest are listed highest ReturnPercent first.
                foreach (var f in funds.Where(f => f.IsActive).OrderByDescending(f => f.ReturnPercent))
                    Funds.Add(f);
                Positions.Clear();
                // Sorting by the bool descending puts active positions (true) ahead of inactive
                // ones, which stay in the list.
                foreach (var p in positions.OrderByDescending(p => p.IsActive))
                    Positions.Add(p);
                // HasPositions reads Positions.Count, so it has to be announced after the refill.
                OnPropertyChanged(nameof(HasPositions));
            });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task Invest(PammFundDto? fund)
    {
        if (fund == null) return;
        ErrorMessage = ""; StatusMessage = "";
        // Simple amount entry via alert prompt
        var page = Shell.Current?.CurrentPage;
        if (page == null) return;
        var input = await page.DisplayPromptAsync("Invest in " + fund.Name,
            "Amount of capital to allocate:", "Invest", "Cancel", keyboard: Keyboard.Numeric, initialValue: InvestAmount);
        if (string.IsNullOrWhiteSpace(input)) return;
        // A cancelled or blank prompt returns silently above; here, unparsable text, "0" or a
        // negative amount sets "Invalid amount" and no API call is made.
        if (!double.TryParse(input, out var capital) || capital <= 0) { ErrorMessage = "Invalid amount"; return; }
        try
        {
            await _api.SubscribePammAsync(fund.Id, capital);
            StatusMessage = $"Invested {capital:N2} in {fund.Name}";
            // LoadAsync clears ErrorMessage but not StatusMessage, so the success text survives
            // the reload.
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task Withdraw(PammInvestorDto? pos)
    {
        if (pos == null) return;
        ErrorMessage = ""; StatusMessage = "";
        var page = Shell.Current?.CurrentPage;
        if (page == null) return;
        var confirm = await page.DisplayAlert("Withdraw allocation",
            $"Redeem all units from {pos.FundName}? Current value {pos.CurrentValue:N2}.", "Withdraw", "Cancel");
        if (!confirm) return;
        try
        {
            // Only FundId is sent, with no amount.
            await _api.WithdrawPammAsync(pos.FundId);
            StatusMessage = "Withdrawn from " + pos.FundName;
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}
