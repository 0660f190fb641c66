/*
 * Loads one account's verified track record through ApiService and turns it into display state.
 * That state is a name, a badge and its colour, a shortened ledger hash, a list of KPI tiles and
 * the values for an equity curve drawable. LoadAsync resets the state, awaits the record, then
 * applies it on the main thread. EquityChanged is raised after EquityCurve.Values is replaced,
 * both when a record arrives and when none is found.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using MT4Platform.Mobile.Drawables;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class TrackRecordViewModel : ObservableObject
{
    private readonly ApiService _api;

    public TrackRecordViewModel(ApiService api)
    {
        _api = api;
    }

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasRecord;
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _verifiedBadge = "";
    [ObservableProperty] private Color _verifiedColor = Colors.Gray;
    [ObservableProperty] private string _ledgerHash = "";

    public ObservableCollection<KpiItem> Kpis { get; } = new();

    public EquityCurveDrawable EquityCurve { get; } = new();

    public event Action? EquityChanged;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    public async Task LoadAsync(long login)
    {
        IsLoading = true;
        ErrorMessage = "";
        HasRecord = false;
        try
        {
            var r = await _api.GetTrackRecordAsync(login);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Kpis.Clear();
                // A null record means there is no verified record: the error is shown, the curve
                // is emptied and EquityChanged still fires, while HasRecord stays false from the
                // reset above.
                if (r == null)
                {
                    ErrorMessage = $"No verified track record for #{login}";
                    EquityCurve.Values = Array.Empty<double>();
                    EquityChanged?.Invoke();
                    return;
                }
                DisplayName = string.IsNullOrWhiteSpace(r.DisplayName) ? $"#{r.Login}" : r.DisplayName;
                VerifiedBadge = r.VerifiedBadge;
                VerifiedColor = r.VerifiedColor;
                // Hashes longer than 16 characters are cut to their first 16 plus an ellipsis, so
                // a 64-character hash shows 17 characters; shorter hashes are shown whole.
                LedgerHash = r.LedgerHash.Length > 16 ? r.LedgerHash[..16] + "…" : r.LedgerHash;

                Kpis.Add(new KpiItem { Label = "Total Return", Value = r.ReturnStr, ValueColor = ReturnColor(r.TotalReturnPercent) });
                Kpis.Add(new KpiItem { Label = "Trades", Value = r.TradeCount.ToString() });
                Kpis.Add(new KpiItem { Label = "Win Rate", Value = r.WinRatePercent.ToString("N1") + "%" });
                Kpis.Add(new KpiItem { Label = "Max DD", Value = r.MaxDrawdownPercent.ToString("N1") + "%", ValueColor = Color.FromArgb("#EF4444") });
                Kpis.Add(new KpiItem { Label = "Sharpe", Value = r.Sharpe.ToString("N2") });
                Kpis.Add(new KpiItem { Label = "Profit Factor", Value = r.ProfitFactor.ToString("N2") });
                Kpis.Add(new KpiItem { Label = "Consistency", Value = r.ConsistencyScore.ToString("N0") + "%" });

                // Each curve point contributes its Index value, in the order the record lists
                // them.
                EquityCurve.Values = r.EquityCurve.Select(p => p.Index).ToArray();
                HasRecord = true;
                EquityChanged?.Invoke();
            });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// A return of exactly 0 counts as non-negative and gets the green colour, the same as positive
    /// returns.
    /// </summary>
    internal static Color ReturnColor(double v) =>
        v >= 0 ? Color.FromArgb("#22C55E") : Color.FromArgb("#EF4444");
}
