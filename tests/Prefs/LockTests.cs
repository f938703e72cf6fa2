/*
 * Checks the app's locks and a change of user. Each test prepares the sample store before starting
 * (secure app, location required, or a Reauthenticate preference sent from the server). It then
 * lets time pass with `wait` and polls with `Steps.Until` until the lock screen text appears. The
 * unlock step is then tried with a wrong and a right password, a fingerprint, a location switch or
 * a change of user.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Tests.Support;
using Xunit;

namespace Tests.Prefs
{
    /// <summary>The inactivity, location and licence locks, and a change of user.</summary>
    public class LockTests
    {
        [Fact]
        public void SecureAppLocksWhenIdleAndUnlocksOnlyWithThePassword()
        {
            // Adds `secure="true"` to the sample app's APPLICATION element before the app starts.
            using var walk = new Walk(prepareStore: s => Steps.App(s, "secure=\"true\""));
            var app = walk.App;
            app.Do("tap \"Work Orders\"");
            // After the first wait the list is still shown. The lock comes only after the further
            // wait and polling.
            Assert.Contains("\"Work orders (", app.Do("wait 3000", "screen"));
            app.Do("wait 700");
            Assert.Contains("Change User", Steps.Until(app, "The network is locked"));

            // A wrong password keeps the lock.
            Assert.Contains("The password is not correct.", app.Do("type Password wrong", "tap Login", "screen"));
            // The right password returns to the Open tab.
            Assert.Contains("tabs: [Open]", app.Do("tap OK", "type Password demo123", "tap Login", "screen"));
        }

        [Fact]
        public void EnrolledFingerUnlocksAndAnotherDoesNot()
        {
            using var walk = new Walk(prepareStore: s => Steps.App(s, "secure=\"true\""));
            var app = walk.App;
            // A finger is enrolled before fingerprints are turned on in Network preferences and
            // saved, then the app is left idle until it locks.
            app.Do("finger enroll", "tap button_preferences", "tap Network", "tap \"Use Fingerprints\"", "tap Save", "tap \"Work Orders\"", "wait 3000", "wait 700");
            Assert.Contains("You can also unlock with your fingerprint.", Steps.Until(app, "The network is locked"));
            // A finger that is not enrolled leaves the lock screen up.
            Assert.Contains("The network is locked", app.Do("finger touch other", "screen"));
            Assert.Contains("tabs: [Open]", app.Do("finger touch match", "screen"));
        }

        [Fact]
        public void ChangeUserClearsTheCredentialsAndLogsIn()
        {
            using var walk = new Walk(prepareStore: s => Steps.App(s, "secure=\"true\""));
            var app = walk.App;
            app.Do("tap \"Work Orders\"", "wait 3700");
            Steps.Until(app, "Change User");
            app.Do("tap \"Change User\"");
            Assert.Contains("Preference.LoginDialog", app.Do("tap OK", "screen"));
            // After Change User, the saved preferences no longer hold the password.
            Assert.DoesNotContain("demo123", Steps.Prefs(app));
        }

        [Fact]
        public void AppThatNeedsLocationLocksWhileLocationIsOff()
        {
            using var walk = new Walk(prepareStore: s => Steps.App(s, "locationrequired=\"true\""));
            var app = walk.App;
            Assert.Contains("tabs: [Open]", app.Do("tap \"Work Orders\"", "wait 6", "screen"));
            app.Do("location off");
            // With location off, the app locks and offers to open the settings. Turning location
            // back on clears the lock.
            Assert.Contains("Take me to settings..", Steps.Until(app, "needs your location"));
            app.Do("location on");
            Assert.Contains("tabs: [Open]", Steps.Until(app, "tabs: [Open]"));
        }

        [Fact]
        public void PasswordIsAskedAgainAfterTheReauthenticateDays()
        {
            // The server's preferences give Reauthenticate = 1.
            using var walk = new Walk(prepareStore: s => Steps.Pref(s, "System", "Reauthenticate", "1"));
            var app = walk.App;
            // Just logged in: the record's licence check comes first.
            app.Do("tap \"Work Orders\"");
            Assert.Contains("Your licence has expired.", app.Do("tap \"WO000002 - Annual boiler check\"", "screen"));

            string prefs = Path.Combine(app.Home, "_Preferences.xml");
            long twoDaysAgo = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds();
            // Rewrites `password_time` in the saved preferences to two days ago, in Unix seconds.
            // `${1}` keeps the matched prefix. The restart makes the app read the edited file.
            File.WriteAllText(prefs, Regex.Replace(File.ReadAllText(prefs), "(\"password_time\">)\\d+", "${1}" + twoDaysAgo));
            app.Restart();
            app.Do("tap \"Work Orders\"");
            // Because the password is older than the Reauthenticate limit, the lock now comes
            // before the licence check.
            Assert.Contains("The network is locked", app.Do("tap \"WO000002 - Annual boiler check\"", "screen"));
            Assert.Contains("tabs: [Open]", app.Do("type Password demo123", "tap Login", "screen"));
            // After logging in again, the record goes back to the licence check seen before the
            // restart.
            Assert.Contains("Your licence has expired.", app.Do("tap \"WO000002 - Annual boiler check\"", "screen"));
        }
    }
}
