// Stand-in for Mono.Android's Android.Views enumerations that the app names (values as on Android).
using System;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags
    {
        /// <summary>
        /// Only these gravities are defined here, while Mono.Android's GravityFlags also has Start,
        /// End, the clip flags and the axis members.
        /// </summary>
        NoGravity = 0,
        CenterHorizontal = 0x01,
        Left = 0x03,
        Right = 0x05,
        FillHorizontal = 0x07,
        CenterVertical = 0x10,
        Top = 0x30,
        Bottom = 0x50,
        FillVertical = 0x70,
        Center = CenterHorizontal | CenterVertical,
        Fill = FillHorizontal | FillVertical,
    }

    public enum FocusSearchDirection { Backward = 1, Forward = 2, Left = 17, Up = 33, Right = 66, Down = 130 }

    public enum DescendantFocusability { BeforeDescendants = 0x20000, AfterDescendants = 0x40000, BlockDescendants = 0x60000 }

    [Flags]
    public enum SoftInput { StateUnspecified = 0, StateUnchanged = 1, StateHidden = 2, StateAlwaysHidden = 3, StateVisible = 4, StateAlwaysVisible = 5, AdjustResize = 0x10, AdjustPan = 0x20 }

    [Flags]
    public enum WindowManagerFlags
    {
        TranslucentStatus = 0x04000000,
        TranslucentNavigation = 0x08000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

    [Flags]
    public enum ShowAsAction { Never = 0, IfRoom = 1, Always = 2, WithText = 4 }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Pointer2Down = 0x105,
        Pointer2Up = 0x106,
        Mask = 0xff,
        PointerIndexMask = 0xff00,
    }

    public enum KeyEventActions { Down = 0, Up = 1 }
}
