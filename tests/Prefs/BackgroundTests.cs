using System.IO;
using Tests.Support;
using Xunit;

namespace Tests.Prefs
{
    /// <summary>What reaches the app from outside: the update timer, push messages, lanlavo:// links.</summary>
    public class BackgroundTests
    {
        /// <summary>
        /// Sets a work order's Summary in the server's store, locking the store while it writes.
        /// The column is found by name, and `Touch` stamps a new Modified time so that the next
        /// update fetches the record.
        /// </summary>
        private static void ChangeOnServer(SampleServer server, string key, string summary)
        {
            var store = server.Server.Store;
            lock (store)
            {
                var form = store.GetForm("WorkOrder");
                var record = form.Records[key];
                record.Values[form.Find("Summary").Id] = summary;
                record.Modified = form.Touch();
            }
        }

        [Fact]
        public void TimerUpdatesTheAppInFrontButNotThePreferences()
        {
            using var walk = new Walk();
            var app = walk.App;
            // Turns on timed updates and saves them before the server changes.
            app.Do("tap button_preferences", "tap Update", "tap \"Update on a timer\"", "tap Save");

            ChangeOnServer(walk.Server, "WO000002", "Boiler replaced");
            // A timer tick that arrives while Preferences is open is aborted.
            Assert.Contains("abort while in preferences", app.Do("tap button_preferences", "alarm"));
            app.Do("back", "tap \"Work Orders\"");
            // The same tick with the Work Orders list in front runs the update and shows the new
            // summary.
            Assert.Contains("WO000002 - Boiler replaced", app.Do("alarm", "screen"));
        }

        [Fact]
        public void PushShowsTheMessageAndOpensTheAppItNames()
        {
            using var walk = new Walk();
            var app = walk.App;
            // The mode is switched to push updates and saved before the message arrives.
            app.Do("tap button_preferences", "tap Update", "tap \"Update on push message\"", "tap Save", "tap \"Work Orders\"", "back");
            // With AutoPush the message also starts an update.
            ChangeOnServer(walk.Server, "WO000002", "Boiler replaced");
            // The update runs behind the message; the user reads it a while.
            string shown = app.Do("push \"message=New work\" \"script=Work Orders\"", "wait 5", "screen");
            Assert.Contains("\"Notification\"", shown);
            Assert.Contains("New work", shown);
            // The update that ran behind the message is seen once the dialog is dismissed.
            Assert.Contains("WO000002 - Boiler replaced", app.Do("tap OK", "screen"));
            // A message naming a record opens it, behind the licence check.
            app.Do("back", "push \"message=See this\" \"script=Work Orders\" key=WO000001", "wait 5");
            // The record named by `key` opens only after the licence message.
            Assert.Contains("Your licence has expired.", app.Do("tap OK", "screen"));
        }

        [Fact]
        public void UrlAsksToChangeThePreferencesItCarries()
        {
            using var walk = new Walk();
            var app = walk.App;
            // The link carries a plain key (`timeout`) and a `Section/key` pair
            // (`General/LauncherType`). Both are saved only after the user answers Yes.
            string asked = app.Do("intent android.intent.action.VIEW \"lanlavo://demo?timeout=30&General/LauncherType=Table\"", "screen");
            Assert.Contains("Change preferences?", asked);
            app.Do("tap Yes");
            string prefs = Steps.Prefs(app);
            Assert.Contains("<Item name=\"timeout\">30</Item>", prefs);
            Assert.Contains("<Item name=\"LauncherType\">Table</Item>", prefs);
        }
    }
}
