/*
 * Lets the user pick how many lots of an open order to close, then returns that amount as the
 * popup result. Quick-percentage buttons, typed text and Confirm all go through SetLots. SetLots
 * rounds the value to the lot step, clamps it between the minimum lot and the order size, and
 * refreshes the remainder hint and the confirm text. Cancel closes without a result.
 */
using System.Globalization;
using CommunityToolkit.Maui.Views;
using MT4Platform.Mobile.Localization;
using MT4Platform.Mobile.Models;

namespace MT4Platform.Mobile.Views;

public partial class ClosePositionPopup : Popup
{
    private readonly double _fullLots;
    private readonly double _minLot;
    private readonly double _lotStep;
    private double _lots;
    /// <summary>
    /// Set while code writes LotsEntry.Text, so the resulting TextChanged event does not feed back
    /// into SetLots.
    /// </summary>
    private bool _suppressTextEvent;

    public ClosePositionPopup(Order order, double minLot, double lotStep)
    {
        InitializeComponent();
        _fullLots = order.Lots;
        // Non-positive inputs fall back to 0.01; this also keeps RoundToStep from dividing by
        // zero.
        _minLot = minLot > 0 ? minLot : 0.01;
        _lotStep = lotStep > 0 ? lotStep : 0.01;

        TitleLabel.Text = $"{Loc.Instance["close.title"]}  #{order.Ticket}";
        SubtitleLabel.Text = $"{order.Symbol} {order.Type} — {_fullLots.ToString("F2", CultureInfo.InvariantCulture)} {Loc.Instance["close.lots"]}";
        SetLots(_fullLots, updateEntry: true);
    }

    private double RoundToStep(double value)
    {
        // For example, 0.37 with a 0.05 step gives 7.4, which rounds to 7 steps and returns 0.35.
        var steps = Math.Round(value / _lotStep, MidpointRounding.AwayFromZero);
        // Rounding to two decimals removes floating-point noise left by the multiplication.
        return Math.Round(steps * _lotStep, 2);
    }

    private double Clamp(double value) => Math.Min(_fullLots, Math.Max(_minLot, value));

    private void SetLots(double value, bool updateEntry)
    {
        _lots = Clamp(RoundToStep(value));

        if (updateEntry)
        {
            _suppressTextEvent = true;
            LotsEntry.Text = _lots.ToString("F2", CultureInfo.InvariantCulture);
            _suppressTextEvent = false;
        }

        // The tolerance treats values within 1e-9 of the full size as a full close.
        if (_lots < _fullLots - 1e-9)
        {
            var remainder = Math.Round(_fullLots - _lots, 2);
            HintLabel.Text = string.Format(CultureInfo.InvariantCulture,
                Loc.Instance["close.remainderHint"], remainder.ToString("F2", CultureInfo.InvariantCulture));
            HintLabel.IsVisible = true;
            ConfirmButton.Text = Loc.Instance["close.confirmPartial"];
        }
        else
        {
            HintLabel.IsVisible = false;
            ConfirmButton.Text = Loc.Instance["close.confirmFull"];
        }
    }

    private void SetPercent(double fraction) => SetLots(_fullLots * fraction, updateEntry: true);

    private void OnQuick25(object? sender, EventArgs e) => SetPercent(0.25);
    private void OnQuick50(object? sender, EventArgs e) => SetPercent(0.50);
    private void OnQuick75(object? sender, EventArgs e) => SetPercent(0.75);
    private void OnQuickAll(object? sender, EventArgs e) => SetLots(_fullLots, updateEntry: true);

    private void OnLotsTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressTextEvent) return;

        // Accepts a comma decimal separator; unparsable text leaves the current lots unchanged.
        var raw = (e.NewTextValue ?? string.Empty).Replace(',', '.').Trim();
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            SetLots(value, updateEntry: false);
    }

    private void OnCancel(object? sender, EventArgs e) => Close();

    private void OnConfirm(object? sender, EventArgs e)
    {
        SetLots(_lots, updateEntry: false);
        Close(_lots);
    }
}
