// Stand-in for the brokerage's trading server: the records it keeps in memory and answers with.
// Property names go out in camelCase (the web JSON defaults the app reads).
namespace Backend;

public record SymbolInfo(string Name, string Description, int Digits, double MinLot, double LotStep,
    double ContractSize, double BasePrice, double SpreadPoints, string Category)
{
    public double Point => Math.Pow(10, -Digits);

    /// <summary>An amount in the symbol's quote currency, in USD at the given price.</summary>
    public double ToUsd(double amount, double price) => Name.StartsWith("USD") ? amount / price : amount;
}

public class Quote
{
    public string Symbol { get; set; } = "";
    public double Bid { get; set; }
    public double Ask { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public long Volume { get; set; }
    public DateTime Time { get; set; }
    public int Digits { get; set; }
}

public record Bar(DateTime Time, double Open, double High, double Low, double Close);

public class Account
{
    public long Login { get; set; }
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Server { get; set; } = "";
    public string Currency { get; set; } = "USD";
    public int Leverage { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double Margin { get; set; }
    public double FreeMargin { get; set; }
    internal string Password = "";
    internal double InitialDeposit;
    internal string? TotpSecret;
    internal string? PendingTotpSecret;
    internal List<Order> History = new();
}

public class Order
{
    public int Ticket { get; set; }
    public long Login { get; set; }
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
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
    public DateTime? CloseTime { get; set; }
    public int? ParentTicket { get; set; }
    public string? RoutedVia { get; set; }
    public int Digits { get; set; }
    public string TimeInForce { get; set; } = "Gtc";
    public DateTime? Expiration { get; set; }
    public bool GuaranteedStop { get; set; }
    internal bool IsPending => Type.Contains(' ');
    internal int Side => Type.StartsWith("Sell") ? -1 : 1;
    internal Order Copy() => (Order)MemberwiseClone();
}

public class PlaceOrderRequest
{
    public string Symbol { get; set; } = "";
    public int Type { get; set; }
    public double Lots { get; set; }
    public double Price { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public string Comment { get; set; } = "";
    public string TimeInForce { get; set; } = "Gtc";
    public DateTime? Expiration { get; set; }
    public bool GuaranteedStop { get; set; }
}

public record PlaceBracketRequest(PlaceOrderRequest Entry, double StopLoss, double TakeProfit);
public record ModifyOrderRequest(double Price, double StopLoss, double TakeProfit);
public record CloseOrderRequest(double Price, int Slippage, double? LotsToClose);

public record LoginRequest(long Login, string Password, string Server, string? TotpCode);
public record RefreshRequest(string RefreshToken);
public record PasswordRequest(string OldPassword, string? NewPassword);
public record CodeRequest(string Code);
public record SubscribePammRequest(int FundId, double Capital);
public record SubscribeSignalRequest(int ProviderId);

public record NewsItem(string Category, DateTime PublishedAt, string Subject, string Body);
public record EconEvent(DateTime Time, string Currency, string Title, string Impact, string Forecast, string Previous);
public record Broker(int Id, string Name, string Slug, string Description, string Country, string LogoUrl,
    string PrimaryColor, string ServerName, string ServerUrl);

public class PriceAlert
{
    public int Id { get; set; }
    public string Symbol { get; set; } = "";
    public string Direction { get; set; } = "Above";
    public double TriggerPrice { get; set; }
    public bool IsActive { get; set; } = true;
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? TriggeredAt { get; set; }
    internal long Login;
}

public class BalanceOperation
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
    internal long Login;
}

public class PammFund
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
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public class PammInvestor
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
}

public class SignalListing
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
}

public class SignalSubscription
{
    public int Id { get; set; }
    public long SubscriberLogin { get; set; }
    public int ProviderId { get; set; }
    public string ProviderName { get; set; } = "";
    public double Price { get; set; }
    public string Status { get; set; } = "Active";
    public DateTime StartedAt { get; set; }
    public DateTime RenewsAt { get; set; }
    public DateTime? CancelledAt { get; set; }
}
