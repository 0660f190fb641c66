/*
 * Drives a funds screen that lists balance operations from ApiService and submits new deposit or
 * withdrawal requests. RefreshAsync replaces Items with the fetched rows. Submit checks the amount
 * text, sends a BalanceOpRequest, then calls RefreshAsync so the list includes the new entry. Both
 * paths report failures through ErrorMessage, which also drives HasError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels
{
    public partial class FundsViewModel : ObservableObject
    {
        private readonly ApiService _api;

        [ObservableProperty] private bool _isLoading;

        public ObservableCollection<BalanceOperationDto> Items { get; } = new();

        [ObservableProperty] private string _newType   = "Deposit";
        [ObservableProperty] private string _newAmount = "100";
        [ObservableProperty] private string _newMethod = "BankWire";

        [ObservableProperty] private string _errorMessage = "";
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        /// <summary>
        /// HasError is computed rather than stored, so this generated hook raises its change
        /// notification each time ErrorMessage is set.
        /// </summary>
        partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

        public string[] Types { get; } = { "Deposit", "Withdrawal" };

        public FundsViewModel(ApiService api)
        {
            _api = api;
        }

        [RelayCommand]
        public async Task RefreshAsync()
        {
            IsLoading = true; ErrorMessage = "";
            try
            {
                var rows = await _api.GetBalanceOpsAsync();
                // The clear and refill are queued on the UI thread because the observable
                // collection may be watched by UI bindings.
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
        private async Task Submit()
        {
            ErrorMessage = "";
            // Text that does not parse, or any value at or below zero such as "0" or "-5", stops
            // here before a request is sent.
            if (!double.TryParse(NewAmount, out var amt) || amt <= 0)
            {
                ErrorMessage = "Invalid amount";
                return;
            }
            try
            {
                await _api.RequestBalanceOpAsync(new BalanceOpRequest
                {
                    Type   = NewType,
                    Amount = amt,
                    Method = NewMethod,
                });
                // RefreshAsync clears ErrorMessage and catches its own failures, so a failed
                // reload sets the message without reaching this catch.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}
