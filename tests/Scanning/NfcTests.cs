/*
 * Presents NFC tags to the device's default adapter and checks what the app makes of them. A text
 * record becomes a scan for the list or for a form field that accepts scans, and lanlavo texts
 * give the value of their key. The tag id and read-only pages change the scanned text according to
 * Nfc/SkipID and Nfc/SkipReadOnly, and records are decoded by their type. Present brings a tag in
 * on the UI thread, captures the screen and closes the dialog. Write arms the activity's NFC write
 * and presents the tag from another thread once it is armed. Dispose resets the three preferences
 * these tests change.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Nfc;
using Android.Nfc.Tech;
using Tests.Support;
using Xunit;
using static Tests.Support.ScanningApp;

namespace Tests.Scanning
{
    /// <summary>NFC tags read and written through the device's reader, and the GalteTec scanner's NFC ids.</summary>
    [Collection(InProcessApp.Name)]
    public class NfcTests : IDisposable
    {
        private readonly SampleServer server = new SampleServer();
        private readonly RecordsApp app = RecordsApp.Instance;

        public NfcTests()
        {
            RecordsApp.Open(server);
        }

        public void Dispose()
        {
            SetPrefs(app, ("Nfc/SkipID", 0), ("Nfc/SkipReadOnly", 0), ("GalteTec/Enable", 0));
            server.Dispose();
        }

        /// <summary>
        /// The list's barcode search text, where a scan made on the list ends up.
        /// </summary>
        private string Search() => app.Ui(() => app.List.Current.Barcode.RawSearchText);

        /// <summary>A tag comes to the reader; the answer to the screen after it.</summary>
        private string Present(Tag tag)
        {
            // The default adapter from GetDefaultAdapter(null) has a Present method that brings
            // the tag in range of the app.
            app.Ui(() => NfcAdapter.GetDefaultAdapter(null).Present(tag));
            string screen = app.Screen();
            // Each presented tag raises a dialog showing the scan, and OK closes it so the next
            // Present starts clean.
            app.Do("tap OK");
            return screen;
        }

        /// <summary>
        /// Finishing the list activity returns to the launcher, where the scan shows in a dialog.
        /// </summary>
        private void Launcher() => app.Ui(() => app.List.Activity.Finish());

        [Fact]
        public void TagsGiveTheirTextAndLanlavoValues()
        {
            app.Do("nfc WO0");                                       // a text record is a scan
            Assert.Equal("WO0", Search());
            app.Do("nfc lanlavo&x=1&#L=WO00");                       // the list takes its own key
            Assert.Equal("WO00", Search());
            Forms.Open(app, "Open", "WO000001", new XmlLib.XmlNode("<RECVIEW><PAGE name=\"Details\"><TEXTBOX name=\"Notes\" acceptscan=\"true\"/></PAGE></RECVIEW>", null, false));
            app.Do("nfc lanlavo&#=Pump%20room");                    // the form the # key, unescaped
            Assert.Contains("EditText \"Pump room\"", app.Screen());
        }

        [Fact]
        public void WrittenTagReadsWithItsIdAndTheSkipOptions()
        {
            Launcher();
            var tag = Tag.WithText("old");
            Write(tag, "Hello");
            string id = Convert.ToHexString(tag.GetId());
            // By default the scan is the tag's id in hex, a dash, then the text.
            Assert.Contains("Barcode: " + id + "-Hello", Present(tag));
            SetPrefs(app, ("Nfc/SkipID", 1));
            Assert.Contains("Barcode: Hello\"", Present(tag));

            var nfcA = NfcA.Get(tag);                                 // the first user page made read-only
            nfcA.Connect();
            nfcA.Transceive(new byte[] { 0xA2, 2, 0, 0, 0x10, 0 });
            Write(tag, "World");                                     // goes after the read-only part
            Assert.Contains("Barcode: Hello   World\"", Present(tag));
            SetPrefs(app, ("Nfc/SkipReadOnly", 1));
            Assert.Contains("Barcode: World\"", Present(tag));
        }

        /// <summary>NfcWrite waits for a tag; it comes once the write is armed.</summary>
        private void Write(Tag tag, string text)
        {
            var activity = app.Ui(() => UI.DrabelioActivity.CurrentActivity);
            // NfcWriteText is a private instance field, so reflection reads it to learn when the
            // write is armed.
            var armed = typeof(UI.DrabelioActivity).GetField("NfcWriteText", BindingFlags.NonPublic | BindingFlags.Instance);
            Task.Run(() =>
            {
                // Waits up to ten seconds for the field to be set, then presents the tag either
                // way, since SpinUntil's result is ignored.
                SpinWait.SpinUntil(() => armed.GetValue(activity) != null, 10000);
                NfcAdapter.GetDefaultAdapter(null).Present(tag);
            });
            // NfcWrite runs on the UI thread while the background task supplies the tag.
            app.Ui(() => activity.NfcWrite(text, 10, -1, 0));
        }

        [Fact]
        public void RecordsAreDecodedByTheirType()
        {
            Launcher();
            var utf16 = new byte[] { 2, 0 }.Concat(Encoding.Unicode.GetBytes("enÄpfel")).ToArray();     // a zero second byte: UTF-16
            Assert.Contains("Barcode: Äpfel", Present(Tag.WithMessage(new NdefMessage(new[] { new NdefRecord(NdefRecord.TnfWellKnown, NdefRecord.RtdText, new byte[0], utf16) }))));
            // A text holding &#= gives only what follows it, here 42.
            Assert.Contains("Barcode: 42", Present(Tag.WithText("split ware&#=42")));
            Assert.Contains("The NFC tag's text record is empty.", Present(Tag.WithText("")));
            Assert.Contains("Unknown NFC record", Present(Tag.WithMessage(new NdefMessage(new[] { new NdefRecord(1, new[] { (byte)'U' }, new byte[0], new byte[] { 4, (byte)'x' }) }))));
        }

        [Fact]
        public void GalteTecNfcIdArrivesAsHex()
        {
            SetPrefs(app, ("GalteTec/Enable", 1));
            Launcher();                                               // the launcher's resume connects it
            // The scan step answers ok once the id has arrived; the dialog then shows it unchanged
            // as the hex it was given.
            Assert.Equal("ok", app.Do("scan galtetec nfc:04A1B2C3D4"));
            Assert.Contains("Barcode: 04A1B2C3D4", app.Screen());
            app.Do("tap OK");
        }
    }
}
