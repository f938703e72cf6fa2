/*
 * Finds RFID readers on Android and opens a serial transport to the one chosen: bonded Bluetooth
 * devices, plus at most one FTDI USB device. The constructor gets the D2xx and USB managers,
 * registers a receiver for USB attach and detach broadcasts, and probes once for a usable FTDI
 * device. ListAvailableReadersAsync repeats that probe and wraps each device in NamedReaderDevice,
 * where a null Bluetooth device stands for USB. PerformConnectAsync then opens either FTDI device
 * index 0 or a Bluetooth RFCOMM transport. The probe clears canAskForPermission and the detach of
 * an FTDI device sets it again; a lost connection on the current transport leads to Disconnect.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Hardware.Usb;
using Com.Ftdi.J2xx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Platform;
using ObleMex.Rfid.AsciiProtocol.Transport;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Android implementation of the Reader Connection Manager
    /// </summary>
    public class ReaderConnectionManager : ReaderConnectionManagerBase
    {
        private const string FtdiUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        private const string FtdiUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        private Android.Content.Context androidContext;
        private PendingIntent mPermissionIntent;
        private UsbManager usbManager;

        /// <summary>
        /// Create an instance using the default application context
        /// </summary>
        public ReaderConnectionManager()
            : this(global::Android.App.Application.Context)
        {

        }

        private static string ACTION_USB_PERMISSION = "com.android.example.USB_PERMISSION";

        /// <summary>
        /// Lets one unpermitted device count as usable per probe, until an FTDI device is detached.
        /// </summary>
        bool canAskForPermission = true;
        /// <summary>
        /// Static, so every instance shares the manager that the most recent constructor obtained.
        /// </summary>
        private static D2xxManager ftdiManager = null;
        /// <summary>
        /// Create an instance using the supplied context
        /// </summary>
        public ReaderConnectionManager(Context context)
        {
            androidContext = context;
            try
            {
                // A D2xxException is swallowed, so ftdiManager keeps its earlier value, which is
                // null if no instance has obtained one yet.
                ftdiManager = D2xxManager.GetInstance(androidContext);
            }
            catch (D2xxManager.D2xxException)
            {

            }

            usbManager = (UsbManager)androidContext.ApplicationContext.GetSystemService(Context.UsbService);

            // Android 12 and later refuse a pending intent that is neither immutable nor mutable.
            PendingIntentFlags pendingIntentFlag = PendingIntentFlags.Immutable;

            mPermissionIntent = PendingIntent.GetBroadcast(androidContext, 0, new Intent(ACTION_USB_PERMISSION), pendingIntentFlag);
            IntentFilter usbDeviceStateFilter = new IntentFilter();
            usbDeviceStateFilter.AddAction(ReaderConnectionManager.FtdiUsbDeviceAttached);
            usbDeviceStateFilter.AddAction(ReaderConnectionManager.FtdiUsbDeviceDetached);
            usbDeviceStateFilter.Priority = 500;
            // The receiver is registered on the application context, so broadcasts keep arriving
            // through UsbAttachDetachOnReceive for as long as the application lives.
            androidContext.ApplicationContext.RegisterReceiver(new BroadcastReceiverAction(UsbAttachDetachOnReceive), usbDeviceStateFilter);

            // If permissions are already setup then just kick off
            CheckForPermittedFTDIUsbDevice();

        }

        private void UsbAttachDetachOnReceive(Context context, Intent intent)
        {
            string action = intent.Action;
            UsbDevice device = (UsbDevice)intent.GetParcelableExtra(UsbManager.ExtraDevice);

            if (FtdiUsbDeviceAttached == action)
            {
                // Can't do anything here since permissions need to be in place before we can make use of the device
            }
            else if (FtdiUsbDeviceDetached == action)
            {
                if (ftdiManager.IsFtDevice(device))
                {
                    NamedReaderDevice connectedReader = this.ConnectedReader as NamedReaderDevice;
                    // A null Device marks the USB reader. The detach of any FTDI device therefore
                    // disconnects a current USB connection, while a Bluetooth connection is left
                    // alone.
                    if ((connectedReader != null) && (connectedReader.Device == null))
                    {
                        // We have removed the connected FTDI device
                        Disconnect();
                    }

                    // Lets the next probe count an unpermitted device again.
                    canAskForPermission = true;
                }
            }
        }

        /// <summary>
        /// Returns true when an FTDI device may be used. The first permitted device decides the
        /// result and ends the loop. While canAskForPermission is set, an unpermitted device sets
        /// the result only once per probe. Example: an unpermitted FTDI device is followed by a
        /// permitted non-FTDI device. The first sets useUsb true and clears the flag; the second
        /// sets it false and breaks, so the probe returns false.
        /// </summary>
        private bool CheckForPermittedFTDIUsbDevice()
        {
            bool useUsb = false;

            if (usbManager.DeviceList.Count > 0)
            {
                foreach (UsbDevice device in usbManager.DeviceList.Values)
                {
                    if (usbManager.HasPermission(device))
                    {
                        useUsb = ftdiManager.IsFtDevice(device);
                        break;
                    }
                    else
                    {
                        if (canAskForPermission)
                        {
                            // Only once until a device is detached
                            canAskForPermission = false;

                            useUsb = ftdiManager.IsFtDevice(device);
                        }
                    }

                }

                if (useUsb)
                {
                    // Builds the D2xx device list, which PerformConnectAsync later opens by index
                    // 0.
                    ftdiManager.CreateDeviceInfoList(androidContext);
                }
            }

            return useUsb;
        }

        /// <summary>
        /// Lists the readers that are available to connect
        /// </summary>
        /// <returns>list of available readers</returns>
        public override async Task<IEnumerable<INamedReader>> ListAvailableReadersAsync()
        {
            try
            {
                // The probe runs on the caller's thread, and only the Bluetooth enumeration moves
                // to the thread pool.
                bool ftdiUsbDevicePresent = CheckForPermittedFTDIUsbDevice();

                IEnumerable<INamedReader> namedDevices = await Task.Run<IEnumerable<INamedReader>>(() =>
                {
                    List<NamedReaderDevice> wrappedDevices = (from BluetoothDevice x in BluetoothAdapter.DefaultAdapter.BondedDevices
                                                              select new NamedReaderDevice(x)).ToList();

                    if (ftdiUsbDevicePresent == true)
                    {
                        // Adds a single entry for USB, whatever number of FTDI devices is
                        // attached.
                        wrappedDevices.Add(new NamedReaderDevice(null));
                    }

                    return wrappedDevices;
                });

                return namedDevices;
            }
            catch (Java.Lang.SecurityException ex)
            {
                // A SecurityException raised while reading bonded devices is rethrown with a
                // manifest hint, and the original is kept as the inner exception.
                throw new InvalidOperationException("Bluetooth Permissions required - Ensure that there is a '<uses-permission android:name=\"android.permission.BLUETOOTH\" />" +
                    " in the AndroidManifest.xml", ex);
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// Connect Asynchronously to <paramref name="target"/> returning a IAsciiTransport
        /// </summary>
        /// <param name="target">Reader to connect to</param>
        /// <returns>IAsciiTransport connection</returns>
        protected override async Task<IAsciiSerialTransport> PerformConnectAsync(INamedReader target)
        {
            IAsciiSerialTransport transport = null;

            NamedReaderDevice reader = target as NamedReaderDevice;
            // A null target raises ArgumentNullException, and a reader not built by this class
            // raises ArgumentException.
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            else if (reader == null)
            {
                throw new ArgumentException("target was not supplied from the list of available readers returned by this class");
            }

            if (reader.Device == null)
            {
                // No device so must be a USB
                await Task.Run(() =>
                  {
                      D2xxManager.DriverParameters driverParameters = new D2xxManager.DriverParameters();
                      // Always opens the first listed FTDI device. If the result is null or not
                      // open, the BinarySerialTransportAndroidUsb constructor throws, and that
                      // exception surfaces through the awaited Task.Run.
                      FT_Device ftdiDevice = ftdiManager.OpenByIndex(androidContext, 0, driverParameters);
                      transport = new BinarySerialTransportAndroidUsb(ftdiDevice);
                  });
                if (null == transport)
                {
                    throw new ArgumentNullException("transport", "Unable to connect to USB device");
                }
            }
            else
            {
                // On failure, ConnectAsync disposes the socket and rethrows, so no half-open
                // transport is returned.
                BluetoothAsciiSerialTransport bluetoothTransport = await Transport.BluetoothAsciiSerialTransport.ConnectAsync(reader.Device);
                transport = bluetoothTransport;
            }

            transport.ConnectionLost += Transport_ConnectionLost;

            return transport;
        }

        private void Transport_ConnectionLost(object sender, EventArgs e)
        {
            // Only a loss reported by the transport held in ConnectionTransport triggers
            // Disconnect. A loss from any other transport that still carries this handler is
            // ignored.
            if (sender == this.ConnectionTransport)
            {
                Disconnect();
            }
        }

    }
}
