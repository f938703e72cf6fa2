/*
 * Two full-screen Android activities keep the user on one screen until a condition is met.
 * LoginDialog shows server, user and password fields bound to network preferences, plus a login
 * button. LocationLockDialog shows a location-required message and a button that opens the system
 * location settings. Both override the back button to do nothing, so they close only through their
 * own methods, which call the base back handling. After the login page's connection test, its
 * callback marks the user as logged in, saves preferences with the lock flag set, starts the app
 * manager and closes the dialog.
 */
using System;
using Common;
using UI;

namespace Preference
{
    /// <summary>
    /// The ConfigurationChanges list makes the activity handle rotation, locale, keyboard and
    /// similar changes itself, so Android does not recreate it and the typed field values are kept.
    /// </summary>
    [Android.App.Activity(
     Label = "LoginDialog",
     Theme = "@style/Theme.Normal",
     ConfigurationChanges = Android.Content.PM.ConfigChanges.Mcc | Android.Content.PM.ConfigChanges.Mnc | Android.Content.PM.ConfigChanges.Locale | Android.Content.PM.ConfigChanges.Touchscreen | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.SmallestScreenSize | Android.Content.PM.ConfigChanges.FontScale, WindowSoftInputMode = Android.Views.SoftInput.StateHidden)]
    public class LoginDialog : TabView<LoginDialog.LoginPage>
    {
        /// <summary>
        /// The single login page is added after base.OnCreate. The background color is applied
        /// through MessageBox.Catch, and the action bar is hidden so that only the page is shown.
        /// </summary>
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            Title = "Login";
            base.OnCreate(bundle);

            LoginPage page = new LoginPage(this);
            this.AddPage(page);
            this.SetNavBarColors(false);
            MessageBox.Catch(delegate
            {
                this.Top.SetBackground(Common.Setup.Instance.LoginBackgroundColor);
            });
            ActionBar.Hide();
        }


        public override void Cleanup()
        {
            base.Cleanup();
        }

        /// <summary>
        /// The empty override swallows the back key, so the user cannot leave without logging in.
        /// Save and ShowPreferences call base.OnBackPressed to close the dialog.
        /// </summary>
        public override void OnBackPressed()
        {
        }

        /// <summary>
        /// Acts only when exactly one page exists. It refreshes the page's controls and then logs
        /// in with whatever values the fields hold.
        /// </summary>
        public override void UrlDemoDone(StringMap query)
        {
            //Test commands for demo in the login dialog
            if (this.Pages.Count == 1)
            {
                this.Pages[0].TopControl.Refresh(0);
                this.Pages[0].Login();
            }
        }

        /// <summary>
        /// The order matters: the lock flag is set and saved before the app manager starts. If no
        /// Launcher instance exists, the dialog just closes.
        /// </summary>
        public void Save()
        {
            Preferences.Set("SystemInternal", "Locked", true);//Once logged in, make sure the lock settings are applied next time Android is started
            Preferences.Instance.Save(false);
            if (Launcher.Launcher.Instance != null)
            {
                Launcher.Launcher.Instance.RunAppManager(true, true);
            }
            base.OnBackPressed();
        }
        /// <summary>
        /// Same steps as Save, except that the launcher opens preferences instead of the app
        /// manager.
        /// </summary>
        public void ShowPreferences()
        {
            Preferences.Set("SystemInternal", "Locked", true);//Once logged in, make sure the lock settings are applied next time Android is started
            Preferences.Instance.Save(false);
            if (Launcher.Launcher.Instance != null)
            {
                Launcher.Launcher.Instance.RunPreferences(null);
            }
            base.OnBackPressed();
        }

        public void Register()
        {
            Preference.Window.GeneralPage.Register();
        }


        /// <summary>
        /// Lays out a blank spacer, the logo, then a group of server, username and password fields
        /// with a login button, and finally two more blank spacers.
        /// </summary>
        public class LoginPage : TabPage
        {
            private LoginDialog _Parent;

            public LoginPage(LoginDialog parent)
                : base(parent, "Login", "")
            {
                _Parent = parent;

                this.SetBackgroundColor(Common.Setup.Color.Clear);

                this.TopControl.ChildIndent = 8;
                this.TopControl.ChildSpacing = 1;

                //Spacer
                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Blank, 1));

                //Logo
                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Common.Setup.Instance.LoginImage, 0, true));

                //Edit fields
                string section = Common.Preferences.NetworkSectionName("");
                // Each TextField is bound through PrefStr to a key in the network preference
                // section, so typed values go straight into preferences.
                Controls.GroupBox columns = new Controls.GroupBox(parent, "");
                columns.AddControl(new Controls.TextField(_Parent, new Common.PrefStr(section, "DRABELIOServer", Lanlavo.Locale.Res.LabelGatewayServer, ""), 1));
                columns.AddControl(new Controls.TextField(_Parent, new Common.PrefStr(section, "username", Lanlavo.Locale.Res.LabelUsername, ""), 1));
                columns.AddControl(new Controls.TextField(_Parent, new Common.PrefStr(section, "password", Lanlavo.Locale.Res.LabelPassword, ""), 1, true));

                //Button
                columns.AddControl(new Controls.Button(parent, new Common.SimpleAction(
                    Lanlavo.Locale.Res.ButtonLogin, 
                    delegate()
                    {
                        this.Login();
                    })
                , Common.Setup.Instance.LoginButtonColor, Android.Graphics.Color.Transparent, Common.Setup.Instance.LoginButtonFont, Recview.RScript.Button.LabelPosEnum.bottom, 0, 0, 0, 0, false));

                this.TopControl.AddControl(columns);

                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Blank, 1, true));

                // The bottom spacer is as tall as the logo bitmap.
                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Blank, ((Android.Graphics.Bitmap)Common.Setup.Instance.LoginImage).Height));
            }

            /// <summary>
            /// Uses the connection test in NetworkPage with the callback below. That callback marks
            /// the user as logged in and calls Save, which also closes the dialog. Only exceptions
            /// thrown while TestConnection itself runs are caught and shown here.
            /// </summary>
            public void Login()
            {
                try
                {
                    Preference.Window.NetworkPage.TestConnection(_Parent, "",
                        delegate()
                        {
                            Lanlavo.Common.AuthenticationRepository.Instance.SetIsLoggedIn(true);
                            _Parent.Save();//Save and close the login screen
                        }, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex);
                }
            }

            /// <summary>
            /// One blank image shared by every spacer on the page.
            /// </summary>
            static Common.Setup.Image Blank = new Common.Setup.Image("blank.png", null, Setup.Image.PositionType.Center, true, true);
        }
    }



    /// <summary>
    /// Exported = true lets intents from other applications launch this activity.
    /// </summary>
    [Android.App.Activity(
    Label = "LocationLockDialog",
    Theme = "@style/Theme.Normal",
    ConfigurationChanges = Android.Content.PM.ConfigChanges.Mcc | Android.Content.PM.ConfigChanges.Mnc | Android.Content.PM.ConfigChanges.Locale | Android.Content.PM.ConfigChanges.Touchscreen | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.SmallestScreenSize | Android.Content.PM.ConfigChanges.FontScale, WindowSoftInputMode = Android.Views.SoftInput.StateHidden, Exported = true)]
    public class LocationLockDialog : TabView<LocationLockDialog.LocationLockPage>
    {
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            Title = "Location Lock";
            base.OnCreate(bundle);

            LocationLockPage page = new LocationLockPage(this);
            this.AddPage(page);
            MessageBox.Catch(delegate
            {
                this.Top.SetBackground(Common.Setup.Instance.LoginBackgroundColor);
            });
            ActionBar.Hide();
        }

        /// <summary>
        /// The only way out of this dialog, because OnBackPressed is overridden to do nothing.
        /// </summary>
        public void Close()
        {
            base.OnBackPressed();
        }

        public override void OnBackPressed()
        {
        }

        public void Register()
        {
            Preference.Window.GeneralPage.Register();
        }

        /// <summary>
        /// Same layout pattern as LoginPage, but a read-only message and a settings button replace
        /// the edit fields.
        /// </summary>
        public class LocationLockPage : TabPage
        {
            private LocationLockDialog _Parent;

            public LocationLockPage(LocationLockDialog parent)
                : base(parent, "Login", "")
            {
                _Parent = parent;

                this.SetBackgroundColor(Common.Setup.Color.Clear);

                this.TopControl.ChildIndent = 8;
                this.TopControl.ChildSpacing = 1;

                //Spacer
                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Blank, 1));

                //Logo
                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Common.Setup.Instance.LockImage, 0, true));

                //Edit fields
                Controls.GroupBox columns = new Controls.GroupBox(parent, "");
                Controls.StaticTextField fields = new Controls.StaticTextField(parent, new Common.StaticFieldData(Lanlavo.Locale.Res.LocationRequired), false, true);
                fields.SetBackgroundColor(Common.Setup.Instance.ReadonlyBackgroundColor);
                columns.AddControl(fields);

                // The button sits in a row group, which is nested inside the column group under
                // the message.
                Controls.GroupBox buttons = Controls.GroupBox.Row(parent, true);
                buttons.AddControl(new Controls.Button(parent, new Common.SimpleAction(
                    Lanlavo.Locale.Res.FingerprintTakeMeToSettings,
                    delegate()
                    {
                        // Opens the system location settings screen through the page's Context.
                        // The lock dialog itself stays open behind that screen.
                        var intent = new Android.Content.Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                        Context.StartActivity(intent);
                    })
                , Common.Setup.Instance.ButtonHighlightColor, Android.Graphics.Color.Transparent, Common.Setup.Instance.LockButtonFont, Recview.RScript.Button.LabelPosEnum.bottom, 0, 0, 0, 0, false));

                columns.AddControl(buttons);


                this.TopControl.AddControl(columns);

                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Blank, 1, true));

                // The bottom spacer matches the lock image's bitmap height.
                this.TopControl.AddControl(new Controls.StaticImageField(parent, new Common.StaticControlData(), Blank, ((Android.Graphics.Bitmap)Common.Setup.Instance.LockImage).Height));
            }

            static Common.Setup.Image Blank = new Common.Setup.Image("blank.png", null, Setup.Image.PositionType.Center, true, true);
        }
    }
}
