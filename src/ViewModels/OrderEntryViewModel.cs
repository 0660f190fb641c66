/*
 * Holds the new-order form and sends it. The Buy and Sell commands both run PlaceAsync, which puts
 * the side onto OrderType and checks the volume, the pending price and SL/TP. For a market order
 * it then takes a fresh quote. It builds a PlaceOrderRequest whose Type is the order kind's index
 * in OrderTypes and sends it as a plain or bracket order before going back. RefreshQuoteAsync only
 * fills the bid and ask on show. Any failure ends up in ErrorMessage, and IsBusy is set while the
 * server call runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class OrderEntryViewModel : ObservableObject
{
    private readonly ApiService _api;

    /// <summary>
    /// The index of each entry is the PlaceOrderRequest.Type code, 0 to 5.
    /// </summary>
    public string[] OrderTypes { get; } = ["Buy", "Sell", "Buy Limit", "Sell Limit", "Buy Stop", "Sell Stop"];
    /// <summary>
    /// Choosing "Gtd" sets IsGtd, which makes PlaceAsync send Expiry; with "Gtc" no expiration is
    /// sent.
    /// </summary>
    public string[] TimeInForceOptions { get; } = ["Gtc", "Gtd"];

    [ObservableProperty] private string _symbol = "EURUSD";
    [ObservableProperty] private string _bidStr = "—";
    [ObservableProperty] private string _askStr = "—";
    [ObservableProperty] private string _lots = "0.1";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPending))] private string _orderType = "Buy";
    [ObservableProperty] private string _pendingPrice = "";
    [ObservableProperty] private string _stopLoss = "";
    [ObservableProperty] private string _takeProfit = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsGtd))] private string _timeInForce = "Gtc";
    /// <summary>
    /// The default expiry is tomorrow at midnight, local time.
    /// </summary>
    [ObservableProperty] private DateTime _expiry = DateTime.Today.AddDays(1);
    [ObservableProperty] private bool _guaranteedStop;
    [ObservableProperty] private bool _useBracket;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = "";
    [ObservableProperty] private bool _isBusy;

    /// <summary>Limit and stop kinds carry a second word: "Buy Limit", "Sell Stop".</summary>
    public bool IsPending => OrderType.Contains(' ');
    public bool IsGtd => TimeInForce == "Gtd";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public OrderEntryViewModel(ApiService api) => _api = api;

    public async Task RefreshQuoteAsync()
    {
        var q = await _api.GetQuoteAsync(Symbol);
        // A null quote resets both prices to a dash.
        BidStr = q?.BidStr ?? "—";
        AskStr = q?.AskStr ?? "—";
    }

    [RelayCommand]
    private Task Buy() => PlaceAsync("Buy");

    [RelayCommand]
    private Task Sell() => PlaceAsync("Sell");

    /// <summary>
    /// Blank means 0 (no level); text that does not parse with the current culture is refused.
    /// </summary>
    internal static bool TryParseLevel(string text, out double value)
    {
        value = 0;
        // Blank text gives true and 0; "1.2" under en-US gives 1.2; "abc" gives false.
        return string.IsNullOrWhiteSpace(text) || double.TryParse(text, out value);
    }

    private async Task PlaceAsync(string side)
    {
        ErrorMessage = "";
        // The button picks the side; the chosen kind (market, limit, stop) stays.
        OrderType = side + (IsPending ? OrderType[OrderType.IndexOf(' ')..] : "");
        if (!double.TryParse(Lots, out var lots) || lots <= 0) { ErrorMessage = "Invalid volume"; return; }
        double price = 0;
        // Only a pending order needs its own price; a market order's price stays 0 until the quote
        // comes.
        if (IsPending && (!double.TryParse(PendingPrice, out price) || price <= 0)) { ErrorMessage = "Invalid price"; return; }
        if (!TryParseLevel(StopLoss, out var sl) || !TryParseLevel(TakeProfit, out var tp)) { ErrorMessage = "Invalid SL/TP"; return; }

        IsBusy = true;
        try
        {
            if (!IsPending)
            {
                // A market order goes at a fresh quote: a buy at the ask, a sell at the bid.
                var q = await _api.GetQuoteAsync(Symbol);
                // With no quote, the price stays 0 and the order is still sent.
                if (q != null) price = side == "Buy" ? q.Ask : q.Bid;
            }
            // Type is the index in OrderTypes, so "Sell Stop" gives 5. Expiration is null unless
            // the time in force is Gtd.
            var req = new PlaceOrderRequest
            {
                Symbol = Symbol,
                Type = Array.IndexOf(OrderTypes, OrderType),
                Lots = lots,
                Price = price,
                StopLoss = sl,
                TakeProfit = tp,
                TimeInForce = TimeInForce,
                Expiration = IsGtd ? Expiry : null,
                GuaranteedStop = GuaranteedStop,
                IsBracket = UseBracket,
            };
            // A bracket order sends the same SL and TP both in its entry and in the bracket
            // request.
            if (UseBracket)
                await _api.PlaceBracketAsync(new PlaceBracketRequest { Entry = req, StopLoss = sl, TakeProfit = tp });
            else
                await _api.PlaceOrderAsync(req);
            // Only success navigates back; an exception leaves the form open with its message.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }
}
