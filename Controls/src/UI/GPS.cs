using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Gms.Maps.Model;
using Android.Locations;
using Android.OS;

using Common;

namespace UI
{
    /// <summary>
    /// The device's position from its GPS provider, for script functions and fields: as a stream
    /// of fixes (Start/Stop), or one fix waited for (GetModal). Also the route between two points
    /// for the map views; no directions service is reachable, so a route is the straight line
    /// between them, with its length and no travel time or directions.
    /// </summary>
    public class GPS : Java.Lang.Object, ILocationListener
    {
        private static readonly GPS _Instance = new GPS();
        public static GPS Instance { get { return _Instance; } }

        /// <summary>A route asked for by RouteStart; filled in before the callback gets it.</summary>
        public class RouteRequestNode
        {
            public List<Coordinate> Points { get; set; }
            /// <summary>Metres.</summary>
            public int Distance { get; set; }
            /// <summary>Seconds.</summary>
            public int Time { get; set; }
            public string DirectionText { get; set; }
            /// <summary>The line a map view draws for the route.</summary>
            public PolylineOptions Polyline { get; set; }

            internal volatile bool Stopped;
        }

        // Seconds GetModal(out string, out string) waits for a fix.
        private const int DefaultModalTimeout = 15;
        private const double EarthRadius = 6371000.0;

        private readonly object Lock = new object();
        private Action<double, double, int> Listener;
        private Action<Location> ModalListener;
        private LocationManager Manager;

        /// <summary>True while GetModal waits for a fix; no task may start meanwhile.</summary>
        public bool ModalActive
        {
            get { return ModalListener != null; }
        }

        /// <summary>
        /// Calls back with latitude, longitude and accuracy in metres (-1 when unknown) at each fix
        /// until Stop.
        /// </summary>
        public void Start(Action<double, double, int> callback)
        {
            lock (Lock)
            {
                Listener = callback;
                Listen();
            }
        }

        public void Stop()
        {
            lock (Lock)
            {
                Listener = null;
                if (ModalListener == null)
                    Unlisten();
            }
        }

        /// <summary>
        /// Waits up to timeoutSec seconds for a fix; false when none came.
        /// </summary>
        public bool GetModal(out double latitude, out double longitude, int timeoutSec)
        {
            Location fix = null;
            using (var received = new ManualResetEventSlim(false))
            {
                lock (Lock)
                {
                    ModalListener = location =>
                    {
                        fix = location;
                        received.Set();
                    };
                    Listen();
                }
                try
                {
                    received.Wait(TimeSpan.FromSeconds(timeoutSec));
                }
                finally
                {
                    lock (Lock)
                    {
                        ModalListener = null;
                        if (Listener == null)
                            Unlisten();
                    }
                }
            }

            latitude = (fix != null) ? fix.Latitude : 0;
            longitude = (fix != null) ? fix.Longitude : 0;
            return fix != null;
        }

        /// <summary>
        /// The position as text for a record value, e.g. "52.520008" and "13.404954"; both are ""
        /// when no fix came.
        /// </summary>
        public bool GetModal(out string latitude, out string longitude)
        {
            double lat, lng;
            bool found = GetModal(out lat, out lng, DefaultModalTimeout);
            latitude = found ? lat.ToString(CultureInfo.InvariantCulture) : "";
            longitude = found ? lng.ToString(CultureInfo.InvariantCulture) : "";
            return found;
        }

        /// <summary>
        /// Asks for the route from start to end; the callback gets its distance in metres, time
        /// in seconds and directions on the UI thread, unless RouteStop came first.
        /// </summary>
        public RouteRequestNode RouteStart(Coordinate start, Coordinate end, Action<int, int, string> callback)
        {
            return RouteStart(start, end, route => callback(route.Distance, route.Time, route.DirectionText));
        }

        /// <summary>
        /// Asks for the route from start to end; the callback gets it on the UI thread, unless
        /// RouteStop came first.
        /// </summary>
        public RouteRequestNode RouteStart(Coordinate start, Coordinate end, Action<RouteRequestNode> callback)
        {
            var route = new RouteRequestNode();
            Task.Run(() =>
            {
                route.Points = new List<Coordinate> { start, end };
                route.Distance = (int)Math.Round(GreatCircle(start, end));
                route.Time = 0;
                route.DirectionText = "";
                if (!route.Stopped)
                {
                    using (var handler = new Handler(Looper.MainLooper))
                        handler.Post(() =>
                        {
                            if (!route.Stopped)
                                callback(route);
                        });
                }
            });
            return route;
        }

        /// <summary>The callback of the route RouteStart returned will not be called.</summary>
        public void RouteStop(object request)
        {
            var route = request as RouteRequestNode;
            if (route != null)
                route.Stopped = true;
        }

        /// <summary>Metres between two points along the earth's surface (haversine).</summary>
        private static double GreatCircle(Coordinate a, Coordinate b)
        {
            double lat1 = a.Latitude * Math.PI / 180, lat2 = b.Latitude * Math.PI / 180;
            double dlat = lat2 - lat1, dlng = (b.Longitude - a.Longitude) * Math.PI / 180;
            double h = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dlng / 2) * Math.Sin(dlng / 2);
            return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        // Called with Lock held.
        private void Listen()
        {
            if (Manager != null)
                return;
            var manager = (LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService);
            manager.RequestLocationUpdates(LocationManager.GpsProvider, 1000, 0, this);
            Manager = manager;
        }

        // Called with Lock held.
        private void Unlisten()
        {
            if (Manager == null)
                return;
            Manager.RemoveUpdates(this);
            Manager = null;
        }

        public void OnLocationChanged(Location location)
        {
            Action<double, double, int> listener;
            Action<Location> modal;
            lock (Lock)
            {
                listener = Listener;
                modal = ModalListener;
            }
            int accuracy = location.HasAccuracy ? (int)Math.Round(location.Accuracy) : -1;
            listener?.Invoke(location.Latitude, location.Longitude, accuracy);
            modal?.Invoke(location);
        }

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }
    }
}
