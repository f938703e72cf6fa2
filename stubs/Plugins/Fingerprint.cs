// Stand-in for the Xamarin fingerprint plugin (Plugin.Fingerprint.CrossFingerprint): this device has
// no fingerprint enrolled, so it is unavailable, until the host runner ("finger enroll") or a test
// enrols one (Enrolled). An authentication waits for a finger on the sensor (Touch, the runner's
// "finger touch match|other"), which succeeds when the finger matches (Matches).
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public partial interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
    }

    public partial class AuthenticationHelpTexts
    {
        public string MovedTooFast { get; set; }
    }

    public partial class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason) { }

        public string CancelTitle { get; set; }
        public string FallbackTitle { get; set; }
        public bool AllowAlternativeAuthentication { get; set; }
        public AuthenticationHelpTexts HelpTexts { get; } = new AuthenticationHelpTexts();
    }

    public partial class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; set; }
    }
}

namespace Plugin.Fingerprint
{
    public static partial class CrossFingerprint
    {
        private static readonly IFingerprint current = new DeviceFingerprint();
        private static Func<Android.App.Activity> activityResolver;

        public static IFingerprint Current { get { return current; } }

        /// <summary>A fingerprint is enrolled on the device (none at start).</summary>
        public static bool Enrolled { get; set; }

        /// <summary>The next touch matches the enrolled fingerprint (no at start).</summary>
        public static bool Matches { get; set; }

        // The authentication waiting for a finger, if any.
        private static TaskCompletionSource<FingerprintAuthenticationResult> waiting;

        /// <summary>
        /// A finger on the sensor: a matching one ends the waiting authentication as authenticated;
        /// another is not recognised and the sensor goes on waiting, as Android's does. False when
        /// nothing waits for a finger.
        /// </summary>
        public static bool Touch()
        {
            var w = waiting;
            if (w == null) return false;
            if (Enrolled && Matches)
            {
                waiting = null;
                w.TrySetResult(new FingerprintAuthenticationResult { Authenticated = true });
            }
            return true;
        }

        public static void SetCurrentActivityResolver(Func<Android.App.Activity> resolver) { activityResolver = resolver; }

        private sealed class DeviceFingerprint : IFingerprint
        {
            public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false)
            {
                return Task.FromResult(Enrolled);
            }

            public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
            {
                if (authRequestConfig == null)
                    throw new ArgumentNullException(nameof(authRequestConfig));
                if (activityResolver == null || activityResolver() == null)
                    throw new InvalidOperationException("No current activity to show the fingerprint dialog in.");
                waiting = new TaskCompletionSource<FingerprintAuthenticationResult>();
                return waiting.Task;
            }
        }
    }
}
