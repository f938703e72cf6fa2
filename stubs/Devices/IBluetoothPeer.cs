// Stand-in part: what a device stand-in offers to the stand-in Bluetooth adapter (a paired device
// that accepts RFCOMM connections).
using System.IO;

namespace Devices
{
    /// <summary>
    /// A device that the stand-in Bluetooth adapter lists as paired
    /// </summary>
    public interface IBluetoothPeer
    {
        string Name { get; }

        string Address { get; }

        /// <summary>
        /// Opens a serial link to the service <paramref name="serviceUuid"/>; returns false when
        /// the device offers no such service. <paramref name="input"/> carries what the device
        /// sends, <paramref name="output"/> what it receives.
        /// </summary>
        bool Accept(string serviceUuid, out Stream input, out Stream output);
    }
}
