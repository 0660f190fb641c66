using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile;

public partial class App : Application
{
    private readonly ApiService _api;

    public App(ApiService api)
    {
        InitializeComponent();
        _api = api;
        MainPage = new AppShell();
    }

    private bool _isLocked;
    /// <summary>
    /// Defaults to DateTime.MinValue, so a resume with no earlier sleep counts as a long absence
    /// and prompts.
    /// </summary>
    private DateTime _backgroundedAt;
    private static readonly TimeSpan LockTimeout = TimeSpan.FromMinutes(5);

    protected override void OnSleep()
    {
        base.OnSleep();
        _backgroundedAt = DateTime.UtcNow;
    }

    protected override async void OnResume()
    {
        base.OnResume();

        // Only require biometric if app was backgrounded for a while
        if (DateTime.UtcNow - _backgroundedAt < LockTimeout)
            return;

        // Only if logged in
        if (!_api.HasToken)
            return;

        // Already locked — only one prompt at a time
        if (_isLocked)
            return;

        await RequestBiometricVerificationAsync();
    }

    private async Task RequestBiometricVerificationAsync()
    {
        // Set before the first await so a resume that arrives while the prompt is open returns
        // early instead of prompting twice.
        _isLocked = true;
        try
        {
            var passed = await CheckBiometricAsync();
            if (!passed)
            {
                // Failed or cancelled — force logout
                await _api.LogoutAsync();
                await Shell.Current.GoToAsync("//login");
            }
        }
        catch
        {
            // biometric not available — skip
        }
        finally
        {
            // Cleared in finally so an exception never leaves later resumes blocked.
            _isLocked = false;
        }
    }

    private static async Task<bool> CheckBiometricAsync()
    {
        bool available;
        try
        {
            available = await Plugin.Fingerprint.CrossFingerprint.Current.IsAvailableAsync();
        }
        catch
        {
            // biometric not enabled or not available — allow through
            return true;
        }

        // A device without biometrics lets the user through; only a failed or cancelled check logs
        // out.
        if (!available)
            return true;

        try
        {
            var request = new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration(
                "MT4 Platform", "Verify your identity to continue");

            var result = await Plugin.Fingerprint.CrossFingerprint.Current.AuthenticateAsync(request);
            return result.Authenticated;
        }
        catch
        {
            // verification could not be completed — require login again
            return false;
        }
    }
}
