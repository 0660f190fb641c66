/*
 * Plain data holders for an account, a trading symbol, a news item and per-symbol profit figures;
 * BacktestTradeDto has no members.
 */
namespace MT4Platform.Mobile.Models;

public class Account
{
    public long Login { get; set; }
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Server { get; set; } = "";
    public int Leverage { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double FreeMargin { get; set; }

    /// <summary>
    /// N2 uses the current culture and rounds to two decimals with group separators: 12345.678
    /// gives "12,345.68" under en-US.
    /// </summary>
    public string BalanceStr => Balance.ToString("N2");
    public string EquityStr => Equity.ToString("N2");
    public string FreeMarginStr => FreeMargin.ToString("N2");
}

public class Symbol
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Digits { get; set; }
    public double MinLot { get; set; }
    public double LotStep { get; set; }
}

public class NewsItem
{
    public string Category { get; set; } = "";
    public DateTime PublishedAt { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
}

public class SymbolPnl
{
    public string Symbol { get; set; } = "";
    public double Trades { get; set; }
    public double TotalProfit { get; set; }
    public double WinRate { get; set; }
}

public class BacktestTradeDto
{
}
