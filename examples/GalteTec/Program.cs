// Example of the Com.GalteTec.PMSyncService command API: connect to the scanner, init the SDK,
// send a few settings, read the device's values and a presented tag's block, and print what came
// back.
using System;
using System.Linq;
using System.Threading;
using Android.Bluetooth;
using Android.OS;
using Android.Runtime;
using Com.GalteTec.PMSyncService;

namespace Examples
{
    public static class Program
    {
        /// <summary>
        /// Prints the scanner's messages: 1 state, 2 barcode, 4 device name, 16 NFC id
        /// </summary>
        private sealed class Printer : Handler
        {
            public override void HandleMessage(Message msg)
            {
                // msg.Obj becomes bytes when present. What 4 reads the name from msg.Data instead,
                // and every other What prints Arg1.
                var data = msg.Obj?.ToArray<byte>();
                string shown = msg.What == 2 ? System.Text.Encoding.UTF8.GetString(data).Trim()
                    : msg.What == 16 ? Convert.ToHexString(data)
                    : msg.What == 4 ? msg.Data.GetString("device_name") : "state " + msg.Arg1;
                Console.WriteLine("message " + msg.What + ": " + shown);
            }
        }

        public static void Main()
        {
            var handler = new Printer();
            var service = new BluetoothChatService(null, handler);      // no Android context here
            SendCommand.SendCommandInit(service, handler);
            // First() picks the first paired device and throws InvalidOperationException when none
            // is paired.
            service.Connect(BluetoothAdapter.DefaultAdapter.BondedDevices.First());
            // Polls every 10 ms until the service reports State 3, with no time limit.
            while (service.State != 3)
            {
                Thread.Sleep(10);
            }
            Looper.MainLooper.RunUntilIdle();
            // Compares by reference whether SendCommand's stored service is the one just
            // connected.
            Console.WriteLine("init kept the link: " + (SendCommand.MBluetoothChatService == service));

            Console.WriteLine("ScanSetLED(true): " + SendCommand.ScanSetLED(true));
            Console.WriteLine("SysSetBeepVolume(2): " + SendCommand.SysSetBeepVolume(2));
            // The settings go out as one semicolon-separated string and are read back on the next
            // line.
            SendCommand.SysSetDeviceSettings("beep=2;led=1");
            Console.WriteLine("settings: " + SendCommand.SysGetDeviceSettings());
            Console.WriteLine("firmware " + SendCommand.SysGetDeviceFWVersion() + ", serial " + SendCommand.SysGetDeviceSerialNumber()
                + ", part " + SendCommand.SysGetPartNumber() + ", MAC " + SendCommand.BTGetMACAddress());
            Console.WriteLine("battery " + SendCommand.SysGetBatteryStatus() + ", free memory " + SendCommand.SysGetFreeMemory());

            // Each value goes through Devices.ScanDevices.Scan with the source galtetec; the
            // stored-barcode count and the tag block are read after the respective scan.
            Devices.ScanDevices.Scan("galtetec", "WO000001");
            Console.WriteLine("stored barcodes: " + SendCommand.SysGetNumberOfStoredBarcodes());
            Devices.ScanDevices.Scan("galtetec", "nfc:04A1B2C3D4");
            Console.WriteLine("tag block 0: " + Convert.ToHexString(SendCommand.NFCMifareClassicReadBlock(0)));

            SendCommand.SysFactoryReset();
            // The settings are printed in quotes so that an empty string after the reset is
            // visible.
            Console.WriteLine("settings after factory reset: \"" + SendCommand.SysGetDeviceSettings() + "\"");
            Looper.MainLooper.RunUntilIdle();
        }
    }
}
