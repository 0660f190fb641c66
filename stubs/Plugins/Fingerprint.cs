// Stand-in for Plugin.Fingerprint (no registry here serves it), a device's fingerprint reader:
// nothing is enrolled and every prompt fails until whoever runs the app (a phone host or a test)
// sets Enrolled and Answer.
namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAvailability { Available, NoFingerprint }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason) { Title = title; Reason = reason; }
        public string Title { get; }
        public string Reason { get; }
        public bool AllowAlternativeAuthentication { get; set; }
        public string CancelTitle { get; set; } = "";
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; init; }
    }
}

namespace Plugin.Fingerprint
{
    using Plugin.Fingerprint.Abstractions;

    public class CrossFingerprint
    {
        public static CrossFingerprint Current { get; } = new();

        /// <summary>Whether a finger is enrolled on the device.</summary>
        public bool Enrolled { get; set; }

        /// <summary>The person at the prompt: true when the finger is accepted.</summary>
        public Func<AuthenticationRequestConfiguration, Task<bool>>? Answer { get; set; }

        public Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false) =>
            Task.FromResult(Enrolled ? FingerprintAvailability.Available : FingerprintAvailability.NoFingerprint);

        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(Enrolled);

        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration request)
        {
            var ok = Enrolled && Answer != null && await Answer(request);
            return new FingerprintAuthenticationResult { Authenticated = ok };
        }
    }
}
