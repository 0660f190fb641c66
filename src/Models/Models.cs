/*
 * Data shapes for a mobile trading client. They cover orders and order requests, price alerts,
 * balance operations, two-factor setup, market screens, analytics, backtests, PAMM funds, signal
 * subscriptions and track records. Most properties are plain get/set values with defaults, so a
 * freshly constructed request already carries usable settings. Many classes add read-only display
 * properties that are recomputed on every read from the stored fields. These turn numbers into
 * signed text and choose a Color, so a view can bind to them directly.
 */
namespace MT4Platform.Mobile.Models;

/// <summary>
/// An open or closed position. Its display properties derive text and colours from Profit, Type,
/// ParentTicket and RoutedVia on each read, so changing those fields changes what is shown.
/// </summary>
public class Order
{
    public int Ticket { get; set; }
    public long Login { get; set; }
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = ""; // Buy/Sell
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public double Profit { get; set; }
    public double Swap { get; set; }
    public double Commission { get; set; }
    public string Comment { get; set; } = "";
    public DateTime? OpenTime { get; set; }
    public int? ParentTicket { get; set; }
    public string? RoutedVia { get; set; }
    public int Digits { get; set; }
    /// <summary>
    /// A "+" is added only for zero and positive values, because a negative number already formats
    /// with its own minus. For example, 12.5 gives "+12.50", -3.456 gives "-3.46" and 0 gives
    /// "+0.00".
    /// </summary>
    public string ProfitStr => $"{(Profit >= 0 ? "+" : "")}{Profit:F2}";
    /// <summary>
    /// This is a three-way choice, so only an exact zero profit is shown in gray.
    /// </summary>
    public Color ProfitColor => Profit > 0 ? Colors.LightGreen : Profit < 0 ? Colors.Salmon : Colors.Gray;
    /// <summary>
    /// The comparison is exact and case-sensitive, so any value other than "Buy", including "buy"
    /// or an empty string, gets the sell colour.
    /// </summary>
    public Color TypeColor => Type == "Buy" ? Colors.LightGreen : Colors.Salmon;
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);
    public bool HasParent => ParentTicket.HasValue;
    /// <summary>
    /// A ParentTicket of 1042 yields "↳#1042". With no parent the tag is an empty string, so a
    /// bound label stays blank.
    /// </summary>
    public string ParentTag => ParentTicket.HasValue ? $"↳#{ParentTicket.Value}" : "";
    public bool HasRoutedVia => !string.IsNullOrWhiteSpace(RoutedVia);
    /// <summary>
    /// The check goes through HasRoutedVia, so a whitespace-only RoutedVia produces an empty tag
    /// rather than "via  ".
    /// </summary>
    public string RoutedViaTag => HasRoutedVia ? $"via {RoutedVia}" : "";
}

public class PlaceOrderRequest
{
    public string Symbol { get; set; } = "";
    /// <summary>
    /// Unlike Order.Type, which is text, the request sends the order type as a number.
    /// </summary>
    public int Type { get; set; }
    public double Lots { get; set; }
    public double Price { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public int MagicNumber { get; set; }
    /// <summary>
    /// The slippage and time-in-force defaults are sent unless the caller overrides them.
    /// </summary>
    public int Slippage { get; set; } = 5;
    public string Comment { get; set; } = "";
    public string TimeInForce { get; set; } = "Gtc";
    public DateTime? Expiration { get; set; }
    public bool GuaranteedStop { get; set; }
    public bool IsBracket { get; set; }
}

public class PlaceBracketRequest
{
    /// <summary>
    /// Entry starts as a new request, so a bracket always has an entry object to fill. The
    /// bracket's own StopLoss and TakeProfit are separate from those on Entry.
    /// </summary>
    public PlaceOrderRequest Entry { get; set; } = new();
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
}

public class ModifyOrderRequest
{
    public double Price { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
}

public class PriceAlertDto
{
    public int Id { get; set; }
    public string Symbol { get; set; } = "";
    public string Direction { get; set; } = "Above"; // Above/Below
    public double TriggerPrice { get; set; }
    /// <summary>
    /// New alerts are active by default.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? TriggeredAt { get; set; }
}

public class PriceAlertCreate
{
    public string Symbol { get; set; } = "";
    public string Direction { get; set; } = "Above";
    public double TriggerPrice { get; set; }
    public string Note { get; set; } = "";
}

public class BalanceOperationDto
{
    public int Id { get; set; }
    public string Type { get; set; } = "Deposit";
    public double Amount { get; set; }
    public string Currency { get; set; } = "USD";
    public string Method { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string Comment { get; set; } = "";
    public DateTime RequestedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
}

public class BalanceOpRequest
{
    public string Type { get; set; } = "Deposit"; // Deposit/Withdrawal/InternalTransfer
    public double Amount { get; set; }
    public string Method { get; set; } = "BankWire";
    public string Comment { get; set; } = "";
}

public class TwoFactorSetup
{
    public string Secret { get; set; } = "";
    public string ProvisioningUri { get; set; } = "";
    public string QrCodeBase64 { get; set; } = "";
}

public class CurrencyStrengthDto
{
    public string Currency { get; set; } = "";
    public double Strength { get; set; }
    public int Pairs { get; set; }
    /// <summary>
    /// This uses the same sign rule as the order profit, with a percent sign added. For example,
    /// 1.234 gives "+1.23%".
    /// </summary>
    public string StrengthStr => $"{(Strength >= 0 ? "+" : "")}{Strength:F2}%";
    public Color StrengthColor => Strength >= 0 ? Colors.LightGreen : Colors.Salmon;
    /// <summary>
    /// The bar is 30 units wide per point of absolute strength, capped at 140. For example, -2
    /// gives 60, while 5 would give 150 and is clipped to 140, so any strength of about ±4.67 or
    /// more draws a full bar.
    /// </summary>
    public double BarWidth => Math.Min(140, Math.Abs(Strength) * 30);
}

public class ScreenerRowDto
{
    public string Symbol { get; set; } = "";
    public double Price { get; set; }
    public double ChangePct { get; set; }
    public double VolatilityPct { get; set; }
    public double SpreadPoints { get; set; }
    public string Category { get; set; } = "";
    /// <summary>
    /// For example, a ChangePct of -0.5 gives "-0.50%" and 0 gives "+0.00%".
    /// </summary>
    public string ChangeStr => $"{(ChangePct >= 0 ? "+" : "")}{ChangePct:F2}%";
    public Color ChangeColor => ChangePct >= 0 ? Colors.LightGreen : Colors.Salmon;
}

public class EconEventDto
{
    public DateTime Time { get; set; }
    public string Currency { get; set; } = "";
    public string Title { get; set; } = "";
    public string Impact { get; set; } = "";
    public string Forecast { get; set; } = "";
    public string Previous { get; set; } = "";
    /// <summary>
    /// Time is converted to the device's local zone before formatting. DateTime treats an
    /// Unspecified kind as UTC here, and a Local kind is left unchanged. The output is an
    /// abbreviated day name plus a 24-hour time, with the day name following the current culture.
    /// </summary>
    public string WhenStr => Time.ToLocalTime().ToString("ddd HH:mm");
    /// <summary>
    /// The matches are exact and case-sensitive. Any impact other than "High" or "Medium",
    /// including an empty one, is shown in gray.
    /// </summary>
    public Color ImpactColor => Impact == "High" ? Colors.Salmon : Impact == "Medium" ? Colors.Orange : Colors.Gray;
}

public class EquityPoint
{
    /// <summary>
    /// The time is kept as text rather than DateTime, so it is shown as received and is not
    /// converted to local time.
    /// </summary>
    public string Time { get; set; } = "";
    public double Equity { get; set; }
}

public class DailyPnl
{
    public string Date { get; set; } = "";
    public double Profit { get; set; }
    public double Trades { get; set; }
    public double CumulativeProfit { get; set; }
}

public class AnalyticsReportDto
{
    public double TotalProfit { get; set; }
    public double TotalPips { get; set; }
    public double TotalTrades { get; set; }
    public double WinTrades { get; set; }
    public double LossTrades { get; set; }
    public double WinRate { get; set; }
    public double MaxDrawdown { get; set; }
    public double SharpeRatio { get; set; }
    public double ProfitFactor { get; set; }
    public double AvgTradeProfit { get; set; }
    public double LargestWin { get; set; }
    public double LargestLoss { get; set; }
    /// <summary>
    /// The collections default to empty arrays instead of null, so a report with no data can be
    /// enumerated without a null check.
    /// </summary>
    public SymbolPnl[] BySymbol { get; set; } = Array.Empty<SymbolPnl>();
    public DailyPnl[] DailyPnl { get; set; } = Array.Empty<DailyPnl>();
    public EquityPoint[] EquityCurve { get; set; } = Array.Empty<EquityPoint>();
}

public class BacktestResultDto
{
    public string Symbol { get; set; } = "";
    public string TimeFrame { get; set; } = "";
    public double InitialBalance { get; set; }
    public double FinalBalance { get; set; }
    public double TotalProfit { get; set; }
    public double TotalPips { get; set; }
    public double TotalTrades { get; set; }
    public double WinTrades { get; set; }
    public double LossTrades { get; set; }
    public double WinRate { get; set; }
    public double MaxDrawdown { get; set; }
    public double SharpeRatio { get; set; }
    public double ProfitFactor { get; set; }
    public BacktestTradeDto[] Trades { get; set; } = Array.Empty<BacktestTradeDto>();
    public EquityPoint[] EquityCurve { get; set; } = Array.Empty<EquityPoint>();
}

public class BacktestRequest
{
    public string Symbol { get; set; } = "EURUSD";
    public string TimeFrame { get; set; } = "H1";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Strategy { get; set; } = "sma_cross";
    public Dictionary<string, string> Params { get; set; } = new();
    /// <summary>
    /// The defaults give a 10000 balance traded at 0.1 lots on EURUSD H1 with the "sma_cross"
    /// strategy. Only From and To start empty.
    /// </summary>
    public double InitialBalance { get; set; } = 10000;
    public double LotSize { get; set; } = 0.1;
}

public class TickBacktestRequest
{
    public string Symbol { get; set; } = "EURUSD";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public double InitialBalance { get; set; } = 10000;
    public double Lot { get; set; } = 0.1;
    public double SlippagePoints { get; set; } = 2;
    public string TimeFrame { get; set; } = "H1";
    /// <summary>
    /// Both EaId and Source are optional and are left null unless the caller sets them.
    /// </summary>
    public int? EaId { get; set; }
    public Dictionary<string, string> Params { get; set; } = new();
    public string? Source { get; set; }
    public double CommissionPerLot { get; set; }
}

public class EaBacktestResponse
{
    /// <summary>
    /// Result is nullable, so a response can carry Journal lines without a result. Callers must
    /// check Result before reading it.
    /// </summary>
    public BacktestResultDto? Result { get; set; }
    public string[] Journal { get; set; } = Array.Empty<string>();
}

public class PammFundDto
{
    public int Id { get; set; }
    public long MasterLogin { get; set; }
    public string ManagerName { get; set; } = "";
    public string Name { get; set; } = "";
    public double PerformanceFeePercent { get; set; }
    public double ManagementFeePercent { get; set; }
    public double MaxDrawdownPercent { get; set; }
    public double NavPerUnit { get; set; }
    public double TotalUnits { get; set; }
    public double Aum { get; set; }
    public int InvestorCount { get; set; }
    public double TotalFeesPaid { get; set; }
    public double ReturnPercent { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }

    public string ReturnStr => $"{(ReturnPercent >= 0 ? "+" : "")}{ReturnPercent:F2}%";
    public Color ReturnColor => ReturnPercent >= 0 ? Colors.LightGreen : Colors.Salmon;
    /// <summary>
    /// F0 rounds both fees to whole percents. For example, 20 and 2 give "Perf 20% · Mgmt 2%".
    /// </summary>
    public string FeeStr => $"Perf {PerformanceFeePercent:F0}% · Mgmt {ManagementFeePercent:F0}%";
    /// <summary>
    /// N0 rounds AUM to a whole number and inserts the current culture's group separators.
    /// </summary>
    public string AumStr => $"AUM {Aum:N0} · {InvestorCount} inv";
}

public class PammInvestorDto
{
    public int Id { get; set; }
    public int FundId { get; set; }
    public string FundName { get; set; } = "";
    public long InvestorLogin { get; set; }
    public double AllocatedCapital { get; set; }
    public double Units { get; set; }
    public double CurrentValue { get; set; }
    public double ProfitLoss { get; set; }
    public double AccruedFee { get; set; }
    public int Status { get; set; }
    public DateTime JoinedAt { get; set; }
    public DateTime? ExitedAt { get; set; }

    /// <summary>
    /// Only status 0 counts as active. StatusStr names 0, 1 and 2, and shows a dash for any other
    /// code.
    /// </summary>
    public bool IsActive => Status == 0;
    public string StatusStr => Status switch
    {
        0 => "Active",
        1 => "Withdrawn",
        2 => "Auto-closed",
        _ => "—"
    };
    public string ValueStr => CurrentValue.ToString("N2");
    /// <summary>
    /// N2 adds group separators, so a profit of 1234.5 gives "+1,234.50" in an English culture.
    /// </summary>
    public string PnlStr => $"{(ProfitLoss >= 0 ? "+" : "")}{ProfitLoss:N2}";
    public Color PnlColor => ProfitLoss >= 0 ? Colors.LightGreen : Colors.Salmon;
    /// <summary>
    /// Units are shown to four decimals because they can be fractional.
    /// </summary>
    public string AllocStr => $"Invested {AllocatedCapital:N2} · {Units:F4} units";
}

public class SubscribePammRequest
{
    public int FundId { get; set; }
    public double Capital { get; set; }
}

public class SignalListingDto
{
    public int Id { get; set; }
    public long OwnerLogin { get; set; }
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public double MonthlyPrice { get; set; }
    public int SubscriberCount { get; set; }
    public int TradeCount { get; set; }
    public double WinRate { get; set; }
    public double TotalProfit { get; set; }
    public double ProfitPercent { get; set; }

    /// <summary>
    /// A price of zero or less shows as "Free". Otherwise N0 rounds the price, so 29.99 gives
    /// "$30/mo".
    /// </summary>
    public string PriceStr => MonthlyPrice <= 0 ? "Free" : $"${MonthlyPrice:N0}/mo";
    public string StatsStr => $"{TradeCount} trades · {WinRate:F0}% win · {SubscriberCount} subs";
    public string ProfitStr => $"{(ProfitPercent >= 0 ? "+" : "")}{ProfitPercent:F1}%";
    public Color ProfitColor => ProfitPercent >= 0 ? Colors.LightGreen : Colors.Salmon;
}

public class SignalSubscriptionDto
{
    public int Id { get; set; }
    public long SubscriberLogin { get; set; }
    public int ProviderId { get; set; }
    public string ProviderName { get; set; } = "";
    public double Price { get; set; }
    public string Status { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime RenewsAt { get; set; }
    public DateTime? CancelledAt { get; set; }

    /// <summary>
    /// Unlike the other string checks in these models, this one ignores case. A null Status
    /// compares as not equal, so the subscription reads as inactive.
    /// </summary>
    public bool IsActive => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);
    public string PriceStr => Price <= 0 ? "Free" : $"${Price:N0}/mo";
    /// <summary>
    /// Any status other than Active is shown as "Cancelled", not only an actual cancellation.
    /// </summary>
    public string RenewStr => IsActive ? $"Renews {RenewsAt:yyyy-MM-dd}" : "Cancelled";
    public Color StatusColor => IsActive ? Colors.LightGreen : Colors.Gray;
}

public class SubscribeToProviderRequest
{
    public int ProviderId { get; set; }
}

public class TrackRecordDto
{
    public long Login { get; set; }
    public string DisplayName { get; set; } = "";
    public bool Verified { get; set; }
    public DateTime? VerifiedSince { get; set; }
    public int TradeCount { get; set; }
    public double TotalReturnPercent { get; set; }
    public double MaxDrawdownPercent { get; set; }
    public double Sharpe { get; set; }
    public double ProfitFactor { get; set; }
    public double WinRatePercent { get; set; }
    public double ConsistencyScore { get; set; }
    public TrackRecordPoint[] EquityCurve { get; set; } = Array.Empty<TrackRecordPoint>();
    public string LedgerHash { get; set; } = "";

    public string VerifiedBadge => Verified ? "✓ Verified" : "Unverified";
    public Color VerifiedColor => Verified ? Colors.LightGreen : Colors.Gray;
    /// <summary>
    /// This uses the same sign rule as the other return strings, at one decimal. For example, 12.34
    /// gives "+12.3%".
    /// </summary>
    public string ReturnStr => $"{(TotalReturnPercent >= 0 ? "+" : "")}{TotalReturnPercent:F1}%";
    public Color ReturnColor => TotalReturnPercent >= 0 ? Colors.LightGreen : Colors.Salmon;
}

public class TrackRecordPoint
{
    public DateTime Time { get; set; }
    public double Index { get; set; }
}
