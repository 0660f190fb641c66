namespace MT4Platform.Mobile.Services;

/// <summary>
/// Token result returned by the server, with the access token's expiry.
/// </summary>
public sealed record TokenResponse(string AccessToken, string RefreshToken, DateTime ExpiresAt);

public sealed record GeneratedPasswordResult(string Password);

/// <summary>
/// Sign-in result: the tokens and the signed-in account.
/// </summary>
public sealed record LoginResponse(string AccessToken, string RefreshToken, MT4Platform.Mobile.Models.Account Account);
