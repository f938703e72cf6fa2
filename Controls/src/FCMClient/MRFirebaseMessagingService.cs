using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Firebase.Iid;
using Firebase.Messaging;
using Global;
using UI;

namespace FCMClient
{
    /// <summary>
    /// The push service. It registers this device's push id, which the server learns at login, and
    /// turns each push message into the PushIntent intent to the push receiver. The message's data
    /// carries "message" (the text shown), "script" and "key" (the app and record to open) and
    /// "sound". Every message also starts a push update.
    /// </summary>
    [Service(Exported = false)]
    [IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MRFirebaseMessagingService : FirebaseMessagingService
    {
        public static async Task UpdatePushIdAsync()
        {
            try
            {
                string token = await Task.Run(() => FirebaseInstanceId.Instance.Token);
                if (!string.IsNullOrEmpty(token))
                {
                    Constants.PushDeviceId = token;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("UpdatePushIdAsync failed: " + e.Message);
            }
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            IDictionary<string, string> data = message.Data;
            string text = Value(data, "message");
            if (!string.IsNullOrEmpty(text))
            {
                Intent intent = new Intent(this, typeof(Lanlavo.PushReceiver));
                intent.SetAction(DrabelioApplication.PushIntentAction);
                intent.AddFlags(ActivityFlags.NewTask);
                intent.PutExtra(DrabelioActivity.PushIntentExtra, text);
                intent.PutExtra(DrabelioActivity.PushIntentExtraScript, Value(data, "script"));
                intent.PutExtra(DrabelioActivity.PushIntentExtraKey, Value(data, "key"));
                intent.PutExtra(DrabelioActivity.PushIntentExtraSound, Value(data, "sound"));
                StartActivity(intent);
            }
            if (DrabelioApplication.Instance != null)
            {
                DrabelioApplication.Instance.OnUpdatePush();
            }
        }

        private static string Value(IDictionary<string, string> data, string name)
        {
            string value;
            return data.TryGetValue(name, out value) ? value : null;
        }
    }
}
