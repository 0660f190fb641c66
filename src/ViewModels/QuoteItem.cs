/*
 * Keeps one symbol's display state for a quote list. ApplyTick stores the raw bid and ask, formats
 * them to the given digits, computes the spread in last-digit units, and briefly recolours a side
 * whose price moved. Each flash sets the colour at once, then a background task waits 380 ms and
 * restores that side's default colour on the main thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MT4Platform.Mobile.ViewModels;

public partial class QuoteItem : ObservableObject
{
    [ObservableProperty] private string _symbol      = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _bid         = "—";
    [ObservableProperty] private string _ask         = "—";
    [ObservableProperty] private string _spread      = "—";
    [ObservableProperty] private int    _digits      = 5;

    [ObservableProperty] private Microsoft.Maui.Graphics.Color _bidColor = Colors.Salmon;
    [ObservableProperty] private Microsoft.Maui.Graphics.Color _askColor = Colors.LightGreen;

    public double BidRaw { get; private set; }
    public double AskRaw { get; private set; }

    public void ApplyTick(double bid, double ask, int digits)
    {
        // The previous prices are captured before being overwritten. They start at 0, so the first
        // tick formats the values but never flashes.
        double prevBid = BidRaw, prevAsk = AskRaw;
        BidRaw = bid;
        AskRaw = ask;
        Digits = digits;

        Bid = bid.ToString("F" + digits);
        Ask = ask.ToString("F" + digits);
        double pip = Math.Pow(10, -digits);
        // With digits 5, pip is 0.00001, and an ask minus bid of 0.00012 gives a spread of 12.0.
        double spr = pip > 0 ? Math.Round((ask - bid) / pip, 1) : 0;
        Spread = spr.ToString("F1");

        if (prevBid > 0)
        {
            if (bid > prevBid) FlashBid(Microsoft.Maui.Graphics.Colors.LightGreen);
            else if (bid < prevBid) FlashBid(Microsoft.Maui.Graphics.Colors.Salmon);
        }
        if (prevAsk > 0)
        {
            if (ask > prevAsk) FlashAsk(Microsoft.Maui.Graphics.Colors.LightGreen);
            else if (ask < prevAsk) FlashAsk(Microsoft.Maui.Graphics.Colors.Salmon);
        }
    }

    private void FlashBid(Microsoft.Maui.Graphics.Color c)
    {
        BidColor = c;
        // Each call starts its own timer, and every timer resets the colour to the default when it
        // fires.
        Task.Run(async () =>
        {
            await Task.Delay(380);
            MainThread.BeginInvokeOnMainThread(() => BidColor = Colors.Salmon);
        });
    }

    private void FlashAsk(Microsoft.Maui.Graphics.Color c)
    {
        AskColor = c;
        Task.Run(async () =>
        {
            await Task.Delay(380);
            MainThread.BeginInvokeOnMainThread(() => AskColor = Colors.LightGreen);
        });
    }
}
