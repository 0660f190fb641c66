// Stand-in for the brokerage's trading server and its broker directory (neither can be had here):
// the REST API and SignalR hubs the app calls, on 127.0.0.1, with its state in memory.
// Start: dotnet run --project stubs/Backend -- --port 5080 [--token-seconds 3600]
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Backend;
using Microsoft.AspNetCore.Http.Features;
using OtpNet;

int Arg(string name, int fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;

var app = BackendApp.Build(Arg("--port", 5080), TimeSpan.FromSeconds(Arg("--token-seconds", 3600)));
app.Run();

public static class BackendApp
{
    public static WebApplication Build(int port, TimeSpan tokenLifetime)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(new State(tokenLifetime));
        builder.Services.AddSingleton<Desk>();
        builder.Services.AddSignalR();
        builder.Services.AddHostedService<Ticker>();
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(Authenticate);
        app.MapHub<QuoteHub>("/hubs/quotes");
        app.MapHub<TradingHub>("/hubs/trading");
        MapAccounts(app);
        MapTrading(app);
        MapInfo(app);
        MapInvesting(app);
        return app;
    }

    /// <summary>
    /// Every path but sign-in, refresh and the broker directory needs a live access token, as a
    /// bearer header or (SignalR) the access_token query.
    /// </summary>
    private static async Task Authenticate(HttpContext ctx, Func<Task> next)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (path is "/api/auth/login" or "/api/auth/refresh" || path.StartsWith("/api/brokers"))
        {
            await next();
            return;
        }
        var state = ctx.RequestServices.GetRequiredService<State>();
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header[7..] : ctx.Request.Query["access_token"].ToString();
        long login;
        lock (state.Gate)
        {
            if (!state.AccessTokens.TryGetValue(token, out var t) || t.Expires < DateTime.UtcNow) login = 0;
            else login = t.Login;
        }
        if (login == 0)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        ctx.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, login.ToString())], "token"));
        await next();
    }

    private static long LoginOf(HttpContext ctx) => long.Parse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private static IResult Error(string message, int status = 400) => Results.Json(new { message }, statusCode: status);

    private static IResult Unauthorized(HttpContext ctx, string reason)
    {
        ctx.Response.StatusCode = 401;
        ctx.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = reason;
        return Results.Empty;
    }

    private static bool CodeFits(string secret, string? code) =>
        !string.IsNullOrWhiteSpace(code) &&
        new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1));

    private static void MapAccounts(WebApplication app)
    {
        var state = app.Services.GetRequiredService<State>();

        app.MapPost("/api/auth/login", (LoginRequest r, HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(r.Login, out var a) || a.Password != r.Password) return Results.Unauthorized();
                if (a.TotpSecret != null && string.IsNullOrWhiteSpace(r.TotpCode)) return Unauthorized(ctx, "TOTP code required");
                if (a.TotpSecret != null && !CodeFits(a.TotpSecret, r.TotpCode)) return Unauthorized(ctx, "Invalid TOTP code");
                a.Server = r.Server;
                state.Recalc(a);
                var t = state.IssueTokens(a.Login);
                return Results.Ok(new { accessToken = t.Access, refreshToken = t.Refresh, account = a });
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
        {
            lock (state.Gate)
            {
                if (!state.RefreshTokens.Remove(r.RefreshToken ?? "", out var login)) return Results.Unauthorized();
                var t = state.IssueTokens(login);
                return Results.Ok(new { accessToken = t.Access, refreshToken = t.Refresh, expiresAt = t.Expires });
            }
        });

        app.MapPost("/api/auth/logout", (RefreshRequest r) =>
        {
            lock (state.Gate) state.RefreshTokens.Remove(r.RefreshToken ?? "");
            return Results.Ok();
        });

        app.MapPost("/api/accounts/change-password", (PasswordRequest r, HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                var a = state.Accounts[LoginOf(ctx)];
                if (a.Password != r.OldPassword) return Error("Current password is incorrect");
                if ((r.NewPassword ?? "").Length < 6) return Error("New password must have at least 6 characters");
                a.Password = r.NewPassword!;
                return Results.Ok();
            }
        });

        app.MapPost("/api/accounts/reset-password", (PasswordRequest r, HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                var a = state.Accounts[LoginOf(ctx)];
                if (a.Password != r.OldPassword) return Error("Current password is incorrect");
                a.Password = State.Secret(5);
                return Results.Ok(new { password = a.Password });
            }
        });

        app.MapPost("/api/auth/2fa/setup", (HttpContext ctx) =>
        {
            var login = LoginOf(ctx);
            var secret = Base32Encoding.ToString(RandomNumberGenerator.GetBytes(20));
            lock (state.Gate) state.Accounts[login].PendingTotpSecret = secret;
            return Results.Ok(new { secret, provisioningUri = $"otpauth://totp/MT4Platform:{login}?secret={secret}&issuer=MT4Platform", qrCodeBase64 = "" });
        });

        app.MapPost("/api/auth/2fa/verify", (CodeRequest r, HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                var a = state.Accounts[LoginOf(ctx)];
                var secret = a.PendingTotpSecret ?? a.TotpSecret;
                if (secret == null || !CodeFits(secret, r.Code)) return Error("Invalid code");
                a.TotpSecret = secret;
                a.PendingTotpSecret = null;
                return Results.Ok();
            }
        });
    }

    private static void MapTrading(WebApplication app)
    {
        var state = app.Services.GetRequiredService<State>();
        var desk = app.Services.GetRequiredService<Desk>();

        app.MapGet("/api/market/symbols", () =>
            state.Symbols.Values.Select(s => new { s.Name, s.Description, s.Digits, s.MinLot, s.LotStep }));

        app.MapGet("/api/market/quotes/{symbol}", (string symbol) =>
        {
            lock (state.Gate)
                return state.Quotes.TryGetValue(symbol.ToUpperInvariant(), out var q) ? Results.Ok(q) : Error("Unknown symbol", 404);
        });

        app.MapGet("/api/market/history/{symbol}/{tf}", (string symbol, string tf, int? limit) =>
        {
            if (!state.Symbols.TryGetValue(symbol.ToUpperInvariant(), out var s)) return Error("Unknown symbol", 404);
            if (!State.Timeframes.TryGetValue(tf.ToUpperInvariant(), out var span)) return Error("Unknown timeframe", 404);
            lock (state.Gate) return Results.Ok(state.Bars(s, span, Math.Clamp(limit ?? 300, 1, 5000)));
        });

        async Task<IResult> Place(PlaceOrderRequest r, HttpContext ctx)
        {
            var (order, error) = await desk.Place(LoginOf(ctx), r);
            return order != null ? Results.Ok(order) : Error(error!);
        }
        app.MapPost("/api/orders", Place);
        app.MapPost("/api/orders/bracket", (PlaceBracketRequest r, HttpContext ctx) =>
        {
            r.Entry.StopLoss = r.StopLoss;
            r.Entry.TakeProfit = r.TakeProfit;
            return Place(r.Entry, ctx);
        });

        app.MapPut("/api/orders/{ticket:int}", async (int ticket, ModifyOrderRequest r, HttpContext ctx) =>
        {
            var login = LoginOf(ctx);
            Order? o;
            lock (state.Gate)
            {
                o = state.OpenOrders.FirstOrDefault(x => x.Ticket == ticket && x.Login == login);
                if (o != null)
                {
                    o.StopLoss = r.StopLoss;
                    o.TakeProfit = r.TakeProfit;
                    if (o.IsPending && r.Price > 0) o.OpenPrice = r.Price;
                }
            }
            if (o == null) return Error($"No open order #{ticket}", 404);
            await desk.PushOrder(login, "modified", o);
            return Results.Ok(o);
        });

        app.MapGet("/api/reports/analytics", (DateTime from, DateTime to, HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                var a = state.Accounts[LoginOf(ctx)];
                // The balance at the start of the range: today's less what was closed since.
                var start = a.Balance - a.History.Where(o => o.CloseTime >= from).Sum(o => o.Profit);
                var inRange = a.History.Where(o => o.CloseTime >= from && o.CloseTime <= to).Select(state.Closed);
                return Results.Ok(Report.Compute<Report>(inRange, start));
            }
        });

        app.MapPost("/api/backtest", (BacktestRequest r) =>
        {
            if (!state.Symbols.TryGetValue((r.Symbol ?? "").ToUpperInvariant(), out var s)) return Error($"Unknown symbol '{r.Symbol}'");
            if (!State.Timeframes.TryGetValue(r.TimeFrame ?? "", out var tf)) return Error($"Unknown timeframe '{r.TimeFrame}'");
            if (r.InitialBalance <= 0 || r.LotSize <= 0) return Error("Initial balance and lot size must be positive");
            List<Bar> bars;
            lock (state.Gate)
            {
                var count = (int)Math.Clamp((DateTime.UtcNow - r.From.ToUniversalTime()) / tf + 1, 1, 20000);
                bars = state.Bars(s, tf, count).Where(b => b.Time >= r.From.ToUniversalTime() && b.Time <= r.To.ToUniversalTime()).ToList();
            }
            try { return Results.Ok(BacktestResult.Run(r, s, bars)); }
            catch (ArgumentException ex) { return Error(ex.Message); }
        });
    }

    private static void MapInfo(WebApplication app)
    {
        var state = app.Services.GetRequiredService<State>();

        app.MapGet("/api/news", (int? take) => state.News.OrderByDescending(n => n.PublishedAt).Take(take ?? 30));

        app.MapGet("/api/alerts", (HttpContext ctx) =>
        {
            lock (state.Gate) return state.Alerts.Where(x => x.Login == LoginOf(ctx)).ToList();
        });
        app.MapPost("/api/alerts", (PriceAlert r, HttpContext ctx) =>
        {
            if (r.TriggerPrice <= 0) return Error("Trigger price must be positive");
            if (!state.Symbols.ContainsKey(r.Symbol.ToUpperInvariant())) return Error($"Unknown symbol '{r.Symbol}'");
            lock (state.Gate)
            {
                var alert = new PriceAlert { Id = state.NextId(), Login = LoginOf(ctx), Symbol = r.Symbol.ToUpperInvariant(), Direction = r.Direction, TriggerPrice = r.TriggerPrice, Note = r.Note, CreatedAt = DateTime.UtcNow };
                state.Alerts.Add(alert);
                return Results.Ok(alert);
            }
        });
        app.MapDelete("/api/alerts/{id:int}", (int id, HttpContext ctx) =>
        {
            lock (state.Gate)
                return state.Alerts.RemoveAll(x => x.Id == id && x.Login == LoginOf(ctx)) > 0 ? Results.Ok() : Error("No such alert", 404);
        });

        app.MapGet("/api/balance/me", (HttpContext ctx) =>
        {
            lock (state.Gate) return state.BalanceOps.Where(x => x.Login == LoginOf(ctx)).OrderByDescending(x => x.RequestedAt).ToList();
        });
        app.MapPost("/api/balance/request", (BalanceOperation r, HttpContext ctx) =>
        {
            if (r.Amount <= 0) return Error("Amount must be positive");
            if (r.Type is not ("Deposit" or "Withdrawal" or "InternalTransfer")) return Error($"Unknown operation '{r.Type}'");
            lock (state.Gate)
            {
                var op = new BalanceOperation { Id = state.NextId(), Login = LoginOf(ctx), Type = r.Type, Amount = r.Amount, Method = r.Method, Comment = r.Comment, Status = "Pending", RequestedAt = DateTime.UtcNow };
                state.BalanceOps.Add(op);
                return Results.Ok(op);
            }
        });

        app.MapGet("/api/discovery/strength", () =>
        {
            lock (state.Gate)
            {
                double Change(string m) => (state.Mid(m) / state.Symbols[m].BasePrice - 1) * 100;
                return State.Majors.SelectMany(m => new[] { m[..3], m[3..] }).Distinct().Select(c =>
                {
                    var changes = State.Majors.Where(m => m.Contains(c)).Select(m => m.StartsWith(c) ? Change(m) : -Change(m)).ToList();
                    return new { currency = c, strength = Math.Round(changes.Average(), 4), pairs = changes.Count };
                }).OrderByDescending(x => x.strength).ToList();
            }
        });
        app.MapGet("/api/discovery/screener", () =>
        {
            lock (state.Gate)
                return state.Symbols.Values.Select(s =>
                {
                    var q = state.Quotes[s.Name];
                    return new
                    {
                        symbol = s.Name, price = q.Bid, changePct = Math.Round((state.Mid(s.Name) / s.BasePrice - 1) * 100, 4),
                        volatilityPct = Math.Round((q.High - q.Low) / q.Low * 100, 4),
                        spreadPoints = Math.Round((q.Ask - q.Bid) / s.Point, 1), category = s.Category,
                    };
                }).OrderByDescending(x => Math.Abs(x.changePct)).ToList();
        });
        app.MapGet("/api/discovery/calendar", () => state.Calendar.OrderBy(e => e.Time));

        app.MapGet("/api/brokers/search", (string? q, HttpContext ctx) =>
        {
            var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return state.Brokers
                .Where(b => string.IsNullOrWhiteSpace(q) || b.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || b.Country.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(b => b with { ServerUrl = url });
        });
    }

    private static void MapInvesting(WebApplication app)
    {
        var state = app.Services.GetRequiredService<State>();
        var desk = app.Services.GetRequiredService<Desk>();

        app.MapGet("/api/pamm/funds", () => { lock (state.Gate) return state.Funds.ToList(); });
        app.MapGet("/api/pamm/positions", (HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                var mine = state.PammPositions.Where(p => p.InvestorLogin == LoginOf(ctx)).ToList();
                foreach (var p in mine.Where(p => p.Status == 0))
                {
                    p.CurrentValue = Math.Round(p.Units * state.Funds.First(f => f.Id == p.FundId).NavPerUnit, 2);
                    p.ProfitLoss = Math.Round(p.CurrentValue - p.AllocatedCapital, 2);
                }
                return mine;
            }
        });
        app.MapPost("/api/pamm/subscribe", async (SubscribePammRequest r, HttpContext ctx) =>
        {
            Account a;
            PammInvestor p;
            lock (state.Gate)
            {
                a = state.Accounts[LoginOf(ctx)];
                var f = state.Funds.FirstOrDefault(x => x.Id == r.FundId && x.IsActive);
                if (f == null) return Error($"Unknown fund {r.FundId}");
                if (r.Capital <= 0) return Error("Amount must be positive");
                if (r.Capital > a.Balance) return Error("Not enough balance");
                var units = r.Capital / f.NavPerUnit;
                if (!state.PammPositions.Any(x => x.FundId == f.Id && x.InvestorLogin == a.Login && x.Status == 0)) f.InvestorCount++;
                p = new PammInvestor { Id = state.NextId(), FundId = f.Id, FundName = f.Name, InvestorLogin = a.Login, AllocatedCapital = r.Capital, Units = Math.Round(units, 6), CurrentValue = r.Capital, JoinedAt = DateTime.UtcNow };
                state.PammPositions.Add(p);
                f.TotalUnits += p.Units;
                f.Aum = Math.Round(f.TotalUnits * f.NavPerUnit, 2);
                a.Balance = Math.Round(a.Balance - r.Capital, 2);
                state.Recalc(a);
            }
            await desk.PushAccount(a);
            return Results.Ok(p);
        });
        app.MapPost("/api/pamm/funds/{id:int}/withdraw", async (int id, HttpContext ctx) =>
        {
            Account a;
            List<PammInvestor> mine;
            lock (state.Gate)
            {
                a = state.Accounts[LoginOf(ctx)];
                mine = state.PammPositions.Where(x => x.FundId == id && x.InvestorLogin == a.Login && x.Status == 0).ToList();
                if (mine.Count == 0) return Error("No active allocation in this fund");
                var f = state.Funds.First(x => x.Id == id);
                foreach (var p in mine)
                {
                    p.CurrentValue = Math.Round(p.Units * f.NavPerUnit, 2);
                    p.ProfitLoss = Math.Round(p.CurrentValue - p.AllocatedCapital, 2);
                    p.Status = 1;
                    p.ExitedAt = DateTime.UtcNow;
                    f.TotalUnits -= p.Units;
                    a.Balance = Math.Round(a.Balance + p.CurrentValue, 2);
                }
                f.InvestorCount--;
                f.Aum = Math.Round(f.TotalUnits * f.NavPerUnit, 2);
                state.Recalc(a);
            }
            await desk.PushAccount(a);
            return Results.Ok(mine[^1]);
        });

        app.MapGet("/api/marketplace/signals", (int? take) =>
        {
            lock (state.Gate)
                return state.Listings.Select(l =>
                {
                    var owner = state.Accounts[l.OwnerLogin];
                    var trades = owner.History;
                    l.TradeCount = trades.Count;
                    l.WinRate = trades.Count > 0 ? Math.Round(100.0 * trades.Count(o => o.Profit > 0) / trades.Count, 2) : 0;
                    l.TotalProfit = Math.Round(trades.Sum(o => o.Profit), 2);
                    l.ProfitPercent = Math.Round(l.TotalProfit / owner.InitialDeposit * 100, 2);
                    l.SubscriberCount = state.Subscriptions.Count(s => s.ProviderId == l.Id && s.Status == "Active");
                    return l;
                }).Take(take ?? 50).ToList();
        });
        app.MapGet("/api/marketplace/signals/subscriptions", (HttpContext ctx) =>
        {
            lock (state.Gate) return state.Subscriptions.Where(s => s.SubscriberLogin == LoginOf(ctx)).ToList();
        });
        app.MapPost("/api/marketplace/signals/subscribe", async (SubscribeSignalRequest r, HttpContext ctx) =>
        {
            Account a;
            SignalSubscription sub;
            lock (state.Gate)
            {
                a = state.Accounts[LoginOf(ctx)];
                var l = state.Listings.FirstOrDefault(x => x.Id == r.ProviderId);
                if (l == null) return Error($"Unknown provider {r.ProviderId}");
                if (state.Subscriptions.Any(s => s.ProviderId == l.Id && s.SubscriberLogin == a.Login && s.Status == "Active"))
                    return Error($"Already subscribed to {l.DisplayName}");
                if (l.MonthlyPrice > a.Balance) return Error("Not enough balance");
                var now = DateTime.UtcNow;
                sub = new SignalSubscription { Id = state.NextId(), SubscriberLogin = a.Login, ProviderId = l.Id, ProviderName = l.DisplayName, Price = l.MonthlyPrice, StartedAt = now, RenewsAt = now.AddMonths(1) };
                state.Subscriptions.Add(sub);
                a.Balance = Math.Round(a.Balance - l.MonthlyPrice, 2);
                state.Recalc(a);
            }
            await desk.PushAccount(a);
            return Results.Ok(sub);
        });
        app.MapDelete("/api/marketplace/signals/subscriptions/{id:int}", (int id, HttpContext ctx) =>
        {
            lock (state.Gate)
            {
                var sub = state.Subscriptions.FirstOrDefault(s => s.Id == id && s.SubscriberLogin == LoginOf(ctx));
                if (sub == null) return Error("No such subscription", 404);
                sub.Status = "Cancelled";
                sub.CancelledAt = DateTime.UtcNow;
                return Results.Ok(sub);
            }
        });

        app.MapGet("/api/track-record/{login:long}", (long login) =>
        {
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(login, out var a)) return Error($"No account #{login}", 404);
                var trades = a.History.OrderBy(o => o.CloseTime).ToList();
                var r = Report.Compute<Report>(trades.Select(state.Closed), a.InitialDeposit);
                var months = trades.GroupBy(o => o.CloseTime!.Value.ToString("yyyy-MM")).Select(g => g.Sum(o => o.Profit)).ToList();
                // The report's equity curve as an index that starts at 100.
                var curve = r.EquityCurve.Select(p => new { time = p.Time, index = Math.Round(p.Equity / a.InitialDeposit * 100, 2) });
                var ledger = JsonSerializer.Serialize(trades.Select(o => new { o.Ticket, o.Symbol, o.Type, o.Lots, o.OpenPrice, o.ClosePrice, o.Profit, o.CloseTime }));
                var verified = state.Listings.Any(l => l.OwnerLogin == login);
                return Results.Ok(new
                {
                    login, displayName = a.Name, verified, verifiedSince = verified ? trades.FirstOrDefault()?.CloseTime : null,
                    tradeCount = trades.Count, totalReturnPercent = Math.Round(r.TotalProfit / a.InitialDeposit * 100, 2),
                    maxDrawdownPercent = r.MaxDrawdown, sharpe = r.SharpeRatio, profitFactor = r.ProfitFactor, winRatePercent = r.WinRate,
                    consistencyScore = months.Count > 0 ? Math.Round(100.0 * months.Count(p => p > 0) / months.Count, 1) : 0,
                    equityCurve = curve, ledgerHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ledger))).ToLowerInvariant(),
                });
            }
        });
    }
}
