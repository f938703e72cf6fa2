using Android.Bluetooth;
using ObleMex.Rfid.AsciiProtocol.Platforms;

namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    /// <summary>
    /// Named Reader Device
    /// </summary>
    /// <remarks>
    /// This wraps a bluetooth device (device == null represents a USB device)
    /// </remarks>
    class NamedReaderDevice : NamedReader
    {
        /// <summary>
        /// Initialize an instance of the NamedReaderDevice
        /// </summary>
        /// <param name="device"> Android Bluetooth device (if Null assumes FTDI device type)</param>
        public NamedReaderDevice(BluetoothDevice device)
        {
            // A null device marks the USB reader; PerformConnectAsync and the detach handler rely
            // on this to tell USB from Bluetooth.
            this.Device = device;
            if (this.Device == null)
            {
                DisplayName = "CYNENIA Reader";
                DisplayInfoLine = "connected via USB";
            }
            else
            {
                // A Bluetooth device may report no name or address, so fallbacks keep both display
                // fields non-null.
                DisplayName = this.Device.Name ?? "Not Available";
                DisplayInfoLine = this.Device.Address ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets the Device the reader is defined as
        /// </summary>
        /// <example>Enables the client to display the name of the device based on the information from the <see cref="BluetoothDevice"/> instance</example>
        public BluetoothDevice Device { get; private set; }
    }
}
