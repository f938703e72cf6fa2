/*
 * Receives the "PushIntent" action as a short-lived activity: it hands its launching intent to
 * CheckForPushIntent and finishes at once. If nothing else is in its task, it starts the launcher
 * so the app is left open.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;

namespace Lanlavo
{
    [Activity(Exported = true, Label = "PushReceiver", Theme = "@style/Theme.Normal", ConfigurationChanges = ConfigChanges.Mcc | ConfigChanges.Mnc | ConfigChanges.Locale | ConfigChanges.Touchscreen | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.FontScale)]
    [IntentFilter(new string[] { "PushIntent" })]
    public class PushReceiver : UI.DrabelioActivity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetNavBarColors(true);
            CheckForPushIntent(Intent);
            Finish();
            // IsTaskRoot is true when this activity started its own task, e.g. with the app
            // closed; ClearTask then replaces that task with the launcher.
            if (IsTaskRoot)
            {
                Intent intent = new Intent(this, typeof(Launcher.Launcher));
                intent.SetAction(Intent.ActionMain);
                intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ResetTaskIfNeeded | ActivityFlags.ClearTask);
                StartActivity(intent);
            }
        }
    }
}
