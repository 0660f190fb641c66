/*
 * Wraps the trading server's REST API for the mobile app. It holds the server base URL and bearer
 * tokens, builds a fresh HttpClient for every request, and maps each endpoint to a typed method.
 * LoginAsync, or RestoreTokensAsync at startup, fills in the token and URL state. Every endpoint
 * method apart from login and logout goes through SendWithRefreshAsync, which on a 401 swaps the
 * refresh token for new tokens, saves them to SecureStorage and replays the request. Most read
 * methods turn a failed status into an empty array or null. Write methods throw, either through
 * EnsureSuccessStatusCode or with the server's message taken out by ExtractErrorAsync.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile.Models;

namespace MT4Platform.Mobile.Services;

/// <summary>
/// The base URL and both tokens are plain mutable members shared by every call made on one
/// instance, so a refresh or login done by one call changes the headers of later calls.
/// </summary>
public class ApiService
{
    /// <summary>
    /// Default server address. SetServer, LoginAsync or RestoreTokensAsync replace it.
    /// </summary>
    private string _baseUrl = "https://api.brokerage.example";
    public string BaseUrl => _baseUrl;
    /// <summary>
    /// Set by login, refresh and restore, cleared by logout, and read by CreateClient each time a
    /// client is built.
    /// </summary>
    public string? AccessToken { get; private set; }
    /// <summary>
    /// When this is null or empty, SendWithRefreshAsync hands a 401 back unchanged instead of
    /// trying a refresh.
    /// </summary>
    public string? RefreshToken { get; private set; }

    /// <summary>
    /// Each call builds a new client from the current base URL and token, so a token changed by a
    /// refresh is used by the next client. Callers dispose it with using.
    /// </summary>
    private HttpClient CreateClient()
    {
        // new Uri throws UriFormatException when the stored base URL is not an absolute address.
        var http = new HttpClient { BaseAddress = new Uri(_baseUrl) };
        if (AccessToken != null)
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
        return http;
    }

    public void SetServer(string url)
    {
        _baseUrl = url.StartsWith("http") ? url : "https://" + url;
    }

    /// <summary>
    /// Execute an API request; if the server returns 401, transparently use the
    /// refresh token to get a new access token from /api/auth/refresh and
    /// retry once. If refresh fails, the request is retried with the current token.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRefreshAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        // First attempt, sent with whatever access token is current.
        using var http = CreateClient();
        var resp = await send(http);
        // Any status other than 401 is passed through, and so is a 401 when there is no refresh
        // token to trade in. The caller then applies its own failure handling.
        if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized || string.IsNullOrEmpty(RefreshToken))
            return resp;

        // The 401 response is discarded because a replayed response takes its place.
        resp.Dispose();

        // Attempt refresh (dedicated throwaway client so we do not send the stale token)
        using var refreshHttp = new HttpClient { BaseAddress = new Uri(_baseUrl) };
        // Sends the body {"refreshToken": ...}. Exactly one refresh is attempted per call.
        var refreshResp = await refreshHttp.PostAsJsonAsync("/api/auth/refresh", new { refreshToken = RefreshToken });
        if (!refreshResp.IsSuccessStatusCode)
            return await SendNoRefresh(send); // retry original so caller gets the 401 they expect

        // A null body or an empty access token counts the same as a refused refresh.
        var tok = await refreshResp.Content.ReadFromJsonAsync<TokenResponse>();
        if (tok == null || string.IsNullOrEmpty(tok.AccessToken))
            return await SendNoRefresh(send);

        AccessToken = tok.AccessToken;
        // If the server leaves out a new refresh token, the old one is kept and stays usable for
        // the next refresh.
        if (!string.IsNullOrEmpty(tok.RefreshToken))
            RefreshToken = tok.RefreshToken;
        // Saving here means RestoreTokensAsync on the next start sees the refreshed pair, not the
        // stale one.
        await SecureStorage.SetAsync("access_token", AccessToken);
        // A null refresh token is stored as "", which later reads back as empty, so no refresh is
        // attempted after a restore.
        await SecureStorage.SetAsync("refresh_token", RefreshToken ?? "");

        // The replay uses a new client carrying the new token. A second 401 is returned as-is, so
        // there is no retry loop.
        return await SendNoRefresh(send);
    }

    /// <summary>
    /// Single attempt with no refresh handling. Replays use it so a refresh can never trigger
    /// another refresh.
    /// </summary>
    private async Task<HttpResponseMessage> SendNoRefresh(Func<HttpClient, Task<HttpResponseMessage>> send)
    {
        using var http = CreateClient();
        return await send(http);
    }

    public async Task<LoginResponse> LoginAsync(long login, string password, string server, string? totpCode = null)
    {
        // The server is set before the client is built, so the request and the stored server_url
        // both use the address with its scheme added.
        SetServer(server);
        using var http = CreateClient();
        // totpCode is left out of the JSON only when it is null. An empty string is still sent.
        var body = totpCode != null
            ? (object)new { login, password, server, totpCode }
            : new { login, password, server };
        var resp = await http.PostAsJsonAsync("/api/auth/login", body);
        // Throws HttpRequestException on a rejected login before any token is touched, so the
        // earlier tokens stay in place.
        resp.EnsureSuccessStatusCode();
        var result = await resp.Content.ReadFromJsonAsync<LoginResponse>()
            ?? throw new Exception("Invalid response");
        AccessToken = result.AccessToken;
        RefreshToken = result.RefreshToken;
        await SecureStorage.SetAsync("access_token", AccessToken);
        await SecureStorage.SetAsync("refresh_token", RefreshToken ?? "");
        // Saves the address with its scheme added, so RestoreTokensAsync reconnects to the same
        // server.
        await SecureStorage.SetAsync("server_url", _baseUrl);
        return result;
    }

    /// <summary>
    /// Meant for startup. A missing saved URL keeps the current base URL, and tokens that were
    /// never saved come back as null.
    /// </summary>
    public async Task RestoreTokensAsync()
    {
        var savedUrl = await SecureStorage.GetAsync("server_url");
        if (!string.IsNullOrEmpty(savedUrl)) _baseUrl = savedUrl;
        AccessToken = await SecureStorage.GetAsync("access_token");
        RefreshToken = await SecureStorage.GetAsync("refresh_token");
    }

    /// <summary>
    /// Checks only that an access token is present, not whether the server still accepts it.
    /// </summary>
    public bool HasToken => !string.IsNullOrEmpty(AccessToken);

    public async Task<Order[]> GetOpenOrdersAsync()
    {
        // An error status and an empty list look the same to the caller.
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/orders/open"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Order>();
        return await resp.Content.ReadFromJsonAsync<Order[]>() ?? Array.Empty<Order>();
    }

    public async Task<Order[]> GetHistoryAsync(DateTime from, DateTime to)
    {
        // The round-trip "O" format contains ':' and may contain '+', so it is escaped. Otherwise
        // '+' would be read as a space by the server.
        var resp = await SendWithRefreshAsync(http => http.GetAsync(
            $"/api/orders/history?from={Uri.EscapeDataString(from.ToString("O"))}&to={Uri.EscapeDataString(to.ToString("O"))}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Order>();
        return await resp.Content.ReadFromJsonAsync<Order[]>() ?? Array.Empty<Order>();
    }

    public async Task<Symbol[]> GetSymbolsAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/market/symbols"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Symbol>();
        return await resp.Content.ReadFromJsonAsync<Symbol[]>() ?? Array.Empty<Symbol>();
    }

/// <summary>
/// Fetches every quote in one request, and an error status gives an empty array.
/// </summary>
public async Task<Quote[]> GetQuotesAsync()
        {
            var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/market/quotes"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<Quote>();
        return await resp.Content.ReadFromJsonAsync<Quote[]>() ?? Array.Empty<Quote>();
    }

    public async Task<Quote?> GetQuoteAsync(string symbol)
    {
        // The symbol is escaped, so characters such as '/' cannot split the path.
        var resp = await SendWithRefreshAsync(http => http.GetAsync($"/api/market/quotes/{Uri.EscapeDataString(symbol)}"));
        // Null means either an error status or a JSON null body.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<Quote>();
    }

    /// <summary>
    /// Returns the raw JSON text without parsing it. A blank symbol or timeframe returns "[]"
    /// without any request. The timeframe is inserted into the path unescaped.
    /// </summary>
    public async Task<string> GetBarsRawAsync(string symbol, string timeframe, int limit = 300)
    {
        if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(timeframe)) return "[]";
        var resp = await SendWithRefreshAsync(http => http.GetAsync(
            $"/api/market/history/{Uri.EscapeDataString(symbol)}/{timeframe}?limit={limit}"));
        if (!resp.IsSuccessStatusCode) return "[]";
        return await resp.Content.ReadAsStringAsync();
    }

    public async Task<NewsItem[]> GetNewsAsync(int take = 30)
    {
        // take is sent as given, and any limit on it is up to the server.
        var resp = await SendWithRefreshAsync(http => http.GetAsync($"/api/news?take={take}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<NewsItem>();
        return await resp.Content.ReadFromJsonAsync<NewsItem[]>() ?? Array.Empty<NewsItem>();
    }

    public async Task<PriceAlertDto[]> GetAlertsAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/alerts"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<PriceAlertDto>();
        return await resp.Content.ReadFromJsonAsync<PriceAlertDto[]>() ?? Array.Empty<PriceAlertDto>();
    }

    /// <summary>
    /// A failure throws HttpRequestException carrying only the status, not the server's message.
    /// </summary>
    public async Task CreateAlertAsync(PriceAlertCreate req)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync("/api/alerts", req));
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteAlertAsync(int id)
    {
        var resp = await SendWithRefreshAsync(http => http.DeleteAsync($"/api/alerts/{id}"));
        resp.EnsureSuccessStatusCode();
    }

    public async Task<BalanceOperationDto[]> GetBalanceOpsAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/balance/me"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<BalanceOperationDto>();
        return await resp.Content.ReadFromJsonAsync<BalanceOperationDto[]>() ?? Array.Empty<BalanceOperationDto>();
    }

    public async Task RequestBalanceOpAsync(BalanceOpRequest req)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync("/api/balance/request", req));
        resp.EnsureSuccessStatusCode();
    }

    public async Task ModifyOrderAsync(int ticket, ModifyOrderRequest req)
    {
        // Uses PUT on the ticket's path, and a failure throws HttpRequestException without the
        // server's message.
        var resp = await SendWithRefreshAsync(http => http.PutAsJsonAsync($"/api/orders/{ticket}", req));
        resp.EnsureSuccessStatusCode();
    }

    public async Task<AnalyticsReportDto> GetAnalyticsAsync(DateTime from, DateTime to)
    {
        // Lowercase "o" is the same round-trip format as "O", so the date query matches
        // GetHistoryAsync.
        var url = $"/api/reports/analytics?from={Uri.EscapeDataString(from.ToString("o"))}&to={Uri.EscapeDataString(to.ToString("o"))}";
        var resp = await SendWithRefreshAsync(http => http.GetAsync(url));
        // Unlike the list readers, analytics throws with the server's message or the fallback
        // text.
        if (!resp.IsSuccessStatusCode) throw new Exception(await ExtractErrorAsync(resp, "Could not load analytics"));
        return await resp.Content.ReadFromJsonAsync<AnalyticsReportDto>();
    }

    public async Task<BacktestResultDto> RunBacktestAsync(BacktestRequest req)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync("/api/backtest", req));
        if (!resp.IsSuccessStatusCode) throw new Exception(await ExtractErrorAsync(resp, "Backtest failed"));
        return await resp.Content.ReadFromJsonAsync<BacktestResultDto>();
    }

    public async Task<CurrencyStrengthDto[]> GetStrengthAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/discovery/strength"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<CurrencyStrengthDto>();
        return await resp.Content.ReadFromJsonAsync<CurrencyStrengthDto[]>() ?? Array.Empty<CurrencyStrengthDto>();
    }

    public async Task<ScreenerRowDto[]> GetScreenerAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/discovery/screener"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<ScreenerRowDto>();
        return await resp.Content.ReadFromJsonAsync<ScreenerRowDto[]>() ?? Array.Empty<ScreenerRowDto>();
    }

    public async Task<EconEventDto[]> GetCalendarAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/discovery/calendar"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<EconEventDto>();
        return await resp.Content.ReadFromJsonAsync<EconEventDto[]>() ?? Array.Empty<EconEventDto>();
    }

    public async Task ChangePasswordAsync(string oldPassword, string newPassword)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync(
            "/api/accounts/change-password", new { oldPassword, newPassword }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not change password"));
    }

    /// <summary>
    /// On success the server sends back a generated password, and that string is returned. A body
    /// without one throws.
    /// </summary>
    public async Task<string> ResetPasswordAsync(string oldPassword)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync(
            "/api/accounts/reset-password", new { oldPassword = oldPassword }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not reset password"));
        var result = await resp.Content.ReadFromJsonAsync<GeneratedPasswordResult>();
        return result?.Password ?? throw new Exception("Server returned no password");
    }

    /// <summary>
    /// Reads the error body as JSON and returns its string "message" property. For example,
    /// {"message":"Insufficient margin"} gives that text, while {"message":42}, an empty body,
    /// non-JSON text or a JSON array give the fallback. The catch absorbs both the parse error and
    /// the exception TryGetProperty throws on non-objects.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (body.TryGetProperty("message", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String)
                return m.GetString() ?? fallback;
        }
        catch { }
        return fallback;
    }

    public async Task<Order> PlaceOrderAsync(PlaceOrderRequest req)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync("/api/orders", req));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Order rejected"));
        // Returns the order the server created, as sent back in the response body.
        return await resp.Content.ReadFromJsonAsync<Order>();
    }

    public async Task<Order> PlaceBracketAsync(PlaceBracketRequest req)
    {
        // Same flow as PlaceOrderAsync, posted to the bracket endpoint with its own fallback
        // message.
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync("/api/orders/bracket", req));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Bracket rejected"));
        return await resp.Content.ReadFromJsonAsync<Order>();
    }

    public async Task<BacktestResultDto?> RunTickBacktestAsync(TickBacktestRequest req)
    {
        var resp = await SendWithRefreshAsync(http => http.PostAsJsonAsync("/api/backtest/tick", req));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Tick backtest failed"));
        // The response wraps the result, and null comes back when the wrapper or its Result is
        // missing.
        var ea = await resp.Content.ReadFromJsonAsync<EaBacktestResponse>();
        return ea?.Result;
    }

    public async Task<PammFundDto[]> GetPammFundsAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/pamm/funds"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<PammFundDto>();
        return await resp.Content.ReadFromJsonAsync<PammFundDto[]>() ?? Array.Empty<PammFundDto>();
    }

    public async Task<PammInvestorDto[]> GetPammPositionsAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/pamm/positions"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<PammInvestorDto>();
        return await resp.Content.ReadFromJsonAsync<PammInvestorDto[]>() ?? Array.Empty<PammInvestorDto>();
    }

    public async Task<PammInvestorDto?> SubscribePammAsync(int fundId, double capital)
    {
        var resp = await SendWithRefreshAsync(http =>
            http.PostAsJsonAsync("/api/pamm/subscribe", new SubscribePammRequest { FundId = fundId, Capital = capital }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not invest"));
        return await resp.Content.ReadFromJsonAsync<PammInvestorDto>();
    }

    public async Task<PammInvestorDto?> WithdrawPammAsync(int fundId)
    {
        var resp = await SendWithRefreshAsync(http =>
            http.PostAsJsonAsync($"/api/pamm/funds/{fundId}/withdraw", new { }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not withdraw"));
        return await resp.Content.ReadFromJsonAsync<PammInvestorDto>();
    }

    public async Task<SignalListingDto[]> GetSignalListingsAsync(int take = 50)
    {
        // take goes into the query string as given.
        var resp = await SendWithRefreshAsync(http => http.GetAsync($"/api/marketplace/signals?take={take}"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<SignalListingDto>();
        return await resp.Content.ReadFromJsonAsync<SignalListingDto[]>() ?? Array.Empty<SignalListingDto>();
    }

    public async Task<SignalSubscriptionDto[]> GetSignalSubscriptionsAsync()
    {
        var resp = await SendWithRefreshAsync(http => http.GetAsync("/api/marketplace/signals/subscriptions"));
        if (!resp.IsSuccessStatusCode) return Array.Empty<SignalSubscriptionDto>();
        return await resp.Content.ReadFromJsonAsync<SignalSubscriptionDto[]>() ?? Array.Empty<SignalSubscriptionDto>();
    }

    public async Task<SignalSubscriptionDto?> SubscribeSignalAsync(int providerId)
    {
        var resp = await SendWithRefreshAsync(http =>
            http.PostAsJsonAsync("/api/marketplace/signals/subscribe",
                new SubscribeToProviderRequest { ProviderId = providerId }));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not subscribe"));
        return await resp.Content.ReadFromJsonAsync<SignalSubscriptionDto>();
    }

    public async Task CancelSignalSubscriptionAsync(int subscriptionId)
    {
        var resp = await SendWithRefreshAsync(http =>
            http.DeleteAsync($"/api/marketplace/signals/subscriptions/{subscriptionId}"));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not cancel"));
    }

    public async Task<TrackRecordDto?> GetTrackRecordAsync(long login)
    {
        // Reads the track record of the account number given in the path. Any error status gives
        // null.
        var resp = await SendWithRefreshAsync(http => http.GetAsync($"/api/track-record/{login}"));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<TrackRecordDto>();
    }

    public async Task<TwoFactorSetup?> Setup2FAAsync()
    {
        var resp = await SendWithRefreshAsync(http =>
            http.PostAsJsonAsync("/api/auth/2fa/setup", new { }));
        // Null covers both an error status and an empty or null JSON body.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<TwoFactorSetup>();
    }

    public async Task<bool> Verify2FAAsync(string code)
    {
        var resp = await SendWithRefreshAsync(http =>
            http.PostAsJsonAsync("/api/auth/2fa/verify", new { code }));
        // Only the status is returned. Network exceptions still reach the caller.
        return resp.IsSuccessStatusCode;
    }

    public async Task LogoutAsync()
    {
        // Revoke refresh token server-side so the account cannot use it again
        if (RefreshToken != null)
        {
            // Errors in reaching the server, a base URL that is no valid address included, are
            // swallowed so that local sign-out always completes. The response is not checked either.
            try
            {
                using var http = CreateClient();
                await http.PostAsJsonAsync("/api/auth/logout", new { refreshToken = RefreshToken });
            }
            catch { }
        }
        // Local state is cleared whatever the server replied. server_url is not removed, so the
        // next login or restore keeps the same server.
        AccessToken = null;
        RefreshToken = null;
        // Remove is synchronous, so both keys are gone before the method returns.
        SecureStorage.Remove("access_token");
        SecureStorage.Remove("refresh_token");
    }
}
