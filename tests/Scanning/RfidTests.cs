/*
 * Tests the app's RFID reader support against RfidReader. The tests cover preferences reaching the
 * reader when it reconnects, trigger reads filling a form, and the CyneniaWrite and CyneniaFind
 * script actions. They also cover how Scanner.Cynenia turns raw response lines into callbacks.
 * Connect cycles the Enable preference with InitCynenia in between, then polls until the reader
 * holds the expected setting. Form opens WO000001 on a Details page where ONMULTISCAN writes
 * {%barcode} into Notes and the Summary box accepts scans. RfidRunnerTests instead runs the whole
 * app through Walk, with the reader enabled in the server's stored preferences.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Devices;
using ObleMex.Rfid.AsciiProtocol;
using Tests.Support;
using Xunit;
using static Tests.Support.ScanningApp;

namespace Tests.Scanning
{
    /// <summary>The RFID reader (Scanner.Cynenia): configured from Scanner 2, trigger reads, the script actions.</summary>
    [Collection(InProcessApp.Name)]
    public class RfidTests : IDisposable
    {
        /// <summary>
        /// Near gets the stronger RSSI in the constructor, so inventories list it first.
        /// </summary>
        private const string Near = "3000E2005678", Far = "3000E2001234";
        private readonly SampleServer server = new SampleServer();
        private readonly RecordsApp app = RecordsApp.Instance;
        private readonly RfidReader reader = RfidReader.Instance;

        public RfidTests()
        {
            // The RSSI values go on the shared RfidReader.Instance before each test: -40 is
            // stronger than -60.
            reader.Find(Near).Rssi = -40;
            reader.Find(Far).Rssi = -60;
        }

        public void Dispose()
        {
            // Puts every Cynenia preference the tests change back to these values, since the app
            // and the reader are shared across tests.
            SetPrefs(app, ("Cynenia/Enable", 0), ("Cynenia/MaxSize", 0), ("Cynenia/PowerLevel", 29), ("Cynenia/Buzzer", "Off"), ("Cynenia/Vibration", 0), ("Cynenia/Duration", "Short"));
            server.Dispose();
        }

        /// <summary>
        /// The reader connected again (off and on, as the Scanner 2 page's Enable does) with these
        /// settings; done when the reader holds the expected setting.
        /// </summary>
        private void Connect(string command, string parameter, string value, params (string, object)[] prefs)
        {
            SetPrefs(app, ("Cynenia/Enable", 0));
            // InitCynenia first runs with Enable off to disconnect, and runs again once the new
            // preferences are in place to reconnect with them.
            app.Ui(() => UI.DrabelioApplication.Instance.InitCynenia(false));
            SetPrefs(app, prefs);
            SetPrefs(app, ("Cynenia/Enable", 1));
            app.Ui(() => UI.DrabelioApplication.Instance.InitCynenia(false));
            // Settings reach the reader after the connection comes up, so the test polls up to ten
            // seconds for the one setting the caller names.
            Assert.True(SpinWait.SpinUntil(() => reader.Setting(command, parameter) == value, 10000));
        }

        /// <summary>
        /// The markup uses single quotes that become double quotes before parsing, and buttons is
        /// spliced into the Details page after the two text boxes.
        /// </summary>
        private Recview.RScript Form(string buttons = "") =>
            Forms.Open(app, "Open", "WO000001", new XmlLib.XmlNode(("<RECVIEW><ONMULTISCAN activate='ModifyFields'><FIELD name='Notes' data='{%barcode}'/></ONMULTISCAN>"
                + "<PAGE name='Details'><TEXTBOX name='Summary' acceptscan='true'/><TEXTBOX name='Notes'/>" + buttons + "</PAGE></RECVIEW>").Replace('\'', '"'), null, false));

        [Fact]
        public void ReaderTakesTheScanner2SettingsAndReportsTriggerReads()
        {
            RecordsApp.Open(server);
            Connect(".al", "d", "long", ("Cynenia/MaxSize", 0), ("Cynenia/PowerLevel", 20), ("Cynenia/Buzzer", "High"), ("Cynenia/Vibration", 1), ("Cynenia/Duration", "Long"));
            // With MaxSize 0, a single press runs an inventory (.iv) and a double press a read
            // (.rd). The power level of 20 and the alert preferences appear as the reader's .iv
            // and .al settings.
            Assert.Equal(new[] { "on", ".iv", ".rd", "20", "on", "high", "on", "long" }, new[] {
                reader.Setting(".sa", "a"), reader.Setting(".sa", "s"), reader.Setting(".sa", "d"), reader.Setting(".iv", "o"),
                reader.Setting(".al", "b"), reader.Setting(".al", "t"), reader.Setting(".al", "v"), reader.Setting(".al", "d") });
            Assert.Contains("CYNENIA Reader - 00:07:80:3C:21:0A", app.Ui(() => UI.DrabelioApplication.Instance.CyneniaStatus));

            Form();
            app.Do("scan rfid " + Far + "," + Near);                 // inventory: the tags, strongest first
            // ViewSteps.Until waits for the text, because trigger reads arrive asynchronously. The
            // tags come joined by commas, strongest first, though they were scanned in the other
            // order.
            Assert.Contains("EditText \"" + Near + "," + Far + "\"", ViewSteps.Until(app, Near + "," + Far));

            // MaxSize 8 gives the reader a read length dl of 4, as MaxSize 16 gives 8 in the next
            // test.
            Connect(".rd", "dl", "4", ("Cynenia/MaxSize", 8));        // barcode on a press, user memory on a double press
            Assert.Equal(".bc", reader.Setting(".sa", "s"));
            app.Do("scan rfid BC-77");
            Assert.Contains("EditText \"BC-77\"", ViewSteps.Until(app, "BC-77"));
        }

        [Fact]
        public void CyneniaWriteIsReadBackAndCyneniaFindShowsTheSignal()
        {
            RecordsApp.Open(server);
            Connect(".rd", "dl", "8", ("Cynenia/MaxSize", 16));
            Form("<BUTTON label='Write'><ONCLICK activate='CyneniaWrite' tag='" + Near + "' msg='{Request ID}'><ONSUCCESS activate='ModifyFields'><FIELD name='Summary' data='written'/></ONSUCCESS></ONCLICK></BUTTON>"
                + "<BUTTON label='Find'><ONCLICK activate='CyneniaFind' tag='" + Near + "' timeout='5'/></BUTTON>");
            reader.SetField(new[] { Near, Far });                    // the tags before the reader
            // CyneniaWrite writes the record's Request ID into Near's user memory, and its
            // ONSUCCESS sets Summary to written, which the next assert waits for.
            app.Do("tap Write");
            Assert.Contains("EditText \"written\"", ViewSteps.Until(app, "EditText \"written\""));
            app.Do("scan rfid double:" + Near);                      // a double press reads the user memory
            // The double press yields Near's EPC, a dash, and the Request ID written above.
            Assert.Contains("EditText \"" + Near + "-WO000001\"", ViewSteps.Until(app, Near + "-WO000001"));

            string seen = null;
            // The watch starts before the tap so it sees the progress subtitle while the find
            // runs. seen keeps the last subtitle read, and Assert.True shows it if the subtitle
            // never reaches Near's -40.
            var watch = Task.Run(() => SpinWait.SpinUntil(() => (seen = Progress()) == "Rssi = -40", 15000));
            app.Do("tap Find");
            Assert.True(watch.Result, seen);
        }

        /// <summary>
        /// Records each callback as a string in arrival order, so scans and multi-scans are
        /// compared in one list.
        /// </summary>
        private sealed class Reads : Scanner.Cynenia.ICallback
        {
            public readonly List<string> Got = new List<string>();
            public void CyneniaBarcodeScan(string barcode) => Got.Add("scan " + barcode);
            public void CyneniaMultiScan(string[] barcodes) => Got.Add(string.Join(",", barcodes));
            public void CyneniaStatusChanged() { }
        }

        /// <summary>The reader's mode as ConnectComplete sets it: 0 words for inventory, else user memory words.</summary>
        private sealed class Cynenia : Scanner.Cynenia
        {
            /// <summary>
            /// The constructor makes no connection; _MaxSize is assigned as a connection would
            /// leave it.
            /// </summary>
            public Cynenia(ICallback parent, int words) : base(parent) { _MaxSize = words; }

            public void Lines(params string[] lines)
            {
                // Feeds the lines in order to ProcessReceivedLine, so a test writes a reader
                // session as its response lines.
                foreach (string line in lines)
                    ProcessReceivedLine(new AsciiResponseLine(line), false);
            }
        }

        [Fact]
        public void TriggerOutputGivesTheTagsOnceReleasedAndComplete()
        {
            var reads = new Reads();
            app.Ui(() =>
            {
                var inventory = new Cynenia(reads, 0);
                inventory.Lines("CS: .iv", "EP: 0A", "OK:");                                       // tags count only while the trigger is down
                inventory.Lines("SW: single", "CS: .iv", "EP: 0A", "RI: -70", "EP: 0B", "EP: 0A", "RI: -50", "OK:");
                Assert.Empty(reads.Got);                                                            // complete, still pressed
                inventory.Lines("SW: off");
                inventory.Lines("SW: double", "CS: .iv", "EP: 0C", "EP: 0C", "SW: off");            // released, not complete
                Assert.Equal(new[] { "0A,0B" }, reads.Got);                                        // the stronger read kept; no RSSI is weakest
                // The OK completes the double press's inventory after its release, giving 0C once
                // although it was read twice. The .bc response then arrives as a single scan.
                inventory.Lines("OK:", "CS: .bc", "BC: 42", "OK:");
                // A reader set for 2 words reports a double-press read as the EPC, a dash, and the
                // user memory's text.
                new Cynenia(reads, 2).Lines("SW: double", "CS: .rd", "EP: 0D", "RI: -45", "RD: 48690000", "OK:", "SW: off");
            });
            Assert.Equal(new[] { "0A,0B", "0C", "scan 42", "0D-Hi" }, reads.Got);
        }

        private static string Progress()
        {
            // A null reference while reading the progress counts as no subtitle yet.
            try { return UI.DrabelioActivity._Progress?.Subtitle; }
            catch (NullReferenceException) { return null; }
        }
    }

    /// <summary>The RFID reader as the start command reaches it: enabled by the server's preferences, over USB, and a find's progress.</summary>
    public class RfidRunnerTests
    {
        // The sample store with the reader enabled, and a Find button on the list finding a tag.
        private static void Store(string store)
        {
            // Enables the reader in the server's stored preferences before the app logs in.
            Tests.Prefs.Steps.Pref(store, "Cynenia", "Enable", "1");
            string script = System.IO.Path.Combine(store, "scripts", "workorders.xml");
            // The Find button goes in just ahead of the Sync button. A script without that exact
            // text is left unchanged, so there would be no Find to tap.
            System.IO.File.WriteAllText(script, System.IO.File.ReadAllText(script).Replace("<BUTTON label=\"Sync\">",
                "<BUTTON label=\"Find\"><ONCLICK activate=\"CyneniaFind\" tag=\"3000E2005678\"/></BUTTON><BUTTON label=\"Sync\">"));
        }

        [Fact]
        public void ReaderOnUsbReadsTagsAndAPulledCableDisconnectsIt()
        {
            using var walk = new Walk(false, Store);
            var app = walk.App;
            app.Do("bluetooth off", "usb attach rfid");                          // the paired reader can't be reached, its cable is in
            // The login brings the app up, and the reader connects over USB; the log shows its
            // state change.
            Assert.Contains("changed to Connected", Walk.LogIn(app, walk.Server.Address));
            Assert.Contains("EditText \"CYNENIA Reader - connected via USB\"", app.Do("tap button_preferences", "tap \"Scanner 2\"", "screen"));
            app.Do("scan rfid 3000E2005678");
            Assert.Contains("Barcode: 3000E2005678", Tests.Prefs.Steps.Until(app, "Barcode:"));  // the page's scan test
            // Detaching the USB device disconnects the reader, and the step's output reports it.
            Assert.Contains("changed to Disconnected", app.Do("usb detach rfid"));
        }

        [Fact]
        public void FindShowsItsProgressAndIsCancelled()
        {
            using var walk = new Walk(prepareStore: Store);
            var app = walk.App;
            app.Do("tap \"Work Orders\"", "tap Find");                           // answers while the find goes on
            string screen = app.Screen();
            // The progress dialog names the tag, and its message shows no signal for it.
            Assert.Contains("dialog ProgressDialog \"Finding tag 3000E2005678\"", screen);
            Assert.Contains("TextView #message \"Rssi = Not found\"", screen);
            // Cancel ends the find with the cancellation message.
            Assert.Contains("The operation was cancelled.", app.Do("tap Cancel", "screen"));
        }
    }
}
