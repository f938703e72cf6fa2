/*
 * Checks the barcode device handlers against the app's screens. It covers which devices stop
 * taking reads when the activity pauses and come back on resume, the status text each shows on the
 * Scanner and Scanner 2 preference pages, and that reads from each device search the list in front
 * or, when nothing matches, fill a new record. Enable turns the scanners on in the constructor and
 * off in Dispose, and each test class instance owns a sample server that it disposes.
 */
using System;
using Tests.Support;
using Xunit;
using static Tests.Support.ScanningApp;

namespace Tests.Scanning
{
    /// <summary>The barcode scanners: started with the screens, their state on the Scanner pages, their reads on the list.</summary>
    [Collection(InProcessApp.Name)]
    public class ScannerTests : IDisposable
    {
        private readonly SampleServer server = new SampleServer();
        private readonly RecordsApp app = RecordsApp.Instance;

        public ScannerTests()
        {
            Enable(app, true);
        }

        public void Dispose()
        {
            Enable(app, false);
            server.Dispose();
        }

        /// <summary>
        /// Reads the raw search text of the current tab's barcode box through app.Ui, as the other
        /// reads of the app's objects here do.
        /// </summary>
        private string Search() => app.Ui(() => app.List.Current.Barcode.RawSearchText);

        [Fact]
        public void ScannersFollowTheScreenAndShowTheirStateOnTheScannerPages()
        {
            RecordsApp.Open(server);
            Lifecycle(app, "Pause");                     // EMDK and GalteTec let go, Socket Mobile stays
            // A device that was let go answers "no such device" instead of "ok".
            Assert.Equal("no such device: emdk", app.Do("scan emdk WO"));
            Assert.Equal("no such device: galtetec", app.Do("scan galtetec WO"));
            Assert.Equal("ok", app.Do("scan socketmobile WO0"));
            Lifecycle(app, "Resume");
            Assert.Equal("ok", app.Do("scan emdk WO00"));
            // After resume the read reaches the list's search again.
            Assert.Equal("WO00", Search());

            app.Lines("back", "tap button_preferences");
            string page = app.Lines("tap Scanner", "screen");
            // Each status is an EditText on the page, matched by its exact text.
            Assert.Contains("EditText \"Socket S740 [E2D4A6]\"", page);
            Assert.Contains("EditText \"CYNENIA Reader: Connected\"", page);     // GalteTec takes the paired device
            // The regular expression passes either state.
            Assert.Matches("EditText \"EMDK (Idle|Waiting)\"", page);
            Assert.Contains("EditText \"Honeywell N6703 imager: Ready\"", page);
            page = app.Lines("tap \"Scanner 2\"", "screen");
            Assert.Contains("EditText \"smartSCANNDY 00:1C:97:14:2B:60\"", page);
            Assert.Contains("EditText \"CYNENIA Reader - 00:07:80:3C:21:0A\"", page);

            // Two devices are turned off, then the app pauses and resumes; afterwards the read
            // fails and the page shows them as not enabled.
            SetPrefs(app, ("EMDK/Enable", "0"), ("SocketMobile/Enable", "0"));
            Lifecycle(app, "Pause");
            Lifecycle(app, "Resume");
            Assert.Equal("no such device: emdk", app.Do("scan emdk WO"));
            page = app.Lines("tap Scanner", "screen");
            Assert.Contains("EditText \"EMDK not enabled\"", page);
            Assert.Contains("EditText \"Not enabled\"", page);
            app.Do("back");
        }

        [Fact]
        public void EachScannerSearchesTheListInFront()
        {
            app.Ui(Panmobile.Scanndy.Load);                                             // as the launcher's start loads it
            RecordsApp.Open(server);
            string[] devices = { "socketmobile", "emdk", "galtetec", "honeywell", "scanndy" };
            for (int i = 0; i < devices.Length; i++)
            {
                // The prefix grows by one character per device, from "WO" for the first to
                // "WO0000" for the fifth, so no search equals the one before.
                string code = "WO000000".Substring(0, i + 2);
                Assert.Equal("ok", app.Do("scan " + devices[i] + " " + code));
                Assert.Equal(code, Search());
            }
        }

        [Fact]
        public void ListInsertsAScanItCannotFind()
        {
            RecordsApp.Open(server);
            // No record has this key, so the list shows its empty message.
            app.Do("scan socketmobile WO000099");
            Assert.Contains("No Records Found", app.Screen());
            app.Do("tap \"Insert Record\"");
            Assert.Contains("Your licence has expired.", app.Screen());       // the new record opens behind the check
            Assert.Equal("WO000099", app.Ui(() =>
            {
                // The record stored under "New" in the Open tab's table is the one the insert
                // made; its Request ID must hold the scanned text.
                Cache.Table table = Forms.Tab(app, "Open").TabDef.Recordset.Table;
                return table.GetRecord("New").Str("Request ID");    // the list's new record
            }));
        }
    }
}
