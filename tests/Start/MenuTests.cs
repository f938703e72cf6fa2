/*
 * Drives the launcher's toolbar and Logout item and checks the screens and cache file that follow.
 */
using System.IO;
using Tests.Support;
using Xunit;

namespace Tests.Start
{
    // The launcher's menu (its toolbar icons and the Logout item).
    public class MenuTests
    {
        [Fact]
        public void UpdateAllDownloadsServerChangesAndClearCacheDeletesThem()
        {
            using var walk = new Walk();
            walk.Do("tap \"Work Orders\"", "back");
            var store = walk.Server.Server.Store;
            // The record is edited under the store's lock, and Touch gives it a new modified stamp
            // so the next update fetches it.
            lock (store)
            {
                var form = store.GetForm("WorkOrder");
                var rec = form.Records["WO000002"];
                rec.Values[form.Find("Summary").Id] = "Boiler service";
                rec.Modified = form.Touch();
            }
            // button_update downloads server changes into the cache, so reopening the app shows
            // the new summary.
            walk.Do("tap button_update");
            Assert.Contains("TextView \"WO000002 - Boiler service\"", walk.Do("tap \"Work Orders\"", "screen"));
            // Clear Cache, confirmed with Yes, deletes WorkOrders.db and then reports it.
            walk.Do("back", "tap button_clear", "tap Yes");
            Assert.False(File.Exists(Path.Combine(walk.App.Home, "WorkOrders.db")));
            Assert.Contains("TextView \"Cache deleted\"", walk.Do("tap OK", "screen"));
        }

        [Fact]
        public void PreferencesOpenAndLogoutReturnsToTheLogin()
        {
            using var walk = new Walk();
            Assert.Contains("tabs: [General] Network Update Scanner", walk.Do("tap button_preferences", "screen"));
            // Leaving preferences asks to save, and "Don't Save" discards the changes and returns
            // to the launcher.
            walk.Do("back", "tap \"Don't Save\"");
            Assert.Contains("activity Launcher.Launcher", walk.App.Screen());
            walk.Do("tap Logout");
            Assert.Contains("activity Preference.LoginDialog", walk.App.Screen());
            // The logout is kept, so a restart opens the login dialog too.
            Assert.Contains("activity Preference.LoginDialog", walk.App.Restart());
        }
    }
}
