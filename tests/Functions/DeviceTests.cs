/*
 * Tests that script functions reading the device's position, scanners and RFID reader write their
 * results into the open form's record and into script variables. Each test builds a form through
 * the shared FunctionsApp fixture and drives the running app with text commands such as "tap Go".
 * It then reads fields on the UI thread through Field or f.Var. The RFID tests run inside
 * WithReader, which switches the reader on in preferences, waits until its status reports it
 * connected, and seeds one tag. WithReader switches the reader off again in a finally block, so
 * later tests start without it.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Locations;
using Devices;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions on the device's position, its scanners and the RFID reader.</summary>
    [Collection(InProcessApp.Name)]
    public class DeviceTests : IClassFixture<FunctionsApp>
    {
        /// <summary>
        /// One FunctionsApp instance is shared by every test in the class (xUnit class fixture), so
        /// variables a test sets can still hold their values in the next test.
        /// </summary>
        private readonly FunctionsApp f;
        public DeviceTests(FunctionsApp fixture) { f = fixture; }

        /// <summary>
        /// Reads through App.Ui so the record is touched on the app's UI thread, and returns the
        /// field's value as text.
        /// </summary>
        private string Field(Recview.RScript form, string name) => f.App.Ui(() => form.Rec.Str(name));

        [Fact]
        public void GetLocationWritesTheDevicesPosition()
        {
            // The latitude, longitude and accuracy outputs go to the fields Latitude, Longitude
            // and Distance. The SUCCESS list sets %gps, so 'fix' shows that the location call
            // succeeded.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='GetLocation' latitude='Latitude' longitude='Longitude' accuracy='Distance'>" +
                "<SUCCESS activate='ModifyFields'><FIELD name='%gps' data='fix'/></SUCCESS></ONCLICK>"));
            // Gives the app the position 51.9225, 4.47917 with accuracy 20 before the tap, and the
            // assertion expects exactly these three strings back.
            f.App.Do("location 51.9225 4.47917 20");                                 // the runner's line
            f.App.Do("tap Go");
            Assert.Equal(new[] { "51.9225", "4.47917", "20", "fix" }, new[] { Field(form, "Latitude"), Field(form, "Longitude"), Field(form, "Distance"), f.Var("%gps") });
        }

        [Fact]
        public void GetRouteWritesTheDistanceToTheDevice()
        {
            // Sets the device position directly on LocationManager. The route starts from the
            // form's Latitude and Longitude fields.
            LocationManager.SetDeviceLocation(52.0894, 5.1101, 10);
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='GetRoute' startlatitude='Latitude' startlongitude='Longitude' routedistance='Distance' routetime='Address'>" +
                "<SUCCESS activate='ModifyFields'><FIELD name='%route' data='found'/></SUCCESS></ONCLICK>"));
            f.App.Do("tap Go");
            Assert.Equal("found", f.Var("%route"));
            // The pattern accepts 30 to 39 km with at most one decimal, for example "35.2 km", so
            // the exact distance formula does not matter.
            Assert.Matches("^3[0-9](\\.[0-9])? km$", Field(form, "Distance"));      // Amsterdam to Utrecht, about 35 km straight
            // The route time is written into Address. This check only proves that the field
            // changed, not what it now holds.
            Assert.NotEqual("Dam 1, Amsterdam", Field(form, "Address"));
        }

        [Fact]
        public void ShowMapOpensTheMapsAppAtTheRecordsPosition()
        {
            f.Go("<ONCLICK activate='ShowMap' latitude='Latitude' longitude='Longitude'/>");
            // Single requires exactly one intent to have been handed to another app. The comma
            // between the two coordinates arrives URL-encoded as %2C.
            Assert.Equal("http://maps.google.com/maps?q=52.3731%2C4.8926", f.App.Ui(() => ActivityThread.OutsideIntents.Single().Data.ToString()));
        }

        [Fact]
        public void FakeBarcodeScansAValueIntoTheForm()
        {
            // The form holds the button and a Notes textbox that accepts scans. {Request ID} in
            // value is filled from the record before the fake scan, giving TAG-WO000001.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='FakeBarcode' value='TAG-{Request ID}'/>") + "<TEXTBOX name='Notes' acceptscan='1'/>");
            f.App.Do("tap Go");
            Assert.Contains("TAG-WO000001", Field(form, "Notes"));
        }

        [Fact]
        public void FakeMultiScanDeliversTheListToOnMultiScan()
        {
            // The scanned values reach ONMULTISCAN through %barcode as one comma-joined string,
            // which the event copies into Address.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='FakeMultiScan' value='A1,B2,{Request ID}'/>"),
                events: "<ONMULTISCAN activate='ModifyFields'><FIELD name='Address' data='{%barcode}'/></ONMULTISCAN>");
            f.App.Do("tap Go");
            Assert.Equal("A1,B2,WO000001", Field(form, "Address"));
        }

        // The reader connected as the Scanner 2 page's Enable connects it; off again afterwards.
        private void WithReader(System.Action run)
        {
            // Sets the Enable preference, saves it and reinitialises the reader, all on the UI
            // thread. '1' turns the reader on and '0' turns it off.
            void Enable(string on) => f.App.Ui(() => { Common.Preferences.Set("Cynenia", "Enable", on); Common.Preferences.Instance.Save(); UI.DrabelioApplication.Instance.InitCynenia(false); });
            Enable("1");
            try
            {
                // Connecting finishes later, so the status is polled for up to 10 s. If the poll
                // times out, the test fails before run executes, and the finally block still turns
                // the reader off.
                Assert.True(SpinWait.SpinUntil(() => f.App.Ui(() => UI.DrabelioApplication.Instance.CyneniaStatus).Contains("CYNENIA Reader"), 10000));
                // Seeds the reader with the single tag 3000E2001111, so any other tag a test asks
                // for is a miss.
                RfidReader.Instance.SetField(new[] { "3000E2001111" });
                run();
            }
            finally { Enable("0"); }
        }

        [Fact]
        public void CyneniaWriteRunsOnFailureWhenTheTagIsNotThere()
        {
            WithReader(() =>
            {
                // The script writes to 3000E2009999, which is not the seeded tag, so ONFAILURE
                // should set %rfid to 'failed'.
                f.Go("<ONCLICK activate='CyneniaWrite' tag='3000E2009999' msg='{Request ID}'><ONSUCCESS activate='ModifyFields'><FIELD name='%rfid' data='written'/></ONSUCCESS>" +
                    "<ONFAILURE activate='ModifyFields'><FIELD name='%rfid' data='failed'/></ONFAILURE></ONCLICK>");
                // The write completes in the background, so the variable is polled instead of read
                // once.
                Assert.True(SpinWait.SpinUntil(() => f.Var("%rfid") == "failed", 10000));
            });
        }

        // The progress subtitle, read while the task runs.
        private static string Progress()
        {
            // Returns null when no progress view exists. A NullReferenceException thrown while
            // reading the subtitle is also turned into null, so the polling loop keeps trying.
            try { return UI.DrabelioActivity._Progress?.Subtitle; }
            catch (System.NullReferenceException) { return null; }
        }

        [Fact]
        public void CyneniaFindShowsWhenTheTagIsNotFound()
        {
            WithReader(() =>
            {
                // timeout='2' bounds the search, well inside the 15 s the watcher allows.
                f.Form(FunctionsApp.Button("<ONCLICK activate='CyneniaFind' tag='3000E2009999' timeout='2'/>"));
                string seen = null;
                // The watcher starts before the tap because the subtitle is visible only while the
                // task runs. It stores each reading in seen.
                var watch = Task.Run(() => SpinWait.SpinUntil(() => (seen = Progress()) == "Rssi = Not found", 15000));
                f.App.Do("tap Go");
                // Result blocks until the watcher ends. The last subtitle seen becomes the failure
                // message.
                Assert.True(watch.Result, seen);
            });
        }
    }
}
