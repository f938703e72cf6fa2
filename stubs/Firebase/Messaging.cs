// Stand-in for Firebase Cloud Messaging (Firebase.Messaging, Firebase.Iid): no push server can be
// reached, so this device's push token is made here, and a message comes when the host runner's
// `push key=value …` line (through ActivityThread.PushService, set when this assembly loads) or a
// test hands its data to FirebaseMessagingService.DeliverMessage, which passes it to the app's
// push service as the system would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.App;

namespace Firebase.Messaging
{
    public partial class RemoteMessage : Java.Lang.Object
    {
        internal RemoteMessage(IDictionary<string, string> data)
        {
            Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
        }

        /// <summary>The message's data payload.</summary>
        public IDictionary<string, string> Data { get; }
    }

    internal static class PushDelivery
    {
        // The host's push line needs the delivery in place before the app touches Firebase.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            ActivityThread.PushService = data => FirebaseMessagingService.DeliverMessage(data);
        }
    }

    public partial class FirebaseMessagingService : Service
    {
        /// <summary>The intent action that the app's push service declares in its intent filter.</summary>
        internal const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";

        private static FirebaseMessagingService running;

        public FirebaseMessagingService() { }

        public virtual void OnMessageReceived(RemoteMessage message) { }

        /// <summary>
        /// Delivers a push message with this data to the app's push service: the class deriving from
        /// this one whose [IntentFilter] names the messaging event. The service is created (and its
        /// OnCreate called) on the first message and kept. False when the app has no such service.
        /// </summary>
        public static bool DeliverMessage(IDictionary<string, string> data)
        {
            FirebaseMessagingService service;
            lock (typeof(FirebaseMessagingService))
            {
                if (running == null)
                {
                    Type type = FindService();
                    if (type == null)
                        return false;
                    running = (FirebaseMessagingService)Activator.CreateInstance(type);
                    running.OnCreate();
                }
                service = running;
            }
            service.OnMessageReceived(new RemoteMessage(data));
            return true;
        }

        private static Type FindService()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(FirebaseMessagingService).IsAssignableFrom(type) || type == typeof(FirebaseMessagingService))
                        continue;
                    if (type.GetCustomAttribute<ServiceAttribute>() == null)
                        continue;
                    foreach (var filter in type.GetCustomAttributes<IntentFilterAttribute>())
                    {
                        if (filter.Actions != null && filter.Actions.Contains(MessagingEvent))
                            return type;
                    }
                }
            }
            return null;
        }
    }
}

namespace Firebase.Iid
{
    public partial class FirebaseInstanceId : Java.Lang.Object
    {
        private static readonly FirebaseInstanceId instance = new FirebaseInstanceId();
        private string token;

        private FirebaseInstanceId() { }

        public static FirebaseInstanceId Instance { get { return instance; } }

        /// <summary>This app instance's push token, made on first use and kept while the app runs.</summary>
        public string Token
        {
            get
            {
                lock (this)
                {
                    if (token == null)
                    {
                        var bytes = new byte[32];
                        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
                        token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    }
                    return token;
                }
            }
        }
    }
}
