/*
 * Android application object that starts before any activity, records display and device facts for
 * layout code, and exposes process-wide state through the static Instance. It installs crash hooks
 * that write a crash log and kill the process, and CheckException shows that log once on the next
 * run. It drives four barcode sources (EMDK, Cynenia, the ScanApiHelper reader and a Bluetooth
 * GalteTec reader). Each source forwards decoded text by posting BarcodeScan to
 * DrabelioActivity.CurrentActivity on its Top view's thread, and reports state changes back to
 * that activity. It also holds a one-shot navigation target and runs background auto updates
 * through UpdateTimer and TaskManager, with flags kept under a lock on Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Common;
using Symbol.XamarinEMDK;
using Symbol.XamarinEMDK.Barcode;
using EmdkScanner = Symbol.XamarinEMDK.Barcode.Scanner;
using XmlLib;
using SocketMobileHelper;
using Com.ElriZo.ScanAPI;
using Com.GalteTec.PMSyncService;

namespace UI
{
	/// <summary>
	/// The class implements the ScanApiHelper and Cynenia callback interfaces, so those scanner
	/// libraries call straight back into the application object.
	/// </summary>
	[Application(Label="Field Data", Debuggable = false)]
	public class DrabelioApplication : Application, ScanApiHelper.ScanApiHelperNotification, Scanner.Cynenia.ICallback
	{
		private const int tablet_size = 1024;

		/// <summary>
		/// Set in the constructor. Besides giving global access, it is the lock object guarding the
		/// auto-update flags.
		/// </summary>
		public static DrabelioApplication Instance = null;
		/// <summary>
		/// Static guard for InitDevice. The global sizes are multiplied by density in place, so a
		/// second run would scale them twice; this flag prevents that.
		/// </summary>
		private static bool Initialized = false;
		/// <summary>
		/// The thread that constructed the application object. InvokeRequired compares against it.
		/// </summary>
		private static System.Threading.Thread _UIThread = null;

		/// <summary>
		/// File name under Global.Constants.HomePath. SaveUncaughtException writes it, and
		/// CheckException reads and deletes it.
		/// </summary>
		public static string CrashLogFilename = "crash.log";

		public static bool IsTablet { get; private set; }
		public static int DeviceDpi { get; private set; }
		public static float DeviceDensity { get; private set; }
		public static int DeviceWidth { get; private set; }
		public static int DeviceHeight { get; private set; }
		/// <summary>
		/// CharWidth and CharHeight count how many "X" glyphs of the popup font fit across and down
		/// the full display. InitDevice sets them.
		/// </summary>
		public static int CharWidth { get; private set; }
		public static int CharHeight { get; private set; }
		public static string DeviceName { get; private set; }
		public static string DeviceModel { get; private set; }
		public static string DeviceVersion { get; private set; }

		/// <summary>
		/// True on any thread other than the one that built the application. The *StateChanged
		/// helpers use it to re-post themselves onto the UI.
		/// </summary>
		public static bool InvokeRequired
		{
			get
			{
				return (_UIThread != System.Threading.Thread.CurrentThread);			
			}
		}

		public DrabelioApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
			_UIThread = System.Threading.Thread.CurrentThread;
			Instance = this;
		}

		/// <summary>
		/// Sets the default script icon, then hooks both crash paths: managed exceptions raised
		/// through AndroidEnvironment, and Java exceptions on any thread through the default
		/// handler. Both end in SaveUncaughtException.
		/// </summary>
		public override void OnCreate()
		{
			base.OnCreate();
			Global.Images.DefaultScriptIcon = Resources.GetDrawable(Resource.Drawable.ic_hardhat);
			AndroidEnvironment.UnhandledExceptionRaiser += new EventHandler<Android.Runtime.RaiseThrowableEventArgs>(SaveUncaughtException);
			Java.Lang.Thread.DefaultUncaughtExceptionHandler = new MyUncaughtExceptionHandler(this);
		}

		/// <summary>
		/// Java-side default handler. The context argument is ignored; it only forwards to the
		/// static SaveUncaughtException, which never returns.
		/// </summary>
		public class MyUncaughtExceptionHandler : Java.Lang.Object, Java.Lang.Thread.IUncaughtExceptionHandler
		{
			public MyUncaughtExceptionHandler(Android.Content.Context context)
			{
			}

			public void UncaughtException(Java.Lang.Thread thread, Java.Lang.Throwable ex)
			{
				Console.WriteLine("*** UncaughtException");

				SaveUncaughtException((Exception)ex);
			}
		}

		private void SaveUncaughtException(object sender, RaiseThrowableEventArgs e)
		{
			SaveUncaughtException(e.Exception);
		}

		/// <summary>
		/// Builds a message and a stack text, each in its own try so a failure in one still leaves
		/// a fallback string. It writes both to the crash log, ignores any write error, and then
		/// kills the process. Because of the kill, the app restarts fresh, and CheckException finds
		/// the log there.
		/// </summary>
		public static void SaveUncaughtException(Exception ex)
		{
			Console.WriteLine("*** SaveUncaughtException");

			string msg;
			try
			{
				msg = ex.GetMessage();
				Console.WriteLine(msg);
			}
			catch (Exception)
			{
				msg = "Unknown exception";
			}

			string stack;
			try
			{
				// Breaks the trace onto indented lines. For example, "at A.B (String s, Int32 i)"
				// becomes "at A.B", then "(String s,", then "Int32 i)", each on its own line with
				// a four-space indent after each break.
				stack = "\r\n\r\nStack:\r\n" + ex.StackTrace;
				stack = stack.Replace("(", "\r\n    (");
				stack = stack.Replace(",", ",\r\n    ");
				stack = stack.Replace(")", ")\r\n    ");
				Console.WriteLine(stack);
			}
			catch (Exception)
			{
				stack = "\r\n\r\nUnknown stack trace";
			}

			var msg2 =msg + stack;
			try
			{
				// File.Create truncates any earlier log, so only the latest crash is kept.
				using (var fs = System.IO.File.Create(System.IO.Path.Combine(Global.Constants.HomePath, CrashLogFilename)))
				{
					using (var sw = new StreamWriter(fs))
					{
						sw.Write(msg2);
						sw.Close();
					}
				}
			}
			catch (Exception)
			{
			}

			// KillProcess is tried first; Environment.Exit with code 10 follows in case the
			// process is still running.
			Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
			System.Environment.Exit(10);
		}

		/// <summary>
		/// Runs on a later start. If a crash log exists, it shows its text and offers to email it.
		/// With button index 0 (dismiss), nothing more happens.
		/// </summary>
		public static void CheckException()
		{
			var fname = System.IO.Path.Combine(Global.Constants.HomePath, CrashLogFilename);
			if (File.Exists(fname))
			{
				var msg = Lanlavo.Locale.Res.DlgPreviousCrashMsg;
				using (var fs = File.OpenRead(fname))
				{
					using (var sr = new StreamReader(fs))
					{
						msg = sr.ReadToEnd();
						sr.Close();
					}
				}
				// The file is deleted before the dialog appears, so each crash is reported at most
				// once, however the dialog ends.
				File.Delete(fname);

				// The appended line break guarantees that IndexOf('\r') below finds a position, so
				// Substring always has an end.
				msg += "\r\n";
				MessageBox.Ask
				(
					Lanlavo.Locale.Res.DlgPreviousCrash,
					msg,
					new string[] { Lanlavo.Locale.Res.ButtonDismiss, Lanlavo.Locale.Res.ButtonEmail },
					(button) =>
					{
						if (button == 1)
						{
							var email = Preferences.Str("System", "CrashEmail", "support@fielddata.example");
							// The subject is the text before the first carriage return. Since the
							// stack part starts with "\r\n\r\n", this is the exception message
							// unless the message itself has a line break.
							var subj = msg.Substring(0, msg.IndexOf('\r'));
							External.SendEmail(email, "Crash - " + subj , "*** Please describe your actions that caused this crash ***\r\n\r\nVersion = 4.2.2326.3195\r\nAndroid = " + DeviceName + " " + DeviceModel + " V" + DeviceVersion + "\r\n\r\n" + msg);
						}
					}
				 );
			}
		}

		/// <summary>
		/// Runs once per process. It fills in locale defaults, display size, density and character
		/// grid, device identity and density-scaled icon sizes, and decides IsTablet. Finally it
		/// applies the auto-update settings.
		/// </summary>
		public void InitDevice(Android.App.Activity activity)
		{
			if (!Initialized)
			{
				Initialized = true;

				if (string.IsNullOrEmpty(Global.Constants.Locale))
					Global.Constants.Locale = "en";
				if (string.IsNullOrEmpty(Global.Constants.Region))
					Global.Constants.Region = "en-US";

				var device = activity.WindowManager.DefaultDisplay;
				var metrics = new DisplayMetrics();
				device.GetMetrics(metrics);

				DeviceWidth = metrics.WidthPixels;
				DeviceHeight = metrics.HeightPixels;
				// Uses the smaller of the horizontal and vertical DPI, so a display with unequal
				// axes reports its coarser one.
				DeviceDpi = (int)Math.Min(metrics.Xdpi, metrics.Ydpi);
				DeviceDensity = metrics.Density;
				// Margin is stored in density-independent units and becomes pixels here. For
				// example, 4 at density 2.0 becomes 8.
				Global.Constants.Margin = (int)(Global.Constants.Margin * DeviceDensity);

				Global.Constants.UniqueID = Android.Provider.Settings.Secure.GetString(activity.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

				var defpaint = new Paint(PaintFlags.AntiAlias | PaintFlags.LinearText);
				defpaint.SetStyle(Paint.Style.Fill);
				// Popup font size in pixels, rounded up. For example, 10 at density 1.5 gives 15.
				defpaint.TextSize = (float)Math.Ceiling((float)Common.Setup.Instance.PopupFont.Size * DeviceDensity);
				defpaint.SetTypeface(Typeface.Default);
				defpaint.Color = Android.Graphics.Color.Black;
				var xx = "X";
				var dw = defpaint.MeasureText(xx);
				var dh = defpaint.GetFontMetricsInt();
				var dht = dh.Descent - dh.Ascent + dh.Leading;
				// Both values are integer divisions, with the glyph size truncated. For example, a
				// 1080 px width and a 27.4 px "X" give 1080 / 27 = 40 columns.
				CharWidth = DeviceWidth / (int)dw;
				CharHeight = DeviceHeight / (int)dht;

				DeviceName = Android.OS.Build.Manufacturer;
				DeviceModel = Android.OS.Build.Model;
				DeviceVersion = Android.OS.Build.VERSION.Release;


				// Each icon size is scaled once, in place. For example, 32 at density 1.5 becomes
				// 48.
				Global.Constants.IconSize = (int)(Global.Constants.IconSize * metrics.Density);
				Global.Constants.MediumIconSize = (int)(Global.Constants.MediumIconSize * metrics.Density);
				Global.Constants.SmallIconSize = (int)(Global.Constants.SmallIconSize * metrics.Density);
				Global.Constants.IconPadding = (int)(Global.Constants.IconPadding * metrics.Density);

				try
				{
					// A device with no phone radio counts as a tablet. If the telephony service
					// cannot be queried, it is also assumed to be one.
					IsTablet = (((Android.Telephony.TelephonyManager)activity.GetSystemService(Android.Content.Context.TelephonyService)).PhoneType == Android.Telephony.PhoneType.None);
				}
				catch (Exception)
				{
					IsTablet = true;
				}

				// A tablet guess is overruled when the shorter screen side holds fewer than 50
				// glyph widths or fewer than 25 line heights. For example, 720 px with a 16 px
				// glyph gives 45 columns, so IsTablet becomes false.
				var minscrsize = 50;
				var minchwidth = Math.Min(DeviceWidth, DeviceHeight) / (int)Math.Ceiling((float)dw);
				var minchheight = Math.Min(DeviceWidth, DeviceHeight) / dht;
				if ((minchwidth < minscrsize) || (minchheight < minscrsize / 2))
					IsTablet = false;

				SetupAutoUpdate();
			}
		}

		/// <summary>
		/// Stores a pending navigation target. A null or empty target clears everything, even if
		/// the other arguments are set.
		/// </summary>
		public static void SetTransition(string target, string subtarget, string tabname, StringMap values)
		{
			if (!string.IsNullOrEmpty(target))
			{
				TargetName = target;
				TargetSubname = subtarget;
				TargetInsertTab = tabname;
				TargetValues = values;
				TargetFirstPass = true;
			}
			else
				ClearTransition();
		}
		public static void ClearTransition()
		{
			TargetName = null;
			TargetSubname = null;
			TargetInsertTab = null;
			TargetValues = null;
			TargetFirstPass = false;
		}
		/// <summary>
		/// True if any part of a transition is set, including a values map that has at least one
		/// entry.
		/// </summary>
		public static bool HasTransition
		{
			get
			{
				return !string.IsNullOrEmpty(TargetName) || !string.IsNullOrEmpty(TargetSubname) || !string.IsNullOrEmpty(TargetInsertTab) || ((TargetValues != null) && (TargetValues.Count > 0));
			}
		}
		/// <summary>
		/// Narrower than HasTransition: only an insert tab or non-empty values count, not just a
		/// target name.
		/// </summary>
		public static bool HasTransitionInsert
		{
			get
			{
				return !string.IsNullOrEmpty(TargetInsertTab) || ((TargetValues != null) && (TargetValues.Count > 0));
			}
		}
		public static string TargetName { get; private set; }
		public static string TargetSubname { get; private set; }
		public static string TargetInsertTab { get; private set; }
		public static StringMap TargetValues { get; private set; }
		/// <summary>
		/// The only target member that others can set. SetTransition turns it on, so the consumer
		/// can clear it after its first use.
		/// </summary>
		public static bool TargetFirstPass { get; set; }


		public string HoneywellStatus
		{
			get
			{
				return Lanlavo.Honeywell.HoneywellScannerManager.Instance.Status;
			}
		}




		/// <summary>
		/// Reports "EMDK not installed" when InitEMDK never produced a controller. Otherwise it
		/// reports the controller's own status.
		/// </summary>
		public string EMDKStatus
		{
			get
			{
				if (_EMDKController == null)
					return "EMDK not installed";
				return _EMDKController.EMDKStatus;
			}
		}

		/// <summary>
		/// Owns the EMDK manager, barcode manager and scanner, and moves them between off and
		/// reading as Reset is called and EMDK callbacks arrive.
		/// </summary>
		private class EMDKController : Java.Lang.Object, EMDKManager.IEMDKListener
		{
			private DrabelioApplication	Parent;
			/// <summary>
			/// The last state requested through Reset. OnOpened reapplies it because the manager
			/// arrives asynchronously after Init.
			/// </summary>
			private bool			Enabled;

			private EMDKManager _EMDKManager;
			private BarcodeManager _EMDKBarcodeManager;
			private EmdkScanner _EMDKScanner;
			private string _EMDKStatus;

			public string EMDKStatus
			{
				get
				{
					if (_EMDKManager == null)
						return "EMDK not enabled";
					return "EMDK " + (_EMDKStatus ?? "Status unknown");
				}
			}

			public EMDKController(DrabelioApplication parent)
			{
				Parent = parent;
			}

			/// <summary>
			/// Only requests the manager. The result arrives in OnOpened, which calls Reset again
			/// to finish enabling the scanner.
			/// </summary>
			void Init()
			{
				try
				{
					EMDKManager.GetEMDKManager(Parent, this);
				}
				catch (Exception ex)
				{
					Console.WriteLine("**** Failed to get EMDK manager: " + ex.Message);
				}
			}

			public void OnOpened(EMDKManager manager)
			{
				Console.WriteLine("EMDK opened");

				_EMDKManager = manager;
				// This second Reset call now finds _EMDKManager set, so it takes the branch that
				// acquires the barcode manager and scanner.
				Reset(Enabled);
			}
			/// <summary>
			/// Releases the scanner and manager while _EMDKManager is still set, because
			/// Reset(false) only releases when it is non-null. Then it drops the reference.
			/// </summary>
			public void OnClosed()
			{
				Console.WriteLine("EMDK closed");

				if (_EMDKManager != null)
					Reset(false);
				_EMDKManager = null;
			}

			/// <summary>
			/// Only a successful collection is used. Each decoded item is posted separately, so a
			/// multi-code read produces several BarcodeScan calls.
			/// </summary>
			void DataListenerEvent(object sender, EmdkScanner.DataEventArgs e)
			{

				try
				{

					ScanDataCollection collection = e.P0;
					if ((collection != null) && (collection.Result.Equals(ScannerResults.Success)))
					{
						var scandata = collection.GetScanData();
						foreach (ScanDataCollection.ScanData data in scandata)
						{
							string barcode_str = data.Data;

							Console.WriteLine("EMDK data: " + barcode_str);

							var act = DrabelioActivity.CurrentActivity;
							if (act != null)
								act.Top.Post(() =>
								{
									// CurrentActivity is read again when the post runs, not when
									// it is queued.
									DrabelioActivity.CurrentActivity.BarcodeScan(barcode_str);
								});
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("EMDK.OnData: " + ex.GetMessage());
				}
			}

			/// <summary>
			/// Maps the scanner state to a status word and tells the current activity on its UI
			/// thread.
			/// </summary>
			void StatusListenerEvent(object sender, EmdkScanner.StatusEventArgs e)
			{
				try
				{
					StatusData statusData = e.P0;
					StatusData.ScannerStates state = statusData.State;
					// Going Idle means the last read finished. The scanner is reconfigured and
					// Read is called again so the hardware trigger keeps working.
					if (state == StatusData.ScannerStates.Idle)
					{
						_EMDKStatus = "Idle";
						if (_EMDKScanner != null)
						{
							try
							{
								SetScannerConfig();
								_EMDKScanner.Read();
							}
							catch (Exception e1)
							{
								Console.WriteLine("**** Ignoring EMDK exception: " + e1.Message);
							}
						}
					}
					else
						if (state.Equals(StatusData.ScannerStates.Scanning))
							_EMDKStatus = "Scanning";
					else
						if (state.Equals(StatusData.ScannerStates.Waiting))
							_EMDKStatus = "Waiting";
					else
						if (state.Equals(StatusData.ScannerStates.Disabled))
							_EMDKStatus = "Disabled";
					else
							_EMDKStatus = "Unknown";

					Console.WriteLine("EMDK status = " + _EMDKStatus);

					var act = DrabelioActivity.CurrentActivity;
					if (act != null && act.Top != null)
						act.Top.Post(() =>
						{
							try
							{
								act.EMDKStateChanged();
							}
							catch (Exception ex)
							{
								MessageBox.Show(ex);
							}
						});

				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
				}
			}

			/// <summary>
			/// Enables the scanner only when the "EMDK/Enable" preference and the enable argument
			/// are both true. Otherwise it tears everything down. It records enable first, for
			/// OnOpened. All errors are caught and logged.
			/// </summary>
			public void Reset(bool enable)
			{
				this.Enabled = enable;
				try
				{
					if (Preferences.Bool("EMDK", "Enable") && enable)
					{
						if (_EMDKManager == null)
						{
							Console.WriteLine("Init EMDK");
							Init();
						}
						else
							if (_EMDKScanner == null)
						{
							Console.WriteLine("Enable EMDK");
							// The Connection handler lets the scanner be rebuilt or released when
							// the default device connects or disconnects.
							_EMDKBarcodeManager = (BarcodeManager)_EMDKManager.GetInstance(EMDKManager.FEATURE_TYPE.Barcode);
							if (_EMDKBarcodeManager != null)
							{
								_EMDKBarcodeManager.Connection += BarcodeManager_Connection;
							}
							DeInitScanner();
							InitScanner();
							SetTrigger();
						}
						// This runs on both enable branches, so a scanner that already exists is
						// re-armed to read.
						try
						{
							if ((this._EMDKScanner != null) && this._EMDKScanner.IsEnabled)
							{
								this._EMDKScanner.Read();
							}
						}
						catch (Exception e1)
						{
							Console.WriteLine(e1);
						}
					}
					else
					{
						// The order is the scanner first, then the connection handler, then the
						// manager, so no scanner is left pointing at a released manager.
						DeInitScanner();
						if (_EMDKManager != null)
						{
							if (_EMDKBarcodeManager != null)
							{
								this._EMDKBarcodeManager.Connection -= BarcodeManager_Connection;
								_EMDKBarcodeManager = null;
							}
							Console.WriteLine("Release EMDK");
							_EMDKManager.Release();
							_EMDKManager = null;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.GetMessage());
				}
			}

			/// <summary>
			/// P1 carries the connection state. Connected rebuilds the scanner from scratch, and
			/// Disconnected only releases it.
			/// </summary>
			void BarcodeManager_Connection(object sender, BarcodeManager.ScannerConnectionEventArgs e)
			{
				var conntype = e.P1;
				if (conntype == BarcodeManager.ConnectionState.Connected)
				{
					//initialize scanner
					DeInitScanner();
					InitScanner();
					SetTrigger();
				}
				if (conntype == BarcodeManager.ConnectionState.Disconnected)
				{
					//deinitialize scanner
					DeInitScanner();
				}
			}

			/// <summary>
			/// Cancels, disables and releases the scanner, logging scanner errors. The event
			/// handlers are removed whatever those calls did, and the field is nulled.
			/// </summary>
			private void DeInitScanner()
			{
				if (_EMDKScanner != null)
				{
					try
					{
						//cancel any pending read
						_EMDKScanner.CancelRead();
						//disable the scanner
						_EMDKScanner.Disable();
					}
					catch (ScannerException e1)
					{
						Console.WriteLine(e1.StackTrace);
					}

					//remove data listener
					_EMDKScanner.Data -= DataListenerEvent;
					//remove status listener
					_EMDKScanner.Status -= StatusListenerEvent;
					try
					{
						//release the scanner
						_EMDKScanner.Release();
					}
					catch (ScannerException e1)
					{
						Console.WriteLine(e1.StackTrace);
					}
					_EMDKScanner = null;
				}
			}

			/// <summary>
			/// Does nothing if a scanner already exists. It needs _EMDKBarcodeManager to be set
			/// first, which Reset and the connection handler both ensure.
			/// </summary>
			private void InitScanner()
			{
				if (_EMDKScanner == null)
				{
					//call getDevice passing in default device info to get the scanner
					_EMDKScanner = _EMDKBarcodeManager.GetDevice(BarcodeManager.DeviceIdentifier.Default);
					if (_EMDKScanner != null)
					{
						_EMDKScanner.Data += DataListenerEvent;
						_EMDKScanner.Status += StatusListenerEvent;
						try
						{
							//enable the scanner
							_EMDKScanner.Enable();

						}
						catch (ScannerException e1)
						{
							Console.WriteLine(e1.StackTrace);
						}
					}

				}
			}

			/// <summary>
			/// Creates the scanner if needed, then selects the hard trigger.
			/// </summary>
			private void SetTrigger()
			{
				if (_EMDKScanner == null)
				{
					InitScanner();
				}
				if (_EMDKScanner != null)
				{
					_EMDKScanner.TriggerType = EmdkScanner.TriggerTypes.Hard;
				}
			}

			/// <summary>
			/// Turns on the Aztec, Code 11, Code 128, Code 39, Code 93 and Data Matrix decoders.
			/// StatusListenerEvent calls it before each new Read.
			/// </summary>
			private void SetScannerConfig()
			{
				try
				{
					if (_EMDKScanner == null)
					{
						InitScanner();
					}
					if (_EMDKScanner != null && _EMDKScanner.IsEnabled)
					{
						ScannerConfig config = _EMDKScanner.GetConfig();
						config.DecoderParams.Aztec.Enabled = true;
						config.DecoderParams.Code11.Enabled = true;
						config.DecoderParams.Code128.Enabled = true;
						config.DecoderParams.Code39.Enabled = true;
						config.DecoderParams.Code93.Enabled = true;
						config.DecoderParams.DataMatrix.Enabled = true;
						//set the configuration
						_EMDKScanner.CancelRead();
						if (_EMDKScanner.IsEnabled && !_EMDKScanner.IsReadPending)
						{
							_EMDKScanner.SetConfig(config);
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("EMDK Config Error: " + e);
				}
			}
		}

		private EMDKController _EMDKController;
		/// <summary>
		/// Makes InitEMDK try construction once only, even when the constructor threw and left
		/// _EMDKController null.
		/// </summary>
		private bool _EMDKInit = false;

		/// <summary>
		/// Only builds the controller. No EMDK call happens until ResetEMDK(true) reaches Init.
		/// </summary>
		public void InitEMDK()
		{
			if ((_EMDKController == null) && !_EMDKInit)
			{
				_EMDKInit = true;
				try
				{
					_EMDKController = new EMDKController(this);
				}
				catch (Exception)
				{
					Console.WriteLine("**** Failed to create EMDK controller");
				}
			}
		}

		public void ResetEMDK(bool enable)
		{
			if (_EMDKController != null)
				_EMDKController.Reset(enable);
		}

		/// <summary>
		/// The same object is also published in Scanner.Cynenia.Instance. Both are cleared together
		/// when setup fails.
		/// </summary>
		public Scanner.Cynenia _Cynenia;

		/// <summary>
		/// Creates the instance on first use and calls Reset on every call, passing force through.
		/// </summary>
		public void InitCynenia(bool force = false)
		{
			try
			{
				if (_Cynenia == null)
				{
					_Cynenia = new Scanner.Cynenia(this);
					Scanner.Cynenia.Instance = _Cynenia;
				}

				_Cynenia.Reset(force);
			}
			catch (Exception ex)
			{
				// Any failure during setup or reset discards the CYNENIA instance and clears the
				// shared static so callers see it as not loaded.
				Console.WriteLine(ex.GetMessage());

				_Cynenia = null;
				Scanner.Cynenia.Instance = null;
			}
		}

		public string CyneniaStatus
		{
			get
			{
				if (_Cynenia != null)
					return _Cynenia.Status;
				return "Cynenia not loaded";
			}
		}

		/// <summary>
		/// Called back by Cynenia and posted to the current activity's UI thread.
		/// </summary>
		public void CyneniaBarcodeScan(string barcode)
		{
			var act = DrabelioActivity.CurrentActivity;
			if (act != null)
				act.Top.Post(() =>
				{
					DrabelioActivity.CurrentActivity.BarcodeScan(barcode);
				});
		}

		public void CyneniaMultiScan(string[] barcodes)
		{
			var act = DrabelioActivity.CurrentActivity;
			if (act != null)
				act.Top.Post(() =>
				{
					DrabelioActivity.CurrentActivity.MultiScan(barcodes);
				});
		}

		/// <summary>
		/// Re-posts itself to the UI thread when called elsewhere, so CyneniaStateChanged always
		/// runs on the thread that built the application. Exceptions are shown in a message box.
		/// </summary>
		public void CyneniaStatusChanged()
		{
			var act = DrabelioActivity.CurrentActivity;
			if (act != null)
			{
				if (InvokeRequired)
				{
					act.Top.Post(() =>
					{
						CyneniaStatusChanged();
					});
				}
				else
				{
					try
					{
						act.CyneniaStateChanged();
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex);
					}
				}
			}
		}

		protected ScanApiHelper _SocketMobileScanner;

		/// <summary>
		/// The helper is created once and given this object for its callbacks. Reset then opens or
		/// closes the API according to the preference.
		/// </summary>
		public void InitSocketMobile()
		{
			if (_SocketMobileScanner == null)
			{
				_SocketMobileScanner = new ScanApiHelper();
				_SocketMobileScanner.SetNotification(this);
			}

			SocketMobileReset();
		}

		/// <summary>
		/// Checks in order: the helper exists, the API is open, a device is connected. It then
		/// returns the first listed device's name.
		/// </summary>
		public string SocketMobileDevice
		{
			get
			{
				if (_SocketMobileScanner == null)
					return "Not supported";
				if (!_SocketMobileScanner.IsScanApiOpen())
					return "Not enabled";
				if (!_SocketMobileScanner.IsDeviceConnected())
					return "No device connected";
				var l = _SocketMobileScanner.GetDevicesList();
				if (l.Count > 0)
					return l[0].Name;
				return "No device connected";
			}
		}

		/// <summary>
		/// Reconciles the API with the "SocketMobile/Enable" preference. Enabled and closed means
		/// open. Enabled, open and force means close then reopen. Disabled and open means close.
		/// Errors are logged only.
		/// </summary>
		public void SocketMobileReset(bool force = false)
		{
			try
			{
				if (_SocketMobileScanner != null)
				{
					if (Preferences.Bool("SocketMobile", "Enable"))
					{
						if (!_SocketMobileScanner.IsScanApiOpen())
							_SocketMobileScanner.Open();
						else
							if (force)
						{
							_SocketMobileScanner.Close();
							_SocketMobileScanner.Open();
						}
					}
					else
						if (_SocketMobileScanner.IsScanApiOpen())
						_SocketMobileScanner.Close();
					else
							if (force)
						{
							// This is tricky, somehow the API does not properly reset
							// Doing a close within the open fixes it, but use only for full reset!
							_SocketMobileScanner.Open();
							_SocketMobileScanner.Close();
						}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.GetMessage());
			}
		}

		/// <summary>
		/// Same thread hop as CyneniaStatusChanged, for the ScanApiHelper reader.
		/// </summary>
		private void SocketMobileStateChanged()
		{
			var act = DrabelioActivity.CurrentActivity;
			if (act != null)
			{
				if (InvokeRequired)
				{
					act.Top.Post(() =>
					{
						SocketMobileStateChanged();
					});
				}
				else
				{
					try
					{
						act.SocketMobileStateChanged();
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex);
					}
				}
			}
		}

		/// <summary>
		/// Every ScanApiHelper callback except decoded data ends in SocketMobileStateChanged, so
		/// the activity can refresh its device status.
		/// </summary>
		public void OnDeviceArrival(int result, DeviceInfo newDevice)
		{
			Console.WriteLine("OnDeviceArrival: " + result + " - " + (newDevice != null ? newDevice.Name : "No device"));
			SocketMobileStateChanged();
		}

		public void OnDeviceRemoval(DeviceInfo deviceRemoved)
		{
			Console.WriteLine("OnDeviceRemoval: " + (deviceRemoved != null ? deviceRemoved.Name : "No device"));
			SocketMobileStateChanged();
		}

		public void OnError(int result, string errMsg)
		{
			Console.WriteLine("OnError: " + result + " - " + errMsg);
			SocketMobileStateChanged();
		}

		public void OnDecodedData(DeviceInfo device, ISktScanDecodedData decodedData)
		{
			Console.WriteLine("OnDecodedData: " + device.Name + " - " + decodedData.SymbologyName);
			if (decodedData.DataSize > 0)
			{
				var buf = decodedData.GetData();
				// The decoded buffer is turned into a string directly. Empty decodes are skipped
				// by the size check above.
				var barcode_str = new string(buf);

				var act = DrabelioActivity.CurrentActivity;
				if (act != null)
					act.Top.Post(() =>
					{
						DrabelioActivity.CurrentActivity.BarcodeScan(barcode_str);
					});
			}
		}

		public void OnScanApiInitializeComplete(int result)
		{
			Console.WriteLine("OnScanApiInitializeComplete: " + result);
			SocketMobileStateChanged();
		}

		public void OnScanApiTerminated()
		{
			Console.WriteLine("OnScanApiTerminated: ");
			SocketMobileStateChanged();
		}

		public void OnErrorRetrievingScanObject(int result)
		{
			Console.WriteLine("OnErrorRetrievingScanObject: " + result);
			SocketMobileStateChanged();
		}


		protected GalteTecHandler _GalteTecScanner;
		/// <summary>
		/// Set by GalteTecInit and cleared by GalteTecClose. GalteTecReset does nothing while it is
		/// false.
		/// </summary>
		private bool GalteTecEnabled;

		public string GalteTecDevice
		{
			get
			{
				if (_GalteTecScanner == null)
					return "Not supported";
				return _GalteTecScanner.Status;
			}
		}

		/// <summary>
		/// The first call only constructs the handler, whose constructor runs Init. Later calls
		/// reconcile the connection through GalteTecReset.
		/// </summary>
		public void GalteTecInit()
		{
			// GalteTecEnabled gates GalteTecReset, so after GalteTecClose no preference
			// change reopens the connection until Init is called again.
			GalteTecEnabled = true;
			if (_GalteTecScanner == null)
				_GalteTecScanner = new GalteTecHandler(this);
			else
				GalteTecReset();
		}

		/// <summary>
		/// Calls Init, which clears IsOpen and reruns command setup and Start. The device is not
		/// reopened.
		/// </summary>
		public void GalteTecClose()
		{
			GalteTecEnabled = false;
			if (_GalteTecScanner != null)
				_GalteTecScanner.Init();
		}

		/// <summary>
		/// Reconciles with the "GalteTec/Enable" preference. Enabled and not open means Open.
		/// Enabled and open with force means Init. Disabled means Init if open or forced.
		/// </summary>
		public void GalteTecReset(bool force= false)
		{
			try
			{
				if (GalteTecEnabled && (_GalteTecScanner != null))
				{
					if (Preferences.Bool("GalteTec", "Enable"))
					{
						if(!_GalteTecScanner.IsOpen)
							_GalteTecScanner.Open();
						else if (force)
							_GalteTecScanner.Init();
					}
					else
						if (_GalteTecScanner.IsOpen || force)
							_GalteTecScanner.Init();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.GetMessage());
			}
		}

		private void GalteTecStateChanged()
		{
			var act = DrabelioActivity.CurrentActivity;
			if (act != null)
			{
				if (InvokeRequired)
				{
					act.Top.Post(() =>
					{
						GalteTecStateChanged();
					});
				}
				else
				{
					try
					{
						act.GalteTecStateChanged();
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex);
					}
				}
			}
		}

		/// <summary>
		/// Receives the Bluetooth service's messages on this handler's looper and turns them into
		/// status updates, barcode scans and NFC reads.
		/// </summary>
		public class GalteTecHandler : Android.OS.Handler
		{
			private DrabelioApplication _Parent;

			private BluetoothChatService _Service;

			private String _DeviceName;

			/// <summary>
			/// Maps the service's State codes 1, 2 and 3 to text, adding the last reported device
			/// name. Any other code gives "Unknown".
			/// </summary>
			public string Status
			{
				get
				{
					if (_Service != null)
					{
						var dstat = "Unknown";
						switch (_Service.State)
						{
							case 1: dstat = "Not connected"; break;
							case 2: dstat = _DeviceName + ": Connecting"; break;
							case 3: dstat = _DeviceName + ": Connected"; break;
						}
						return dstat;
					}
					return "Not connected";
				}
			}

			/// <summary>
			/// Set only when Open hands a device to Connect, and cleared by Init. It does not track
			/// the live connection state.
			/// </summary>
			public bool IsOpen { get; private set; }

			public GalteTecHandler(DrabelioApplication parent)
			{
				_Parent = parent;
				IsOpen = false;
				_Service = new BluetoothChatService(_Parent.ApplicationContext, this);
				this.Init();
			}

			/// <summary>
			/// What 1 is a state change, and Arg1 == 1 also triggers a non-forced reset, which
			/// reopens if enabled and not open. What 2 carries barcode bytes, 4 the device name,
			/// and 16 NFC bytes.
			/// </summary>
			public override void HandleMessage(Android.OS.Message msg)
			{
				switch (msg.What)
				{
					case 1:
						_Parent.GalteTecStateChanged();
						if (msg.Arg1 == 1)
							_Parent.GalteTecReset(false);
						break;

					case 2:
						ReadBarcode(msg.Obj.ToArray<byte>());
						break;

					case 4:
						_Parent.GalteTecStateChanged();
						_DeviceName = msg.Data.GetString("device_name");
						break;

					case 16:
						ReadNFC(msg.Obj.ToArray<byte>());
						break;

					default:
						Console.WriteLine("GalteTec unknown: " + msg.What + ", " + msg.Arg1);
						break;
				}

				base.HandleMessage(msg);
			}

			/// <summary>
			/// Marks the handler closed, then sends the init commands before starting the service.
			/// The constructor and every close or reset path go through here.
			/// </summary>
			public void Init()
			{
				IsOpen = false;

				// spp mode init
				SendCommand.SendCommandInit(_Service, this);

				// spp connect
				_Service.Start();
			}

			/// <summary>
			/// Picks one bonded device and connects to it. The list is sorted by name, then
			/// address, so the fallback choice stays the same between runs. Failures are logged
			/// only.
			/// </summary>
			public void Open()
			{
				try
				{
					var btadapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
					if (btadapter != null)
					{
						var pairedDevices = btadapter.BondedDevices;
						var devices = pairedDevices.Where(n => n.BondState== Android.Bluetooth.Bond.Bonded).ToList();
						devices.Sort((x, y) =>
						{
							var r = (x.Name ?? "").CompareTo(y.Name ?? "");
							if (r == 0)
								r = (x.Address ?? "").CompareTo(y.Address ?? "");
							return r;
						});
						if (devices.Count > 0)
						{
							Android.Bluetooth.BluetoothDevice usedevice = null;

							// The "GalteTec/name" preference is matched case-insensitively, first
							// against device names and then against addresses.
							var devname = Preferences.Str("GalteTec", "name") ?? "";
							if (!string.IsNullOrEmpty(devname))
							{
								usedevice = devices.FirstOrDefault(n => string.Equals(n.Name, devname, StringComparison.CurrentCultureIgnoreCase));
								if (usedevice == null)
									usedevice = devices.FirstOrDefault(n => n.Address.Equals(devname, StringComparison.CurrentCultureIgnoreCase));
							}

							// Fallbacks: the first device with a non-empty name, else the first in
							// sorted order. For example, with devices "" and "Reader A" and no
							// preference, "Reader A" is chosen.
							if (usedevice == null)
								usedevice = devices.FirstOrDefault(n => !string.IsNullOrEmpty(n.Name));
							if (usedevice == null)
								usedevice = devices.First();

							_Service.Connect(usedevice);

							IsOpen = true;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed to open GalteTec device: " + ex.GetMessage());
				}
			}

			/// <summary>
			/// Decodes the bytes as UTF-8 and trims whitespace before posting the scan.
			/// </summary>
			public void ReadBarcode(byte[] data)
			{
				var strdata = System.Text.Encoding.UTF8.GetString(data).Trim();
				var act = DrabelioActivity.CurrentActivity;
				if (act != null)
					act.Top.Post(() =>
					{
						DrabelioActivity.CurrentActivity.BarcodeScan(strdata);
					});
			}

			/// <summary>
			/// Drops the first byte and sends the rest as hex text from XmlNode.BytesToHex,
			/// optionally with a beep. If the hex text is empty, the empty-tag message is shown
			/// instead.
			/// </summary>
			public void ReadNFC(byte[] data)
			{
				if ((data != null) && (data.Length > 0))
				{
					var arr = new List<byte>(data);
					arr.RemoveAt(0);
					var buffer = XmlNode.BytesToHex(arr.ToArray());
					var bBeep = Preferences.Bool("GalteTec", "Beep");

					var resp = "";
					resp = buffer;

					if (!string.IsNullOrEmpty(resp))
					{
						if (bBeep)
							MessageBox.PlayTone("nicebeep");

						var act = DrabelioActivity.CurrentActivity;
						if (act != null)
							act.Top.Post(() =>
							{
								DrabelioActivity.CurrentActivity.BarcodeScan(resp);
							});
					}
					else
						MessageBox.Show(Lanlavo.Locale.Res.ErrEmptyNFCTag);
				}
			}
		}

		/// <summary>
		/// Re-reads the auto-update preferences. The alarm is always cancelled first, so turning
		/// the timer off or changing the interval (default 60) leaves no old alarm behind.
		/// </summary>
		public void SetupAutoUpdate()
		{
			EnableAutoBGOnly = Preferences.Bool("AutoUpdate", "AutoBGOnly");
			EnableAutoNoActive = Preferences.Bool("AutoUpdate", "AutoNoForeground");

			EnablePushUpdate = Preferences.Bool("AutoUpdate", "AutoPush");

			EnableTimerUpdate = Preferences.Bool("AutoUpdate", "AutoTimer");
			var tt = Preferences.Int("AutoUpdate", "AutoTimerInterval", 60);
			UpdateTimer.CancelAlarm(this);
			if (EnableTimerUpdate)
			{
				// Note: Android system does not support short update intervals, the Alarm only wakes up some time after the interval is completed, this can vary occationally
				UpdateTimer.SetAlarm(this, tt);
			}
		}

		bool EnableTimerUpdate = false;
		bool EnablePushUpdate = false;
		bool EnableAutoBGOnly = false;
		bool EnableAutoNoActive = false;

		/// <summary>
		/// Skips the run only when the app is in the foreground and background-only is on. For
		/// example, foreground with AutoBGOnly false still updates.
		/// </summary>
		public void OnUpdateTimer()
		{
			Console.WriteLine("OnUpdateTimer:");
			if (EnableTimerUpdate)
			{
				if (!DrabelioActivity.IsForeground || !EnableAutoBGOnly)
				{
					MessageBox.Catch(() => RunAutoUpdate());
				}
			}
		}

		/// <summary>
		/// Same foreground rule as the timer. The run is posted to the current activity's UI thread
		/// and is dropped if no activity or Top view exists.
		/// </summary>
		public void OnUpdatePush()
		{
			Console.WriteLine("OnUpdatePush:");
			if (EnablePushUpdate)
			{
				if (!DrabelioActivity.IsForeground || !EnableAutoBGOnly)
				{
					if(DrabelioActivity.CurrentActivity!=null && DrabelioActivity.CurrentActivity.Top != null)
						DrabelioActivity.CurrentActivity.Top.Post(() =>
						{
							MessageBox.Catch(() => RunAutoUpdate());
						});
				}
			}
		}

		public const string PushIntentAction = "PushIntent";

		/// <summary>
		/// AutoUpdateRunning is cleared in AutoUpdateFinish and AutoUpdateTask at the end of
		/// AutoUpdateFunc. A new run needs both to be clear.
		/// </summary>
		bool AutoUpdateRunning = false;
		private TaskInstance AutoUpdateTask = null;

		private void RunAutoUpdate()
		{
			Console.WriteLine("RunAutoUpdate: ");

			// No update starts while the preferences window or the app manager is showing.
			if ((DrabelioActivity.CurrentActivity is Preference.Window) || (DrabelioActivity.CurrentActivity is AppManager.AppManager))
			{
				Console.WriteLine("RunAutoUpdate: abort while in preferences or appmanager");
				return;
			}

			lock (Instance)
			{
				// Also yields when TaskManager already has an active task, so an update never
				// overlaps other task work.
				if (AutoUpdateRunning || (AutoUpdateTask != null) || TaskManager.Instance.IsActive)
				{
					Console.WriteLine("RunAutoUpdate: already running, abort");
					return;
				}
				AutoUpdateRunning = true;

				// The third argument to StartProc is true. The flags are set inside the lock, so
				// two triggers arriving together cannot both start a run.
				AutoUpdateTask = TaskManager.Instance.StartProc(this.AutoUpdateFunc, this.AutoUpdateFinish, true);
			}
		}

		/// <summary>
		/// Finds the script shown in the foreground and passes it to AutoUpdateInc, with the
		/// recview flag and EnableAutoNoActive. Any exception is logged, so the task field below is
		/// always cleared.
		/// </summary>
		void AutoUpdateFunc(TaskInstance task)
		{
			int r = 0;
			try
			{
				Common.Script foregroundscript = null;
				bool inrecview = false;

				var act = DrabelioActivity.CurrentActivity;
				// In a list view the script is the window's own base. In a record view it is the
				// base of its parent list view, with inrecview set.
				if (act is Listview.Activity)
				{
					var view = act.FragmentStack.LastOrDefault();
					if (view is Listview.Window)
						foregroundscript = ((Listview.Window)view).Script.Base;
					else if (view is Recview.Window)
					{
						foregroundscript = ((Recview.Window)view).Script.Listview.Base;
						inrecview = true;
					}
				}

				Console.WriteLine("AutoUpdateFunc: start , foreground=" + (foregroundscript != null ? foregroundscript.Name : "null") + ", in_recview=" + inrecview.ToString());

				r = ScriptManager.Instance.AutoUpdateInc(task, 0, EnableAutoNoActive, foregroundscript, inrecview);

				Console.WriteLine("AutoUpdateFunc: done " + r);

			}
			catch (Exception ex)
			{
				Console.WriteLine("AutoUpdateFunc: " + ex.GetMessage());
			}
			lock (Instance)
			{
				AutoUpdateTask = null;
			}
		}

		/// <summary>
		/// Clears the running flag under the lock, then refreshes whatever activity is current so
		/// updated data shows.
		/// </summary>
		void AutoUpdateFinish(TaskInstance task)
		{
			lock (Instance)
			{
				AutoUpdateRunning = false;
			}

			if (DrabelioActivity.CurrentActivity != null)
				DrabelioActivity.CurrentActivity.Refresh();

			Console.WriteLine("AutoUpdateFinish: done");
		}
	}
}
