/*
 * Enables the GalteTec preference, lets the launcher connect the scanner, and then calls the
 * binding's static SendCommand methods directly. The calls set, read and reset device settings,
 * send raw NFC commands and read blocks, and deliver an ASCII notification that arrives as a
 * barcode. The constructor opens the app and brings the connection up. Dispose turns the
 * preference off again so later tests in the collection don't start with the scanner.
 */
using System;
using System.Linq;
using System.Text;
using Com.GalteTec.PMSyncService;
using Tests.Support;
using Xunit;
using static Tests.Support.ScanningApp;

namespace Tests.Scanning
{
    /// <summary>The GalteTec command API through the binding, on the scanner the app connected.</summary>
    [Collection(InProcessApp.Name)]
    public class GalteTecTests : IDisposable
    {
        private readonly SampleServer server = new SampleServer();
        private readonly RecordsApp app = RecordsApp.Instance;

        public GalteTecTests()
        {
            RecordsApp.Open(server);
            SetPrefs(app, ("GalteTec/Enable", 1));
            // Finishing the list activity returns to the launcher, whose resume makes the
            // connection.
            app.Ui(() => app.List.Activity.Finish());              // the launcher's resume connects it
        }

        public void Dispose()
        {
            SetPrefs(app, ("GalteTec/Enable", 0));
            server.Dispose();
        }

        [Fact]
        public void SettingsQueriesTagsAndNotificationsReachTheScanner()
        {
            // The scan step answers ok once the tag id has come through; OK then closes the dialog
            // it raised.
            Assert.Equal("ok", app.Do("scan galtetec nfc:04A1B2C3D4"));
            app.Do("tap OK");
            Assert.Equal(3, SendCommand.MBluetoothChatService.State);          // the link the app's init gave

            Assert.NotNull(SendCommand.SysSetDeviceSettings("beep=2"));
            Assert.Equal("beep=2", SendCommand.SysGetDeviceSettings());
            Assert.NotNull(SendCommand.SysFactoryReset());
            // After the factory reset, the settings read back empty.
            Assert.Equal("", SendCommand.SysGetDeviceSettings());

            var response = new byte[1];
            Assert.NotNull(SendCommand.NFCMifareUltralightSendCommand(0, new byte[] { 0xA2, 2, 1, 2, 3, 4 }, response));
            Assert.Equal(0x0A, response[0]);
            // Block 0 is 16 bytes. It begins with the tag's id and holds the 01020304 written to
            // page 2 above at bytes 8 to 11, with zeros elsewhere.
            Assert.Equal("04A1B2C3D40000000102030400000000", Convert.ToHexString(SendCommand.NFCMifareClassicReadBlock(0)));
            Assert.Null(SendCommand.NFCMifareClassicReadBlock(64));             // past the tag's memory

            // Feeding CRLF-ended bytes to NotiASCII on the UI thread makes the text show as a
            // scanned barcode.
            app.Ui(() => SendCommand.NotiASCII(Encoding.ASCII.GetBytes("WO42\r\n")));
            Assert.Contains("Barcode: WO42", app.Screen());
            app.Do("tap OK");
            Assert.Equal("0123456789ABCDEF", new string(Command.Digits.ToArray()));
        }

        // A subclass of the binding, as its protected static field is meant for.
        private class Command : SendCommand
        {
            /// <summary>
            /// Exposes the protected HexArray so the test can read its digits.
            /// </summary>
            public static System.Collections.Generic.IList<char> Digits => HexArray;
        }
    }
}
