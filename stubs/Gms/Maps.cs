// Stand-in for Google Play services' maps (Android.Gms.Maps, Android.Gms.Maps.Model): no map tiles are
// drawn. The map fragment's view holds one button per marker (its title) and the open info window,
// so the host runner can press them; a long press on the map reports the camera's target. The map
// keeps its type, markers, lines and camera.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Gms.Maps.Model
{
    public partial class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = Math.Max(-90, Math.Min(90, latitude));
            // Longitudes wrap into -180..180, as on the real map.
            Longitude = longitude >= -180 && longitude < 180 ? longitude : ((longitude - 180) % 360 + 360) % 360 - 180;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public partial class LatLngBounds : Java.Lang.Object
    {
        public LatLngBounds(LatLng southwest, LatLng northeast)
        {
            if (southwest == null || northeast == null)
                throw new ArgumentNullException(southwest == null ? nameof(southwest) : nameof(northeast));
            if (northeast.Latitude < southwest.Latitude)
                throw new ArgumentException("southern latitude exceeds northern latitude");
            Southwest = southwest;
            Northeast = northeast;
        }

        internal LatLng Southwest { get; }
        internal LatLng Northeast { get; }
    }

    public partial class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title;
        internal string Snippet;
        internal bool IsDraggable;

        public MarkerOptions SetPosition(LatLng latlng) { Position = latlng; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions Draggable(bool draggable) { IsDraggable = draggable; return this; }
    }

    public partial class Marker : Java.Lang.Object
    {
        internal readonly GoogleMap Map;
        internal readonly string Title;
        internal readonly string Snippet;

        internal Marker(GoogleMap map, MarkerOptions options)
        {
            Map = map;
            Position = options.Position ?? throw new ArgumentException("no position in marker options");
            Title = options.Title;
            Snippet = options.Snippet;
        }

        public LatLng Position { get; }

        public void ShowInfoWindow() { Map.ShowInfoWindow(this); }
    }

    public partial class PolylineOptions : Java.Lang.Object
    {
        internal readonly List<LatLng> Points = new List<LatLng>();
        internal int Color = unchecked((int)0xff000000);
        internal float Width = 10;

        public PolylineOptions Add(params LatLng[] points) { Points.AddRange(points); return this; }
        public PolylineOptions InvokeColor(int color) { Color = color; return this; }
        public PolylineOptions InvokeWidth(float width) { Width = width; return this; }
    }

    public partial class Polyline : Java.Lang.Object
    {
        internal readonly GoogleMap Map;
        internal readonly List<LatLng> Points;

        internal Polyline(GoogleMap map, PolylineOptions options)
        {
            Map = map;
            Points = new List<LatLng>(options.Points);
        }

        public void Remove() { Map.Lines.Remove(this); }
    }
}

namespace Android.Gms.Maps
{
    public partial interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public partial class CameraUpdate : Java.Lang.Object
    {
        internal readonly LatLngBounds Bounds;
        internal CameraUpdate(LatLngBounds bounds) { Bounds = bounds; }
    }

    public static partial class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int width, int height, int padding)
        {
            if (bounds == null)
                throw new ArgumentNullException(nameof(bounds));
            if (width <= 0 || height <= 0)
                throw new ArgumentException("the map size must be positive");
            // Width, height and padding are only checked. The camera goes to the middle of the
            // bounds with no zoom, whereas the real update fits the bounds into that size, less
            // the padding.
            return new CameraUpdate(bounds);
        }
    }

    public partial class GoogleMap : Java.Lang.Object
    {
        private const int MapTypeNone = 0;
        public const int MapTypeNormal = 1;
        public const int MapTypeSatellite = 2;
        public const int MapTypeTerrain = 3;
        public const int MapTypeHybrid = 4;

        private readonly FrameLayout _Surface;
        private readonly List<Marker> _Markers = new List<Marker>();
        private readonly Dictionary<Marker, View> _MarkerViews = new Dictionary<Marker, View>();
        private TextView _InfoWindow;
        private IOnMapLongClickListener _LongClickListener;
        private IOnMarkerClickListener _MarkerClickListener;
        private IOnInfoWindowClickListener _InfoWindowClickListener;
        private int _MapType = MapTypeNormal;
        internal readonly List<Polyline> Lines = new List<Polyline>();

        internal GoogleMap(FrameLayout surface)
        {
            _Surface = surface;
            _Surface.LongClick += (s, e) =>
            {
                // The listener gets the camera's target, not the pressed point that the real map
                // reports.
                if (_LongClickListener != null)
                    _LongClickListener.OnMapLongClick(CameraTarget);
                else
                    e.Handled = false;
            };
        }

        /// <summary>Where the camera looks: the middle of the bounds it was last moved to.</summary>
        internal LatLng CameraTarget { get; private set; } = new LatLng(0, 0);

        public int MapType
        {
            get { return _MapType; }
            set { if (value >= MapTypeNone && value <= MapTypeHybrid) _MapType = value; }
        }

        /// <summary>
        /// This is only stored: no location dot or button appears and no location permission is
        /// checked, unlike the real map, which throws without that permission.
        /// </summary>
        public bool MyLocationEnabled { get; set; }

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, options);
            _Markers.Add(marker);
            var view = new Button(_Surface.Context) { Text = marker.Title ?? "" };
            view.ContentDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.######},{1:0.######}", marker.Position.Latitude, marker.Position.Longitude);
            view.Click += (s, e) =>
            {
                // When no listener consumes the click, only the info window opens; the real map
                // also moves the camera to the marker.
                if (_MarkerClickListener == null || !_MarkerClickListener.OnMarkerClick(marker))
                    ShowInfoWindow(marker);
            };
            _MarkerViews[marker] = view;
            _Surface.AddView(view);
            return marker;
        }

        public Polyline AddPolyline(PolylineOptions options)
        {
            var line = new Polyline(this, options);
            Lines.Add(line);
            return line;
        }

        public void Clear()
        {
            HideInfoWindow();
            foreach (var view in _MarkerViews.Values)
                _Surface.RemoveView(view);
            _MarkerViews.Clear();
            _Markers.Clear();
            Lines.Clear();
        }

        public void StopAnimation() { }

        /// <summary>
        /// The camera moves at once, with no animation, so StopAnimation has nothing to stop.
        /// </summary>
        public void AnimateCamera(CameraUpdate update) { MoveCamera(update); }

        public void MoveCamera(CameraUpdate update)
        {
            var b = update.Bounds;
            double lng = (b.Southwest.Longitude + b.Northeast.Longitude) / 2;
            if (b.Southwest.Longitude > b.Northeast.Longitude)
                lng += 180;
            CameraTarget = new LatLng((b.Southwest.Latitude + b.Northeast.Latitude) / 2, lng);
        }

        public void SetOnMapLongClickListener(IOnMapLongClickListener listener) { _LongClickListener = listener; }
        public void SetOnMarkerClickListener(IOnMarkerClickListener listener) { _MarkerClickListener = listener; }
        public void SetOnInfoWindowClickListener(IOnInfoWindowClickListener listener) { _InfoWindowClickListener = listener; }

        internal void ShowInfoWindow(Marker marker)
        {
            if (!_Markers.Contains(marker) || (marker.Title == null && marker.Snippet == null))
                return;
            HideInfoWindow();
            _InfoWindow = new TextView(_Surface.Context) { Text = string.IsNullOrEmpty(marker.Snippet) ? marker.Title : marker.Title + "\n" + marker.Snippet };
            _InfoWindow.Click += (s, e) => _InfoWindowClickListener?.OnInfoWindowClick(marker);
            _Surface.AddView(_InfoWindow);
        }

        private void HideInfoWindow()
        {
            if (_InfoWindow != null)
                _Surface.RemoveView(_InfoWindow);
            _InfoWindow = null;
        }

        public partial interface IOnMapLongClickListener
        {
            void OnMapLongClick(LatLng point);
        }

        public partial interface IOnMarkerClickListener
        {
            bool OnMarkerClick(Marker marker);
        }

        public partial interface IOnInfoWindowClickListener
        {
            void OnInfoWindowClick(Marker marker);
        }
    }

    /// <summary>The map's view and its map, shared by both kinds of map fragment.</summary>
    internal sealed class MapHost
    {
        private readonly List<IOnMapReadyCallback> waiting = new List<IOnMapReadyCallback>();
        private GoogleMap map;

        public View CreateView(Context context)
        {
            var surface = new FrameLayout(context) { ContentDescription = "map" };
            map = new GoogleMap(surface);
            foreach (var callback in waiting)
                Ready(callback);
            waiting.Clear();
            return surface;
        }

        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (map != null)
                Ready(callback);
            else
                waiting.Add(callback);
        }

        private void Ready(IOnMapReadyCallback callback)
        {
            var ready = map;
            new Handler(Looper.MainLooper).Post(() => callback.OnMapReady(ready));
        }
    }

    /// <summary>The framework fragment that shows a map; the map comes once its view is made.</summary>
    public partial class MapFragment : Android.App.Fragment
    {
        private readonly MapHost _Host = new MapHost();

        public MapFragment() { }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return _Host.CreateView(Activity);
        }

        public void GetMapAsync(IOnMapReadyCallback callback) { _Host.GetMapAsync(callback); }
    }

    /// <summary>The AndroidX fragment that shows a map; the map comes once its view is made.</summary>
    public partial class SupportMapFragment : AndroidX.Fragment.App.Fragment
    {
        private readonly MapHost _Host = new MapHost();

        public SupportMapFragment() { }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return _Host.CreateView(Activity);
        }

        public void GetMapAsync(IOnMapReadyCallback callback) { _Host.GetMapAsync(callback); }
    }
}
