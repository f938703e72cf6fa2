// Stand-in for Mono.Android's Android.Views.InputMethods: the soft keyboard, which here only keeps whether it is shown.
using System;
using Android.OS;

namespace Android.Views.InputMethods
{
    [Flags]
    public enum ImeAction { ImeNull = 0, Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7 }

    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    [Flags]
    public enum ShowFlags { None = 0, Implicit = 1, Forced = 2 }

    public partial class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }

        // Whether the soft keyboard is up (the host runner may show it).
        public static bool KeyboardShown { get; private set; }

        public bool ShowSoftInput(View view, ShowFlags flags)
        {
            KeyboardShown = true;
            return true;
        }

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            bool was = KeyboardShown;
            KeyboardShown = false;
            return was;
        }

        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
        {
            KeyboardShown = !KeyboardShown;
        }
    }
}
