/*
 * Shows a form field's locations on a Google map inside a bordered frame, with a toolbar below it
 * for reloading, switching the map type and setting the pin to the device's position. The nested
 * MapCtrl hosts the map fragment. Once the map is ready and laid out, it calls Reload, which adds
 * markers for located entries and sends address-only entries to a background geocoding thread.
 * That thread posts its markers back to the UI thread. ResetMap then fits the camera to the
 * markers, the user's fix and any route, and it may request a route from the user's position to
 * the first marker. Location updates start when the tab is activated and stop when it is
 * deactivated.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Locations;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Common;
using Android.Gms.Common.Api;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using ME.Drakeet.Support.Toast;
using UI;
using Common;
using Global;
using Lanlavo.Locale;
using static Recview.RScript;

namespace Controls
{
  public class MapField : ControlBase, ITabNotify, GoogleMap.IOnMapLongClickListener, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener, Android.Gms.Location.ILocationListener
  {
    /// <summary>
    /// Tab that owns this field; the constructor registers the field with it so Activate and
    /// Deactivate are called.
    /// </summary>
    private TabPage Tab;
    private Map MapData;
    /// <summary>
    /// Minimum map height in pixels, already scaled by device density.
    /// </summary>
    private int MapHeight;
    private bool ShowMe;
    private MapCtrl Map;
    private LinearLayout MapFrame;
    private Toolbar Tools;
    /// <summary>
    /// Indexed by Google map type constant (normal 1, satellite 2, terrain 3, hybrid 4) so
    /// SetMapType can highlight the active button; slot 0 is left empty.
    /// </summary>
    private MenuItem[] Buttons = new MenuItem[5];
    /// <summary>
    /// True only when the field holds exactly one location and it is settable; this gates
    /// long-press and "me" pin placement.
    /// </summary>
    private bool TouchToSet;
    private LocationList Locations;
    /// <summary>
    /// Coordinates of markers actually placed; CenterMap fits to these and ResetMap routes to the
    /// first one.
    /// </summary>
    private List<Coordinate> Markers = new List<Coordinate>();
    /// <summary>
    /// Non-null while a geocoding pass runs; Reload uses it to avoid starting a second thread.
    /// </summary>
    private Thread GeocodeThread;
    /// <summary>
    /// Latest fused-location fix, or null until the first update arrives.
    /// </summary>
    private Coordinate MyLocation;
    private Android.Gms.Location.LocationRequest _LocationRequest;
    private GoogleApiClient _LocationClient;
    private GPS.RouteRequestNode RouteDirections;
    /// <summary>
    /// Last bounds applied; its presence decides between an instant camera move and an animation.
    /// </summary>
    private LatLngBounds MapBounds;
    /// <summary>
    /// Smallest span in degrees the camera bounds may have on either axis.
    /// </summary>
    private const double MinBounds = 0.001;
    /// <summary>
    /// Share of the view's width and height that the bounds are fitted into.
    /// </summary>
    private const double MapPadding = 0.75;
    private const int AccuracyLimit = 6;

    public MapField(TabPage tab, Map data) : base(tab.Context, data) {
      Tab = tab;
      Tab.AddNotify(this);
      MapData = data;
      // Example: Height 150 at density 2.0 gives 300 px; a height below one pixel falls back to
      // 100 scaled units.
      MapHeight = (int)Math.Ceiling(data.Height * UI.DrabelioApplication.DeviceDensity);
      if (MapHeight < 1)
        MapHeight = (int)Math.Ceiling(100 * UI.DrabelioApplication.DeviceDensity);
      ShowMe = data.ShowMe;
      IsStretchable = true;
      NoAutoLabelWidth = true;
      Orientation = Orientation.Vertical;
      DontInterceptTouch = true;

      string lbl = MapData.GetLabel();
      if (!string.IsNullOrEmpty(lbl))
        AddLabel(Tab.Context, lbl, false, true);

      MapFrame = new LinearLayout(Tab.Context);
      MapFrame.Orientation = Orientation.Vertical;
      AddView(MapFrame, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
      ShapeDrawable bgDraw = new ShapeDrawable(new RectShape());
      bgDraw.Paint.Color = Constants.TableBackground;
      bgDraw.Paint.SetStyle(Paint.Style.Fill);
      ShapeDrawable liDraw = new ShapeDrawable(new RectShape());
      liDraw.Paint.Color = Constants.TableBorder;
      liDraw.Paint.SetStyle(Paint.Style.Stroke);
      liDraw.Paint.StrokeWidth = 2.0f;
      // Fill layer under a 2 px stroke layer gives the frame its background and border.
      MapFrame.Background = new LayerDrawable(new Drawable[] { bgDraw, liDraw });
      MapFrame.SetPadding(2, 2, 2, 2);

      List<MenuItem> btns = new List<MenuItem>();
      btns.Add(new UI.MenuItem(Resource.Drawable.refresh, delegate(object s, MenuItem i) {
        Reload(true);
      }));
      // Each map-type button is also stored in Buttons at the index of the matching map type,
      // which the button highlighting depends on.
      btns.Add(Buttons[1] = new UI.MenuItem("Std", delegate(object s, MenuItem i) {
        Map.SetMapType("Standard");
      }));
      btns.Add(Buttons[2] = new UI.MenuItem("Sat", delegate(object s, MenuItem i) {
        Map.SetMapType("Satellite");
      }));
      btns.Add(Buttons[4] = new UI.MenuItem("Hyb", delegate(object s, MenuItem i) {
        Map.SetMapType("Hybrid");
      }));
      btns.Add(Buttons[3] = new UI.MenuItem("Ter", delegate(object s, MenuItem i) {
        Map.SetMapType("Terrain");
      }));
      if (MapData.ShowMe) {
        btns.Add(new UI.MenuItem(Resource.Drawable.me, delegate(object s, MenuItem i) {
          SetCurrent();
        }));
      }
      Tools = new Toolbar(tab.Context, btns.ToArray(), Constants.MediumIconSize);

      // Weight 1 with wrap height lets the map take all space the toolbar does not use.
      Map = new MapCtrl(Tab.Context, this, data.MapType);
      LayoutParams mapParams = new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
      mapParams.Weight = 1.0f;
      MapFrame.AddView(Map, mapParams);
      mapParams = new LayoutParams(ViewGroup.LayoutParams.MatchParent, Tools.MinimumHeight);
			MapFrame.AddView(Tools, mapParams);

      if (MapData.ShowRoute || MapData.ShowMe) {
        // The location client is built only when fine-location permission is already held; without
        // it there is no client to connect and no updates are requested.
        if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation)) {
          _LocationClient = new GoogleApiClient.Builder(tab.Context, this, this).AddApi(LocationServices.API).Build();
          _LocationRequest = new Android.Gms.Location.LocationRequest();
          _LocationRequest.SetPriority(Android.Gms.Location.LocationRequest.PriorityHighAccuracy);
          // Updates come every five minutes but may arrive as often as every five seconds.
          _LocationRequest.SetInterval(5 * 60 * 1000);
          _LocationRequest.SetFastestInterval(5 * 1000);
        } else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation)) {
          string msg = string.Format("{0}\n{1}", Res.MappingServicesUnavailable, Res.PermissionNeeded);
          ToastCompat.MakeText(tab.Context, msg, ToastLength.Long).Show();
        }
      }

      SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : Setup.Instance.ReadonlyBackgroundColor);
    }

    public MapField(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) {
    }

    /// <summary>
    /// Releases the map fragment, drops the location connection and stops any pending route
    /// request; RouteResponse checks Map for null, so late route callbacks are ignored afterwards.
    /// </summary>
    public override void Cleanup() {
      if (Map != null)
        Map.Dispose();
      Map = null;
      Tools = null;
      if (_LocationClient != null) {
        if (_LocationClient.IsConnected)
          _LocationClient.Disconnect();
        _LocationClient.Dispose();
        _LocationClient = null;
      }
      _LocationRequest = null;
      DeleteRoute();
      base.Cleanup();
    }

    /// <summary>
    /// Reserves room for the map plus the label above it.
    /// </summary>
    protected override int SuggestedMinimumHeight {
      get {
        int h = MapHeight + PaddingTop + PaddingBottom;
        if (Label != null)
          h += Label.MeasuredHeight;
        return h;
      }
    }

    /// <summary>
    /// Only the first non-null fix triggers ResetMap, which may start a route; later fixes just
    /// update MyLocation for the next recenter or "me" tap.
    /// </summary>
    public void OnLocationChanged(Android.Locations.Location loc) {
      Coordinate oldCoord = MyLocation;
      Coordinate newCoord = null;
      if (loc != null) {
        newCoord = new Coordinate(loc.Latitude, loc.Longitude, loc.HasAccuracy ? (int)loc.Accuracy : 0);
        MyLocation = newCoord;
        if (oldCoord == null)
          ResetMap(true);
      }
    }

    /// <summary>
    /// Updates are requested only after the client connects, which happens in Activate.
    /// </summary>
    public void OnConnected(Android.OS.Bundle connectionHint) {
      if (_LocationClient != null && _LocationRequest != null)
        LocationServices.FusedLocationApi.RequestLocationUpdates(_LocationClient, _LocationRequest, this);
    }

    public void OnConnectionSuspended(int cause) {
    }

    public void OnConnectionFailed(ConnectionResult result) {
    }

    /// <summary>
    /// Connects only while the tab has a fragment and the client exists and is not already
    /// connected.
    /// </summary>
    public void Activate() {
      if (Tab._Fragment != null && _LocationClient != null && !_LocationClient.IsConnected)
        _LocationClient.Connect();
    }

    public void Deactivate() {
      if (Tab._Fragment != null && _LocationClient != null && _LocationClient.IsConnected)
        _LocationClient.Disconnect();
    }

    public override bool Refresh(int level = 0) {
      SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : Setup.Instance.ReadonlyBackgroundColor);
      return base.Refresh(level);
    }

    /// <summary>
    /// Does nothing until the map is ready. With a null coord the location's own value is used. The
    /// coordinate is recorded in Markers so centering includes it.
    /// </summary>
    public void AddMarker(LocationValue loc, Coordinate coord) {
      if (Map == null || Map.Map == null || Map.GMap == null)
        return;
      if (coord == null)
        coord = loc.Location;
      MarkerOptions option = new MarkerOptions();
      option.SetPosition(coord);
      option.SetTitle(loc.Title);
      option.SetSnippet(loc.Subtitle);
      option.Draggable(false);
      Map.GMap.AddMarker(option);
      Markers.Add(coord);
    }

    public override void Reload() {
      Reload(true);
    }

    /// <summary>
    /// Rebuilds everything from MapData: clears markers, overlays and any route, then re-reads the
    /// locations. A location whose latitude or longitude is exactly zero counts as missing. It is
    /// geocoded when it has a geocode string and a geocoder exists; otherwise it is skipped.
    /// Without pending geocoding the map is reset now; otherwise RunGeocode resets it when done.
    /// </summary>
    public void Reload(bool center) {
      if (Map == null || Map.Map == null || Map.GMap == null)
        return;
      Markers.Clear();
      Map.GMap.Clear();
      if (MapData.ShowMe) {
        if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
          Map.GMap.MyLocationEnabled = true;
        else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation)) {
          string msg = string.Format("{0}\n{1}", Res.MappingServicesUnavailable, Res.PermissionNeeded);
          ToastCompat.MakeText(_Parent.Context, msg, ToastLength.Short).Show();
        }
      } else
        Map.GMap.MyLocationEnabled = false;

      DeleteRoute();
      Locations = MapData.GetLocations();
      List<LocationValue> NeedGeocode = new List<LocationValue>();
      foreach (LocationValue loc in Locations) {
        if (loc.Location == null || loc.Location.Latitude == 0 || loc.Location.Longitude == 0) {
          if (!string.IsNullOrEmpty(loc.GetGeocode()) && Geocoder.IsPresent)
            NeedGeocode.Add(loc);
        } else
          AddMarker(loc, loc.Location);
      }
      if (NeedGeocode.Count > 0) {
        // If a pass is already running, the new list is not geocoded and the map is not reset
        // here.
        if (GeocodeThread == null) {
          GeocodeThread = new Thread(() =>
          {
            RunGeocode(NeedGeocode.ToArray());
          });
          GeocodeThread.Start();
        }
      } else {
        GeocodeThread = null;
        ResetMap(center);
      }
      LocationList ll = new LocationList(Locations.Where(n => n.CanSet));
      // Example: one location that CanSet gives true; two locations with one settable gives false.
      TouchToSet = ll.Count == 1 && Locations.Count == 1;
    }

    /// <summary>
    /// Recenters if asked, then draws the cached route line. A route request is started only when
    /// routing is on, there is a first marker and a fix with non-zero coordinates, and no route is
    /// held yet.
    /// </summary>
    public void ResetMap(bool center) {
      if (Map == null || Map.Map == null || Map.GMap == null)
        return;
      if (center)
        CenterMap();
      if (MapData.ShowRoute && RouteDirections != null && RouteDirections.Points != null && RouteDirections.Points.Count > 0) {
        // The polyline options are built once per route and reused on later resets.
        if (RouteDirections.Polyline == null) {
          RouteDirections.Polyline = new PolylineOptions();
          foreach (Coordinate crd in RouteDirections.Points)
            RouteDirections.Polyline.Add(crd);
          RouteDirections.Polyline.InvokeColor((int)Color.Red);
          RouteDirections.Polyline.InvokeWidth(4.0f);
        }
        Map.GMap.AddPolyline(RouteDirections.Polyline);
      }

      if (MapData.ShowRoute && Locations != null && Locations.Count > 0 && Markers.Count > 0 && Markers[0].Latitude != 0 && Markers[0].Longitude != 0 &&
          MyLocation != null && MyLocation.Latitude != 0 && MyLocation.Longitude != 0 && RouteDirections == null) {
        ReloadRoute(MyLocation, Markers[0]);
      }
    }

    /// <summary>
    /// Runs on the background thread created by Reload, so every map or value change is posted to
    /// the UI thread. Each address asks for at most one match. A failed or empty lookup leaves that
    /// location without a marker. Coordinates are rounded to six decimals.
    /// </summary>
    public void RunGeocode(LocationValue[] locations) {
      bool getcoordinateflag = false;
      Geocoder geocoder = new Geocoder(Context);
      foreach (LocationValue loc in locations) {
        Android.Locations.Address address = null;
        string geoval = loc.GetGeocode();
        if (!string.IsNullOrEmpty(geoval)) {
          try {
            IList<Android.Locations.Address> vals = geocoder.GetFromLocationName(geoval, 1);
            if (vals != null && vals.Count > 0)
              address = vals[0];
          } catch (Exception) { }
        }
        if (address != null) {
          Coordinate crd = new Coordinate(Trim(address.Latitude), Trim(address.Longitude));
          Post(new Action(() =>
          {
            AddMarker(loc, crd);
          }));
          // Only settable locations get the geocoded coordinate stored back; any such write makes
          // the page refresh at the end.
          if (loc.CanSet) {
            Post(new Action(() =>
            {
              loc.Location = crd;
            }));
            getcoordinateflag = true;
          }
        }
      }
      // Cleared before the final posts so a Reload queued after them can start a new pass.
      GeocodeThread = null;
      Post(new Action(() =>
      {
        ResetMap(true);
      }));
      if (getcoordinateflag)
        Post(new Action(() =>
        {
          Page.Refresh();
        }));
    }

    /// <summary>
    /// Fits the camera to all known points. It is skipped until the view has a size, because the
    /// bounds are fitted to pixel dimensions.
    /// </summary>
    public void CenterMap() {
      if (Map == null || Map.Map == null || Map.GMap == null)
        return;
      if (Map.Height == 0 || Map.Width == 0)
        return;
      // Bounds start inverted so that, with no points at all, min stays above max and the camera
      // is left alone.
      Coordinate max = new Coordinate(-89.99999, -179.99999);
      Coordinate min = new Coordinate(89.99999, 179.99999);
      // With a usable fix, the bounds are seeded with the user's position so it stays in view.
      if (ShowMe && MyLocation != null && MyLocation.Latitude != 0 && MyLocation.Longitude != 0) {
        max = new Coordinate(MyLocation.Latitude, MyLocation.Longitude);
        min = new Coordinate(MyLocation.Latitude, MyLocation.Longitude);
      }
      foreach (Coordinate crd in Markers) {
        max = new Coordinate(Math.Max(max.Latitude, crd.Latitude), Math.Max(max.Longitude, crd.Longitude));
        min = new Coordinate(Math.Min(min.Latitude, crd.Latitude), Math.Min(min.Longitude, crd.Longitude));
      }
      if (RouteDirections != null && RouteDirections.Points != null && RouteDirections.Points.Count > 0) {
        foreach (Coordinate crd in RouteDirections.Points) {
          max = new Coordinate(Math.Max(max.Latitude, crd.Latitude), Math.Max(max.Longitude, crd.Longitude));
          min = new Coordinate(Math.Min(min.Latitude, crd.Latitude), Math.Min(min.Longitude, crd.Longitude));
        }
      }
      if (min.Latitude <= max.Latitude && min.Longitude <= max.Longitude) {
				double diff = max.Latitude - min.Latitude;
				// Widens a tiny span equally on both sides; for a single point at latitude 10, min
				// becomes 9.9995 and max 10.0005.
				if (diff < MinBounds) {
					min.Latitude -= ((MinBounds - diff) / 2.0);
					max.Latitude += ((MinBounds - diff) / 2.0);
				}
				diff = max.Longitude - min.Longitude;
				if (diff < MinBounds) {
					min.Longitude -= ((MinBounds - diff) / 2.0);
					max.Longitude += ((MinBounds - diff) / 2.0);
				}

        bool moveOrTween = (MapBounds != null);
        MapBounds = new LatLngBounds(min, max);
        if (moveOrTween) {
          Map.GMap.StopAnimation();
          // Example: a 1000x600 view fits the bounds into a 750x450 box centred in it, leaving a
          // margin around the points.
          Map.GMap.AnimateCamera(CameraUpdateFactory.NewLatLngBounds(MapBounds, (int)(Map.Width * MapPadding), (int)(Map.Height * MapPadding), 0));
        } else
          Map.GMap.MoveCamera(CameraUpdateFactory.NewLatLngBounds(MapBounds, (int)(Map.Width * MapPadding), (int)(Map.Height * MapPadding), 0));
      }
    }

    /// <summary>
    /// The returned node is kept at once, so ResetMap will not start a second request while this
    /// one is pending; RouteResponse is the callback.
    /// </summary>
    public void ReloadRoute(Coordinate start, Coordinate end) {
      RouteDirections = GPS.Instance.RouteStart(start, end, RouteResponse);
    }

    /// <summary>
    /// Stores the finished route, passes distance, time and directions to MapData, and redraws with
    /// recentering.
    /// </summary>
    public void RouteResponse(GPS.RouteRequestNode route) {
      if (Map != null) {
        RouteDirections = route;
        MapData.UpdateRoute(route.Distance, route.Time, route.DirectionText);
        ResetMap(true);
      }
    }

    /// <summary>
    /// Stops any request still running before the route is dropped.
    /// </summary>
    public void DeleteRoute() {
      if (RouteDirections != null)
        GPS.Instance.RouteStop(RouteDirections);
      RouteDirections = null;
    }

    /// <summary>
    /// Long-press moves the single settable pin. Other layouts get a message. A disabled field
    /// ignores the press.
    /// </summary>
    public void OnMapLongClick(LatLng coord) {
      if (Map == null || Map.Map == null || Map.GMap == null)
        return;
      if (!TouchToSet) {
        MessageBox.Show(Res.DlgPinsCannotBeSetManually);
        return;
      }
      if (!IsEnabled)
        return;
      Coordinate val = new Coordinate(Trim(coord.Latitude), Trim(coord.Longitude));
      if (Locations != null) {
        // TouchToSet guarantees this list has exactly one entry.
        foreach (LocationValue loc in Locations)
          loc.Location = val;
      }
    }

    /// <summary>
    /// Sets the pin to the last fix, rounded; checks map readiness, enabled state and TouchToSet,
    /// then permission. Without a fix, the user is told the position is unknown.
    /// </summary>
    public void SetCurrent() {
      if (Map == null || Map.Map == null || Map.GMap == null)
        return;
      if (!IsEnabled)
        return;
      if (!TouchToSet) {
        MessageBox.Show(Res.DlgPinsCannotBeSetManually);
        return;
      }
      if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation)) {
        if (MyLocation != null) {
          Coordinate val = new Coordinate(Trim(MyLocation.Latitude), Trim(MyLocation.Longitude));
          if (Locations != null) {
            foreach (LocationValue loc in Locations)
              loc.Location = val;
          }
        } else {
          MessageBox.Show(Res.DlgCurrentGPSUnknown);
          return;
        }
      } else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation)) {
        string msg = string.Format("{0}\n{1}", Res.MappingServicesUnavailable, Res.PermissionNeeded);
        ToastCompat.MakeText(_Parent.Context, msg, ToastLength.Short).Show();
      }
    }

    /// <summary>
    /// Rounds to six decimals; for example 12.34567891 becomes 12.345679.
    /// </summary>
    public double Trim(double val) {
      return Math.Round(val, 6);
    }

    /// <summary>
    /// View that hosts a MapFragment under its own view id and measures it to the parent's map
    /// height. Setup runs once, after both the fragment's view and the GoogleMap exist.
    /// </summary>
    public class MapCtrl : ViewGroup, IOnMapReadyCallback
    {
      private const int MapIdStart = 100000;
      private const int MapIdEnd = 200000;
      /// <summary>
      /// Ids cycle from 100000 through 200000 so each hosted fragment gets its own container id.
      /// </summary>
      private static int NextMapId = 100000;
      public MapFragment Map { get; private set; }
      public GoogleMap GMap { get; private set; }

      private MapField _Parent;
      private bool Initialized = false;
      private string _CurrentMapType;

      public MapCtrl(Context context, MapField parent, string map_type) : base(context) {
        _Parent = parent;
        _CurrentMapType = map_type;
        SetBackgroundColor(Color.LightBlue);

        // After 200000 is handed out, the counter wraps back to 100000.
        Id = NextMapId++;
        if (NextMapId > MapIdEnd)
          NextMapId = MapIdStart;
        Map = new MapFragment();
        // The fragment goes into this view's id, so this view is its container.
        global::Android.App.FragmentTransaction transaction = DrabelioActivity.CurrentActivity.FragmentManager.BeginTransaction();
        transaction.Add(Id, Map);
        transaction.Commit();
        Map.GetMapAsync(this);
      }

      /// <summary>
      /// Removes the fragment from its manager before disposing it; state loss is allowed so
      /// removal also works after state has been saved.
      /// </summary>
      protected override void Dispose(bool disposing) {
        if (disposing) {
          if (Map != null) {
            if (Map.FragmentManager != null)
              Map.FragmentManager.BeginTransaction().Remove(Map).CommitAllowingStateLoss();
            Map.Dispose();
          }
          Map = null;
          GMap = null;
        }
        base.Dispose(disposing);
      }

      protected override int SuggestedMinimumHeight {
        get { return _Parent.MapHeight + PaddingTop + PaddingBottom; }
      }

      /// <summary>
      /// The map arrives asynchronously; the layout request makes OnLayout run the one-time setup.
      /// </summary>
      public void OnMapReady(GoogleMap googleMap) {
        GMap = googleMap;
        RequestLayout();
      }

      /// <summary>
      /// Width takes the exact spec size or stays 1 for unspecified specs. For AtMost it becomes
      /// the spec size only when that size is 0, so a bounded parent yields 1. Height defaults to
      /// the parent's map height, capped by an AtMost spec.
      /// </summary>
      protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) {
        // See how big we are allowed to be
        int specWidthSize = View.MeasureSpec.GetSize(widthMeasureSpec);
        MeasureSpecMode specWidthMode = View.MeasureSpec.GetMode(widthMeasureSpec);
        int specHeightSize = View.MeasureSpec.GetSize(heightMeasureSpec);
        MeasureSpecMode specHeightMode = View.MeasureSpec.GetMode(heightMeasureSpec);

        // Determine the width
        int measureWidth = 1;
        if (specWidthMode == MeasureSpecMode.Exactly ||
            (specWidthMode == MeasureSpecMode.AtMost && measureWidth > specWidthSize))
          measureWidth = specWidthSize;
        int measureHeight = SuggestedMinimumHeight;
        if (specHeightMode == MeasureSpecMode.Exactly ||
            (specHeightMode == MeasureSpecMode.AtMost && measureHeight > specHeightSize))
          measureHeight = specHeightSize;
        SetMeasuredDimension(measureWidth, measureHeight);

        // Measure the children
        int childWidthSpec = View.MeasureSpec.MakeMeasureSpec(measureWidth, MeasureSpecMode.AtMost);
        int childHeightSpec = View.MeasureSpec.MakeMeasureSpec(measureHeight, MeasureSpecMode.AtMost);
        MeasureChildren(childWidthSpec, childHeightSpec);
      }

      protected override void OnLayout(bool changed, int l, int t, int r, int b) {
        if (Map != null && Map.View != null && GMap != null) {
          // One-time setup: long-press handler, stored map type, my-location layer, then the first
          // Reload of the parent's markers.
          if (!Initialized) {
            GMap.SetOnMapLongClickListener(_Parent);
            SetMapType(null);
            if (_Parent.ShowMe) {
              if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
                GMap.MyLocationEnabled = true;
              else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation)) {
                string msg = string.Format("{0}\n{1}", Res.MappingServicesUnavailable, Res.PermissionNeeded);
                ToastCompat.MakeText(_Parent.Context, msg, ToastLength.Short).Show();
              }
            } else
              GMap.MyLocationEnabled = false;
            _Parent.Reload();
            Initialized = true;
          }
          // The fragment's view always fills this control.
          Map.View.Layout(0, 0, Width, Height);
        }
      }

      /// <summary>
      /// A null type reapplies the stored one. A named type is stored even before the map is ready,
      /// so OnLayout applies it later. Unknown names leave the current type as it is.
      /// </summary>
      public void SetMapType(string maptype = null) {
        if (maptype == null)
          maptype = _CurrentMapType;
        else
          _CurrentMapType = maptype;
        if (Map == null || GMap == null)
          return;
        if (string.IsNullOrEmpty(maptype) || maptype.Equals("Standard", StringComparison.CurrentCultureIgnoreCase))
          GMap.MapType = GoogleMap.MapTypeNormal;
        else if (maptype.Equals("Satellite", StringComparison.CurrentCultureIgnoreCase))
          GMap.MapType = GoogleMap.MapTypeSatellite;
        else if (maptype.Equals("Hybrid", StringComparison.CurrentCultureIgnoreCase))
          GMap.MapType = GoogleMap.MapTypeHybrid;
        else if (maptype.Equals("Terrain", StringComparison.CurrentCultureIgnoreCase))
          GMap.MapType = GoogleMap.MapTypeTerrain;
        int ndx = GMap.MapType;

        // The button whose index equals the active map type constant is shown white on blue; the
        // rest are black on transparent.
        for (int i = 0; i < _Parent.Buttons.Length; i++) {
          MenuItem btn = _Parent.Buttons[i];
          if (btn != null && btn.Button != null) {
            bool which = (ndx == i);
            btn.Button.SetTextColor(which ? Color.White : Color.Black);
            btn.Button.SetBackgroundColor(which ? Setup.Color.LanlavoBlue : Color.Transparent);
          }
        }
      }
    }
	}
}
