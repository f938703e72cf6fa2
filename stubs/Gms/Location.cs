// Stand-in for Google Play services' fused location (Android.Gms.Location): location updates come
// from the platform stand-in's LocationManager (Android.Locations), whose device position the host
// runner and tests set.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.Locations;

namespace Android.Gms.Location
{
    public partial interface ILocationListener
    {
        void OnLocationChanged(Android.Locations.Location location);
    }

    public partial class LocationRequest : Java.Lang.Object
    {
        public const int PriorityHighAccuracy = 100;
        internal const int PriorityBalancedPowerAccuracy = 102;

        public LocationRequest() { }

        internal int Priority { get; private set; } = PriorityBalancedPowerAccuracy;
        internal long FastestInterval { get; private set; } = 600000;

        public LocationRequest SetPriority(int priority) { Priority = priority; return this; }
        /// <summary>Updates come as often as the fastest interval allows, so this one changes nothing.</summary>
        public LocationRequest SetInterval(long millis) { return this; }
        public LocationRequest SetFastestInterval(long millis) { FastestInterval = millis; return this; }
    }

    public partial interface IFusedLocationProviderApi
    {
        void RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener);
        void RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener);
    }

    public static partial class LocationServices
    {
        public static readonly Api API = new Api();

        public static readonly IFusedLocationProviderApi FusedLocationApi = new FusedLocationProvider();

        private sealed class FusedLocationProvider : IFusedLocationProviderApi
        {
            private readonly Dictionary<ILocationListener, Relay> relays = new Dictionary<ILocationListener, Relay>();

            public void RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener)
            {
                if (client == null || request == null || listener == null)
                    throw new ArgumentNullException(client == null ? nameof(client) : request == null ? nameof(request) : nameof(listener));
                if (!client.IsConnected)
                    throw new InvalidOperationException("GoogleApiClient is not connected yet.");
                var manager = (LocationManager)client.Context.GetSystemService(Context.LocationService);
                Relay relay;
                lock (relays)
                {
                    if (relays.TryGetValue(listener, out var old))
                        old.Manager.RemoveUpdates(old);
                    relay = new Relay(manager, listener);
                    relays[listener] = relay;
                }
                // Only high accuracy picks the GPS provider, and every other priority picks the
                // network provider, unlike the real fused provider, which blends its sources.
                string provider = request.Priority == LocationRequest.PriorityHighAccuracy ? LocationManager.GpsProvider : LocationManager.NetworkProvider;
                // The fastest interval, not the interval, sets how often the platform sends fixes,
                // with no minimum distance; the real provider aims at the interval and uses the
                // fastest one only as a cap.
                manager.RequestLocationUpdates(provider, request.FastestInterval, 0, relay);
            }

            public void RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener)
            {
                Relay relay;
                lock (relays)
                {
                    if (!relays.TryGetValue(listener, out relay))
                        return;
                    relays.Remove(listener);
                }
                relay.Manager.RemoveUpdates(relay);
            }
        }

        /// <summary>Hands the platform's fixes on to a fused-location listener.</summary>
        private sealed class Relay : Android.Locations.ILocationListener
        {
            public readonly LocationManager Manager;
            private readonly ILocationListener listener;

            public Relay(LocationManager manager, ILocationListener listener)
            {
                Manager = manager;
                this.listener = listener;
            }

            public void OnLocationChanged(Android.Locations.Location location) { listener.OnLocationChanged(location); }
            public void OnProviderDisabled(string provider) { }
            public void OnProviderEnabled(string provider) { }
            public void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras) { }
        }
    }
}
