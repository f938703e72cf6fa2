// Stand-in for Mono.Android's Android.Telephony.TelephonyManager: the kind of phone radio the device has (a phone by default; None makes it a tablet).
using System;
using Android.Content;

namespace Android.Telephony
{
    public enum PhoneType
    {
        None = 0,
        Gsm = 1,
    }

    public partial class TelephonyManager : Java.Lang.Object
    {
        /// <summary>The device's radio, as the host runner or a test sets it.</summary>
        public static PhoneType DevicePhoneType { get; set; } = PhoneType.Gsm;

        internal TelephonyManager() { }

        public PhoneType PhoneType { get { return DevicePhoneType; } }
    }
}
