// Stand-in for the toast compat library (ME.Drakeet.Support.Toast.ToastCompat): a toast made here is
// the platform stand-in's Android.Widget.Toast, so the host runner shows it.
using Android.Content;
using Android.Widget;

namespace ME.Drakeet.Support.Toast
{
    public partial class ToastCompat : Java.Lang.Object
    {
        private readonly Android.Widget.Toast _Toast;

        private ToastCompat(Android.Widget.Toast toast) { _Toast = toast; }

        public static ToastCompat MakeText(Context context, string text, ToastLength duration)
        {
            return new ToastCompat(Android.Widget.Toast.MakeText(context, text, duration));
        }

        public void Show() { _Toast.Show(); }
    }
}
