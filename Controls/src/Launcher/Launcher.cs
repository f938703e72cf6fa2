/*
 * Runs the app's start screen. It prepares the home folder and permissions. It opens a start-up
 * script, or shows a grid or table of scripts with a menu. It also watches device location for
 * scripts that need it. Startup is split: OnCreate asks for runtime permissions and runs
 * OnCreateCallback at once only if storage is readable (or on API 33+), otherwise
 * OnRequestPermissionsResult runs it later. OnStart and OnResume then rebuild the launcher view
 * when settings changed and start or stop GPS and fused location updates. Every child screen is
 * started through StartActivityWithBlocking and recorded in ActiveIntent, which OnStart and
 * CheckForUrl read to avoid starting more work while that screen was opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Cache;
using Common;
using Global;
using MobileReach;
using Security;
using Lanlavo.Common;
using Lanlavo.Locale;
using Syncfusion.Licensing;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using ObleMex.Rfid;
using UI;

namespace Launcher
{
    /// <summary>
    /// Base for the grid and table launcher views: a LinearLayout tied to the activity, which swaps
    /// and reloads it.
    /// </summary>
    public abstract class BaseLauncher : LinearLayout
    {
        /// <summary>
        /// The owning activity, kept so subclasses can call back into it, for example SelectScript.
        /// </summary>
        protected Launcher _Launcher;

        public BaseLauncher(Launcher launcher) : base(launcher)
        {
            _Launcher = launcher;
        }

        /// <summary>
        /// Called from OnStart, Refresh and after cache clears to redraw the script list in place
        /// without rebuilding the view.
        /// </summary>
        public abstract void Reload();
    }

    /// <summary>
    /// Because these configuration changes are listed, Android keeps this activity alive through
    /// rotation, locale or keyboard changes instead of recreating it, so the launcher view and
    /// location listeners survive them.
    /// </summary>
    [Activity(Label = "Mobile Reach", MainLauncher = true, Icon = "@drawable/icon72", Theme = "@style/Theme.Normal",
        AlwaysRetainTaskState = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Exported = true,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Mcc |
                               Android.Content.PM.ConfigChanges.Mnc |
                               Android.Content.PM.ConfigChanges.Locale |
                               Android.Content.PM.ConfigChanges.Touchscreen |
                               Android.Content.PM.ConfigChanges.Keyboard |
                               Android.Content.PM.ConfigChanges.KeyboardHidden |
                               Android.Content.PM.ConfigChanges.Navigation |
                               Android.Content.PM.ConfigChanges.Orientation |
                               Android.Content.PM.ConfigChanges.ScreenLayout |
                               Android.Content.PM.ConfigChanges.UiMode |
                               Android.Content.PM.ConfigChanges.ScreenSize |
                               Android.Content.PM.ConfigChanges.SmallestScreenSize |
                               Android.Content.PM.ConfigChanges.FontScale)]
    public class Launcher : DrabelioActivity, Android.Gms.Location.ILocationListener, GoogleApiClient.IConnectionCallbacks,
        GoogleApiClient.IOnConnectionFailedListener, Android.Locations.ILocationListener
    {
        /// <summary>
        /// Transition target name that MakeTransition treats as a request to log out instead of a
        /// script name.
        /// </summary>
        public const string LauncherLogoutCommand = "_InternalLogout_";
        public const string TableLauncherType = "Table";
        /// <summary>
        /// Default launcher type; any other stored value, not only "Table", produces a
        /// TableLauncher in BuildLauncher.
        /// </summary>
        public const string GridLauncherType = "Grid";

        /// <summary>
        /// The launcher view now shown; replaced by BuildLauncher and reloaded in OnStart, Refresh
        /// and cache clears.
        /// </summary>
        private BaseLauncher _Top;

        /// <summary>
        /// Snapshot taken in GetMenuItems; BuildLauncher compares it with the current ScriptManager
        /// value to tell whether the menu must be rebuilt.
        /// </summary>
        private bool CanAutoUpdate;
        /// <summary>
        /// Snapshot of the HideClearCacheIcon preference, taken in GetMenuItems, compared in
        /// BuildLauncher like CanAutoUpdate.
        /// </summary>
        private bool HideClearCacheIcon;
        /// <summary>
        /// Set in OnCreate and cleared in OnDestroy, so it is null whenever no launcher activity is
        /// alive.
        /// </summary>
        public static Launcher Instance { get; private set; }

        /// <summary>
        /// Fused-location client and request, created together in OnResume and torn down together
        /// when no script needs location.
        /// </summary>
        private LocationRequest _LocationRequest = null;
        private GoogleApiClient _LocationClient = null;
        /// <summary>
        /// Platform GPS manager used by OnStart; non-null means this activity is registered for GPS
        /// updates.
        /// </summary>
        private LocationManager locationManager = null;

        /// <summary>
        /// Request code passed to RequestPermissions; OnRequestPermissionsResult ignores results
        /// with any other code.
        /// </summary>
        private const int NeededPermissionId = 0;
        /// <summary>
        /// The bundle from OnCreate, kept so the deferred startup in OnRequestPermissionsResult can
        /// receive it.
        /// </summary>
        private Bundle savedInstanceState;
        /// <summary>
        /// Section to open in preferences on the next OnStart; it is consumed once and reset to
        /// null there.
        /// </summary>
        public string PreferencesSection = null;
        /// <summary>
        /// Last intent started from this activity; non-null tells OnStart and CheckForUrl that a
        /// child screen was just opened.
        /// </summary>
        private Intent ActiveIntent;

        public bool LogoutSaveCredentials => Common.Preferences.Bool("System", "LogoutSaveCredentials");


        /// <summary>
        /// Builds one list of missing runtime permissions and asks for all of them in a single
        /// dialog, or asks for nothing when all are held.
        /// </summary>
        private void CheckAndRequestDangerousPermissions()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return; // Se a versão for anterior ao Marshmallow, não há necessidade de solicitar permissões
            }

            var permissions = new List<string>();

            // On API 33 and above both storage permissions are always added, even when held; below
            // that they are added only when read access is missing.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu || !HasPermissionFor(Android.Manifest.Permission.ReadExternalStorage))
            {
                permissions.Add(Android.Manifest.Permission.ReadExternalStorage);
                permissions.Add(Android.Manifest.Permission.WriteExternalStorage);
            }

            // Only fine location is checked, but coarse is requested along with it so both come
            // back together.
            if (!HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
            {
                permissions.Add(Android.Manifest.Permission.AccessCoarseLocation);
                permissions.Add(Android.Manifest.Permission.AccessFineLocation);
            }

            if (!HasPermissionFor(Android.Manifest.Permission.Camera))
            {
                permissions.Add(Android.Manifest.Permission.Camera);
            }

            if (!HasPermissionFor(Android.Manifest.Permission.CallPhone))
            {
                permissions.Add(Android.Manifest.Permission.CallPhone);
            }

            if (!HasPermissionFor(Android.Manifest.Permission.BluetoothConnect))
            {
                permissions.Add(Android.Manifest.Permission.BluetoothConnect);
            }

            // Skipping the call when the list is empty avoids an empty permission request.
            if (permissions.Count > 0)
            {
                RequestPermissions(permissions.ToArray(), NeededPermissionId);
            }
        }

        /// <summary>
        /// Only the write-storage entry decides the outcome; other permissions in the result are
        /// ignored here.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (requestCode == NeededPermissionId)
            {
                bool granted = false;
                for (int iReceived = 0; iReceived < permissions.Length; iReceived++)
                {
                    if (permissions[iReceived].Equals(Android.Manifest.Permission.WriteExternalStorage))
                    {
                        // Write access granted: the startup deferred by OnCreate runs now, and
                        // granted stays false so the activity is not closed.
                        if (grantResults[iReceived] == Android.Content.PM.Permission.Granted)
                        {
                            OnCreateCallback(savedInstanceState);
                            break;
                        }
                        // Write access refused: the flag is set, and below API 33 the activity
                        // closes, since the app cannot run without storage.
                        granted = true;
                        break;
                    }

                }
                if (granted && Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
                {
                    IsStartingActivity = false;
                    Finish();
                }
            }
        }

        /// <summary>
        /// Second half of startup, run once storage is usable. It seeds an empty home folder from
        /// the bundled "Preload" assets. It then leaves early when this is not the task root or
        /// when the setup file names a start script. Otherwise it registers the push id, builds the
        /// launcher and loads the scanner.
        /// </summary>
        private void OnCreateCallback(Bundle savedInstanceState)
        {
            // Ensure home folder exists, write permissions may not be enough
            Directory.CreateDirectory(Constants.HomePath);
            string[] files = Directory.GetFiles(Constants.HomePath);
            // Assets are copied only when the folder holds no files at all, so files on an
            // installed device are never overwritten.
            if (files is null || files.Length == 0)
            {
                foreach (var fileName in ApplicationContext.Assets?.List("Preload"))
                {
                    System.Console.WriteLine("Preload " + fileName);
                    Stream reader = ApplicationContext.Assets.Open("Preload/" + fileName);
                    using (var file = File.Create(System.IO.Path.Combine(Constants.HomePath, fileName)))
                    {
                        // Copy the file
                        reader.CopyTo(file);
                        file.Close();
                    }
                }
            }
            // The first activity to start becomes the shared current activity if nothing has
            // claimed it yet.
            if (CurrentActivity is null)
            {
                CurrentActivity = this;
            }

            SyncfusionLicenseProvider.RegisterLicense(
                "YOUR-SYNCFUSION-LICENSE-KEY");

            // A launcher that is not the root of its task, for example one started again from the
            // home screen over a running task, closes itself at once.
            if (!IsTaskRoot)
            {
                IsStartingActivity = false;
                Finish();
                return;
            }

            Common.Setup.ReloadSetup();

            SetNavBarColors(true);

            try
            {
                // An optional _Setup.xml with a START node whose name attribute matches a known
                // script sends the user straight into that script.
                string _System = System.IO.Path.Combine(Constants.HomePath, "_Setup.xml");
                if (File.Exists(_System))
                {
                    XmlLib.XmlNode xmlNode = XmlLib.XmlNode.Restore(_System, false);
                    if (xmlNode is not null)
                    {
                        XmlLib.XmlNode start = xmlNode.Child("START");
                        if (start is not null)
                        {
                            string name = start["name"];
                            if (!string.IsNullOrEmpty(name))
                            {
                                Script script = ScriptManager.Instance.Find(name);
                                if (script is not null)
                                {
                                    Intent intent = new Intent(this, typeof(Listview.Activity));
                                    intent.PutExtra("GroupName", script.Group);
                                    intent.PutExtra("Name", script.Name);
                                    // "Top" marks the list screen as the top of the app, since the
                                    // launcher finishes right after starting it.
                                    intent.PutExtra("Top", true);
                                    StartActivityWithBlocking(intent);
                                    // ActiveIntent is set before Finish, so CheckForUrl on this
                                    // closing instance does nothing.
                                    ActiveIntent = intent;
                                    Finish();
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }

            FCMClient.MRFirebaseMessagingService.UpdatePushIdAsync();

            BuildLauncher();

            Panmobile.Scanndy.Load();
        }

        /// <summary>
        /// The incoming bundle is stored before the permission check, because a deferred
        /// OnRequestPermissionsResult needs it to call OnCreateCallback.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(this.savedInstanceState);
            Instance = this;
            this.savedInstanceState = savedInstanceState;

            Title = "";
            TitleImage = Resources.GetDrawable(Resource.Drawable.icon);
            TopActivity = true;

            // Required for API 23+
            CheckAndRequestDangerousPermissions();
            // Same test as in CheckAndRequestDangerousPermissions: when storage is readable or on
            // API 33+ startup runs now, otherwise it waits for the permission result.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu || HasPermissionFor(Android.Manifest.Permission.ReadExternalStorage))
            {
                OnCreateCallback(this.savedInstanceState);
            }
        }

        /// <summary>
        /// Creates a new launcher view only when needed, so OnStart calling this after OnCreate
        /// normally keeps the view already built.
        /// </summary>
        private void BuildLauncher()
        {
            bool Rebuild = Common.Setup.ReloadSetup();
            // Any of these conditions forces a rebuild: setup reload result, no view yet, or a
            // changed auto-update capability.
            Rebuild |= Top == null;
            Rebuild |= CanAutoUpdate != ScriptManager.Instance.CanAutoUpdate;
            if (!Rebuild)
            {
                // The hide-clear-cache preference is read only when nothing else already forced a
                // rebuild.
                Rebuild = HideClearCacheIcon != Common.Preferences.Bool("General", "HideClearCacheIcon", false);
            }

            string launcherType = Common.Preferences.Str("General", "LauncherType", GridLauncherType);
            BaseLauncher launcher = null;
            if (launcherType.Equals(GridLauncherType))
            {
                // A type switch also rebuilds: with "Grid" stored and a TableLauncher shown, a
                // GridLauncher is built even when Rebuild is false.
                if (Rebuild || !(_Top is GridLauncher))
                {
                    launcher = new GridLauncher(this, GetMenuItems());
                }
            }
            else if (Rebuild || !(_Top is TableLauncher))
            {
                launcher = new TableLauncher(this, GetMenuItems());
            }

            if (launcher != null)
            {
                // The old view is kept until the new one is in place and only then disposed, so
                // the screen always has content.
                Android.Views.View temp = Top;
                Top = _Top = launcher;
                SetContentView(Top);

                temp?.Dispose();
            }
        }

        /// <summary>
        /// Builds the launcher's fixed buttons and also records CanAutoUpdate and
        /// HideClearCacheIcon, which BuildLauncher compares later.
        /// </summary>
        private MenuItem[] GetMenuItems()
        {
            var menuItems = new List<MenuItem>();

            menuItems.Add(new MenuItem("Preferences", Resource.Drawable.button_preferences, RunPreferences));
            menuItems.Add(new MenuItem("App Manager", Resource.Drawable.button_all, RunAppManager));
            CanAutoUpdate = ScriptManager.Instance.CanAutoUpdate;
            if (CanAutoUpdate)
            {
                menuItems.Add(new MenuItem("Update All", Resource.Drawable.button_update, UpdateAll));
            }

            HideClearCacheIcon = Common.Preferences.Bool("General", "HideClearCacheIcon", false);
            if (!HideClearCacheIcon)
            {
                menuItems.Add(new MenuItem("Clear Cache", Resource.Drawable.button_clear, ClearCache));
            }

            return menuItems.ToArray();
        }

        protected override void OnStart()
        {
            // Below API 33 without storage read access, only the base start runs; setup waits for
            // the permission result.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu && !HasPermissionFor(Android.Manifest.Permission.ReadExternalStorage))
            {
                base.OnStart();
                return;
            }

            BuildLauncher();
            base.OnStart();

            // Reload runs on every start, even when BuildLauncher kept the existing view, so the
            // list reflects scripts changed by child screens.
            _Top.Reload();

            DrabelioApplication.CheckException();

            // A child screen recorded in ActiveIntent has now returned, so the marker is cleared
            // for this start.
            if (ActiveIntent is not null)
            {
                ActiveIntent = null;
            }

            // Login sets ActiveIntent, so when the login dialog opens the preferences step below
            // is skipped for this start.
            if (ActiveIntent is null && !Lanlavo.Common.AuthenticationRepository.Instance.IsLoggedIn)
            {
                Login();
            }

            if (ActiveIntent is null && !string.IsNullOrEmpty(this.PreferencesSection))
            {
                string preference = this.PreferencesSection;
                this.PreferencesSection = null;

                // Without script networking, a pending preferences request logs out instead. With
                // it, security is reset and preferences open at that section.
                if (!Common.Preferences.Bool("General", "UseScriptNetwork", false))
                {
                    Logout();
                }
                else
                {
                    Security.Manager.Instance.Reset(null);
                    RunPreferences(preference);
                }
            }

            // The logout entry is found by its label with a leading space, so this label must stay
            // the same as the one added below.
            if (Common.Preferences.Bool("System", "NoMultiUser", false))
            {
                var menuItem = Menu.Find(n => n.Label.Equals($" {Res.ButtonLogout}"));
                if (menuItem is not null)
                {
                    Menu.Remove(menuItem);
                    InvalidateOptionsMenu();
                }
            }
            else
            {
                // Adding the entry only when missing keeps repeated OnStart calls from duplicating
                // it.
                if (Menu.Find(n => n.Label.Equals($" {Res.ButtonLogout}")) is null)
                {
                    Menu.Add(new MenuItem($" {Res.ButtonLogout}", Resource.Drawable.button_logout, (s, i) => { Logout(); }));
                    InvalidateOptionsMenu();
                }
            }

            // Location is wanted when at least one installed script reports NeedsLocation.
            bool gps = false;
            Script[] scripts = ScriptManager.Instance.ToArray();
            if (scripts is not null && scripts.Length > 0)
            {
                Script[] locScripts = scripts.Where(n => n.NeedsLocation).ToArray();
                if (locScripts is not null && locScripts.Length > 0)
                {
                    gps = true;
                }
            }

            if (gps && HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
            {
                // GPS updates are registered only once; a non-null locationManager means this
                // activity is already listening.
                if (locationManager is null && this._Top is not null)
                {
                    try
                    {
                        this.locationManager = this.GetSystemService(Context.LocationService) as LocationManager;
                        // Updates come at most every 30000 ms and only after moving at least 5
                        // metres.
                        this.locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 30000, 5, this);
                        // The listener hears only of later changes, so the state now is taken here.
                        Security.Manager.Instance.LocationEnabled = this.locationManager.IsProviderEnabled(LocationManager.GpsProvider);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to start location services: {ex.GetMessage()}");
                    }
                }
            }
            else
            {
                if (_LocationClient is not null)
                {
                    if (_LocationClient.IsConnected)
                    {
                        // Updates are removed only from a connected client; disconnect follows so
                        // the client stops delivering to this activity.
                        LocationServices.FusedLocationApi.RemoveLocationUpdates(_LocationClient, this);
                        _LocationClient.Disconnect();
                    }

                    _LocationClient.Dispose();
                    _LocationClient = null;
                }

                _LocationRequest = null;

                if (locationManager is not null)
                {
                    locationManager.RemoveUpdates(this);
                    locationManager = null;
                }
            }
        }

        /// <summary>
        /// Starts the fused location client on resume. The early return limits this to devices
        /// below API 33 that hold storage read access.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu || !HasPermissionFor(Android.Manifest.Permission.ReadExternalStorage))
            {
                return;
            }

            bool gps = false;
            Script[] scripts = ScriptManager.Instance.ToArray();
            if (scripts is not null && scripts.Length > 0)
            {
                Script[] locScripts = scripts.Where(n => n.NeedsLocation).ToArray();
                if (locScripts is not null && locScripts.Length > 0)
                {
                    gps = true;
                }
            }

            if (gps && HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
            {
                // A client is built only once and only after a launcher view exists, because the
                // builder uses that view's context.
                if (_LocationClient is null && this._Top is not null)
                {
                    try
                    {
                        _LocationClient = new GoogleApiClient.Builder(_Top.Context, this, this)
                            .AddApi(LocationServices.API)
                            .Build();

                        _LocationRequest = new LocationRequest();
                        _LocationRequest.SetPriority(LocationRequest.PriorityHighAccuracy);
                        // Normal interval 300000 ms (5 minutes), but updates may arrive as often
                        // as every 5000 ms when other apps request location.
                        _LocationRequest.SetInterval(300000);
                        _LocationRequest.SetFastestInterval(5000);

                        // Updates are not requested here; OnConnected requests them once the
                        // connection completes.
                        _LocationClient.Connect();
                        // LocationEnabled is set true on starting the client, without checking
                        // whether a provider is on.
                        Security.Manager.Instance.LocationEnabled = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to start location services: {ex.GetMessage()}");
                    }
                }
            }
            else
            {
                if (_LocationClient is not null)
                {
                    if (_LocationClient.IsConnected)
                    {
                        LocationServices.FusedLocationApi.RemoveLocationUpdates(_LocationClient, this);
                        _LocationClient.Disconnect();
                    }

                    _LocationClient = null;
                }

                _LocationRequest = null;
            }
        }

        /// <summary>
        /// Reloads the current view; used as the completion step of UpdateAll.
        /// </summary>
        public override void Refresh()
        {
            _Top.Reload();
        }

        protected override void OnDestroy()
        {
            // Only the GPS manager listener is removed here; the activity then stops being the
            // shared Instance.
            if (locationManager is not null)
            {
                locationManager.RemoveUpdates(this);
                locationManager = null;
            }
            Instance = null;
            base.OnDestroy();
        }

        public override void CheckForUrl()
        {
            // URL handling is skipped while a child screen started from here is pending, so a URL
            // does not open a second screen over it.
            if (ActiveIntent is null)
            {
                base.CheckForUrl();
            }
        }

        // Location listener

        public void OnLocationChanged(Android.Locations.Location loc)
        {
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
            // Status changes are only logged; enable and disable events below update
            // LocationEnabled.
            Console.WriteLine($"GPS Status changed");
        }

        public void OnProviderEnabled(string provider)
        {
            // The provider name is trimmed and lower-cased, so only the GPS provider changes
            // LocationEnabled; network changes are ignored.
            if (provider.Trim().ToLower() == "gps")
            {
                Console.WriteLine("GPS provider enabled");
                Security.Manager.Instance.LocationEnabled = true;
            }
        }

        public void OnProviderDisabled(string provider)
        {
            if (provider.Trim().ToLower() == "gps")
            {
                Console.WriteLine("GPS provider disabled");
                Security.Manager.Instance.LocationEnabled = false;
            }
        }

        public void OnConnected(Bundle connectionHint)
        {
            // Both fields are checked because OnStart or OnResume may have torn the client down
            // before the connection completed.
            if (_LocationClient is not null && _LocationRequest is not null)
            {
                LocationServices.FusedLocationApi.RequestLocationUpdates(_LocationClient, _LocationRequest, this);
            }
        }

        public void OnConnectionSuspended(int cause)
        { }

        public void OnConnectionFailed(ConnectionResult result)
        { }

        // End location listener

        public void Logout()
        {
            // Logout runs only when Manager.Check passes; otherwise it does nothing.
            if (!Manager.Check())
            {
                return;
            }

            MessageBox.Catch(() =>
            {
                // Runs the license release as a task; ret carries the release message, empty when
                // there is nothing to report.
                Manager.Start<string>(LicenseInfo.Instance.Logout, (TaskInstance task, string ret) =>
                {
                    // The session is marked logged out before any message, whatever the release
                    // result.
                    AuthenticationRepository.Instance.SetIsLoggedIn(false);
                    // Without saved credentials the user goes to the login dialog, after the
                    // release message when there is one. With saved credentials only a message is
                    // shown and no login is forced.
                    if (!LogoutSaveCredentials)
                    {
                        if (!string.IsNullOrEmpty(ret))
                        {
                            MessageBox.Show($"{Res.DlgReleaseLicenses}", ret, Login);
                        }
                        else
                        {
                            Login();
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(ret))
                        {
                            MessageBox.Show($"{Res.DlgReleasedAllLicenses}", "");
                        }
                        else
                        {
                            MessageBox.Show($"{Res.DlgReleaseLicenses}", ret);
                        }
                    }
                }, true, null);
            });
        }

        /// <summary>
        /// Clears the stored username and password and resets security before opening the login
        /// dialog, so the dialog always starts empty.
        /// </summary>
        public void Login()
        {
            Common.Preferences.Set("Network", "username", "");
            Common.Preferences.Set("Network", "password", "");
            // The cleared credentials are saved at once, so a restart does not bring back the old
            // login.
            Common.Preferences.Instance.Save(false);
            Security.Manager.Instance.Reset(null);
            var intent = new Intent(this, typeof(Preference.LoginDialog));
            StartActivityWithBlocking(intent);
            ActiveIntent = intent;
        }

        /// <summary>
        /// Menu callback form; opens preferences with no start section.
        /// </summary>
        public void RunPreferences(object sender, MenuItem item)
        {
            RunPreferences(null);
        }


        /// <summary>
        /// Opens preferences, optionally at the section named by start; an empty or null start
        /// opens the default page.
        /// </summary>
        public void RunPreferences(string start = null)
        {
            if (!Manager.Check())
            {
                return;
            }

            var intent = new Intent(this, typeof(Preference.Window));
            if (!string.IsNullOrEmpty(start))
            {
                intent.PutExtra("Start", start);
            }
            StartActivityWithBlocking(intent);
            ActiveIntent = intent;
        }

        public void RunAppManager(object sender, MenuItem item)
        {
            RunAppManager();
        }

        /// <summary>
        /// autorun and need_reset are passed to the app manager as the "AutoRun" and "NeedReset"
        /// extras.
        /// </summary>
        public void RunAppManager(bool autorun = false, bool need_reset = false)
        {
            if (!Manager.Check())
            {
                return;
            }

            var intent = new Intent(this, typeof(AppManager.AppManager));
            intent.PutExtra("AutoRun", autorun);
            intent.PutExtra("NeedReset", need_reset);

            StartActivityWithBlocking(intent);
            ActiveIntent = intent;
        }

        public void UpdateAll(object sender, MenuItem item)
        {
            if (!Manager.Check())
            {
                return;
            }

            MessageBox.Catch(() =>
            {
                // Auto-updates all scripts in a task and refreshes the launcher when the task
                // completes.
                Manager.StartProc(task => { ScriptManager.Instance.AutoUpdateAll(task); }, (t) => Refresh(), true);
            });
        }

        /// <summary>
        /// Asks first, then deletes the cache database of every script whose database file exists
        /// and lists the cleared script names.
        /// </summary>
        public void ClearCache(object sender, MenuItem item)
        {
            if (!Manager.Check())
            {
                return;
            }

            MessageBox.Ask($"{Res.DlgClearCache}", $"{Res.DlgClearCacheMsg}", new[] { Res.DlgNo, Res.DlgYes }, button =>
                {
                    // Button 1 is the second option in the array, DlgYes; index 0 (No) does
                    // nothing.
                    if (button == 1)
                    {
                        string names = "";
                        var scripts = ScriptManager.Instance.ToArray();
                        foreach (var script in scripts)
                        {
                            if (File.Exists(script.DatabasePath))
                            {
                                // Names are joined with CRLF, for example two scripts A and B give
                                // "A\r\nB" in the message.
                                if (names.Length > 0)
                                {
                                    names += "\r\n";
                                }
                                names += script.Name;
                                script.Delete();
                            }
                        }
                        if (names.Length > 0)
                        {
                            MessageBox.Show($"{Res.DlgDeletedCacheFor}", names);
                        }
                        else
                        {
                            MessageBox.Show($"{Res.DlgNoCacheDatabasesFound}");
                        }
                        // Reload runs after both outcomes so the list shows each script's state
                        // after deletion.
                        _Top.Reload();
                    }
                }
            );
        }

        /// <summary>
        /// Opens a script's list screen after checking access and, when the script requires it,
        /// location. Failures are thrown as exceptions inside MessageBox.Catch.
        /// </summary>
        public void SelectScript(Script script)
        {
            if (!Manager.Check())
            {
                return;
            }

            MessageBox.Catch(() =>
            {
                // A locked device refuses only scripts marked Secure; the three messages are
                // nested as inner exceptions.
                if (Common.Preferences.Bool("SystemInternal", "Locked", false) && script.Secure)
                {
                    throw new Exception($"{Res.ErrAuthenticationRequired}",
                            new Exception($"{Res.ErrAuthenticationRequired2}",
                                new Exception($"{Res.ErrAuthenticationRequired3}")));
                }

                if (script.LocationRequired)
                {
                    if (!HasPermissionFor(Android.Manifest.Permission.AccessFineLocation))
                    {
                        throw new Exception("Location unavailable", new Exception("Location services are disabled for the Mobile Reach application, please re-enable them."));
                    }

                    LocationManager locationManager = (LocationManager)_Top.Context.GetSystemService(Context.LocationService);

                    bool gpsProvider = false;
                    bool networkProvider = false;

                    try
                    {
                        // If either check throws, both flags stay at their false defaults, which
                        // leads to the location error below.
                        gpsProvider = locationManager.IsProviderEnabled(LocationManager.GpsProvider);
                        networkProvider = locationManager.IsProviderEnabled(LocationManager.NetworkProvider);
                    }
                    catch (Exception)
                    {
                    }

                    // Either GPS or network location is enough; the script is refused only when
                    // both are off.
                    if ((!gpsProvider) && (!networkProvider))
                    {
                        throw new Exception("Location unavailable", new Exception("Location services are disabled for the Mobile Reach application, please re-enable them."));
                    }
                }

                // Status is cleared and the script's defaults loaded before the list screen
                // starts, so the screen sees them.
                script.Status = "";
                Common.Setup.Instance.LoadAppDefaults(script);

                var intent = new Intent(this, typeof(Listview.Activity));
                intent.PutExtra("GroupName", script.Group);
                intent.PutExtra("Name", script.Name);
                StartActivityWithBlocking(intent);
                ActiveIntent = intent;
            });
        }

        /// <summary>
        /// Per-script form of ClearCache; it is offered only while the clear-cache icon is not
        /// hidden.
        /// </summary>
        public void AskScriptClearCache(Script script)
        {
            if (!Manager.Check())
            {
                return;
            }

            if (!Common.Preferences.Bool("General", "HideClearCacheIcon", false))
            {
                MessageBox.Ask($"{Res.DlgClearCache}", $"{Res.DlgDeleteCacheFor0.Fmt(script.Name)}", new[] { Res.DlgNo, Res.DlgYes }, button =>
                {
                    if (button == 1)
                    {
                        // A script with no database file reports an error instead of deleting.
                        if (File.Exists(script.DatabasePath))
                        {
                            script.Delete();
                        }
                        else
                        {
                            MessageBox.Show($"{Res.DlgClearCacheErr}");
                        }
                        _Top.Reload();
                    }
                }
                );
            }
        }

        /// <summary>
        /// Runs a pending transition to a named target, then clears it, except where SelectScript
        /// runs.
        /// </summary>
        public override void MakeTransition()
        {
            if (!Manager.Check())
            {
                DrabelioApplication.ClearTransition();
                return;
            }

            // An empty target or "Launcher" in any letter case means the user is already here, so
            // the transition is only cleared.
            if (string.IsNullOrEmpty(DrabelioApplication.TargetName) ||
                DrabelioApplication.TargetName.Equals("Launcher", StringComparison.OrdinalIgnoreCase))
            {
                DrabelioApplication.ClearTransition();
                return;
            }
            if (DrabelioApplication.TargetName.Equals(LauncherLogoutCommand))
            {
                DrabelioApplication.ClearTransition();
                Logout();
                return;
            }

            Script target = null;
            // All groups are searched without stopping, so when several scripts share the name the
            // last one found is used.
            foreach (var group in ScriptManager.Instance)
            {
                foreach (var script in group.Value)
                {
                    if (script.Value.Name.Equals(DrabelioApplication.TargetName))
                    {
                        target = script.Value;
                    }
                }
            }

            if (target is not null)
            {
                // The transition is not cleared on this path; that is left to whatever handles the
                // script.
                SelectScript(target);
                return;
            }

            MessageBox.Show($"{Res.DlgTransitionError}", $"{Res.DlgTransitionErrorMsg.Fmt(DrabelioApplication.TargetName)}");
            DrabelioApplication.ClearTransition();
        }

        public override void BarcodeScan(string barcode, bool drop_keyboard)
        {
            // A scan on the launcher screen only shows the barcode in a test message.
            MessageBox.Show($"{Res.DlgScanTest}", $"{Res.DlgBarcode0Msg.Fmt(barcode)}");
        }
    }
}
