/*
 * Base Android activity that every screen derives from. It keeps the static current-activity,
 * progress monitor and task manager shared by all screens, starts scanner and NFC hardware on
 * resume and releases it on pause, and routes incoming push, NFC and URL intents to virtual hooks
 * such as BarcodeScan, OnNfcText and MakeTransition. NFC tags are read on discovery, or written
 * through a handshake: NfcWrite starts a background task that arms NfcWriteText and waits on two
 * events, and the next tag intent seen by OnNfcIntent performs the write and sets those events.
 * Activity results are routed by request code to registered delegates, and those arriving while no
 * activity is current are queued in PendingCalls and run in the next OnStart. Fragments are pushed
 * and popped through StartFragment and StopFragment, and the options menu is rebuilt from the Menu
 * list with ids shifted by MenuIdOffset.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Util;
using Android.OS;
using AndroidX.Fragment.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Provider;
using Android.Views;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.App;
using Java.Net;
using Runnable = Java.Lang.Runnable;
using ExceptionExtensions = Common.ExceptionExtensions;

namespace UI
{
    using Resource = Lanlavo.Locale.Res;
    /// <summary>
    /// Static members are shared by every instance, so the task manager, progress monitor, current
    /// activity and launch guard are common to all screens.
    /// </summary>
    public class DrabelioActivity : FragmentActivity
    {

		#region Memory

		// Shared progress monitor for background tasks
		public static ProgressMonitor _Progress;

        // Task manager for activity, we connect our process to this
        public static Common.TaskManager _Manager;

        #endregion

        /// <summary>
        /// Instance view of the static _Manager, so every activity sees the same task manager once
        /// any OnCreate has created it.
        /// </summary>
        public Common.TaskManager Manager => _Manager;

		// My minimum memory requirements
		protected int MBRequired;

		// When aborting any UI tasks are blocked (app.Abort() is called to abort all tasks):
		protected bool IsAborting;

        #region Activity management

        // The current activity
        public static DrabelioActivity CurrentActivity { get; internal set; }

        // True if we're the current foreground activity
        public static bool IsForeground { get; private set; }

        /// <summary>
        /// Root view that CheckForUrl posts OpenUrl onto; a subclass must assign it before OnResume
        /// reaches CheckForUrl with a pending URL, or the Post call has no view to run on.
        /// </summary>
        public View Top;

		// Following a class of similar activities we offset the actual resource ids by this amount
		protected int MenuIdOffset;
        
        // Set if this is the From which we exit the app (changes Back to Home)
        protected bool TopActivity;

		// Flag to block any scheduling of new activities during launch
		protected static bool IsStartingActivity;

		// Action Bar's title logo, if set
		protected global::Android.Graphics.Drawables.Drawable TitleImage;

		// colors for navigation and stacked navigation bars
        private ColorDrawable navBarBackgroundColor;
		/// <summary>
		/// Drawables are kept so they can be disposed when replaced; the last* colors let
		/// SetNavBarColors skip rebuilding when the configured color has not changed.
		/// </summary>
		private ColorDrawable navBarStackedBackgroundColor;
		/// <summary>
		/// Stacked color picked on each SetNavBarColors call and compared with
		/// lastNavBarStackedBackgroundColor to decide whether to rebuild.
		/// </summary>
		private Color nextNavBarStackedBackgroundColor;
		private Color lastNavBarBackgroundColor;
		private Color lastNavBarStackedBackgroundColor;

		// NFC hardware and the pending intent used for foreground dispatch
		private NfcAdapter Nfc;
		/// <summary>
		/// Pending intent that re-delivers this same activity type with SingleTop, so tag
		/// discoveries arrive in OnNewIntent instead of creating a new instance; null when the
		/// device has no NFC adapter.
		/// </summary>
		private PendingIntent NfcPending;

		// Keys of the barcode values in an NFC information record
		public const string NfcBarcode = "#";
		/// <summary>
		/// Keys looked up in the value map built by NfcReadNdef; OnNfcText falls back to the
		/// NfcBarcode value when no fragment is current.
		/// </summary>
		public const string NfcListviewBarcode = "#L";
		public const string NfcRecviewBarcode = "#R";

		// Menu ids of the edit mode items
		private const int EditLeftMenuId = 2089367420;
		/// <summary>
		/// These two ids double as the values stored in TabPage.LastKnownEditModeState, which
		/// RestoreEditMode switches on.
		/// </summary>
		private const int EditRightMenuId = 2089367421;

		// set/update navigation & menu colors
		public void SetNavBarColors (bool matchNavigationColors)
		{
			// Everything below needs API 21 or later; on older versions the method does nothing.
			if ((int)Build.VERSION.SdkInt >= 21) {
				Window.ClearFlags(global::Android.Views.WindowManagerFlags.TranslucentStatus);
				Window.ClearFlags(global::Android.Views.WindowManagerFlags.TranslucentNavigation);
				Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

				// The status and navigation bars take the current setup color on every call; only
				// the action bar drawables are cached.
				Window.SetNavigationBarColor((global::Android.Graphics.Color)Common.Setup.Instance.NavBarBackgroundColor);
				Window.SetStatusBarColor((global::Android.Graphics.Color)Common.Setup.Instance.NavBarBackgroundColor);
				// The action bar drawable is rebuilt only on the first call or when the setup
				// color differs from the last one applied, and the old drawable is disposed first
				// to release its native object.
				if (navBarBackgroundColor == null || ((global::Android.Graphics.Color)Common.Setup.Instance.NavBarBackgroundColor != lastNavBarBackgroundColor)) {
					if (navBarBackgroundColor != null) {
						navBarBackgroundColor.Dispose();
						navBarBackgroundColor = null;
					}
					navBarBackgroundColor = new ColorDrawable((global::Android.Graphics.Color)Common.Setup.Instance.NavBarBackgroundColor);
					lastNavBarBackgroundColor = (global::Android.Graphics.Color)Common.Setup.Instance.NavBarBackgroundColor;
					ActionBar.SetBackgroundDrawable(navBarBackgroundColor);
				}

				// Matching gives the stacked (tab) bar the same color as the action bar; otherwise
				// it takes the inactive tab color.
				if (matchNavigationColors) {
					nextNavBarStackedBackgroundColor = (global::Android.Graphics.Color)Common.Setup.Instance.NavBarBackgroundColor;
				} else {
					nextNavBarStackedBackgroundColor = (global::Android.Graphics.Color)Common.Setup.Instance.TabInactiveColor;
				}

				// Same caching rule as the action bar: rebuild only when there is no drawable yet
				// or the chosen color changed.
				if (navBarStackedBackgroundColor == null || (nextNavBarStackedBackgroundColor != lastNavBarStackedBackgroundColor)) {
					if (navBarStackedBackgroundColor != null) {
						navBarStackedBackgroundColor.Dispose();
						navBarStackedBackgroundColor = null;
					}
					navBarStackedBackgroundColor = new ColorDrawable(nextNavBarStackedBackgroundColor);
					lastNavBarStackedBackgroundColor = nextNavBarStackedBackgroundColor;
					ActionBar.SetStackedBackgroundDrawable(navBarStackedBackgroundColor);
				}
			}
		}

		// permission checking and support
		public bool HasPermissionFor(string permission) {
			var value = false;
            // Runtime permission checks exist only from API 23, so below that every permission is
            // reported as granted.
            if ((int)Build.VERSION.SdkInt < 23) {
                value = true;
            } else {
                value = (this.CheckSelfPermission(permission) == Android.Content.PM.Permission.Granted);
            }
            return value;
		}
		public override bool ShouldShowRequestPermissionRationale(string permission) {
			// Below API 23 this returns true, so callers take the rationale path there; from API
			// 23 on it defers to the framework.
			var value = true;
			if ((int)Build.VERSION.SdkInt < 23) {
				value = true;
			} else {
				value = base.ShouldShowRequestPermissionRationale(permission);
			}
			return value;
		}

        #endregion Activity management

        #region Scanner management

        /// <summary>
        /// Mirrors the Ready flag of the scanner singleton; no other scanner integration is
        /// consulted here.
        /// </summary>
        public bool HasScanner => Panmobile.Scanndy.Instance.Ready;

        #endregion

        // Perform any activity-specific cleanup
        public virtual void Cleanup()
		{
		}

		// On each activity's create we do some common setup:
		protected override void OnCreate(Bundle savedInstanceState)
		{
            // Only the first activity claims CurrentActivity here; later activities take it over
            // in OnStart.
            if (CurrentActivity == null) {
                CurrentActivity = this;
            }

            // Device initialization runs before base.OnCreate, and so before any layout is built.
            DrabelioApplication.Instance.InitDevice(this);

			// Allocate slot of memory if required
			if (MBRequired > 0) {
				// Allocates MBRequired megabytes' worth of chars, writes one element, then forces
				// a collection; for example MBRequired = 8 gives 8 * 1024 * 1024 = 8,388,608
				// elements. An allocation failure is only logged and creation continues.
				try {
					var ignore = new char[MBRequired * 1024 * 1024];
					ignore[0] = 'x';
					System.GC.Collect();
				} catch (Exception e) {
					global::System.Console.WriteLine("Error preallocating memory: " + e.Message);
				}
			}

			// Make sure we have a monitor and a task manager
			if (_Progress == null) {
				// The monitor and task manager are static and created once by whichever activity
				// is created first; every later activity reuses them, and the manager is built
				// around that same monitor.
				_Progress = new ProgressMonitor();
			}
			if (_Manager == null) {
				_Manager = new Common.TaskManager(_Progress);
			}

			// Let the layout get built before anything else
			base.OnCreate(savedInstanceState);

			// see if we have NFC hardware
			Nfc = NfcAdapter.GetDefaultAdapter(this);
			// Without NFC hardware NfcPending stays null, and OnResume and OnPause skip foreground
			// dispatch.
			if (Nfc != null) {
				PendingIntent pending = null;
				if ((int)Android.OS.Build.VERSION.SdkInt >= 31) // pending intent mutability must be explicit from API-31
				{
					// A mutable intent lets the system add the tag extras when it fires the
					// intent.
					pending = PendingIntent.GetActivity(this, 0, new Intent(this, GetType()).AddFlags(ActivityFlags.SingleTop), PendingIntentFlags.Mutable);
				} else {
					// Flags value 0 keeps the default pending intent behaviour on older API
					// levels.
					pending = PendingIntent.GetActivity(this, 0, new Intent(this, GetType()).AddFlags(ActivityFlags.SingleTop), 0);
				}
				NfcPending = pending;
			}
		}

		// pick up on state changes to the activity
		protected override void OnResume()
		{
			base.OnResume();
			// After base.OnResume each scanner integration is initialized again, because OnPause
			// released some of them.
			DrabelioApplication.Instance.InitSocketMobile();
			DrabelioApplication.Instance.InitEMDK();
			DrabelioApplication.Instance.ResetEMDK(true);
			DrabelioApplication.Instance.InitCynenia(false);
			DrabelioApplication.Instance.GalteTecInit();
			// The return value is discarded; whether this scanner is enabled follows the stored
			// preference.
			_ = Lanlavo.Honeywell.HoneywellScannerManager.Instance.Enable(Common.Preferences.Bool("Honeywell", "Enable"));

            // Foreground dispatch sends discovered tags to this activity while it is in front; a
            // failure is only logged so the resume carries on.
            try {
				if (Nfc != null) {
					Nfc.EnableForegroundDispatch(this, NfcPending, null, null);
				}
			} catch (Exception e) {
				System.Console.Write(e);
			}

			// report memory usage
			System.GC.Collect();
			// The forced collection before the reading makes the logged figure, in kilobytes,
			// reflect what is still reachable.
			System.Console.WriteLine("Memory = " + System.GC.GetTotalMemory(false) / 1024 + "K");

			// Pick up push notifications
			if (HandlePushInActivity && !CheckForPushMessage()) {
				// Was that started from a push notification?
				CheckTransition();
			}

			// Was this started from an intent? jump to the target location
			CheckForUrl();
		}

		// Release scanners and NFC while paused
		protected override void OnPause()
		{
			// Scanner hardware is released before base.OnPause, the reverse of the order used in
			// OnResume.
			DrabelioApplication.Instance.ResetEMDK(false);
			DrabelioApplication.Instance.GalteTecClose();

			base.OnPause();
			// Dispatch is turned off on every pause and turned back on only by the matching
			// OnResume; a failure is only logged.
			try {
				if (Nfc != null) {
					Nfc.DisableForegroundDispatch(this);
				}
			} catch (Exception e) {
				System.Console.WriteLine(e);
			}
		}

		// if a URL came in, play it
		public virtual void OpenUrl()
		{
			// Host and Query are copied before Clear, so the handler still has them after the
			// pending URL has been consumed.
			var host = UrlDispatchActivity.Host;
			var query = UrlDispatchActivity.Query;
			UrlDispatchActivity.Clear();
			// Only the 'demo' host is recognized, compared case-insensitively, and it is run on
			// CurrentActivity, which need not be this instance.
			if (host.Equals("demo", StringComparison.OrdinalIgnoreCase)) {
				CurrentActivity.UrlDemo(query);
				return;
			}
			MessageBox.Show("Unknown url command '" + host + "'");
		}


		// after resume, see if there is a URL to be launched
		public virtual void CheckForUrl()
		{
			// URLs wait while an application transition is pending; Post defers OpenUrl until the
			// view's message queue runs, after the resume has finished.
			if (DrabelioApplication.HasTransition == false) {
				if (UrlDispatchActivity.HasUrl) {
					Top.Post(OpenUrl);
				}
			}
		}
		public virtual void UrlDemo(Common.StringMap query)
		{
			// Each query entry names a preference: a key containing a slash is split at the first
			// slash into section and key, so 'Nfc/Beep' sets Beep in section Nfc and 'a/b/c' sets
			// key 'b/c' in section a, while a key without a slash goes to section Network.
			MessageBox.Ask(
				"Change preferences?",
				"Load new preference settings from the clicked URL?",
				new[] { "No", "Yes" },
				(r) => {
					// Button index 1 is 'Yes'; 'No' (index 0) leaves the preferences unchanged and
					// UrlDemoDone is not called.
					if (r == 1) {
						foreach (var kvp in query) {
							var s = "Network";
							var k = kvp.Key;
							var v = kvp.Value;
							var i = k.IndexOf('/');
							if (i != -1) {
								s = k.Substring(0, i);
								k = k.Substring(i + 1);
							}
							Common.Preferences.Set(s, k, v);
						}
						// After the entries are applied, the SystemInternal Locked flag is set and
						// everything is saved before UrlDemoDone runs, so an override sees the
						// saved state.
						Common.Preferences.Set("SystemInternal", "Locked", true);
						Common.Preferences.Instance.Save(false);
						UrlDemoDone(query);
					}
				});
		}
		/// <summary>
		/// Hook for subclasses; it runs only after the user accepted and the preferences were
		/// saved.
		/// </summary>
		public virtual void UrlDemoDone(Common.StringMap query)
		{

		}

		// React to new intents launching this activity
		protected override void OnNewIntent(Intent intent)
		{
			// A new intent means a launched activity has arrived, so StartActivityWithBlocking is
			// allowed again.
			IsStartingActivity = false;
			// Push intents are consumed here. Only the three NFC discovery actions go on to
			// OnNfcIntent, and every other action is ignored.
			if (CheckForPushIntent(intent)) {
                return;
			}
			if ((intent.Action == NfcAdapter.ActionNdefDiscovered) ||
				(intent.Action == NfcAdapter.ActionTagDiscovered)  ||
				(intent.Action == NfcAdapter.ActionTechDiscovered)) {
				OnNfcIntent(intent);
			}
		}

		// React to any NFC intent. Check to see if this is part of a
		// pending NFC write, if so handle that. Otherwise read the
		// NFC / NDEF tag and report it back to our app. We expect the data
		// on the tag to be a simple text string or will report an exception.
		// We do not support binary data, other MIME types or simply URLs
		// without our LanlaVo format.
		private void OnNfcIntent(Intent intent)
		{
			// The tag's tech list is walked in the order the tag reports it, and the first match
			// wins. NDEF is used only for reading: while a write is armed NfcWriteText is
			// non-null, so NDEF is passed over and the loop can reach NfcV or NfcA, which write
			// when text is pending and read otherwise.
			try {
				var tag = (Tag)intent.GetParcelableExtra(NfcAdapter.ExtraTag);
				if (tag != null) {
					// Names are compared lowercased against the binding types' full names, so a
					// reported 'android.nfc.tech.NfcA' matches typeof(NfcA).FullName once both
					// become 'android.nfc.tech.nfca'.
					var supported_types = tag.GetTechList().Select(s => s.ToLower()).ToArray();
					foreach (var supported_type in supported_types) {
						if (supported_type.Equals(typeof(Ndef).FullName.ToLower()) && NfcWriteText == null) {
							NfcReadNdef(Ndef.Get(tag));
							return;
						} else if (supported_type.Equals(typeof(NfcV).FullName.ToLower())) {
							var ndef = NfcWriteText;
							if (string.IsNullOrEmpty(ndef)) {
								NfcReadNfcV(NfcV.Get(tag));
							} else {
								NfcWriteNfcV(NfcV.Get(tag), ndef);
							}
							return;
						} else if (supported_type.Equals(typeof(NfcA).FullName.ToLower())) {
							var ndef = NfcWriteText;
							if (string.IsNullOrEmpty(ndef)) {
								NfcReadNfcA(NfcA.Get(tag));
							} else {
								NfcWriteNfcA(NfcA.Get(tag), ndef);
							}
							return;
						}
					}
					// Reached only when no supported tech matched; the message lists every tech
					// the tag reported. An armed write on a tag that offers only NDEF also ends
					// here, and its waiting task then runs into its timeout.
					throw new Exception(Resource.ErrUnsupportedNfcTagType + string.Join(", ", supported_types));
				}
			} catch (Exception e) {
				// Connection and transceive failures from the read helpers land here as well and
				// are shown to the user.
				MessageBox.Show(Resource.ErrExceptionParsingNFCTag, e);
			}
		}

		// Reads the text stored in an NfcV tag's memory.
		private void NfcReadNfcV(NfcV tag)
		{
			// Connect only when needed, since the tag may already be connected.
			if (!tag.IsConnected) {
				tag.Connect();
			}

			// first figure out where the data starts, usually it is block 3 or 4, but needs checking
			var server_start_off_slots = 0;
			// The reply is scanned from index 1 for the first zero byte, and its position gives
			// the data start in bytes at four per block; for example a first zero at index 3 gives
			// (3 - 1) * 4 = 8. If the reply has no zero the start stays 0.
			var info_command = new byte[] { 0x00, 0x2C, 0x00, 0xFF };
			var info_response = tag.Transceive(info_command);
			for (var i = 1; i < info_response.Length; i++) {
				if (info_response[i] == 0) {
					server_start_off_slots = (i - 1) * 4;
					break;
				}
			}

			// Some tags refuse to respond to an unknown command, so allow it to be skipped
			string info = null;
			// Unless SkipID is set, reply bytes 9 down to 2 are appended in that reverse order as
			// two hex digits each, giving a 16-character prefix. A reply shorter than 10 bytes
			// leaves the prefix empty, which still adds a leading hyphen below.
			if (!Common.Preferences.Bool("Nfc", "SkipID", false)) {
				var info_id_command = new byte[] { 0x00, 0x2B };
				var info_id_response = tag.Transceive(info_id_command);

				info = "";
				if (info_id_response.Length >= 10) {
					for (var i = 9; i > 1; i--) {
						info += info_id_response[i].ToString("X2");
					}
				}
			}

			// All data is read in one exchange, and the tag is closed right after, before any
			// parsing.
			var all_command = new byte[] { 0x00, 0x23, 0x00, 0xFF };
			var all_response = tag.Transceive(all_command);

			if (tag.IsConnected) {
				tag.Close();
			}

			// skip to the end of the message, seen lots of random data here
			var length = 0;
			// Index 0 of the reply is skipped throughout. length counts the bytes from index start
			// + 1 up to the first zero or the end of the reply.
			for (; server_start_off_slots + length + 1 < all_response.Length; length++) {
				if (all_response[server_start_off_slots + length + 1] == 0) {
					break;
				}
			}

			// translate NULL to space
			for (var i = 1; i < server_start_off_slots + length + 1; i++) {
				if (all_response[i] == 0) {
					all_response[i] = 32;
				}
			}

			// With SkipReadOnly only the text after the data start is decoded, otherwise
			// everything from index 1 is. For example with start 8 and length 5 these are indices
			// 9 to 13 or 1 to 13.
			var skip_readonly = Common.Preferences.Bool("Nfc", "SkipReadOnly", false);
			var language = Common.Preferences.Str("Nfc", "Language", "utf-8");
            var encoding = Encoding.UTF8;
			// An unknown encoding name leaves UTF-8 in place, and the error is only logged.
			try {
				if (!language.Equals("utf-8")) {
					encoding = Encoding.GetEncoding(language);
				}
			} catch (Exception e) {
				System.Console.WriteLine(ExceptionExtensions.GetMessage(e));
			}
			string resp = null;
			if(skip_readonly) {
				resp = encoding.GetString(all_response, server_start_off_slots + 1, length);
			} else {
				resp = encoding.GetString(all_response, 1, server_start_off_slots + length);
			}
			resp = resp.Trim();
			// The ID prefix and the text are joined with a hyphen, as 'prefix-text'.
			if (info != null) {
				resp = info + "-" + resp;
			}
			// A tag holding only whitespace counts as empty after Trim. A non-empty result is
			// delivered as a barcode scan inside MessageBox.Catch, so a failing handler is
			// reported and does not escape the intent.
			if (!string.IsNullOrEmpty(resp)) {
				if (Common.Preferences.Bool("Nfc", "Beep", false)) {
					MessageBox.PlayTone("nicebeep");
				}
				MessageBox.Catch(()=> BarcodeScan(resp, true));
			} else {
				MessageBox.Show(Resource.ErrEmptyNFCTag);
			}
		}

		// Writes a string out to an NfcV tag's memory, starting at the given
		// byte offset or, if negative, after the first empty info block.
		private void NfcWriteNfcV(NfcV tag, string text)
		{
			// set these before the handle is set;
			var flags = NfcWriteFlags;
			// Local copies keep this write's values even if another NfcWriteTask overwrites the
			// fields once the start event has released the waiting task.
			var offset = NfcWriteOffset;

			// Setting the start event tells the waiting NfcWriteTask that a tag was found; that
			// task then waits on NfcWriteFinishedEvent.
			NfcWriteStartEvent.Set();

            var encoding = Encoding.UTF8;
            try {
				var language = Common.Preferences.Str("Nfc", "Language", "utf-8");
				if (!language.Equals("utf-8")) {
					encoding = Encoding.GetEncoding(language);
				}
			} catch (Exception e) {
				System.Console.WriteLine(ExceptionExtensions.GetMessage(e));
			}

			try {
				// The encoded text gets a zero terminator and is padded with zeros to a multiple
				// of four bytes, one block per four bytes; for example 5 bytes become 5 + 1 + 2 =
				// 8, which is two blocks.
				var data_blocks = new List<byte>(encoding.GetBytes(text));
				data_blocks.Add(0x00);
				while ((data_blocks.Count % 4) != 0) {
					data_blocks.Add(0x00);
				}

				if (!tag.IsConnected) {
					tag.Connect();
				}

                // calculate offset if specified
                if (offset < 0) {
					// A negative offset is resolved from the tag with the same zero-byte scan
					// NfcReadNfcV uses.
					var info_command = new byte[] { 0x00, 0x2C, 0x00, 0xFF };
					var info_response = tag.Transceive(info_command);
					for (var j = 1; j < info_response.Length; j++) {
						if (info_response[j] == 0) {
							offset = (j - 1) * 4;
							break;
						}
					}
				}

                // Blocks go out one per exchange starting at block offset / 4, so offset 8 puts
                // the first four bytes in block 2 and the next four in block 3. The flags value
                // from NfcWrite leads each command, and a non-zero first reply byte aborts with
                // the failing block number.
                var i = 0;
                int data_offset = offset / 4;
                while (data_blocks.Count >= (i + 4)) {
                    var write_block_command = new List<byte> { (byte)flags, 0x21, (byte)data_offset, data_blocks[i], data_blocks[i+1], data_blocks[i+2], data_blocks[i+3] }.ToArray();
					var write_response = tag.Transceive(write_block_command);
                    if (write_response[0] != 0) {
                        throw new Exception("Error writing block " + data_offset);
                    }
                    i += 4;
                    data_offset++;
                }

                if (tag.IsConnected) {
					tag.Close();
				}

				// Finished is signalled only after every block was written and the tag was closed.
				NfcWriteFinishedEvent.Set();
			} catch (Exception e) {
				// The error is recorded before both events are set, so the waiting task wakes at
				// whichever wait it is in and finds NfcWriteError.
				NfcWriteError = ExceptionExtensions.GetMessage(e);
				NfcWriteStartEvent.Set();
				NfcWriteFinishedEvent.Set();
			}
		}

		// Reads the text stored in an NfcA tag's memory.
		private void NfcReadNfcA(NfcA tag)
		{
			if (!tag.IsConnected) {
				tag.Connect();
			}

			// first figure out where the data starts, usually it is block 3 or 4, but needs checking
			var info_command_00 = new byte[] { 0x60 }; // read version info
			var info_response_00 = tag.Transceive(info_command_00);

            // 1 << b / 2 parses as 1 << (b / 2) because division binds tighter, so b = 0x0F gives
            // 1 << 7 = 128. When bytes 1 to 5 match the listed pattern, byte 6 instead selects one
            // of three fixed sizes, and any other value of byte 6 keeps the shifted result.
            var cc_size = 1 << info_response_00[6] / 2;
            if (info_response_00[1] == 0x04 && info_response_00[2] == 0x04 && info_response_00[3] == 0x02 && info_response_00[4] == 0x01 && info_response_00[5] == 0x00) {
                if (info_response_00[6] == 0x0F) {
                    cc_size = 144;
                } else if (info_response_00[6] == 0x11) {
                    cc_size = 504;
                } else if (info_response_00[6] == 0x13) {
                    cc_size = 888;
                }
            }

            // Last page to read: 3 plus a quarter of cc_size, so 144 gives 3 + 36 = 39. The cast
            // to byte keeps only the low eight bits of the sum.
            byte read_start_block = (byte)(3 + (cc_size / 4));

            string info = null;
			var info_start_command = new byte[] { 0x30, 0x00 };
			// Reply bytes 0 to 2 and 4 to 7 form a 14-hex-digit prefix, skipping byte 3; a reply
			// shorter than 8 bytes leaves the prefix empty.
			var info_start_response = tag.Transceive(info_start_command);

			info = "";
			if (info_start_response.Length >= 8) {
				for (var i = 0; i < 3; i++) {
					info += info_start_response[i].ToString("X2");
				}
				for (var i = 4; i < 8; i++) {
					info += info_start_response[i].ToString("X2");
				}
			}

			var all_command = new byte[] { 0x3a, 0x04, read_start_block }; // 0x3a = fast read, 0x04 = start page
			// Index 0 of this reply holds the first byte of page 4, so the offsets below count
			// from page 4.
			var all_response = tag.Transceive(all_command);

			if (tag.IsConnected) {
				tag.Close();
			}

			// calculate offset in bytes to start of string
            var block_start = (uint)(info_start_response[11] << 5 | info_start_response[10] >> 3);
            var block_offset = 0;
            while (block_start > 0) {
                block_offset += 4;
                block_start >>= 1;
            }

			// skip to the end of the message, seen lots of random data here
			var length = 0;
			// Indices start at 0 here, not at 1 as in NfcReadNfcV; length counts the bytes up to
			// the first zero or the end of the reply.
			for (; block_offset + length < all_response.Length; length++) {
				if (all_response[block_offset + length] == 0) {
					break;
				}
			}

			// translate NULL to space
			for (var i = 0; i < block_offset + length; i++) {
				if (all_response[i] == 0) {
					all_response[i] = 32;
				}
			}

			// SkipID only suppresses the prefix here; the bytes for it are still read from the
			// tag.
			var skip_info = Common.Preferences.Bool("Nfc", "SkipID", false);
			var skip_readonly = Common.Preferences.Bool("Nfc", "SkipReadOnly", false);
			var language = Common.Preferences.Str("Nfc", "Language", "utf-8");
            var encoding = Encoding.UTF8;
            try {
				if (!language.Equals("utf-8")) {
					encoding = Encoding.GetEncoding(language);
				}
			} catch (Exception e) {
				System.Console.WriteLine(ExceptionExtensions.GetMessage(e));
			}
			string resp = null;
			// Same choice as in NfcReadNfcV: only the text after block_offset, or everything from
			// index 0.
			if(skip_readonly) {
				resp = encoding.GetString(all_response, block_offset, length);
			} else {
				resp = encoding.GetString(all_response, 0, block_offset + length);
			}
			resp = resp.Trim();
			if (info != null && !skip_info) {
				resp = info + "-" + resp;
			}
			if (!string.IsNullOrEmpty(resp)) {
				if (Common.Preferences.Bool("Nfc", "Beep", false)) {
					MessageBox.PlayTone("nicebeep");
				}
				MessageBox.Catch(()=> BarcodeScan(resp, true));
			} else {
				MessageBox.Show(Resource.ErrEmptyNFCTag);
			}
		}
		/// <summary>
		/// Same handshake as NfcWriteNfcV: set start, write the pages, set finished, or record the
		/// error and set both events.
		/// </summary>
		private void NfcWriteNfcA(NfcA tag, string text)
		{
			// set these before the handle is set;
			var offset = NfcWriteOffset;

			NfcWriteStartEvent.Set();

            var encoding = Encoding.UTF8;
            try {
				var language = Common.Preferences.Str("Nfc", "Language", "utf-8");
				if (!language.Equals("utf-8")) {
					encoding = Encoding.GetEncoding(language);
				}
			} catch (Exception e) {
				System.Console.WriteLine(ExceptionExtensions.GetMessage(e));
			}

			try {
				var data_blocks = new List<byte>(encoding.GetBytes(text));
				data_blocks.Add(0x00);
				while ((data_blocks.Count % 4) != 0) {
					data_blocks.Add(0x00);
				}

				if (!tag.IsConnected) {
					tag.Connect();
				}

				// first figure out where the data starts, usually it is block 3 or 4, but needs checking
				var info_command_00 = new byte[] { 0x60 }; // read version info
				var info_response_00 = tag.Transceive(info_command_00);

				// Capacity is worked out exactly as in NfcReadNfcA and sets the last page writing
				// may reach.
				var cc_size = 1 << info_response_00[6] / 2;
				if (info_response_00[1] == 0x04 && info_response_00[2] == 0x04 && info_response_00[3] == 0x02 && info_response_00[4] == 0x01 && info_response_00[5] == 0x00) {
					if (info_response_00[6] == 0x0F) {
						cc_size = 144;
					} else if (info_response_00[6] == 0x11) {
						cc_size = 504;
					} else if (info_response_00[6] == 0x13) {
						cc_size = 888;
					}
				}

				byte read_start_block = (byte)(3 + (cc_size / 4));

				var info_start_command = new byte[] { 0x30, 0x00 };
				var info_start_response = tag.Transceive(info_start_command);

                // calculate offset if specified
                if (offset < 0) {
					// A negative offset is derived from reply bytes 10 and 11 in the same way as
					// block_offset in NfcReadNfcA.
					var block_start = (uint)(info_start_response[11] << 5 | info_start_response[10] >> 3);
					offset = 0;
					while (block_start > 0) {
						offset += 4;
						block_start >>= 1;
					}
				}

				var i = 0;
                // Pages are written from 4 + offset / 4 up to and including read_start_block, four
                // bytes each, and writing stops at that page even if data remains; offset 8 with
                // page_max 39 allows pages 6 to 39. Any first reply byte other than 0x0a aborts
                // the write.
                var page_max = read_start_block;
				for (var page = 4 + (offset / 4); (data_blocks.Count >= (i+4)) && (page <= page_max); i += 4, page++) {
					var write_page_command = new List<byte> { 0xa2, (byte)page, data_blocks[i], data_blocks[i+1], data_blocks[i+2], data_blocks[i+3] }.ToArray();
					var write_response = tag.Transceive(write_page_command);
					if (write_response[0] != 0x0a) {
						throw new Exception("Error writing block " + page);
					}
				}

				if (tag.IsConnected) {
					tag.Close();
				}

				NfcWriteFinishedEvent.Set();
			} catch (Exception e) {
				NfcWriteError = ExceptionExtensions.GetMessage(e);
				NfcWriteStartEvent.Set();
				NfcWriteFinishedEvent.Set();
			}
		}

		// Reads the text records of an NDEF tag
		private void NfcReadNdef(Ndef tag)
		{
			// The cached message is the one read when the tag was discovered, so no connection is
			// opened here.
			var messages = tag.CachedNdefMessage.GetRecords();
			// The text record type is compared as a UTF-8 string built from NdefRecord.RtdText.
			var text_record = System.Text.Encoding.UTF8.GetString(new List<byte>(NdefRecord.RtdText).ToArray());
			foreach (var msg in messages) {
				var payload = msg.GetPayload();
				var type_info = System.Text.Encoding.UTF8.GetString(msg.GetTypeInfo());
				if (msg.Tnf == NdefRecord.TnfWellKnown && type_info == text_record) {
					// 0th payload is length of language string in bytes
					string data = null;
					var language_length = payload[0];
					// A non-zero second byte means UTF-8 text after the language code; otherwise
					// the text is decoded as UTF-16 little-endian with the language length
					// doubled. For example a language length of 2 skips 1 + 2 = 3 bytes for UTF-8,
					// or 2 + 4 = 6 bytes for UTF-16.
					if (payload.Length > 1 && payload[1] != 0) {
						data = System.Text.Encoding.UTF8.GetString(payload, 1 + language_length, payload.Length - 1 - language_length);
					} else {
						data = System.Text.Encoding.Unicode.GetString(payload, 2 + language_length * 2, payload.Length - 2 - language_length * 2);
					}

					// The text is split on '&'. When the first part is one of the two accepted
					// prefix words, compared case-insensitively, the remaining parts become
					// key=value pairs with URL-unescaped values, so '&#=A%20B' after the prefix
					// gives key '#' with value 'A B'. Parts without '=' are dropped.
					var args = new List<string>(data.Split(new[] { '&' }));
					if (args.Count > 0) {
						if (args[0].Equals("lanlavo", StringComparison.OrdinalIgnoreCase) || args[0].Equals("split ware", StringComparison.OrdinalIgnoreCase)) {
							args.RemoveAt(0);
							var valuemap = new Common.StringMap();
							foreach (var arg in args) {
								var eq = arg.IndexOf('=');
								if (eq >= 0 && eq < arg.Length) {
									var k = arg.Substring(0, eq);
									var v = Uri.UnescapeDataString(arg.Substring(eq + 1));
									valuemap.Add(k, v);
								}
							}
							MessageBox.Catch(()=> OnNfcText(valuemap));
							// continue skips the barcode fallback, so each record is handled only
							// one way.
							continue;
						}
					}
					if (!string.IsNullOrEmpty(data)) {
						MessageBox.Catch(()=> BarcodeScan(data, true));
					} else {
						MessageBox.Show(Resource.ErrEmptyNFCTextRecord);
					}
				} else {
					// Records that are not text are reported individually, and the loop goes on to
					// the next record.
					var text = msg.ToString();
					MessageBox.Show(Resource.ErrUnknownNFCRecord, text);
				}
			}
		}

		// An NFC information record with LanlaVo fields
		public virtual void OnNfcText(Common.StringMap valuemap)
		{
			// The current fragment gets the whole map. Without one, only the NfcBarcode value is
			// scanned as a barcode, and an empty value is ignored.
			if (DrabelioFragment.CurrentFragment != null) {
				DrabelioFragment.CurrentFragment.OnNfcText(valuemap);
			} else {
				var info = valuemap[NfcBarcode];
				if (!string.IsNullOrEmpty(info)) {
					BarcodeScan(info, true);
				}
			}
		}

		// below section is an attempt at writing to the tag under a task
		private string NfcWriteText;
		/// <summary>
		/// -1 means the write start is worked out from the tag itself.
		/// </summary>
		private int NfcWriteOffset = -1;
		private int NfcWriteFlags;
		/// <summary>
		/// Start is set once a tag arrives and writing begins or fails, and Finished once writing
		/// completes or fails. Both are reset at the start of each NfcWriteTask and again in
		/// NfcWriteFinished.
		/// </summary>
		private ManualResetEvent NfcWriteStartEvent = new ManualResetEvent(false);
		private ManualResetEvent NfcWriteFinishedEvent = new ManualResetEvent(false);
		private string NfcWriteError;

		/// <summary>
		/// Runs the write as a task-manager procedure. timeout is in seconds and applies separately
		/// to waiting for a tag and to the write, so timeout 10 can wait up to 20 seconds in total;
		/// offset -1 lets the tag decide the start, and flags lead each NfcV write command.
		/// </summary>
		public void NfcWrite(string msg, int timeout, int offset, int flags)
		{
			System.Console.WriteLine("Start NFC write: " + msg);
			MessageBox.Catch(() => {
				Manager.StartProc(
					(task) => NfcWriteTask(task, msg, timeout, offset, flags),
					NfcWriteFinished,
					true);
			});
		}

		// perform the write operation under a task manager
		private void NfcWriteTask(Common.TaskInstance task, string msg, int timeout, int offset, int flags)
		{
			try {
				// Events and the error are reset before NfcWriteText is set, because a non-null
				// NfcWriteText is what makes the next tag intent write instead of read.
				NfcWriteStartEvent.Reset();
				NfcWriteFinishedEvent.Reset();
				NfcWriteError = null;
				NfcWriteOffset = offset;
				NfcWriteFlags = flags;
				NfcWriteText = msg;

				task.Init(Resource.MsgWriteNFCTag, 2);
				task.Step(Resource.MsgMoveDeviceToTag);
				// Waits for a tag to appear; the start event is also set on failure, which the
				// error check right after catches.
				if (!NfcWriteStartEvent.WaitOne(timeout * 1000)) { // Convert to milliseconds
					throw new Exception(Resource.ErrTimeoutWaitingForTag);
				}
				if (!string.IsNullOrEmpty(NfcWriteError)) {
					throw new Exception(NfcWriteError);
				}

				// Cancellation is checked only between the two waits.
				task.CheckForCancel();
				task.Step(Resource.MsgWritingTag);
				if (!NfcWriteFinishedEvent.WaitOne(timeout * 1000)) { // Convert to milliseconds
					throw new Exception(Resource.ErrTimeoutWritingTag);
				}
				if (!string.IsNullOrEmpty(NfcWriteError)) {
					throw new Exception(NfcWriteError);
				}
			} catch (Exception e) {
				// Every failure, timeouts included, is wrapped in one outer exception whose inner
				// exception carries the cause.
				throw new Exception(Resource.ErrorWritingNFCTag, e);
			}
		}

		private void NfcWriteFinished(Common.TaskInstance task)
		{
			// Clearing NfcWriteText disarms the write, so later tag intents go back to reading.
			NfcWriteText = null;
			NfcWriteError = null;
			NfcWriteStartEvent.Reset();
			NfcWriteFinishedEvent.Reset();
		}

		// Track state of current activity
		protected override void OnStart()
		{
			base.OnStart();
			// A finishing or aborting activity does not take over CurrentActivity, so its queued
			// calls are left waiting.
			if (!this.IsFinishing && !IsAborting) {
				CurrentActivity = this;
				IsForeground = true;

                // Postponed calls from off UI thread get dispatched now that we're ready
                if (PendingCalls.Count > 0) {
					// Queued result callbacks run in arrival order, and each failure is shown
					// separately so one does not stop the rest; the list is cleared afterwards.
					foreach (var a in PendingCalls) {
						try {
							a.Invoke();
						} catch (Exception e) {
							MessageBox.Show(e);
						}
					}
					PendingCalls.Clear();
				}
			}

			// an activity has started, so new activity starts are allowed again
			IsStartingActivity = false;

			// Setup home button options
			if (this.ActionBar != null) {
				// Only the app's top activity hides the Up arrow.
				this.ActionBar.SetDisplayHomeAsUpEnabled(TopActivity == false);
				if (TitleImage != null) {
					ActionBar.SetLogo(TitleImage);
				}
			}
		}

		// Track activity state
		protected override void OnStop()
		{
			base.OnStop();
			// Only the current activity clears IsForeground, so an older activity stopping after a
			// newer one has started does not mark the app as in the background.
			if (CurrentActivity == this) {
				IsForeground = false;
			}
			MessageBox.PlayReset();
		}
		protected override void OnDestroy()
		{
			// Security and location monitoring are stopped in both Finish and OnDestroy, so these
			// hooks can run twice for one activity and overrides have to tolerate that.
			StopSecurity();
			StopMonitoringLocationAvailibility();
			// CurrentActivity is cleared only if it still points at this instance.
			if (CurrentActivity == this) {
				CurrentActivity = null;
			}
			// Subclass cleanup runs before base.OnDestroy.
			Cleanup();
			base.OnDestroy();
		}
		public override void Finish()
		{
			StopSecurity();
			StopMonitoringLocationAvailibility();
			base.Finish();
		}

		// support Fragments
		public override void OnBackPressed()
		{
			System.Console.WriteLine(ToString() + ": OnBackPressed");
			// With a fragment current, Back is handled entirely by it; otherwise the framework
			// handles Back and Finish is called as well.
			if (DrabelioFragment.CurrentFragment != null) {
				// current fragment's NavigationController knows what to do
				DrabelioFragment.CurrentFragment.OnBackPressed();
			} else {
				base.OnBackPressed();
				Finish();
			}
		}

		// refresh user-interface models
		public virtual void Refresh()
		{
			// Only the current fragment is refreshed; with none, nothing happens.
			if (DrabelioFragment.CurrentFragment != null) {
				DrabelioFragment.CurrentFragment.Refresh(false);
			}
		}

		// set window title
		public virtual void SetTitle(string title)
		{
			// Replaces the two characters backslash and 'n' in the title, not a real newline, so
			// 'Orders\nOpen' written that way becomes 'Orders - Open'.
			title = title.Replace("\\n", " - ");
			base.Title = title;
		}

		// allow only one active launch action for an activity instance at a time. MTK P60 performance woes.
		public void StartActivityWithBlocking(Intent intent)
		{
			// IsStartingActivity is static, so the block covers all activities; it is cleared by
			// OnStart or OnNewIntent of whichever activity appears next.
			if (IsStartingActivity == false) {
				IsStartingActivity = true;
				StartActivity(intent);
			} else {
				System.Console.WriteLine("***Blocked activity start since something already starting");
			}
		}

		// activity results are handled by a delegate keyed from the request code.
		public delegate void ActivityResultDelegate(int request, Result result, Intent intent);

		/// <summary>
		/// Auto-assigned request codes run 2, 3, up to 1000, then wrap to 1 and continue.
		/// </summary>
		private int PendingRequestCode = 1;

		public void StartActivityForResult(Intent intent, int requestCode, ActivityResultDelegate action)
		{
			// Register action to execute on result
			if (action != null) {
				// Registering under a code already in use replaces the earlier delegate; a null
				// action registers nothing, and the result is then ignored.
				PendingResults[requestCode] = action;
			}
			// Open activity (don't block here)
			base.StartActivityForResult(intent, requestCode);
		}

		public void StartActivityForResult(Intent intent, ActivityResultDelegate action)
		{
			// Advance request count (restart 1, in case its a runaway scanner app)
			PendingRequestCode += 1;
			// After 1000 the next increment gives 1001, which is reset to 1.
			if (PendingRequestCode > 1000) {
				PendingRequestCode = 1;
			}
			StartActivityForResult(intent, PendingRequestCode, action);
		}

		// Calls are pending allows a barcode scan or other async calls to happen from the background.
		private List<Action> PendingCalls = new List<Action>();

		// Map of request code to action
		private Dictionary<int, ActivityResultDelegate> PendingResults = new Dictionary<int, ActivityResultDelegate>();

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Each result is delivered once and its registration is then removed. With no current
			// activity the delegate is queued in this instance's PendingCalls and runs in its next
			// OnStart.
			if (PendingResults.ContainsKey(requestCode)) {
				if (CurrentActivity != null) {
					try {
						var action = PendingResults[requestCode];
						if (action != null) {
							action(requestCode, resultCode, data);
						}
					} catch (Exception e) {
						MessageBox.Show(e);
					}
				} else {
					var action = PendingResults[requestCode];
					if (action != null) {
						PendingCalls.Add(() => { action(requestCode, resultCode, data); });
					}
				}
				PendingResults.Remove(requestCode);
			}
		}

		// tabs and back button click accounting
		public List<ViewGroup> FragmentContainers = new List<ViewGroup>();
		/// <summary>
		/// Fragments in load order; OnCreateOptionsMenu treats the last entry as the current one.
		/// </summary>
		public List<DrabelioFragment> FragmentStack = new List<DrabelioFragment>();

		// Load a fragment into a container and push it onto FragmentStack.
		public void StartFragment(DrabelioFragment frag, int container)
		{
			// While a pop is in progress (_TransitionFragment is set by StopFragment and cleared
			// by FragmentResumed) new loads are refused and the fragment is disposed.
			if (_TransitionFragment != null) {
				System.Console.WriteLine("*** Aborting fragment load " + frag.ToString() + ", loading " + _TransitionFragment.ToString());
				frag.Dispose();
				return;
			}
			System.Console.WriteLine("Load fragment " + frag.ToString());
			var t = SupportFragmentManager.BeginTransaction();
			t.Replace(FragmentContainers[container].Id, frag);	// "Replace" swaps out whatever the container held before
			// Only a replacement over existing content gets a back stack entry, so the first
			// fragment in a container has none and stopping it goes through to Finish.
			if (FragmentContainers[container].ChildCount > 0) {
				t.AddToBackStack(null);
			}
			t.Commit();
			FragmentStack.Add(frag);
		}

		public void StartFragment(DrabelioFragment frag)
		{
			// Container 0 is the first ViewGroup added to FragmentContainers.
			StartFragment(frag, 0);
		}

		// Finish stopping a fragment
		public void StopFragment(DrabelioFragment frag)
		{
			// Block loading other fragments until the popped-to fragment resumes
			_TransitionFragment = frag;
			FragmentStack.Remove(frag);
			// With no back stack entry left, stopping a fragment finishes the activity.
			if (SupportFragmentManager.BackStackEntryCount > 0) {
				SupportFragmentManager.PopBackStack(); // calls FragmentResumed
			} else {
				Finish();
			}
		}

		DrabelioFragment _TransitionFragment = null;
		/// <summary>
		/// Called when the popped-to fragment resumes; clearing the guard lets StartFragment load
		/// again.
		/// </summary>
		public void FragmentResumed(DrabelioFragment frag)
		{
			System.Console.WriteLine("Resumed fragment " + frag.ToString());
			_TransitionFragment = null;
		}

		/// <summary>
		/// Removes both edit items, then adds back the one that matches the tab page's last state,
		/// labelled from EditModeLabels; any other state leaves neither item. Each add or remove
		/// invalidates the options menu.
		/// </summary>
		public static void RestoreEditMode(DrabelioActivity activity, TabPage tabPage)
		{
			// Remove any edit mode operations we have
			activity.RemoveMenuItem(EditLeftMenuId);
			activity.RemoveMenuItem(EditRightMenuId);

			// Add back the edit mode we were using last
			switch (tabPage.LastKnownEditModeState) {
				case EditLeftMenuId: {
						var left_item = new MenuItem(tabPage.EditModeLabels().Item1, 0, (s, item) => tabPage.EditModeClickHandler(), EditLeftMenuId);
						activity.AddMenuItem(left_item);
						break;
					}
				case EditRightMenuId: {
						var right_item = new MenuItem(tabPage.EditModeLabels().Item2, 0, (s, item) => tabPage.EditModeClickHandler(), EditRightMenuId);
						activity.AddMenuItem(right_item);
						break;
					}
			}
		}

		// Set up common options and then call OnCreateOptionsMenu
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			// Edit items are restored only when the current activity is a Listview.Activity whose
			// last loaded fragment is a list or record window with a current tab. Items are then
			// added in Menu order with id = index + MenuIdOffset, which OnOptionsItemSelected
			// reverses.
			var ca = CurrentActivity;
			if (ca is Listview.Activity) {
				var current_fragment = ca.FragmentStack.LastOrDefault();
				if (current_fragment is Listview.Window) {
					var current_tabview = ((Listview.Window)current_fragment).Current;
					if (current_tabview != null) {
						RestoreEditMode(this, current_tabview);
					}
				}
				if (current_fragment is Recview.Window) {
					var current_tabview = ((Recview.Window)current_fragment).Current;
					if (current_tabview != null) {
						RestoreEditMode(this, current_tabview);
					}
				}
			}
			var c = this.Menu.Count;
			for (var i = 0; i < c; i++) {
				AddMenuItem(menu, Menu[i], i + MenuIdOffset);
			}
			return true;
		}

		// Add an ActivityMenuItem to a menu
		public void AddMenuItem(IMenu menu, MenuItem item, int id)
		{
			// An IconId of 0 means no icon; tablets also show the text next to the icon.
			var m = menu.Add(global::Android.Views.Menu.None, id, 0, item.Label);
			if (item.IconId != 0) {
				m.SetIcon(item.IconId);
			}
			if (DrabelioApplication.IsTablet) {
				m.SetShowAsAction(ShowAsAction.Always | ShowAsAction.WithText);
			} else {
				m.SetShowAsAction(ShowAsAction.Always);
			}
		}

		// Access internals of the menu
		protected List<MenuItem> Menu = new List<MenuItem>();
		public MenuItem GetMenuItem(int id) => Menu.Find(n => n.Id == id);
		public void AddMenuItem(MenuItem menuItem)
		{
			// A duplicate id is ignored; a successful add invalidates the menu so
			// OnCreateOptionsMenu rebuilds it.
			if (Menu.Find(n => n.Id == menuItem.Id) == null) {
				Menu.Add(menuItem);
				this.InvalidateOptionsMenu();
			}
		}
		public bool RemoveMenuItem(int id)
		{
			// Returns whether an item with that id was found and removed.
			MenuItem menu = Menu.Find(n => n.Id == id);
			if (menu != null) {
				Menu.Remove(menu);
				this.InvalidateOptionsMenu();
			}
			return menu != null;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// Ids from MenuIdOffset to MenuIdOffset + Menu.Count - 1 map back to Menu by position,
			// so offset 100 and id 102 invoke Menu[2]; MenuItem.Id is not consulted. The Up button
			// is treated as Back.
			if (item.ItemId >= MenuIdOffset && item.ItemId < Menu.Count + MenuIdOffset) {
				Menu[item.ItemId - MenuIdOffset].Invoke(this);
				return true;
			} else if(item.ItemId == Android.Resource.Id.Home) {
				OnBackPressed();
				return true;
			} else {
				return base.OnContextItemSelected(item);
			}
		}

		// Pass a barcode in
		public virtual void BarcodeScan(string barcode, bool drop_keyboard = true)
		{

		}
		public virtual void MultiScan(string[] barcodes)
		{
			// Only the first barcode is passed on; null or empty arrays are ignored.
			if (barcodes != null && barcodes.Length > 0) {
				BarcodeScan(barcodes[0], true);
			}
		}

		#region Scanner delegates

		/// <summary>
		/// Empty hooks that subclasses override to react to scanner state changes.
		/// </summary>
		public virtual void ScannerStateChanged()
		{
		}

		public virtual void SocketMobileStateChanged()
		{

		}

		public virtual void CyneniaStateChanged()
		{

	    }

		public virtual void EMDKStateChanged()
		{

		}

		public virtual void GalteTecStateChanged()
		{

		}

		public virtual void HoneywellStateChanged()
		{

        }

        #endregion

        // push intent
		private static bool push_initialized;

		/// <summary>
		/// Static, so a message captured by one activity's intent is shown by whichever activity
		/// resumes next; CheckForPushMessage clears it after showing it.
		/// </summary>
		protected static string last_push_msg;

		public const string PushIntentStartFlag = "PusStartFlag";
		public const string PushIntentExtra = "PushMsg";
		public const string PushIntentExtraScript = "PushMsgScript";
		public const string PushIntentExtraKey = "PushMsgKey";
		public const string PushIntentExtraSound = "PushMsgSound";

		/// <summary>
		/// Handles only intents whose action is 'PushIntent' and that carry a non-empty message.
		/// The message is stored for the next resume, an optional script and key set a pending
		/// application transition, and an optional sound is played with any failure only logged.
		/// Returns true only when a message was taken.
		/// </summary>
		public bool CheckForPushIntent(Intent intent)
		{
			var b = false;
			if (intent != null && intent.Action == "PushIntent") {
				var push_bundle = intent.Extras;
				if (push_bundle != null) {
					var pushMsg = push_bundle.GetString(PushIntentExtra);
					if (!string.IsNullOrEmpty(pushMsg)) {
						last_push_msg = pushMsg;
						var script = push_bundle.GetString(PushIntentExtraScript);
						var key = push_bundle.GetString(PushIntentExtraKey);
						if (!string.IsNullOrEmpty(script)) {
							DrabelioApplication.SetTransition(script, key, null, null);
						}
						var sound = push_bundle.GetString(PushIntentExtraSound);
						if (!string.IsNullOrEmpty(sound)) {
							try {
								MessageBox.PlayTone(sound);
							} catch (Exception e) {
								System.Console.WriteLine(Lanlavo.Locale.ResStringExtensions.Fmt("Tried to play sound, but couldn't. Error: {0}", ExceptionExtensions.GetMessage(e)));
							}
						}
						b = true;
					}
				}
			}
			return b;
		}

		public bool CheckForPushMessage()
		{
			// Without a pending transition the message is just shown and false is returned. With
			// one, the user chooses: Cancel (index 0) clears the transition, and OK runs it on the
			// current fragment or, without one, on this activity. The message is consumed either
			// way.
			var b = false;
			if (!string.IsNullOrEmpty(last_push_msg)) {
				if (DrabelioApplication.HasTransition == false) {
					MessageBox.Show(Resource.DlgNotification, last_push_msg);
				} else {
					b = true;
					MessageBox.Ask(Resource.DlgNotification,
						last_push_msg,
						new[] { Resource.ButtonCancel, Resource.DlgOK },
						(opt) => {
							if (opt == 0) {
								DrabelioApplication.ClearTransition();
							} else {
								if (DrabelioFragment.CurrentFragment != null) {
									DrabelioFragment.CurrentFragment.MakeTransition();
								} else {
									MakeTransition();
								}
							}
						});
				}
				last_push_msg = null;
			}
			return b;
		}

		// CheckTransition is called when the activity is ready to act on a
		// pending transition; MakeTransition performs it.
		public virtual void CheckTransition()
		{
			System.Console.WriteLine(WindowName + "-" + WindowSubname + ": CheckTransition");
			// The transition runs only if the application still has one pending.
			if (DrabelioApplication.HasTransition) {
				MakeTransition();
			}
		}
		public virtual void MakeTransition()
		{
			// The base version only discards the pending transition; overrides decide what a
			// transition does.
			DrabelioApplication.ClearTransition();
		}

		// Whether push messages are handled when the activity resumes
		protected bool HandlePushInActivity = true;

		// Window name (for Make Transition)
		public string WindowName { get; protected set; } = null;

		// Window sub name (for Make Transition)
		public string WindowSubname { get; protected set; } = null;

        // Listen for input event
        public virtual void InputEvent()
        {
        }

        // Perform time-based security change, the network parameter is the window tab network to monitor, may be null
        public virtual void StartSecurity(string network)
        {
        }
        public virtual void StopSecurity()
        {
        }

        // StartLocationMonitoring is overridden by MainActivity - this is a minimal implementation for the rest of the activities
        public virtual void StartMonitoringLocationAvailibility()
        {
        }
        public virtual void StopMonitoringLocationAvailibility()
        {
        }

        /// <summary>
        /// Whole second of the last input event's timestamp, so InputEvent is called at most once
        /// for each distinct second value.
        /// </summary>
        private int LastEventTime = 0;
		public override bool DispatchKeyEvent(KeyEvent e)
		{
			// The cast happens before the division, so an event time of 12,345 ms gives second 12.
			var event_second = (int)e.EventTime / 1000;
			if (event_second != LastEventTime) {
				LastEventTime = event_second;
				InputEvent();
			}

            return base.DispatchKeyEvent(e);
		}
		public override bool DispatchTouchEvent(MotionEvent ev)
		{
			// Touch and key events share LastEventTime, so a key press and a touch within the same
			// second trigger InputEvent only once between them.
			var event_second = (int)ev.EventTime / 1000;
			if (event_second != LastEventTime) {
				LastEventTime = event_second;
				InputEvent();
			}

            return base.DispatchTouchEvent(ev);

        }

    }
}
