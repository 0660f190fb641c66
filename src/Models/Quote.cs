namespace MT4Platform.Mobile.Models;

/// <summary>
/// 客户端本地模型:在 QuoteHub 推送的基础上加了几个
/// 前端用的派生属性,纯 record 方便比较 + 字符串格式.
/// </summary>
public record Quote(
    string   Symbol,
    double   Bid,
    double   Ask,
    double   High,
    double   Low,
    long     Volume,
    DateTime Time,
    int      Digits)
{
    /// <summary>点差 (points),保留 1 位小数</summary>
    public double SpreadPoints => Math.Round((Ask - Bid) / Math.Pow(10, -Digits), 1);

    /// <summary>
    /// Uses the current culture, so the decimal separator can vary. With Digits 5, Bid 1.1 shows as
    /// "1.10000". Spread example: Ask 1.10015 minus Bid 1.10000, divided by 10^-5, gives 15.0
    /// points.
    /// </summary>
    public string BidStr => Bid.ToString("F" + Digits);
    public string AskStr => Ask.ToString("F" + Digits);
}

/// <summary>
/// QuoteHub 推送原始 payload(后端 DTO).
/// </summary>
public class QuoteDto
{
    public string Symbol { get; set; } = "";
    public double Bid    { get; set; }
    public double Ask    { get; set; }
    public double High   { get; set; }
    public double Low    { get; set; }
    public DateTime Time { get; set; }
    public int Digits    { get; set; }
    public double Spread { get; set; }
}
