/*
 * Shows an open order and edits its stop loss and take profit. Navigation passes the order in, and
 * ApplyQueryAttributes starts LoadAsync, which stores it in _order and copies its fields into
 * bound strings. Point, Direction and Format all read _order, so the order must be stored before
 * any level is formatted. Levels typed as prices show their distance from the open price in
 * points, and SetSlPts and SetTpPts turn points back into prices. Save checks both levels with
 * OrderEntryViewModel.TryParseLevel, sends them and navigates back.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

/// <summary>
/// Edits the SL/TP of the Order handed over with the navigation to "modifyorder" (parameter
/// "order").
/// </summary>
public partial class ModifyOrderViewModel : ObservableObject, IQueryAttributable
{
    private readonly ApiService _api;
    private Order _order = new();

    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private string _orderType = "";
    [ObservableProperty] private Color _typeColor = Colors.Gray;
    [ObservableProperty] private int _ticket;
    [ObservableProperty] private string _openPriceStr = "";
    [ObservableProperty] private string _currentPriceStr = "—";
    [ObservableProperty] private string _profitStr = "";
    [ObservableProperty] private Color _profitColor = Colors.Gray;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SlPtsStr))] private string _stopLoss = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TpPtsStr))] private string _takeProfit = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isBusy;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsNotBusy => !IsBusy;
    public string SlPtsStr => PointsFromOpen(StopLoss);
    public string TpPtsStr => PointsFromOpen(TakeProfit);

    /// <summary>One point is 10^-Digits.</summary>
    private double Point => Math.Pow(10, -_order.Digits);
    /// <summary>Points count away from the open price: up for a buy, down for a sell.</summary>
    private int Direction => _order.Type.StartsWith("Sell", StringComparison.OrdinalIgnoreCase) ? -1 : 1;

    public ModifyOrderViewModel(ApiService api) => _api = api;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // LoadAsync starts without being awaited: the fields fill at once and the current price
        // once the quote arrives. A missing or non-Order parameter changes nothing.
        if (query.TryGetValue("order", out var o) && o is Order order) _ = LoadAsync(order);
    }

    public async Task LoadAsync(Order order)
    {
        // Stored first because Format and Direction, used just below, read _order.
        _order = order;
        Symbol = order.Symbol;
        OrderType = order.Type;
        TypeColor = order.TypeColor;
        Ticket = order.Ticket;
        OpenPriceStr = Format(order.OpenPrice);
        ProfitStr = order.ProfitStr;
        ProfitColor = order.ProfitColor;
        // A level of 0 or less means none and shows as an empty box.
        StopLoss = order.StopLoss > 0 ? Format(order.StopLoss) : "";
        TakeProfit = order.TakeProfit > 0 ? Format(order.TakeProfit) : "";
        // The price a close would take now: the bid for a buy, the ask for a sell.
        var q = await _api.GetQuoteAsync(order.Symbol);
        // Without a quote, the current price keeps its dash.
        if (q != null) CurrentPriceStr = Format(Direction > 0 ? q.Bid : q.Ask);
    }

    private string Format(double price) => price.ToString("F" + _order.Digits);

    /// <summary>
    /// Take a buy with Digits 5, open 1.10000 and level 1.09800: (1.098 - 1.1) / 0.00001 × 1 =
    /// -200, shown as "-200 pts". For a sell, the same level shows "+200 pts". Blank, 0 or
    /// unparsable text shows nothing.
    /// </summary>
    private string PointsFromOpen(string level) =>
        OrderEntryViewModel.TryParseLevel(level, out var v) && v != 0
            ? $"{Math.Round((v - _order.OpenPrice) / Point * Direction):+0;-0;0} pts"
            : "";

    [RelayCommand]
    private void SetSlPts(string points) => StopLoss = LevelAt(points);

    [RelayCommand]
    private void SetTpPts(string points) => TakeProfit = LevelAt(points);

    /// <summary>
    /// The inverse: "-200" on that buy gives 1.09800, and on a sell 1.10200. A parameter that is
    /// not an integer throws.
    /// </summary>
    private string LevelAt(string points) =>
        Format(_order.OpenPrice + int.Parse(points, CultureInfo.InvariantCulture) * Point * Direction);

    [RelayCommand]
    private async Task Save()
    {
        ErrorMessage = "";
        if (!OrderEntryViewModel.TryParseLevel(StopLoss, out var sl) || !OrderEntryViewModel.TryParseLevel(TakeProfit, out var tp))
        { ErrorMessage = "Invalid SL/TP"; return; }
        IsBusy = true;
        try
        {
            // Blank levels are sent as 0, and the open price goes unchanged as Price.
            await _api.ModifyOrderAsync(Ticket, new ModifyOrderRequest { Price = _order.OpenPrice, StopLoss = sl, TakeProfit = tp });
            // Only a successful call goes back; a failure stays on the page with its message.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task Cancel() => Shell.Current.GoToAsync("..");
}
