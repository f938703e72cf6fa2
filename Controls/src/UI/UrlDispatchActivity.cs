using System;
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Webkit;
using Android.Util;
using Android.Views;
using ObleMex.Rfid.AsciiProtocol;
using AndroidX.Core.App;
using System.Linq;
using System.Web;
using Common;
using Android.Telephony;
using Android.Views.InputMethods;
using Android.Graphics;
using Android.Net;

namespace UI
{
    /// <summary>
    /// Opens links with the lanlavo scheme, stores the host and query values in static properties
    /// and hands control to the launcher.
    /// </summary>
    [Activity(Theme = "@style/Theme.Normal",
        Label = "UrlDispatch", Exported = true,
        ConfigurationChanges = ConfigChanges.Mcc | ConfigChanges.Mnc | ConfigChanges.Locale | ConfigChanges.Touchscreen | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.FontScale,
                      WindowSoftInputMode = SoftInput.StateHidden)]
    [IntentFilterAttribute(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "lanlavo")]
    public class UrlDispatchActivity : Activity
    {
        public static string Host { get; private set; }
        public static StringMap Query { get; private set; }
        public static bool HasUrl { get { return Host != null; } }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Android.Net.Uri data = Intent.Data;
            Console.WriteLine("Url host:" + data.Host + ", query:" + data.Query);

            // Host and Query stay set until Clear is called; HasUrl is true while Host is not
            // null.
            Host = data.Host;
            Query = new StringMap();
            // Each pair is split on '=' and both parts are URL-decoded; "a=1&b" gives a="1" and
            // b="". Empty pairs are skipped, and a pair with nothing before '=' takes its value as
            // the key. A repeated key keeps its first value.
            foreach (var pair in (data.Query ?? "").Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair2 = pair.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(n => HttpUtility.UrlDecode(n)).ToArray();
                if (pair2.Length == 1) Query.TryAdd(pair2[0], "");
                else if (pair2.Length > 1) Query.TryAdd(pair2[0], pair2[1]);
            }

            Intent nextact = new Intent(this, typeof(Launcher.Launcher));
            nextact.SetAction(Intent.ActionMain);
            nextact.AddCategory(Intent.CategoryLauncher);
            // NewTask is set because the launcher is started from this activity, which finishes
            // straight away.
            nextact.SetFlags(ActivityFlags.NewTask);
            StartActivity(nextact);
            Finish();
        }

        public static void Clear()
        {
            Host = null;
            Query = null;
        }
    }
}
