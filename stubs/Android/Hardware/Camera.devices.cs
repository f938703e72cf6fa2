// Stand-in for Mono.Android's Android.Hardware.Camera: the flash mode names the camera scanner uses.
namespace Android.Hardware
{
    public partial class Camera
    {
        public partial class Parameters
        {
            public const string FlashModeOff = "off";
            public const string FlashModeTorch = "torch";
        }
    }
}
