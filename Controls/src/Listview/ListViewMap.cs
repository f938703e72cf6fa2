/*
 * Shows the records of a tab's recordset as pins on a Google map, with a toolbar for reloading and
 * switching map type and, optionally, a route from the device's position to a tapped pin. The
 * constructor builds a framed vertical layout with a MapCtrl above a Toolbar and, when
 * fine-location permission is granted, connects a GoogleApiClient whose updates arrive in
 * OnLocationChanged. MapCtrl hosts a SupportMapFragment; its first layout after OnMapReady wires
 * the click listeners, applies the map type and calls Reload. Reload rebuilds Markers from
 * GetLocations, and CenterMap then fits the camera around the pins, the user's position and any
 * route. Route results return through RouteResponse, and Cleanup removes the fragment, stops
 * location updates and cancels the route.
 */
using Android.Content;
using Android.Content.Res;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Common;
using Global;
using Listview;
using ME.Drakeet.Support.Toast;
using Lanlavo.Locale;
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using static UI.GPS;
using static UI.MessageBox;

namespace Listview
{
    /// <summary>
    /// The instance itself is the marker, info-window, location and connection listener, so MapCtrl
    /// registers _Parent with the GoogleMap and the GoogleApiClient builder receives this.
    /// </summary>
    public class ListViewMap : Controls.ControlBase, GoogleMap.IOnMarkerClickListener, GoogleMap.IOnInfoWindowClickListener,
                               Android.Gms.Location.ILocationListener, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener
    {
        private Tab TabParent;
        private LinearLayout MapFrame;
        private MapCtrl Map;
        private Controls.Toolbar Tools;
        private LocationList Locations;
        private Polyline Route;
        private Coordinate MyLocation;
        private Android.Gms.Location.LocationRequest _LocationRequest;
        private GoogleApiClient _LocationClient;

        private RouteRequestNode RouteDirections;
        private LatLngBounds MapBounds;

        /// <summary>
        /// The indexes match the GoogleMap map type constants (Normal 1, Satellite 2, Terrain 3,
        /// Hybrid 4), which is why Hyb is stored at 4 and Ter at 3 even though they are added in
        /// the other order. SetMapType highlights Buttons[i] when i equals GMap.MapType. Index 0
        /// stays null and is skipped there.
        /// </summary>
        private MenuItem[] Buttons = new MenuItem[5];

        /// <summary>
        /// MinBounds is the smallest span in degrees that CenterMap allows on each axis. MapPadding
        /// is the share of the map's pixel width and height given to NewLatLngBounds as the box the
        /// bounds must fit into.
        /// </summary>
        private const double MinBounds = 0.001, MapPadding = 0.75;
        private const int AccuracyLimit = 6;

        /// <summary>
        /// Each MarkerNode pairs a location with the marker drawn for it, so a clicked marker can
        /// be traced back to its record in OnInfoWindowClick.
        /// </summary>
        private List<MarkerNode> Markers = new List<MarkerNode>();
        private class MarkerNode
        {
            public LocationValue Loc { get; private set; }
            public Marker Marker { get; set; }
            public MarkerNode(LocationValue l) { Loc = l; }
        }

        public ListViewMap(Tab parent, MenuItem[] tool_items) : base(parent.Context, new StaticControlData())
        {
            TabParent = parent;
            IsStretchable = true;
            NoAutoLabelWidth = true;

            Orientation = Orientation.Vertical;
            DontInterceptTouch = true;

            MapFrame = new LinearLayout(parent.Context);
            MapFrame.Orientation = Orientation.Vertical;
            AddView(MapFrame, LayoutParams.MatchParent, LayoutParams.MatchParent);

            ShapeDrawable fill = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
            fill.Paint.Color = Constants.TableBackground;
            fill.Paint.SetStyle(Paint.Style.Fill);

            ShapeDrawable stroke = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
            stroke.Paint.Color = Constants.TableBorder;
            stroke.Paint.SetStyle(Paint.Style.Stroke);
            stroke.Paint.StrokeWidth = 2f;

            MapFrame.Background = new LayerDrawable(new Drawable[] { fill, stroke });
            MapFrame.SetPadding(2, 2, 2, 2);

            List<MenuItem> items = new List<MenuItem>();
            // Refresh rebuilds every marker and recenters the map, and in doing so also drops any
            // route shown.
            items.Add(new MenuItem(Resource.Drawable.MaterialIcon_Refresh, (s, i) => { Reload(true); }));
            items.Add(Buttons[1] = new MenuItem("Std", (s, i) => { Map.SetMapType("Standard"); }));
            items.Add(Buttons[2] = new MenuItem("Sat", (s, i) => { Map.SetMapType("Satellite"); }));
            items.Add(Buttons[4] = new MenuItem("Hyb", (s, i) => { Map.SetMapType("Hybrid"); }));
            items.Add(Buttons[3] = new MenuItem("Ter", (s, i) => { Map.SetMapType("Terrain"); }));
            // Caller-supplied items follow the five built-in buttons on the same toolbar.
            if (tool_items != null && tool_items.Length > 0)
            {
                items.AddRange(tool_items);
            }
            Tools = new Controls.Toolbar(parent.Context, items.ToArray(), Constants.MediumIconSize);

            Map = new MapCtrl(parent.Context, this, "Standard");
            LinearLayout.LayoutParams param = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            // Weight 1 lets the map take all height left over by the toolbar, which is given a
            // fixed height of Tools.MinimumHeight.
            param.Weight = 1;
            MapFrame.AddView(Map, param);

            param = new LinearLayout.LayoutParams(LayoutParams.MatchParent, Tools.MinimumHeight);
            MapFrame.AddView(Tools, param);

            // The location client is built only when permission is held. Otherwise _LocationClient
            // and _LocationRequest stay null, OnConnected and Cleanup skip them, and MyLocation
            // never gets set, so no route can be requested.
            if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
            {
                _LocationClient = new GoogleApiClient.Builder(parent.Context, this, this).AddApi(LocationServices.API).Build();

                _LocationRequest = new Android.Gms.Location.LocationRequest();
                _LocationRequest.SetPriority(Android.Gms.Location.LocationRequest.PriorityHighAccuracy);
                // Updates are requested every 300000 ms (5 minutes), but may arrive as often as
                // every 5000 ms (5 seconds).
                _LocationRequest.SetInterval(300000);
                _LocationRequest.SetFastestInterval(5000);

                // Connect does not start updates itself; OnConnected does that once the connection
                // is up.
                _LocationClient.Connect();
            }
            else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
            {
                string msg = $"{Res.MappingServicesUnavailable}\n{Res.PermissionNeeded}";
                ToastCompat.MakeText(parent.Context, msg, ToastLength.Long).Show();
            }
        }

        public ListViewMap(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// The map is torn down first and set to null, so a route result that arrives later is
        /// ignored by RouteResponse's Map check. Location updates are removed only while the client
        /// is connected.
        /// </summary>
        public override void Cleanup()
        {
            if (Map != null)
            {
                if (Map.Map != null)
                {
                    // CommitAllowingStateLoss lets the removal go through even after the activity
                    // has saved its state, where a plain Commit would throw.
                    AndroidX.Fragment.App.FragmentTransaction trans = DrabelioActivity.CurrentActivity.SupportFragmentManager.BeginTransaction();
                    trans.Remove(Map.Map);
                    trans.CommitAllowingStateLoss();
                }
                Map.Dispose();
            }

            Map = null;
            Tools = null;

            if (_LocationClient != null)
            {
                if (_LocationClient.IsConnected)
                {
                    LocationServices.FusedLocationApi.RemoveLocationUpdates(_LocationClient, this);
                    _LocationClient.Disconnect();
                }
                _LocationClient = null;
            }

            _LocationRequest = null;
            DeleteRoute();

            base.Cleanup();
        }

        /// <summary>
        /// The minimum is 100 pixels plus padding, plus the label's measured height when a label
        /// exists.
        /// </summary>
        protected override int SuggestedMinimumHeight
        {
            get
            {
                int ret = 100 + PaddingTop + PaddingBottom;
                if (Label != null)
                {
                    ret += Label.MeasuredHeight;
                }
                return ret;
            }
        }

        /// <summary>
        /// Accuracy is truncated to whole metres, and is 0 when the fix has none. Only the first
        /// fix (prev null) triggers Reload(true), so the camera is fitted to include the user once;
        /// later fixes just update MyLocation for CenterMap and OnMarkerClick. A null location
        /// leaves MyLocation unchanged.
        /// </summary>
        public void OnLocationChanged(Android.Locations.Location loc)
        {
            Coordinate prev = MyLocation;
            Coordinate cur = null;
            if (loc != null)
            {
                cur = new Coordinate(loc.Latitude, loc.Longitude, loc.HasAccuracy ? (int)loc.Accuracy : 0);
                MyLocation = cur;

                if (prev == null)
                {
                    Reload(true); // Center map on my location now
                }
            }
        }

        /// <summary>
        /// The guard covers a connection that completes after Cleanup has cleared both fields.
        /// </summary>
        public void OnConnected(Bundle connectionHint)
        {
            if (_LocationClient != null && _LocationRequest != null)
            {
                LocationServices.FusedLocationApi.RequestLocationUpdates(_LocationClient, _LocationRequest, this);
            }
        }

        public void OnConnectionSuspended(int cause)
        {
        }

        public void OnConnectionFailed(ConnectionResult result)
        {
        }

        /// <summary>
        /// Each record's position comes from the first configured source: a combined lat/long
        /// field, then a separate latitude and longitude field pair, then a lat/long format string
        /// filled from the record. Records whose value is empty, or whose latitude or longitude is
        /// exactly 0.0, get no location. The loop runs inside UI.MessageBox.Catch, and ret is
        /// filled as it goes.
        /// </summary>
        public LocationList GetLocations()
        {
            LocationList ret = new LocationList();

            UI.MessageBox.Catch(() =>
            {
                foreach (Cache.Record rec in TabParent.TabDef.Recordset)
                {
                    LocationValue location = null;
                    if (TabParent.TabDef.Table.MapLatLongField != null)
                    {
                        if (!string.IsNullOrEmpty(rec.Str(TabParent.TabDef.Table.MapLatLongField)))
                        {
                            string title = rec.InsertValues(TabParent.TabDef.Table.MapTitle);
                            string subtitle = rec.InsertValues(TabParent.TabDef.Table.MapSubtitle);
                            location = new GpsLocationValue(TabParent.TabDef.Table.MapLatLongField, null, rec, null, title, subtitle);
                        }
                    }
                    else if (TabParent.TabDef.Table.MapLatField != null && TabParent.TabDef.Table.MapLongField != null)
                    {
                        double lat = rec.Real(TabParent.TabDef.Table.MapLatField);
                        double lon = rec.Real(TabParent.TabDef.Table.MapLongField);
                        if (lat != 0.0 && lon != 0.0)
                        {
                            string title = rec.InsertValues(TabParent.TabDef.Table.MapTitle);
                            string subtitle = rec.InsertValues(TabParent.TabDef.Table.MapSubtitle);
                            location = new LatLongLocationValue(TabParent.TabDef.Table.MapLatField, TabParent.TabDef.Table.MapLongField, null, rec, null, title, subtitle);
                        }
                    }
                    else if (!string.IsNullOrEmpty(TabParent.TabDef.Table.MapLatLongFormat))
                    {
                        string val = rec.InsertValues(TabParent.TabDef.Table.MapLatLongFormat);
                        if (!string.IsNullOrEmpty(val))
                        {
                            string title = rec.InsertValues(TabParent.TabDef.Table.MapTitle);
                            string subtitle = rec.InsertValues(TabParent.TabDef.Table.MapSubtitle);
                            location = new ReadonlyLocationValue(val, rec, null, title, subtitle);
                        }
                    }

                    if (location != null)
                    {
                        ret.Add(location);
                    }
                }
            });

            return ret;
        }

        /// <summary>
        /// The parameterless overload always recenters.
        /// </summary>
        public override void Reload()
        {
            Reload(true);
        }

        /// <summary>
        /// Returns until the fragment and its GoogleMap both exist; MapCtrl.OnLayout calls Reload
        /// again once they do. GMap.Clear removes all markers and polylines, so Markers is cleared
        /// to match, and DeleteRoute then stops any pending route request and drops the old
        /// polyline reference.
        /// </summary>
        public void Reload(bool center)
        {
            if (Map == null || Map.Map == null || Map.GMap == null)
            {
                return;
            }

            Markers.Clear();
            Map.GMap.Clear();

            if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
            {
                Map.GMap.MyLocationEnabled = true;
            }
            else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
            {
                string msg = $"{Res.MappingServicesUnavailable}\n{Res.PermissionNeeded}";
                ToastCompat.MakeText(TabParent.Context, msg, ToastLength.Short).Show();
            }

            DeleteRoute();

            Locations = GetLocations();
            foreach (LocationValue location in Locations)
            {
                // A location whose value could not yield a coordinate is kept in Locations but
                // gets no marker, so CenterMap and OnInfoWindowClick never see it.
                if (location.Location != null)
                {
                    LatLng latLon = (LatLng)location.Location;
                    MarkerNode node = new MarkerNode(location);
                    Android.Gms.Maps.Model.MarkerOptions options = new Android.Gms.Maps.Model.MarkerOptions();
                    options.SetPosition(latLon);
                    options.SetTitle(location.Title);
                    options.SetSnippet(location.Subtitle);
                    options.Draggable(false);
                    node.Marker = Map.GMap.AddMarker(options);
                    Markers.Add(node);
                }
            }

            if (center)
            {
                CenterMap();
            }
        }

        /// <summary>
        /// Does nothing before the map is ready, because the camera is set from the map's current
        /// pixel size.
        /// </summary>
        public void CenterMap()
        {
            if (Map == null || Map.Map == null || Map.GMap == null)
            {
                return;
            }

            // A zero dimension would give a 0-pixel bounds box.
            if (Map.Height == 0 || Map.Width == 0)
            {
                return;
            }

            // The corners start inverted, so the first point replaces both. With no user position,
            // no markers and no route points, sw stays above ne, the check below fails and the
            // camera is left where it is. A user position with a 0 latitude or longitude is
            // ignored.
            Coordinate ne = new Coordinate(-89.99999, -179.99999);
            Coordinate sw = new Coordinate(89.99999, 179.99999);
            if (MyLocation != null && MyLocation.Latitude != 0 && MyLocation.Longitude != 0)
            {
                ne = new Coordinate(MyLocation.Latitude, MyLocation.Longitude);
                sw = new Coordinate(MyLocation.Latitude, MyLocation.Longitude);
            }

            foreach (MarkerNode node in Markers)
            {
                ne = new Coordinate(Math.Max(ne.Latitude, node.Loc.Location.Latitude), Math.Max(ne.Longitude, node.Loc.Location.Longitude));
                sw = new Coordinate(Math.Min(sw.Latitude, node.Loc.Location.Latitude), Math.Min(sw.Longitude, node.Loc.Location.Longitude));
            }
            if (RouteDirections != null && RouteDirections.Points != null && RouteDirections.Points.Count > 0)
            {
                foreach (Coordinate coor in RouteDirections.Points)
                {
                    ne = new Coordinate(Math.Max(ne.Latitude, coor.Latitude), Math.Max(ne.Longitude, coor.Longitude));
                    sw = new Coordinate(Math.Min(sw.Latitude, coor.Latitude), Math.Min(sw.Longitude, coor.Longitude));
                }
            }

            // Example: with the user at (10, 20) and one pin at (10.0004, 20.002), dLat is 0.0004,
            // which is below 0.001, so each side moves out by 0.0003 to give latitudes 9.9997 and
            // 10.0007; dLong is 0.002, so the longitudes stay as they are.
            if (sw.Latitude <= ne.Latitude && sw.Longitude <= ne.Longitude)
            {
                double dLat = ne.Latitude - sw.Latitude, dLong = ne.Longitude - sw.Longitude;

                if (dLat < MinBounds)
                {
                    sw.Latitude -= (MinBounds - dLat) / 2.0;
                    ne.Latitude += (MinBounds - dLat) / 2.0;
                }
                if (dLong < MinBounds)
                {
                    sw.Longitude -= (MinBounds - dLong) / 2.0;
                    ne.Longitude += (MinBounds - dLong) / 2.0;
                }

                // The first fit moves the camera instantly. Later fits animate, and StopAnimation
                // cancels an animation still running from an earlier call.
                bool animate = MapBounds != null;
                MapBounds = new LatLngBounds((LatLng)sw, (LatLng)ne);
                if (animate)
                {
                    Map.GMap.StopAnimation();
                    Map.GMap.AnimateCamera(CameraUpdateFactory.NewLatLngBounds(MapBounds, (int)(Map.Width * MapPadding), (int)(Map.Height * MapPadding), 0));
                }
                else
                {
                    Map.GMap.MoveCamera(CameraUpdateFactory.NewLatLngBounds(MapBounds, (int)(Map.Width * MapPadding), (int)(Map.Height * MapPadding), 0));
                }
            }
        }

        /// <summary>
        /// A route is requested only when the table enables it and both the pin and the user have
        /// nonzero coordinates. Returning true consumes the click, so the map does not run its
        /// default camera move and info-window display; ShowInfoWindow is therefore called here.
        /// </summary>
        public bool OnMarkerClick(Marker marker)
        {
            if (TabParent.TabDef.Table.MapShowRoute && marker.Position.Latitude != 0 && marker.Position.Longitude != 0 && MyLocation != null && MyLocation.Latitude != 0 && MyLocation.Longitude != 0)
            {
                ReloadRoute(MyLocation, (Coordinate)marker.Position);
            }

            marker.ShowInfoWindow();
            return true;
        }

        /// <summary>
        /// Opens the record behind the pin through TabParent.ShowRecord; a marker with no matching
        /// node or no record shows an error message instead.
        /// </summary>
        public void OnInfoWindowClick(Marker marker)
        {
            MarkerNode loc = Markers.Find((n) => n.Marker.Equals(marker)); // Marker is acutally a reference to Java wrapper and wrapper does the equals / compare
            if (loc != null && loc.Loc != null && loc.Loc.Rec != null)
            {
                UI.MessageBox.Catch(() => { TabParent.ShowRecord(loc.Loc.Rec.GetRecord()); });
            }
            else
            {
                UI.MessageBox.Show(Res.ErrCantFindRecordForThisPin);
            }
        }

        /// <summary>
        /// RouteResponse is passed as the callback for the result. The returned node is stored so
        /// that DeleteRoute can hand it to GPS.Instance.RouteStop.
        /// </summary>
        public void ReloadRoute(Coordinate start, Coordinate end)
        {
            RouteDirections = GPS.Instance.RouteStart(start, end, RouteResponse);
        }

        /// <summary>
        /// Ignored once the map is gone. The tab gets the distance, time and directions for any
        /// non-null route, even one without points; only a route with points replaces the polyline,
        /// drawn in red at width 4, and CenterMap then widens the view to include it.
        /// </summary>
        public void RouteResponse(RouteRequestNode route)
        {
            if (Map != null && Map.GMap != null)
            {
                RouteDirections = route;
                if (RouteDirections != null)
                {
                    TabParent.UpdateMapRoute(RouteDirections.Distance, RouteDirections.Time, RouteDirections.DirectionText);
                }

                if (RouteDirections != null && RouteDirections.Points != null && RouteDirections.Points.Count > 0)
                {
                    if (Route != null)
                    {
                        Route.Remove();
                        Route = null;
                    }

                    RouteDirections.Polyline = new PolylineOptions();
                    RouteDirections.Polyline.InvokeColor((int)Android.Graphics.Color.Red);
                    RouteDirections.Polyline.InvokeWidth(4.0f);

                    foreach (Coordinate node in RouteDirections.Points)
                    {
                        RouteDirections.Polyline.Add((LatLng)node);
                    }

                    Route = Map.GMap.AddPolyline(RouteDirections.Polyline);
                    CenterMap();
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing more, because both fields are null after the first call.
        /// </summary>
        public void DeleteRoute()
        {
            if (RouteDirections != null)
            {
                GPS.Instance.RouteStop(RouteDirections);
            }
            RouteDirections = null;

            if (Route != null)
            {
                Route.Remove();
                Route = null;
            }
        }

        /// <summary>
        /// A ViewGroup whose id serves as the container for a SupportMapFragment; it creates the
        /// fragment, waits for the GoogleMap, and lays the fragment's view out to fill itself.
        /// </summary>
        public class MapCtrl : ViewGroup, IOnMapReadyCallback
        {
            private ListViewMap _Parent;
            private string _CurrentMapType;
            public Android.Gms.Maps.SupportMapFragment Map { get; private set; }
            public Android.Gms.Maps.GoogleMap GMap { get; private set; }
            /// <summary>
            /// The counter is static, so ids are handed out across all instances from 10000 up to
            /// 20000 inclusive. After 20000 is used, NextMapId becomes 20001, which exceeds
            /// MapIdEnd and resets it to 10000.
            /// </summary>
            private static int NextMapId = 10000;
            private const int MapIdStart = 10000;
            private const int MapIdEnd = 20000;
            private bool Initialized = false;

            public MapCtrl(Context context, ListViewMap parent, string map_type) : base(context)
            {
                _Parent = parent;
                _CurrentMapType = map_type;

                Id = NextMapId++;
                if (NextMapId > MapIdEnd)
                {
                    NextMapId = MapIdStart;
                }

                Map = new Android.Gms.Maps.SupportMapFragment();

                AndroidX.Fragment.App.FragmentTransaction trans = DrabelioActivity.CurrentActivity.SupportFragmentManager.BeginTransaction();
                trans.Add(Id, Map);
                trans.Commit();

                Map.GetMapAsync(this); // Initiate loading of map data
            }

            /// <summary>
            /// ListViewMap.Cleanup removes the fragment from the manager before disposing this
            /// control, and this method then disposes the fragment wrapper and clears both
            /// references.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (Map != null)
                    {
                        Map.Dispose();
                    }
                    Map = null;
                    GMap = null;
                }
                base.Dispose(disposing);
            }

            protected override int SuggestedMinimumHeight
            {
                get
                {
                    return 100 + PaddingTop + PaddingBottom;
                }
            }

            /// <summary>
            /// Until this runs, GMap is null, so Reload, CenterMap and SetMapType return early and
            /// OnLayout does nothing.
            /// </summary>
            public void OnMapReady(GoogleMap googleMap)
            {
                GMap = googleMap;
                RequestLayout(); // Need to relayout now that we have a map to generate a good bounds
            }

            /// <summary>
            /// Width starts at 1 and takes the spec size when the mode is Exactly, or AtMost with a
            /// size of 0; under Unspecified it stays 1. Height is 100 plus padding unless it is
            /// Exactly, or AtMost smaller than that: AtMost 80 gives 80, while AtMost 500 gives 100
            /// plus padding. Children are measured AtMost the chosen size.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                int widthSize = MeasureSpec.GetSize(widthMeasureSpec);
                MeasureSpecMode widthMode = (MeasureSpecMode)(MeasureSpec.GetMode(widthMeasureSpec));
                int heightSize = MeasureSpec.GetSize(heightMeasureSpec);
                MeasureSpecMode heightMode = (MeasureSpecMode)(MeasureSpec.GetMode(heightMeasureSpec));

                int width = 1;
                if (widthMode == MeasureSpecMode.Exactly || widthMode == MeasureSpecMode.AtMost && width > widthSize)
                {
                    width = widthSize;
                }
                int height = SuggestedMinimumHeight;
                if (heightMode == MeasureSpecMode.Exactly || heightMode == MeasureSpecMode.AtMost && height > heightSize)
                {
                    height = heightSize;
                }
                SetMeasuredDimension(width, height);
                MeasureChildren(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost), MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
            }

            /// <summary>
            /// The one-time setup waits for the fragment's view and the GoogleMap together; after
            /// that, every layout pass just sizes the fragment view to this control.
            /// </summary>
            protected override void OnLayout(bool changed, int l, int t, int r, int b)
            {
                if (Map != null && Map.View != null && GMap != null)
                {
                    if (!Initialized)
                    {
                        GMap.SetOnMarkerClickListener(_Parent);
                        GMap.SetOnInfoWindowClickListener(_Parent);
                        SetMapType();

                        if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
                        {
                            GMap.MyLocationEnabled = true;
                        }
                        else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
                        {
                            string msg = $"{Res.MappingServicesUnavailable}\n{Res.PermissionNeeded}";
                            ToastCompat.MakeText(_Parent.Context, msg, ToastLength.Short).Show();
                        }

                        // Earlier Reload calls returned early because the map was not ready, so
                        // the markers are loaded and centered here for the first time.
                        _Parent.Reload();
                        Initialized = true;
                    }

                    Map.View.Layout(0, 0, Width, Height); // Already inside a control layout
                }
            }

            /// <summary>
            /// A null argument re-applies the stored type. A non-null argument is stored even while
            /// the map is not ready, so it takes effect at initialisation. An unrecognised name is
            /// stored but leaves the current map type unchanged. Names are compared ignoring case.
            /// </summary>
            public void SetMapType(string maptype = null)
            {
                if (maptype == null)
                {
                    maptype = _CurrentMapType;
                }
                else
                {
                    _CurrentMapType = maptype;
                }

                if (Map == null || GMap == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(maptype) || maptype.Equals("Standard", StringComparison.CurrentCultureIgnoreCase))
                {
                    GMap.MapType = GoogleMap.MapTypeNormal;
                }
                else if (maptype.Equals("Satellite", StringComparison.CurrentCultureIgnoreCase))
                {
                    GMap.MapType = GoogleMap.MapTypeSatellite;
                }
                else if (maptype.Equals("Hybrid", StringComparison.CurrentCultureIgnoreCase))
                {
                    GMap.MapType = GoogleMap.MapTypeHybrid;
                }
                else if (maptype.Equals("Terrain", StringComparison.CurrentCultureIgnoreCase))
                {
                    GMap.MapType = GoogleMap.MapTypeTerrain;
                }

                // Highlights the button whose index equals the map type now in effect and resets
                // the others; for example, Satellite sets MapType 2 and highlights Buttons[2].
                int selected = GMap.MapType;
                for (int i = 0; i < _Parent.Buttons.Length; i++)
                {
                    MenuItem item = _Parent.Buttons[i];
                    if (item != null && item.Button != null)
                    {
                        bool sel = selected == i;
                        item.Button.SetTextColor(sel ? Android.Graphics.Color.White : Android.Graphics.Color.Black);
                        item.Button.SetBackgroundColor(sel ? (Android.Graphics.Color)Common.Setup.Color.LanlavoBlue : Android.Graphics.Color.Transparent);
                    }
                }
            }
        }
    }
}
