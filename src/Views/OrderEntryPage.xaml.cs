/*
 * A MAUI page that takes a symbol and side from navigation query parameters, passes them to the
 * view model it binds to, and refreshes the quote each time it appears.
 */
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

[QueryProperty(nameof(Symbol), "symbol")]
[QueryProperty(nameof(Side), "side")]
public partial class OrderEntryPage : ContentPage
{
    private readonly OrderEntryViewModel _vm;
    private string? _symbol;
    private string? _side;

    public OrderEntryPage(OrderEntryViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    public string? Symbol
    {
        get => _symbol;
        set
        {
            _symbol = value;
            // Null or empty values are kept here but not passed on, so the view model keeps its
            // previous symbol.
            if (!string.IsNullOrEmpty(value))
                _vm.Symbol = value;
        }
    }

    public string? Side
    {
        get => _side;
        set
        {
            _side = value;
            // Any side other than "sell" in any case, such as "BUY" or "x", becomes "Buy".
            if (!string.IsNullOrEmpty(value))
                _vm.OrderType = string.Equals(value, "sell", StringComparison.OrdinalIgnoreCase) ? "Sell" : "Buy";
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.RefreshQuoteAsync();
    }
}
