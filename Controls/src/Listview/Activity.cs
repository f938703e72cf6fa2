/*
 * Hosts one script-driven list screen in an Android activity. OnCreate reads the intent extras,
 * loads the named script into an LScript, puts a single FrameLayout in place as the view root and
 * fragment container, and starts a Window fragment in it. Barcode input goes through
 * Top.SafeInvoke to whichever fragment is current, with failures wrapped in a localized scan
 * error.
 */
using Android.App;
using System;
using UI;
using Lanlavo;
using Locale = Lanlavo.Locale;

namespace Listview
{
    /// <summary>
    /// Android does not recreate the activity on the listed configuration changes, such as
    /// orientation, locale or screen size, so Script and _Window stay in place. StateHidden keeps
    /// the soft keyboard closed on entry.
    /// </summary>
    [Activity(Label = "Listview", Theme = "@style/Theme.Normal", ConfigurationChanges = Android.Content.PM.ConfigChanges.Mcc | Android.Content.PM.ConfigChanges.Mnc | Android.Content.PM.ConfigChanges.Locale | Android.Content.PM.ConfigChanges.Touchscreen | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.SmallestScreenSize | Android.Content.PM.ConfigChanges.FontScale, WindowSoftInputMode = Android.Views.SoftInput.StateHidden)]
    public class Activity : UI.TabActivity
    {
        /// <summary>
        /// These keys name the intent extras that OnCreate reads.
        /// </summary>
        public const string ParamGroupName = "GroupName";
        public const string ParamName = "Name";
        public const string ParamTop = "Top";
        protected Android.Widget.FrameLayout _Content;

        Window _Window;
        public LScript Script;

        /// <summary>
        /// Loads the app named by the GroupName and Name extras and opens its list window in the
        /// one fragment container; with Top set, as for the start-up app, this is the screen the
        /// app is left from.
        /// </summary>
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // When the Top extra is absent, the flag defaults to false.
            TopActivity = Intent.GetBooleanExtra(ParamTop, false);
            Script = new LScript(Common.ScriptManager.Instance.Get(Intent.GetStringExtra(ParamGroupName), Intent.GetStringExtra(ParamName)));

            _Content = new Android.Widget.FrameLayout(this);
            // The container gets an explicit view id. Top and FragmentContainers hold this same
            // layout.
            _Content.Id = 1;
            Top = _Content;
            FragmentContainers.Add(_Content);
            SetContentView(Top);

            _Window = new Window();
            // The content view has already been set here, so the container exists before the
            // fragment is started.
            StartFragment(_Window);
        }

        public override void BarcodeScan(string barcode ,bool drop_keyboard)
        {
            Top.SafeInvoke(() =>
            {
                try
                {
                    // When no fragment is current, the scan is dropped without any error.
                    DrabelioFragment current = DrabelioFragment.CurrentFragment;
                    if (current != null)
                        current.BarcodeScan(barcode, drop_keyboard);
                }
                catch (Exception ex)
                {
                    // The inner exception keeps the original failure.
                    throw new Exception(Locale.Res.ErrScanError, ex);
                }
            });
        }

        public override void MultiScan(string[] barcodes)
        {
            Top.SafeInvoke(() =>
            {
                try
                {
                    DrabelioFragment current = DrabelioFragment.CurrentFragment;
                    if (current != null)
                        current.MultiScan(barcodes);
                }
                catch (Exception ex)
                {
                    throw new Exception(Locale.Res.ErrScanError, ex);
                }
            });
        }

        public override void CheckTransition()
        {
            // This overrides the base behaviour with only a log line.
            Console.WriteLine("CheckTransition: Listview activity ignored");
        }
    }
}
