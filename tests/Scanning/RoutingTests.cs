/*
 * Checks where a barcode read goes, depending on the screen in front: the list tab's search, a
 * form's focused field or its first field taking scans, an ONSCAN handler, the camera popup, or a
 * test display on the launcher and Preferences. The constructor turns a scanner preference on and
 * Dispose turns it off again, then disposes this instance's sample server, so each test runs with
 * that scanner enabled against a server of its own. Form wraps control XML in a RECVIEW and opens
 * it for record WO000001 of the Open tab.
 */
using System;
using System.Linq;
using Android.Views;
using Android.Widget;
using Tests.Support;
using Xunit;
using static Tests.Support.ScanningApp;

namespace Tests.Scanning
{
    /// <summary>Where a read goes: BarcodeScan of the screen in front.</summary>
    [Collection(InProcessApp.Name)]
    public class RoutingTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own server, which Dispose frees.
        /// </summary>
        private readonly SampleServer server = new SampleServer();
        /// <summary>
        /// The app is the one RecordsApp.Instance, so the preference set in the constructor is set
        /// back in Dispose.
        /// </summary>
        private readonly RecordsApp app = RecordsApp.Instance;

        public RoutingTests()
        {
            SetPrefs(app, ("SocketMobile/Enable", 1));
        }

        public void Dispose()
        {
            SetPrefs(app, ("SocketMobile/Enable", 0));
            server.Dispose();
        }

        /// <summary>
        /// Single quotes become double quotes, so the XML can be written inside C# strings; the
        /// controls sit directly under RECVIEW.
        /// </summary>
        private Recview.RScript Form(string controls) =>
            Forms.Open(app, "Open", "WO000001", new XmlLib.XmlNode(("<RECVIEW>" + controls + "</RECVIEW>").Replace('\'', '"'), null, false));

        private const string ScanFields = "<PAGE name='Details'><TEXTBOX name='Summary' acceptscan='true'/><TEXTBOX name='Notes' acceptscan='true'/></PAGE>";

        [Fact]
        public void FormFillsTheFieldInFocusAndTheCameraPopupScansIntoIt()
        {
            RecordsApp.Open(server);
            var form = Form(ScanFields);
            app.Lines("type Notes x", "scan socketmobile A1");
            // Notes was typed into last, so the read lands there even though Summary comes first.
            Assert.Equal("A1", app.Ui(() => form.Rec.Str("Notes")));
            Assert.Contains("EditText \"A1\"", app.Screen());

            // The Summary field's scan button opens the camera popup; a touch at its lower right switches the light.
            app.Do("tap target");
            // Single fails the test if no scanner popup is open, or more than one.
            var popup = app.Ui(() => PopupWindow.Open.OfType<UI.ScannerPopup>().Single());
            Assert.True(popup.HasCamera);
            app.Ui(() =>
            {
                long t = Android.OS.SystemClock.UptimeMillis();
                // The touch falls 5 pixels inside the wrapper's lower right corner; down time and
                // event time are the same uptime value.
                return popup.DispatchTouchEvent(MotionEvent.Obtain(t, t, MotionEventActions.Down, popup.Wrapper.Width - 5, popup.Wrapper.Height - 5, 0));
            });
            Assert.True(popup.LightOn);
            // The "ok" answer means the camera read was delivered; the screen then shows it in a
            // field.
            Assert.Equal("ok", app.Do("scan camera B-22"));
            Assert.Contains("EditText \"B-22\"", app.Screen());
            // The popup is closed once the read is taken.
            Assert.Empty(app.Ui(() => PopupWindow.Open.ToArray()));
        }

        [Fact]
        public void ScanGoesToTheScreenInFront()
        {
            RecordsApp.Open(server);
            app.Do("scan socketmobile WO0");                                             // the list searches its tab
            Assert.Equal("WO0", app.Ui(() => app.List.Current.Barcode.RawSearchText));
            app.Lines("tap Tasks", "scan socketmobile T1");                            // a tab without BARCODE takes none
            Assert.Contains("No tab accepted", app.Screen());

            var form = Form(ScanFields);
            app.Lines("tap OK", "scan socketmobile A1");                              // the form's first field taking scans
            Assert.Equal("A1", app.Ui(() => form.Rec.Str("Summary")));
            // ONSCAN comes before the fields, so the read runs ModifyFields on Notes with
            // {%barcode} filled in, giving "scanned C3".
            Form("<ONSCAN activate='ModifyFields'><FIELD name='Notes' data='scanned {%barcode}'/></ONSCAN>" + ScanFields);
            app.Do("scan socketmobile C3");                                             // ONSCAN instead of a field
            Assert.Contains("EditText \"scanned C3\"", app.Screen());
            // Summary has no acceptscan here, so the read finds no field and the message shows.
            Form("<PAGE name='Details'><TEXTBOX name='Summary'/></PAGE>");
            app.Do("scan socketmobile D4");                                             // no field takes scans
            Assert.Contains("No tab accepted", app.Screen());

            app.Do("tap OK");
            app.Ui(() => app.List.Activity.Finish());                                   // the launcher and Preferences show a test
            // Lines returns the answer of its last line, "screen", so the assertion sees the
            // screen after the read.
            Assert.Contains("Barcode: E5", app.Lines("scan socketmobile E5", "screen"));
            Assert.Contains("Barcode: F6", app.Lines("tap OK", "tap button_preferences", "scan socketmobile F6", "screen"));
            app.Lines("tap OK", "back");
        }
    }
}
