// Stand-in for Mono.Android's framework ids: Android.Resource (android.R) and Android.Manifest.
namespace Android
{
    // The framework's permission names (the manifest's android.permission.*).
    public static partial class Manifest
    {
        public static partial class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string CallPhone = "android.permission.CALL_PHONE";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android
{
    // The framework's resource ids (android.R), as far as the app names them.
    public sealed partial class Resource
    {
        public sealed partial class Color
        {
            public const int Transparent = 17170445;
        }

        public sealed partial class Drawable
        {
            public const int IcMenuInfoDetails = 17301569;
            public const int IcMenuSave = 17301582;
        }

        public sealed partial class Id
        {
            public const int Content = 16908290;
            public const int Home = 16908332;
            public const int Message = 16908299;
        }
    }
}
