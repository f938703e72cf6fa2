/*
 * Adds three full-screen overlays to the tab activity: a password and fingerprint lock tied to a
 * secure network, a location lock, and a license-expired lock. Two System.Threading timers poll
 * every SecurityTimerInterval seconds. One runs CheckSecurity, which asks Security.Manager whether
 * the network's activity has expired and then locks on the UI thread; the other runs
 * CheckLocationAvailibility on the UI thread. ActivityDetected refreshes the activity time on
 * input, and OnPause locks at once without a fingerprint prompt. A non-null overlay field means
 * that overlay is shown, so each field must go back to null on close or later locks are blocked.
 */
using System;
using Android.Content.PM;
using Android.OS;
using Android.App;
using AndroidX.Fragment.App;
using Android.Runtime;
using Android.Views;

using Common;
using Controls;
using Inputs;
using System.Threading;
using Android.Animation;
using Android.Graphics;
using System.Threading.Tasks;
using Android.Content;
using Plugin.Fingerprint.Abstractions;
using Plugin.Fingerprint;
using Android.Preferences;
using Android.Bluetooth;
using Android.Media;
using Android.Hardware;
using AndroidX.Core.Content;
using Android.Provider;
using UI.Policies;
using Java.Util.Regex;
using Lanlavo.Locale;
using Locale = Lanlavo.Locale;

namespace UI
{
    public partial class TabActivity : DrabelioActivity
    {
        /// <summary>
        /// Network whose inactivity is tracked; when null or empty, OnPause, CheckSecurity and
        /// ActivityDetected do nothing. StartSecurity sets it and StopSecurity clears it.
        /// </summary>
        public string SecureNetwork;
        /// <summary>
        /// Created once by StartSecurity and disposed by StopSecurity; its callback runs on a
        /// thread-pool thread, which is why CheckSecurity posts Lock through RunOnUiThread.
        /// </summary>
        System.Threading.Timer SecurityTimer;

        /// <summary>
        /// Non-null while the password overlay is shown; it also makes Lock and LicenseLock return
        /// early.
        /// </summary>
        LockWindowView LockWindow;
        /// <summary>
        /// Callback run once by Unlock and then cleared; LocationLock also overwrites it, so
        /// whichever call came last owns it.
        /// </summary>
        Action UnlockAction;

        LicenseWindowView LicenseWindow;

        /// <summary>
        /// Created only by StartMonitoringLocationAvailibility and only while LocationRequired is
        /// true.
        /// </summary>
        Timer LocationAvailableTimer;
        LocationLockWindowView LocationLockWindow;

        /// <summary>
        /// Covers the password and license overlays only; the location overlay is tracked by
        /// IsLocationLocked and does not block Lock.
        /// </summary>
        public bool IsLocked => LockWindow != null || LicenseWindow != null;

        /// <summary>
        /// Seconds, used as both due time and period: 5 gives a first tick after 5000 ms and then
        /// one every 5000 ms. Changing it does not affect a timer that already exists.
        /// </summary>
        public int SecurityTimerInterval = 5;

        public bool IsLocationLocked => LocationLockWindow != null;
        public bool LocationRequired { get; set; }

        /// <summary>
        /// Opens the password overlay once; a second call while any lock or license overlay is
        /// shown does nothing. With shouldAuthenticate false, OnCreate skips the fingerprint prompt
        /// (OnPause passes false), but OnPostResume still prompts through CheckAuthenticated.
        /// </summary>
        public void Lock(string network, Action unlock_action = null, bool shouldAuthenticate = true)
        {
            try
            {
                if (LockWindow != null || LicenseWindow != null)
                    return;

                // While the current fragment's string form starts with "PDFEditor", no overlay is
                // shown; the activity time is refreshed instead, which restarts the expiry
                // countdown.
                if (DrabelioFragment.CurrentFragment != null && DrabelioFragment.CurrentFragment.ToString().StartsWith("PDFEditor"))
                {
                    ActivityDetected();
                    return;
                }

                // The keyboard is dropped first so it is not left open over the overlay.
                DrabelioFragment.CurrentFragment?.DropKeyboard();
                UnlockAction = unlock_action;

                LockWindow = new LockWindowView();
                LockWindow.Init(this, network, shouldAuthenticate);
                StartFragment(LockWindow);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetMessage());
                // Clearing the field after a failed start keeps the early-return guard from
                // blocking every later Lock call.
                LockWindow = null;
                ActivityDetected();
            }
        }

        /// <summary>
        /// Called by CheckPassword and by a successful fingerprint result. The callback runs after
        /// the overlay is gone, and the activity refresh at the end makes the next expiry check
        /// count from now.
        /// </summary>
        public void Unlock()
        {
            if (LockWindow != null)
                LockWindow.Close();

            LockWindow = null;

            if (UnlockAction != null)
                UnlockAction();
            UnlockAction = null;
            ActivityDetected();
        }

        /// <summary>
        /// Compares the typed text with the section's saved "password"; null input counts as empty,
        /// so an empty saved password matches an empty field. On a match it resets the password
        /// time and records activity under the unresolved network name before unlocking. A mismatch
        /// keeps the overlay and shows an error.
        /// </summary>
        public void CheckPassword()
        {
            if (LockWindow == null)
                return;

            string mine = LockWindow.NewPassword.Value;
            if (mine == null)
                mine = "";

            string saved = Preferences.Str(LockWindow.SectionName, "password", "");
            if (mine.Equals(saved))
            {
                Preferences.Instance.ResetPasswordTime(LockWindow.SectionName);

                Security.Manager.Instance.UpdateActivity(LockWindow.OriginalNetworkName);
                Unlock();
            }
            else
                MessageBox.Show(Locale.Res.DlgInvalidPassword);
        }

        /// <summary>
        /// Used by the lock page's Change user button and reads LockWindow, so it assumes the
        /// overlay is present. After confirmation it wipes the stored credentials, deletes this
        /// network's secure cached scripts, resets the security manager and finishes the activity.
        /// </summary>
        public void ChangeUser()
        {
            string msg = Locale.Res.DlgChangeUserMsg;
            // For example, an empty NetworkName ends the text with "?", while a name is appended
            // through the DlgForNetwork0 format.
            if (string.IsNullOrEmpty(LockWindow.NetworkName))
                msg += "?";
            else
                msg += Locale.Res.DlgForNetwork0.Fmt(LockWindow.NetworkName);
            MessageBox.Ask(Locale.Res.DlgAbortApp, msg, new string[] { Locale.Res.ButtonCancel, Locale.Res.DlgOK }, i =>
            {
                // Button index 1 is OK; index 0 (Cancel) leaves everything untouched.
                if (i == 1)
                {
                    Preferences.Set(LockWindow.SectionName, "username", "");
                    Preferences.Set(LockWindow.SectionName, "password", "");
                    // Only the "Network" section also sets the SystemInternal Locked flag.
                    if (LockWindow.SectionName.Equals("Network"))
                        Preferences.Set("SystemInternal", "Locked", true);
                    Preferences.Instance.Save(false);

                    string networkName = LockWindow.NetworkName;
                    // Every script's network name is resolved the same way as
                    // LockWindow.NetworkName before comparing, and only scripts with SecureCache
                    // are deleted.
                    foreach (var kv in ScriptManager.Instance)
                        foreach (var kv2 in kv.Value)
                        {
                            string script_network = Preferences.Instance.FindNetworkName(kv2.Value.Network.Name);
                            if (kv2.Value.SecureCache && networkName.Equals(script_network))
                            kv2.Value.Delete();
                        }
                    Security.Manager.Instance.Reset(null);

                    // The launcher's preference section is set to this network's tab before the
                    // activity ends.
                    Launcher.Launcher.Instance.PreferencesSection = Preferences.NetworkTabName(LockWindow.NetworkName);
                    base.OnBackPressed();
                    Finish();
                }
            });
        }

        public virtual void ActivityDetected()
        {
            if(!string.IsNullOrEmpty(SecureNetwork))
                Security.Manager.Instance.UpdateActivity(SecureNetwork);
        }

        /// <summary>
        /// Locking on pause puts the overlay in place before the user comes back. The fingerprint
        /// prompt is left to OnPostResume, so it is not shown while the activity is going to the
        /// background.
        /// </summary>
        protected override void OnPause()
        {
            Console.WriteLine("OnPause - TabActivity/" + Title);

            base.OnPause();

            if(!string.IsNullOrEmpty(SecureNetwork))
                Lock(SecureNetwork, null, false);
        }

        /// <summary>
        /// Runs on the timer thread. It locks only when a secure network is set, no overlay is
        /// shown and the manager reports expiry. Exceptions are swallowed so the periodic check
        /// keeps running.
        /// </summary>
        public virtual void CheckSecurity()
        {
            try
            {
                if (!string.IsNullOrEmpty(SecureNetwork) && !IsLocked)
                    if (Security.Manager.Instance.CheckExpired(SecureNetwork, 0))
                        RunOnUiThread(() =>
                        {
                            Lock(SecureNetwork, null, true);
                        });
            }
            catch (Exception e)
            { }
        }

        /// <summary>
        /// Skipped while a password or license overlay is shown. When location is both enabled and
        /// required, an existing location overlay is removed.
        /// </summary>
        public virtual void CheckLocationAvailibility()
        {
            try
            {
                if (IsLocked)
                    return;
                if (IsLocationLocked && Security.Manager.Instance.LocationEnabled && LocationRequired)
                {
                    LocationRestoredUnlock();
                    return;
                }

                if (!IsLocationLocked && Security.Manager.Instance.LocationEnabled &&  LocationRequired)
                {
                    if (LocationLockWindow != null)
                    {
                        LocationLockWindow.Close();
                        LocationLockWindow = null;
                    }
                    return;
                }
                // This point is reached only when location is not both enabled and required. The
                // overlay then opens if either one is true, for example when location is required
                // but disabled.
                if (!IsLocationLocked)
                {
                    if (Security.Manager.Instance.LocationEnabled || LocationRequired)
                    {
                        LocationLock(Locale.Res.LocationRequired);
                    }
                }
            }
            catch (Exception e)
            {
                // ignored
            }
        }

        /// <summary>
        /// Removing the overlay and clearing the field makes IsLocationLocked false again.
        /// UnlockAction is not run here.
        /// </summary>
        public void LocationRestoredUnlock()
        {
            try
            {
                if (LocationLockWindow != null)
                {
                    LocationLockWindow.Close();
                    LocationLockWindow = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Opens the location overlay once; repeated calls return while it is shown. It overwrites
        /// the shared UnlockAction, and that callback only runs through Unlock.
        /// </summary>
        public void LocationLock(string message, Action unlock_action = null)
        {
            try
            {
                if (IsLocationLocked)
                    return;
                DrabelioFragment.CurrentFragment?.DropKeyboard();

                UnlockAction = unlock_action;
                LocationLockWindow = new LocationLockWindowView();
                LocationLockWindow.Init(this, string.Empty);
                StartFragment(LocationLockWindow);
            }
            catch (Exception e)
            {
                // On failure the field is cleared so the next timer tick can try again.
                Console.WriteLine(e.GetMessage());
                LocationLockWindow = null;
                ActivityDetected();
            }
        }

        /// <summary>
        /// Does nothing unless LocationRequired is set, and it creates the timer only once. Each
        /// tick is posted to the UI thread because the check opens and closes fragments.
        /// </summary>
        public override void StartMonitoringLocationAvailibility()
        {
            if (!LocationRequired)
                return;

            if (LocationAvailableTimer == null)
                LocationAvailableTimer = new System.Threading.Timer(s =>
                    {
                        RunOnUiThread(() => CheckLocationAvailibility());
                    }, null, SecurityTimerInterval * 1000, SecurityTimerInterval * 1000);
        }

        public override void StopMonitoringLocationAvailibility()
        {
            if (LocationAvailableTimer != null)
            {
                LocationAvailableTimer.Dispose();
                LocationAvailableTimer = null;
            }
        }

        /// <summary>
        /// Every input event counts as user activity for the inactivity lock.
        /// </summary>
        public override void InputEvent()
        {
            ActivityDetected();
        }

        /// <summary>
        /// An empty network is stored but starts no timer. The timer is created only once, so a
        /// later call with a different network reuses it, and each tick reads the current
        /// SecureNetwork.
        /// </summary>
        public override void StartSecurity(string network)
        {
            SecureNetwork = network;

            if (!string.IsNullOrEmpty(SecureNetwork))
            {
                if (SecurityTimer == null)
                    SecurityTimer = new System.Threading.Timer(s =>
                    {
                        CheckSecurity();

                    }, null, SecurityTimerInterval * 1000, SecurityTimerInterval * 1000);
            }

            ActivityDetected();
        }

        public override void StopSecurity()
        {
            // SecureNetwork is cleared before the timer is disposed, so a tick that is already
            // running sees no network and does not lock.
            SecureNetwork = null;

            if (SecurityTimer != null)
            {
                SecurityTimer.Dispose();
                SecurityTimer = null;
            }
        }

        /// <summary>
        /// Whenever the activity resumes with the lock shown, the fingerprint prompt is offered
        /// again, even after an earlier cancel.
        /// </summary>
        protected override void OnPostResume()
        {
            base.OnPostResume();
            LockWindow?.CheckAuthenticated();
        }

        /// <summary>
        /// If the connection needs reauthentication, the password lock opens with success as its
        /// unlock callback, so success runs only after unlocking. Otherwise the license state
        /// decides: Good continues, Warning may ask or refresh, and Expired refreshes or shows the
        /// license overlay.
        /// </summary>
        public virtual void CheckLicense(Cache.Conn conn, Action success)
        {
            if (conn.Reauthenticate())
            {
                Lock(conn.NetworkName, success);
                return;
            }

            Console.WriteLine("**Check license state");
            switch (conn.CheckLicense())
            {
                case Cache.LicenseInfo.LicenseState.Good:
                    if (success != null) success();
                    break;

                case Cache.LicenseInfo.LicenseState.Warning:
                    if (Cache.LicenseInfo.Instance.ShowWarning == true)
                        MessageBox.Ask(Locale.Res.DlgLicenseWarning, Locale.Res.DlgLicenseWarningMsg,
                            new[] { Locale.Res.DlgNo, Locale.Res.DlgYes }, i =>
                            {
                                // Index 0 is "No", which continues without refreshing; "Yes"
                                // refreshes, and success runs whether or not the refresh succeeds.
                                if (i == 0)
                                {
                                    if (success != null) success();
                                }
                                else
                                    RefreshLicense(conn, success, success);
                            });
                    else
                    {
                        if (Cache.LicenseInfo.Instance.AutoRefresh == true)
                            RefreshLicense(conn, success, success);
                        else
                            if (success != null) success();
                    }
                    break;

                case Cache.LicenseInfo.LicenseState.Expired:
                    // With auto refresh on, the license overlay appears only if the license is
                    // still expired after the refresh.
                    if (Cache.LicenseInfo.Instance.AutoRefresh == true)
                        RefreshLicense(conn, success, () => LicenseLock(conn, success));
                    else
                        LicenseLock(conn, success);
                    break;
            }
        }

        /// <summary>
        /// BackgroundRefresh runs through Manager.StartProc, and the completion callback checks the
        /// license again. Any state other than Expired, including Warning, counts as success.
        /// </summary>
        public virtual void RefreshLicense(Cache.Conn conn, Action success, Action failure)
        {
            Console.WriteLine("**Refresh license state");
            MessageBox.Catch(() =>
            {
                Manager.StartProc(t => BackgroundRefresh(t, conn), t =>
                {
                    switch (conn.CheckLicense())
                    {
                        case Cache.LicenseInfo.LicenseState.Expired:
                            if (failure != null) failure();
                            break;

                        default:
                            if (success != null) success();
                            break;
                    }
                });
            });
        }

        /// <summary>
        /// Activity is recorded before and after connecting, so a slow connection does not trigger
        /// the inactivity lock. The task is set up with one step for the progress message.
        /// </summary>
        public virtual void BackgroundRefresh(Common.TaskInstance task, Cache.Conn conn)
        {
            Console.WriteLine("**Background refresh license state");
            Security.Manager.Instance.UpdateActivity(conn);
            task.Init(Locale.Res.MsgRefreshLicense, 1);
            conn.Connect(task);
            Security.Manager.Instance.UpdateActivity(conn);
        }

        /// <summary>
        /// Not shown over an existing password or license overlay. The success callback is handed
        /// to the window, which runs it after a successful refresh.
        /// </summary>
        public virtual void LicenseLock(Cache.Conn conn, Action success)
        {
            Console.WriteLine("**Lock license state");
            if (LicenseWindow != null || LockWindow != null)
                return;

            LicenseWindow = new LicenseWindowView();
            LicenseWindow.Init(this, conn, success);
            StartFragment(LicenseWindow);
        }

        /// <summary>
        /// Fragment hosting LockPage; it holds the password field and the fingerprint prompt state.
        /// </summary>
        public class LockWindowView : TabFrag<LockPage>
        {
            private TabActivity _Parent;
            LockPage Page;

            public SimpleField<string> NewPassword;
            /// <summary>
            /// The name as passed to Lock; CheckPassword uses it for UpdateActivity, while
            /// NetworkName is the resolved form used for display and for the preference section.
            /// </summary>
            public string OriginalNetworkName;
            public string NetworkName;
            public string SectionName;

            bool FingerprintAuthenticationCancelled { get; set; }

            bool FingerprintAuthenticated { get; set; }

            bool FingerprintAuthenticationSupportedAndConfigured { get; set; }

            bool ShouldAuthenticate { get; set; }

            /// <summary>
            /// Must be called before StartFragment, because OnCreate reads ShouldAuthenticate and
            /// LockPage reads NetworkName, SectionName and NewPassword.
            /// </summary>
            public void Init(TabActivity parent, string network, bool shouldAuthenticate = true)
            {
                _Parent = parent;
                OriginalNetworkName = network;
                NetworkName = Preferences.Instance.FindNetworkName(network);
                SectionName = Preferences.NetworkSectionName(NetworkName);
                NewPassword = new SimpleField<string>(Locale.Res.LabelPassword);

                ShouldAuthenticate = shouldAuthenticate;
            }

            public override void OnCreate(Bundle bundle)
            {
                Title = "Locked";
                base.OnCreate(bundle);
                MessageBox.Catch(() => _Content.SetBackground(Setup.Instance.LockBackgroundColor));

                Page = new LockPage(_Parent, this);
                AddPage(Page);

                // Clearing the cancel flag allows the prompt that follows.
                FingerprintAuthenticationCancelled = false;
                if (ShouldAuthenticate)
                    AuthenticateAsync(Locale.Res.AndroidFingerprintAuthenticatePrompt, Locale.Res.AndroidFingerprintAuthenticatePrompt);
            }

            /// <summary>
            /// Calls the base handler directly because this class's OnBackPressed does nothing, so
            /// the back key cannot dismiss the lock.
            /// </summary>
            public void Close()
            {
                base.OnBackPressed();
            }

            public override void OnBackPressed()
            {
                ////No back
            }

            /// <summary>
            /// Prompts regardless of ShouldAuthenticate and first clears the cancel flag that a
            /// failed attempt leaves set.
            /// </summary>
            public void CheckAuthenticated()
            {
                FingerprintAuthenticationCancelled = false;
            
                AuthenticateAsync(Locale.Res.AndroidFingerprintAuthenticatePrompt, Locale.Res.AndroidFingerprintAuthenticatePrompt);

            }

            public override void OnResume()
            {
                base.OnResume();
            }

            public override void OnPause()
            {
                System.Console.WriteLine("OnPause - TabActivity/LockWindowView");
                base.OnPause();  
            }

            /// <summary>
            /// Returns at once after a cancelled or failed attempt until the flag is reset. It
            /// prompts only on API 23 or later, with the "Network" UseTouchID preference on and
            /// fingerprint available. The dialog runs through the current activity's
            /// BeginSafeInvoke, and alternative authentication is disabled.
            /// </summary>
            async Task AuthenticateAsync(string title, string reason, string cancel = null, string fallback = null, string tooFast = null)
            {
                if (FingerprintAuthenticationCancelled)
                    return;

                FingerprintAuthenticationSupportedAndConfigured = await CrossFingerprint.Current.IsAvailableAsync(true);


                if (((int)Build.VERSION.SdkInt >= 23))
                {
                    if (Preferences.Bool("Network", "UseTouchID") && FingerprintAuthenticationSupportedAndConfigured)
                    {
                        CrossFingerprint.SetCurrentActivityResolver(() => DrabelioActivity.CurrentActivity);
                        var dialogConfig = new AuthenticationRequestConfiguration(title, reason)
                        {
                            CancelTitle = cancel,
                            FallbackTitle = fallback,
                            AllowAlternativeAuthentication = false
                        };

                        dialogConfig.HelpTexts.MovedTooFast = tooFast;

                        DrabelioActivity.CurrentActivity.BeginSafeInvoke(async () =>
                        {
                            FingerprintAuthenticationResult result = await CrossFingerprint.Current.AuthenticateAsync(dialogConfig);
                            await SetResultAsync(result);
                        });
                    }
                }
            }

            /// <summary>
            /// Success unlocks the parent. Any other result sets the cancel flag, so no new prompt
            /// appears until OnCreate or CheckAuthenticated resets it.
            /// </summary>
            async Task SetResultAsync(FingerprintAuthenticationResult result)
            {
                if (result.Authenticated)
                {
                    FingerprintAuthenticated = true;
                    FingerprintAuthenticationCancelled = false;
                    _Parent.Unlock();
                }
                else
                {

                    FingerprintAuthenticationCancelled = true;
                    FingerprintAuthenticated = false;
                }
            }
        }

        /// <summary>
        /// Full-screen fragment that ignores the back key; only Close removes it.
        /// </summary>
        public class LocationLockWindowView : TabFrag<LocationLockPage>
        {
            private TabActivity _Parent;
            LocationLockPage Page;

            public void Init(TabActivity parent, string network)
            {
                _Parent = parent;
            }

            public override void OnCreate(Bundle bundle)
            {
                Title = "Locked";
                base.OnCreate(bundle);
                MessageBox.Catch(() => _Content.SetBackground(Setup.Instance.LockBackgroundColor));

                Page = new LocationLockPage(_Parent, this);
                AddPage(Page);
            }

            public override void Cleanup()
            {
                base.Cleanup();
            }

            public void Close()
            {
                base.OnBackPressed();
            }

            public override void OnBackPressed()
            {
                ////No back
            }
        }

        /// <summary>
        /// Vertical layout: a spacer, the lock image, then a group with the message, read-only
        /// server and username from the section's preferences, the password input, an optional
        /// fingerprint hint and the button row, followed by spacers.
        /// </summary>
        public class LockPage : TabPage
        {
            TabActivity Activity;

            private LockWindowView _Parent;

            static Setup.Image Blank = new Setup.Image("blank.png", null, Setup.Image.PositionType.Center, true, true);

            public LockPage(TabActivity activity, LockWindowView parent)
              : base(activity, parent, "Lock Window", "", true)
            {
                Activity = activity;
                _Parent = parent;
                SetBackgroundColor(Setup.Color.Clear);
                TopControl.ChildIndent = 8;
                TopControl.ChildSpacing = 1;

                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, 1, false));
                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Setup.Instance.LockImage, 0, true));

                string msg;
                if (string.IsNullOrEmpty(parent.NetworkName))
                    msg = Locale.Res.LabelNetworkIsLocked;
                else
                    msg = Locale.Res.LabelNetwork0IsLocked.Fmt(parent.NetworkName);
                GroupBox group = new GroupBox(activity, "");
                StaticTextField txt = new StaticTextField(activity, new StaticFieldData(msg), false, true);
                txt.SetBackgroundColor(Setup.Instance.ReadonlyBackgroundColor);
                group.AddControl(txt);

                group.AddControl(new TextField(activity, new StaticFieldData(Preferences.Str(parent.SectionName, "DRABELIOServer")
                    , Lanlavo.Locale.Res.LabelGatewayServer), 1, false));
                group.AddControl(new TextField(activity, new StaticFieldData(Preferences.Str(parent.SectionName, "username")
                    , Lanlavo.Locale.Res.LabelUsername), 1, false));
                group.AddControl(new TextField(activity, parent.NewPassword, 1, true));

                // The hint depends only on API 23 or later and detected hardware, not on enrolled
                // fingerprints or the UseTouchID preference.
                var fing_manager = AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat.From(CurrentActivity);
                if (((int)Build.VERSION.SdkInt >= 23) && fing_manager.IsHardwareDetected)
                {
                    StaticTextField fing_msg = new StaticTextField(activity, new StaticFieldData(Locale.Res.FingerprintAuthenticationPossible), false, true);
                    fing_msg.SetBackgroundColor(Setup.Instance.ReadonlyBackgroundColor);
                    
                    group.AddControl(fing_msg);
                }
    
                GroupBox row = GroupBox.Row(activity, true);
                row.AddControl(new Controls.Button(activity, new SimpleAction(Locale.Res.ButtonChangeUser, () => { Activity.ChangeUser(); }),
                    Setup.Instance.ButtonHighlightColor, Color.Transparent, Setup.Instance.LockButtonFont, Recview.RScript.Button.LabelPosEnum.bottom));
                row.AddControl(new Controls.Button(activity, new SimpleAction(Locale.Res.ButtonLogin, () => { Activity.CheckPassword(); }),
                    Setup.Instance.LockButtonColor, Color.Transparent, Setup.Instance.LockButtonFont, Recview.RScript.Button.LabelPosEnum.bottom));
                group.AddControl(row);

                TopControl.AddControl(group);

                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, 1, true));
                // The trailing spacer uses the lock image's height to balance the image at the
                // top.
                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, Setup.Instance.LockImage.Height, false));
            }
        }

        /// <summary>
        /// Layout matching LockPage, with the location-required text and a single button.
        /// </summary>
        public class LocationLockPage : TabPage
        {
            TabActivity Activity;

            private LocationLockWindowView _Parent;

            static Setup.Image Blank = new Setup.Image("blank.png", null, Setup.Image.PositionType.Center, true, true);

            public LocationLockPage(TabActivity activity, LocationLockWindowView parent)
                : base(activity, parent, "Lock Window", "", true)
            {
                Activity = activity;
                _Parent = parent;
                SetBackgroundColor(Setup.Color.Clear);
                TopControl.ChildIndent = 8;
                TopControl.ChildSpacing = 1;

                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, 1, false));
                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Setup.Instance.LockImage, 0, true));

                GroupBox group = new GroupBox(activity, "");
                StaticTextField txt = new StaticTextField(activity, new StaticFieldData(Locale.Res.LocationRequired), false, true);
                txt.SetBackgroundColor(Setup.Instance.ReadonlyBackgroundColor);
                group.AddControl(txt);
                
                GroupBox row = GroupBox.Row(activity, true);
                row.AddControl(new Controls.Button(activity, new SimpleAction("Take me to settings..", () => {
                    {
                        // Opens the system location settings; once location is on, the next timer
                        // tick removes the overlay.
                        Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                        this.Context.StartActivity(intent);
                    }
                }),
                    Setup.Instance.ButtonHighlightColor, Color.Transparent, Setup.Instance.LockButtonFont, Recview.RScript.Button.LabelPosEnum.bottom));
           
                group.AddControl(row);

                TopControl.AddControl(group);

                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, 1, true));
                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, Setup.Instance.LockImage.Height, false));

            }
        }
    }
}
