// Stand-in for Mono.Android's Android.Locations: the device's position is a stand-in fix that the host runner and tests set (LocationManager.SetDeviceLocation); the LocationManager reports it to its listeners.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public partial interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    /// <summary>A position fix: degrees of latitude and longitude, with the accuracy in metres when known.</summary>
    public partial class Location : Java.Lang.Object
    {
        private float accuracy;

        public Location(string provider) { }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool HasAccuracy { get; private set; }

        public float Accuracy
        {
            get { return HasAccuracy ? accuracy : 0; }
            set { accuracy = value; HasAccuracy = true; }
        }
    }

    public partial class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        private sealed class Request
        {
            public string Provider;
            public ILocationListener Listener;
            public Handler Handler;
        }

        private static readonly object sync = new object();
        private static readonly List<Request> requests = new List<Request>();
        private static readonly Dictionary<string, bool> enabled = new Dictionary<string, bool> { [GpsProvider] = true, [NetworkProvider] = true };
        private static Location device;

        internal LocationManager() { }

        /// <summary>Moves the device to a position (accuracy in metres, below 0 for unknown): each listener of an enabled provider hears of it.</summary>
        public static void SetDeviceLocation(double latitude, double longitude, float accuracy)
        {
            var fix = new Location(GpsProvider) { Latitude = latitude, Longitude = longitude };
            if (accuracy >= 0) fix.Accuracy = accuracy;
            Request[] listeners;
            lock (sync)
            {
                device = fix;
                listeners = requests.ToArray();
            }
            foreach (var r in listeners) Deliver(r, fix);
        }

        /// <summary>Turns a provider ("gps", "network") on or off in the device's settings (both are on at start).</summary>
        public static void SetProviderEnabled(string provider, bool on)
        {
            Request[] listeners;
            lock (sync)
            {
                enabled[provider] = on;
                listeners = requests.FindAll(r => r.Provider == provider).ToArray();
            }
            foreach (var r in listeners)
                Run(r, () => { if (on) r.Listener.OnProviderEnabled(provider); else r.Listener.OnProviderDisabled(provider); });
        }

        public bool IsProviderEnabled(string provider)
        {
            lock (sync) return enabled.TryGetValue(provider, out bool on) && on;
        }

        /// <summary>
        /// Listens to a provider: the current fix, if the device has one, is reported at once and
        /// every later one as it comes. Calls come on the UI thread when asked from it, else on a
        /// pool thread.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            if (provider == null || !enabled.ContainsKey(provider)) throw new ArgumentException("provider doesn't exist: " + provider);
            var r = new Request
            {
                Provider = provider,
                Listener = listener,
                Handler = Looper.MainLooper.IsCurrentThread ? new Handler(Looper.MainLooper) : null,
            };
            Location fix;
            lock (sync)
            {
                requests.RemoveAll(x => x.Listener == listener);
                requests.Add(r);
                fix = device;
            }
            if (fix != null) Deliver(r, fix);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (sync) requests.RemoveAll(x => x.Listener == listener);
        }

        private static void Deliver(Request r, Location fix)
        {
            Run(r, () =>
            {
                bool live;
                lock (sync) live = requests.Contains(r) && enabled.TryGetValue(r.Provider, out bool on) && on;
                if (!live) return;
                var copy = new Location(r.Provider) { Latitude = fix.Latitude, Longitude = fix.Longitude };
                if (fix.HasAccuracy) copy.Accuracy = fix.Accuracy;
                r.Listener.OnLocationChanged(copy);
            });
        }

        private static void Run(Request r, Action call)
        {
            if (r.Handler != null) r.Handler.Post(call);
            else System.Threading.ThreadPool.QueueUserWorkItem(_ => call());
        }
    }
}
