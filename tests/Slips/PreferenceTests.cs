/*
 * Checks a failed login, the Network page's connection test, and that a preferences section
 * holding only a lock time is left out of the saved file.
 */
using System.IO;
using Tests.Support;
using Xunit;

namespace Tests.Slips
{
    /// <summary>Slips in the preferences, the login page and the Network page.</summary>
    [Collection(InProcessApp.Name)]
    public class PreferenceTests
    {
        [Fact]
        public void AFailedLoginLeavesTheUserLoggedOut()
        {
            using var server = new SampleServer();
            // The device folder is made here so that both starts share it; HostedApp keeps a
            // folder it was given, so the test deletes it at the end.
            string device = Folders.Fresh("device");
            using (var app = new HostedApp(device))
                Walk.LogIn(app, server.Address, password: "wrong");
            using (var again = new HostedApp(device))
                Assert.Contains("Preference.LoginDialog", again.Started);
            Folders.Delete(device);
        }

        [Fact]
        public void TheNetworkPagesTestConnectsWithAnAppsNetworkOptions()
        {
            using var walk = new Walk();
            walk.Do("tap button_preferences", "tap Network", "tap Test");
            Assert.Contains("Connected to Server", walk.App.Screen());
        }

        [Fact]
        public void ASectionHoldingOnlyALockTimeIsNotSaved()
        {
            var file = RecordsApp.Instance.Ui(() =>
            {
                // Only the lock time is set in this section before the save, so the written file
                // must not name the section.
                Common.Preferences.Set("Network-Slips", Common.Preferences.AttrLockTime, 5);
                Common.Preferences.Instance.Save();
                return File.ReadAllText(Path.Combine(Global.Constants.HomePath, Common.Preferences.filename));
            });
            Assert.DoesNotContain("Network-Slips", file);
        }
    }
}
