/*
 * Gates a saved login number and password behind the device's fingerprint prompt, which also
 * allows the alternative unlock. Every public path checks availability before prompting. Enabling
 * prompts first and then writes two SecureStorage entries. Unlocking reads both entries, needs
 * both to be non-empty, prompts, and only then returns the pair. Disable removes both entries.
 */
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

namespace MT4Platform.Mobile.Services;

public class BiometricService
{
    /// <summary>
    /// Prefix for both storage keys, with "_login" or "_pwd" appended; all three methods that touch
    /// storage must use the same suffixes.
    /// </summary>
    private const string CredKey = "mt4_biometric_creds";

    public async Task<bool> IsAvailableAsync()
    {
        var avail = await CrossFingerprint.Current.GetAvailabilityAsync();
        return avail == FingerprintAvailability.Available;
    }

    public async Task<bool> AuthenticateAsync(string reason = "Sign in to MT4 Platform")
    {
        // When no fingerprint hardware or enrolment is available, return false without showing a
        // prompt.
        if (!await IsAvailableAsync()) return false;
        var result = await CrossFingerprint.Current.AuthenticateAsync(new AuthenticationRequestConfiguration(
            title: "MT4 Platform",
            reason: reason)
        {
            AllowAlternativeAuthentication = true,
            CancelTitle = "Cancel",
        });
        // False when the user cancels or fails the check.
        return result.Authenticated;
    }

    /// <summary>Store credentials securely after successful password login. Requires future biometric unlock.</summary>
    public async Task<bool> EnableForCredentialsAsync(long login, string password)
    {
        if (!await IsAvailableAsync()) return false;
        // Authenticate first to confirm user is present, then save.
        var ok = await AuthenticateAsync("Enable biometric sign-in");
        if (!ok) return false;
        await SecureStorage.SetAsync(CredKey + "_login", login.ToString());
        await SecureStorage.SetAsync(CredKey + "_pwd", password);
        return true;
    }

    public async Task<(long Login, string Password)?> TryUnlockAsync()
    {
        if (!await IsAvailableAsync()) return null;
        var loginRaw = await SecureStorage.GetAsync(CredKey + "_login");
        var pwd = await SecureStorage.GetAsync(CredKey + "_pwd");
        if (string.IsNullOrEmpty(loginRaw) || string.IsNullOrEmpty(pwd)) return null;
        // The prompt comes after both stored values are found, so a device with nothing saved is
        // never asked to authenticate.
        if (!await AuthenticateAsync()) return null;
        // loginRaw was written by login.ToString() in EnableForCredentialsAsync.
        return (long.Parse(loginRaw), pwd);
    }

    public void Disable()
    {
        SecureStorage.Remove(CredKey + "_login");
        SecureStorage.Remove(CredKey + "_pwd");
    }
}
