/*
 * Builds and runs the preferences screen, an Android activity whose sections each hold controls
 * bound to stored Preferences entries. On a phone each section is its own tab; on a tablet all
 * sections share one page, laid out two per row. OnCreate adds the Docs and Save menu items and
 * calls BuildPrefs, which empties the view and re-adds every section from the stored settings.
 * BuildPrefs runs again when the multiple-networks checkbox changes or after a hard reset, so
 * every section must be rebuildable from stored preferences alone. Leaving goes through Save
 * (store, reload, reapply auto-update) or Restore (reload to drop edits), and both then close the
 * activity. Device state callbacks on the window refresh the scanner sections, and the network
 * sections can run a login test against a server.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Views;
using Android.OS;
using Android.Widget;
using System.IO;
using Android.Graphics;
using Common;
using Controls;
using Global;
using UI;
using Lanlavo.Locale;
using Lanlavo.Honeywell;
using Locale = Lanlavo.Locale;
using Path = System.IO.Path;

namespace Preference
{
    /// <summary>
    /// Listing these configuration changes tells Android not to recreate the activity when they
    /// happen (rotation, keyboard, locale and so on), so the built pages and any unsaved edits in
    /// them survive those changes.
    /// </summary>
    [Activity(Label = "Preferences", Theme = "@style/Theme.Normal", WindowSoftInputMode = SoftInput.StateHidden, ConfigurationChanges = Android.Content.PM.ConfigChanges.Mcc | Android.Content.PM.ConfigChanges.Mnc | Android.Content.PM.ConfigChanges.Locale | Android.Content.PM.ConfigChanges.Touchscreen | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.SmallestScreenSize | Android.Content.PM.ConfigChanges.FontScale)]
    public class Window : UI.TabView<UI.TabPage>
    {
        /// <summary>
        /// Intent extra key whose value is a page name; OnCreate selects the page whose _Name
        /// equals it.
        /// </summary>
        public const string ParamStart = "Start";

        /// <summary>
        /// Cached copy of General/UseScriptNetwork, read each time BuildPrefs runs; when true, one
        /// extra network section is added per named script network.
        /// </summary>
        bool MultipleNetworks;
        /// <summary>
        /// Tablet layout only: the single column that holds every row of sections. It is null on
        /// phones and after Cleanup.
        /// </summary>
        Controls.GroupBox TabletTop;
        /// <summary>
        /// Tablet layout only: the rows in the order they were added, each holding up to
        /// TabletColCount sections. AddSection and the padding in BuildPrefs use the last entry.
        /// </summary>
        List<Controls.GroupBox> TabletRows;
        const int TabletColCount = 2;
        /// <summary>
        /// Kept so the device state callbacks below can refresh the matching scanner section. Both
        /// references are replaced on every BuildPrefs.
        /// </summary>
        ScannerPage Scanner;
        ScannerPage2 Scanner2;

        //*****************************************************
        protected override void OnCreate(Bundle bundle)
        {
            // The title is set before base.OnCreate so the base activity already has it when it
            // builds its own views.
            Title = Locale.Res.TitlePreferences;

            base.OnCreate(bundle);

            // Main has to add Docs Menu before we add the save
            Menu.Add(new UI.MenuItem(Locale.Res.ButtonDocs, Android.Resource.Drawable.IcMenuInfoDetails, DocList));
            Menu.Add(new UI.MenuItem(Locale.Res.ButtonSave, Android.Resource.Drawable.IcMenuSave, Save));

            // BuildPrefs comes after the menu and base setup because AddSection relies on the
            // pages and selection state that TabView provides.
            SetNavBarColors(true);
            BuildPrefs();

            // A section named by the caller (a network's tab after Change User) opens first.
            string start = Intent.GetStringExtra(ParamStart);
            if (!String.IsNullOrEmpty(start))
            {
                // The lookup is by page name, so on a tablet, where there is only the single
                // "Preferences" page, a network section's name will not match a page.
                Select(Pages.FindIndex(p => p._Name.Equals(start)));
            }
        }

        //*****************************************************
        public override void Cleanup()
        {
            // Drops references to views that belong to the activity; base.Cleanup then runs the
            // rest of the teardown.
            TabletTop = null;
            if (TabletRows != null)
            {
                TabletRows = null;
            }

            Scanner = null;
            Scanner2 = null;

            base.Cleanup();
        }

        //***************************************************** 
        // The activity, not the application. popup are activities
        public override void OnBackPressed()
        {
            // Manager.Check is tested first in each handler; when it returns false the action is
            // abandoned.
            if (!Manager.Check())
            {
                return;
            }

            // The keyboard is dropped first so the field being edited commits its value before
            // HasChanged compares the settings.
            DropKeyboard();

            if (HasChanged())
            {
                // Button indices follow the array order: 0 Cancel, 1 Save, 2 Don't Save. Cancel,
                // and any other value, keeps the screen open with the edits in place.
                UI.MessageBox.Ask(Locale.Res.DlgPrefChangedTitle, Locale.Res.DlgChangedMsg, new string[] { Locale.Res.DlgCancel, Locale.Res.DlgSave, Locale.Res.DlgDontSave },
                button =>
                {
                    switch (button)
                    {
                        case 0:
                        default:
                            break;

                        case 1:
                            Save();
                            break;

                        case 2:
                            // Don't Save reloads the stored settings, which throws away the edits,
                            // and then closes the screen.
                            Restore();
                            break;
                    }
                });
            }
            else
            {
                // With nothing changed there is nothing to save, so the screen closes through the
                // same reload path.
                Restore();
            }
        }

        //******************************************************
        void Save(object sender, UI.MenuItem item)
        {
            // Save is both a menu handler and a plain call (see the overload below), so the sender
            // and item arguments are ignored.
            if (!Manager.Check())
            {
                return;
            }

            DropKeyboard();

            // The steps run in order inside the lambda. If Save throws, the reload, the
            // auto-update setup and the close do not run, and the screen stays open.
            UI.MessageBox.Catch(() =>
            {
                Preferences.Instance.Save(true);

                // Reloading right after saving makes the in-memory settings match what was just
                // written.
                Preferences.Instance.Load();

                // Auto-update timers are set again after the reload, since the auto-update tab can
                // change their triggers and interval.
                UI.DrabelioApplication.Instance.SetupAutoUpdate();
                // base.OnBackPressed is called directly to close the activity; the override above
                // would ask about unsaved changes again.
                base.OnBackPressed();
            });
        }

        //******************************************************
        void Save()
        {
            // Used by the back-press dialog and by the hard reset, which have no menu item to
            // pass.
            Save(null, null);
        }

        //******************************************************
        void Restore()
        {
            DropKeyboard();
            Preferences.Instance.Load();
            // After the reload the Scanndy enable flag may hold its stored value again, so this
            // call makes the scanner follow it before the screen closes.
            Scanner2.PanmobilEnabledChanged();
            base.OnBackPressed();
        }

        //******************************************************
        void BuildPrefs()
        {
            // Clears the record of which settings are in use before every section is created
            // again.
            Preferences.Instance.ClearUsed();

            // The current tab index is saved because Clear resets it; it is put back at the end if
            // that tab still exists.
            int selection = Selection;

            Clear();

            // Read from the stored settings rather than from the checkbox, so a rebuild triggered
            // by the checkbox sees the value it has just written.
            MultipleNetworks = Preferences.Bool("General", "UseScriptNetwork", false);

            // General page
            AddSection(new GeneralPage(this));

            // Default network
            AddSection(new NetworkPage(this, "", null));

            if (MultipleNetworks)
            {
                // Split on network name.
                List<IGrouping<string, Script.NetworkInfo>> networks =
                    ScriptManager.Instance.ToArray().Select(s => s.Network).GroupBy(n => n.Name).ToList();

                // Sorting by name gives the network sections a stable order, whatever order
                // ScriptManager lists the scripts in.
                networks.Sort((x, y) => x.Key.CompareTo(y.Key));

                foreach (IGrouping<string, Script.NetworkInfo> network in networks)
                {
                    // Scripts with an empty network name already belong to the default section
                    // added above, so no second section is made for them.
                    if (!String.IsNullOrEmpty(network.Key))
                    {
                        AddSection(new NetworkPage(this, network.Key, network.ToArray()));
                    }
                }
            }

            AddSection(new AutoUpdatePage(this));

            // Scanners
            AddSection(Scanner = new ScannerPage(this));

            AddSection(Scanner2 = new ScannerPage2(this));

            // If we have tablet, we will need padding the last row that was added
            if (DrabelioApplication.IsTablet)
            {
                // Example: with multiple networks off there are five sections (General, default
                // network, auto-update, two scanner pages), giving rows [2, 2, 1]. The last row
                // gets one blank field so its single section stays half width.
                GroupBox rowTop = TabletRows.Last();
                while (rowTop.Count < TabletColCount)
                {
                    rowTop.AddControl(new Controls.StaticTextField(this, new StaticFieldData("", ""), false));
                }
            }

            // Restore selection if user had navigated to TAB
            if (selection < Pages.Count)
            {
                Selection = selection;
            }
        }

        //*****************************************************
        void AddSection(PrefBox section)
        {
            // Regular phone: one tab per section
            if (!DrabelioApplication.IsTablet)
            {
                // On phones each section becomes its own tab named by the section's TabName.
                var page = new Page(this, section.TabName, section);
                AddPage(page);
                return;
            }

            // Start a new page for this section
            if (Pages.Count == 0)
            {
                // Pages.Count is zero only for the first section after Clear, so a tablet always
                // gets exactly one page, with TabletTop as its content.
                TabletTop = GroupBox.Col(this);
                var page = new Page(this, "Preferences", TabletTop);
                AddPage(page);

                TabletRows = new List<GroupBox>();
            }

            // Start a new row for this section
            if (TabletRows.Count == 0 || TabletRows.Last().Count == TabletColCount)
            {
                GroupBox row = GroupBox.Row(this, true);
                TabletTop.AddControl(row);
                TabletRows.Add(row);
            }

            // Add the contents of this section to the row.
            TabletRows.Last().AddControl(section);
        }

        //*****************************************************
        public void MultipleNetChanged(object sender, EventArgs e)
        {
            if (!Manager.Check())
            {
                return;
            }

            // Rebuilds every section so the set of network sections matches the multiple-networks
            // checkbox that raised this event.
            BuildPrefs();
        }

        //***************************************************
        void DocList(object sender, UI.MenuItem item)
        {
            if (!Manager.Check())
            {
                return;
            }

            // Lists files from the home folder and the temp folder; the temp folder's entries get
            // a "Temp/" prefix.
            var list = new List<string>();

            try
            {
                // Each folder is read inside its own try with an empty catch, so a folder that is
                // missing or cannot be read just adds no entries and does not stop the other
                // folder.
                foreach (string p in Directory.EnumerateFiles(Constants.HomePath))
                {
                    string filename = Path.GetFileName(p);

                    // File names that start with an underscore are left out of the list.
                    if (!filename.StartsWith("_"))
                    {
                        // Sizes are rounded up to whole KB: 0 bytes gives 0, 1 byte gives 1, 1024
                        // bytes gives 1, and 1025 bytes gives 2.
                        long k = (new FileInfo(p).Length + 1023) / 1024;
                        list.Add(filename + " (" + k + "KB)");
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                foreach (string p in Directory.EnumerateFiles(Constants.TempPath))
                {
                    string filename = Path.GetFileName(p);

                    if (!filename.StartsWith("_"))
                    {
                        long k = (new FileInfo(p).Length + 1023) / 1024;
                        list.Add("Temp/" + filename + " (" + k + "KB)");
                    }
                }
            }
            catch (Exception)
            {
            }

            list.Sort();

            // When both folders yield nothing, a single localized "empty" line is shown in the
            // dialog instead.
            if (list.Count == 0)
            {
                list.Add(Locale.Res.DlgDocListEmptyMsg);
            }

            // Entries are joined with CRLF; the separator goes only between entries, so there is
            // none after the last one.
            var sb = "";
            foreach (var n in list)
            {
                if (sb.Length > 0)
                {
                    sb += "\r\n";
                }

                sb += n;
            }

            UI.MessageBox.Show(Locale.Res.DlgDocListTitle, sb);
        }

        //***************************************************
        void FontList(object sender, UI.MenuItem item)
        {
            if (!Manager.Check())
            {
                return;
            }

            var list = new List<string>();

            // Takes files from every folder in Constants.FontPaths that end in .ttf, in any letter
            // case, and lists their names only, with no sizes.
            foreach (string folder in Constants.FontPaths)
            {
                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    if (Path.GetExtension(file).Equals(".ttf", StringComparison.OrdinalIgnoreCase))
                    {
                        string filename = Path.GetFileName(file);
                        list.Add(filename);
                    }
                }
            }

            list.Sort();

            string sb = "";
            foreach (string n in list)
            {
                if (sb.Length > 0)
                {
                    sb += "\r\n";
                }

                sb += n;
            }

            // An empty string here means no .ttf file was found in any of the folders.
            if (sb.Length == 0)
            {
                UI.MessageBox.Show("No files on device");
                return;
            }

            UI.MessageBox.Show("Local documents", sb);
        }

        //***************************************************
        public override void BarcodeScan(string barcode, bool drop_keyboard)
        {
            // On this screen a scan is not sent to any form; it only shows a test dialog with the
            // decoded barcode.
            UI.MessageBox.Show(Locale.Res.DlgScanTest, Locale.Res.DlgBarcode0Msg.Fmt(barcode));
        }

        //***************************************************
        public override void SocketMobileStateChanged()
        {
            // These device callbacks refresh the page that shows the matching scanner's state. CYNENIA
            // is on the second scanner page.
            Scanner.Refresh();
        }

        //***************************************************
        public override void GalteTecStateChanged()
        {
            // The GalteTec state line is on the first scanner page, so that page is refreshed.
            Scanner.Refresh();
        }

        //***************************************************
        public override void EMDKStateChanged()
        {
            // EMDK status is also shown on the first scanner page.
            Scanner.Refresh();
        }

        //***************************************************
        public override void HoneywellStateChanged()
        {
            // The Honeywell status line is on the first scanner page as well.
            Scanner.Refresh();
        }

        //***************************************************
        public override void CyneniaStateChanged()
        {
            // CYNENIA's status field lives on ScannerPage2, so that page is refreshed.
            Scanner2.Refresh();
        }

        //***************************************************
        public override void UrlDemoDone(StringMap query)
        {
            // Refreshes each page's top control so its fields read their values again, including
            // values that changed outside the controls.
            foreach (UI.TabPage page in Pages)
            {
                page.TopControl.Refresh();
            }
        }

        //=======================================================
        class Page : UI.TabPage
        {
            //*****************************************************
            public Page(UI.DrabelioActivity activity, string name, Controls.GroupBox section) :
            base(activity, name, null)
            {
                // The section box becomes the only direct child of the page's top control.
                TopControl.AddControl(section);
            }
        }

        //=======================================================
        // Base class for preferences.
        // Provides main GroupBox for a page or a row
        public abstract class PrefBox : Controls.GroupBox
        {
            /// <summary>
            /// Used to name the page when the section gets its own tab, which happens on phones
            /// only.
            /// </summary>
            public string                TabName { get; protected set; }           // For tabs
            /// <summary>
            /// Shown as the box header on tablets only; see the base call below.
            /// </summary>
            public string                BoxName { get; protected set; }           // For headers

            //*****************************************************
            public PrefBox(Window window, string tab_name, string box_name,
                           bool vertical = true, bool draw_box = true, bool equal_size = false) :
                    base((Context)window, new StaticControlData(DrabelioApplication.IsTablet ? box_name : ""), vertical, draw_box, equal_size)
            {
                TabName = tab_name;
                BoxName = box_name;
            }

            //*****************************************************
            public PrefBox(Window window, string name, bool vertical = true, bool draw_box = true, bool equal_size = false) :
                this(window, name, name, vertical, draw_box, equal_size)
            {
            }
        }

        //=======================================================
        public class GeneralPage : PrefBox
        {
            //-------------------------------------------------
            Controls.CheckboxField MultipleNetworkField;

            /// <summary>
            /// The owning window, needed to rebuild the sections, to save, and to start the email
            /// activity.
            /// </summary>
            Window _Window;
            /// <summary>
            /// Log handle that backs the read-only log size field and ClearLog.
            /// </summary>
            XmlLib.XmlComm Comm;
            /// <summary>
            /// Kept so LogChanged can refresh the checkbox after turning logging back off.
            /// </summary>
            readonly Controls.CheckboxField LogFlag;
            /// <summary>
            /// Read-only size display; ClearLog refreshes it so the new size shows.
            /// </summary>
            readonly Controls.TextField     LogSize;

            //*****************************************************
            public GeneralPage(Window window) :
                    base(window, Locale.Res.TabGeneral)
            {
                _Window = window;
                
                // The label array is "Grid" then "Table", and the combo's default is its first
                // entry, "Grid".
                List<string> launchLabels = new List<string>();
                launchLabels.Insert(0, "Grid");
                launchLabels.Add("Table");
                AddControl(new Controls.ComboBox(window,
                    new PrefStr("General", "LauncherType", Locale.Res.PrefGeneralLauncherType, launchLabels[0], false, "", null, true, false, launchLabels.ToArray())));

                // The multiple-networks option is hidden when System/NoMultiNetworks is set, and
                // MultipleNetworkField then stays null; Trial checks for that.
                if (!Preferences.Bool("System", "NoMultiNetworks"))
                {
                    MultipleNetworkField = new Controls.CheckboxField(window, new PrefBool("General", "UseScriptNetwork", Locale.Res.PrefGeneralMultipleNetworks));
                    // Changing this checkbox rebuilds the whole window so that network sections
                    // are added or removed.
                    MultipleNetworkField.Changed = window.MultipleNetChanged;
                    AddControl(MultipleNetworkField);
                }

                AddControl(new Controls.CheckboxField(window,
                    new PrefBool("General", "AutoCorrect", Locale.Res.PrefGeneralAutoCorrect, true)));

                // AutoLabel is turned off for these two checkboxes and left at its default for the
                // others.
                var pref = new PrefBool("General", "Cleanup", Locale.Res.PrefGeneralClearCache);
                pref.AutoLabel = false;
                AddControl(new Controls.CheckboxField(window, pref));

                pref = new PrefBool("General", "HideClearCacheIcon", Locale.Res.PrefGeneralHideClearCache);
                pref.AutoLabel = false;
                AddControl(new Controls.CheckboxField(window, pref));

                Comm = new XmlLib.XmlComm(true);

                AddControl(LogFlag = new Controls.CheckboxField(window,
                        new PrefBool("General", "CommLog", Locale.Res.PrefGeneralLogging)));

                // Handles the case where logging is turned on while the log is already full; see
                // LogChanged.
                LogFlag.Changed = LogChanged;

                AddControl(LogSize = new Controls.TextField(window,
                        new PropertyFieldData(Comm, "LogSizeText", Locale.Res.LabelSize, true, false)));

                GroupBox rowTop = GroupBox.Row(window, true);
                AddControl(rowTop);
                rowTop.AddControl(new Controls.Button(window, Locale.Res.PrefGeneralClearLog, () => ClearLog(), false));
                rowTop.AddControl(new Controls.Button(window, Locale.Res.PrefGeneralEmailLog, () => EmailLog(), false));

                AddControl(new Controls.TextField(window,
                        new StaticFieldData("4.2.2326.3195", Locale.Res.PrefGeneralVersion)));

                // The build date is worked out from the assembly version number; see CompileDate.
                AddControl(new Controls.TextField(window,
                        new StaticFieldData(CompileDate().ToString(), Locale.Res.PrefGeneralBuildDate)));

                // The demo registration button is shown only while Network/DRABELIOServer is
                // empty.
                if (String.IsNullOrEmpty(Preferences.Str("Network", "DRABELIOServer")))
                {
                    AddControl(new Controls.Button(window, Locale.Res.PrefGeneralDemoRegistration, Register, false));
                }
                // Hard reset button; see ResetToDefaults for what it erases.
                AddControl(new Controls.Button(window,
                        Locale.Res.ButtonReset, ResetToDefaults, true));
            }
            

            /// <summary>
            /// Works out a date from the assembly version, read as a count of days from the fixed
            /// base date (Build) plus a count of two-second steps since midnight (Revision).
            /// Example: Build 100 and Revision 1800 add 100 days and 3600 seconds, so the result is
            /// one hour into the hundredth day after the base.
            /// </summary>
            DateTime CompileDate()
            {
                DateTime dt = new DateTime(2000, 1, 1);

                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // Build goes in as whole days.
                dt = dt.Add(new TimeSpan(version.Build, 0, 0, 0));
                // Revision counts two-second units, so it is doubled before being added as
                // seconds.
                dt = dt.Add(new TimeSpan(0, 0, version.Revision * 2));

                return dt;
            }

            //*****************************************************
            void Trial()
            {
                if (!_Window.Manager.Check())
                {
                    return;
                }

                // Writes a fixed trial configuration into the default network's section; button
                // index 1 is "Yes".
                UI.MessageBox.Ask("Setup for trial", "Replace network settings with trial mode configuration?", new string[] { "No", "Yes" }, button =>
                    {
                        if (button == 1)
                        {
                            string section = Preferences.NetworkSectionName("");

                            Preferences.Instance[section, "DRABELIOServer"] = "us.contoso.example";
                            Preferences.Instance[section, "DBServer"] = "";
                            Preferences.Instance[section, "username"] = "appadmin";
                            Preferences.Instance[section, "password"] = "";
                            Preferences.Instance[section, "timeout"] = "60";

                            // When the multiple-networks checkbox exists, it is switched off and
                            // the window rebuilt, so only the default network (now holding the
                            // trial settings) remains.
                            if (MultipleNetworkField != null)
                            {
                                MultipleNetworkField.SetState(false);
                                _Window.MultipleNetChanged(MultipleNetworkField, EventArgs.Empty);
                            }
                        }
                    }
                );
            }

            //*****************************************************
            public static void Register()
            {
                // Only opens a registration page in the browser on "Yes"; nothing in the settings
                // is changed here.
                UI.MessageBox.Ask("Register for trial account?", "This will replace the network settings with the trial mode configuration", new string[] { "No", "Yes" }, button =>
                    {
                        if (button == 1)
                        {
                            UI.External.ShowUrl("http://contoso.example/landing/demo-registration/");
                        }
                    }
                );
            }

            //*****************************************************
            void ResetToDefaults()
            {
                if (!_Window.Manager.Check())
                {
                    return;
                }

                // Button index 1 is "Yes"; any other answer leaves every file in place.
                UI.MessageBox.Ask(Locale.Res.DlgHardResetTitle, Locale.Res.DlgHardResetMsg, new string[] { Locale.Res.DlgNo, Locale.Res.DlgYes }, button =>
                    {
                        if (button == 1)
                        {
                            // Deletes every file directly in the home folder, which removes the
                            // stored settings along with any documents there.
                            foreach (var file in Directory.EnumerateFiles(Constants.HomePath))
                            {
                                File.Delete(file);
                            }

                            UI.MessageBox.Show(Locale.Res.DlgHardResetDone);

                            // Reload defaults and script
                            Preferences.Instance.Load();
                            // The order matters: settings are reloaded first (from defaults, now
                            // that the files are gone), then the sections are rebuilt so their
                            // fields show those values, then scripts are reloaded.
                            _Window.BuildPrefs();
                            ScriptManager.Instance.Reload();

                            // Save stores the defaults and then closes the preferences screen.
                            _Window.Save();
                        }
                    }
                );
            }

            //*****************************************************
            void ClearLog()
            {
                Comm.ClearLog();
                // Refreshes the size field so it shows the log's size right after clearing.
                LogSize.Refresh();
            }

            //*****************************************************
            void EmailLog()
            {
                // The recipient comes from System/LogEmail, with a built-in address used when that
                // setting is not set.
                string address = Preferences.Str("System", "LogEmail", "support@contoso.example");

                // The log is attached through a content URI rather than a file path, so the
                // receiving email app can open it.
                Android.Net.Uri uri = UI.External.GetContentUriForFile(XmlLib.XmlComm.LogFilepath, true);

                // The send intent carries the recipient, subject, body and the log stream; a
                // chooser lets the user pick the app.
                Intent emailIntent = new Intent(Intent.ActionSend);
                emailIntent.SetType("text/plain");
                emailIntent.PutExtra(Intent.ExtraEmail, new String[] { address });
                emailIntent.PutExtra(Intent.ExtraSubject, "Log data");
                emailIntent.PutExtra(Intent.ExtraText, "Log data");
                emailIntent.PutExtra(Intent.ExtraStream, uri);

                // If no activity can handle the chooser, the exception is caught and shown as a
                // message.
                try
                {
                    _Window.StartActivity(Intent.CreateChooser(emailIntent, "Email log data with..."));
                }
                catch (Exception exc)
                {
                    UI.MessageBox.Show("Email failed", exc);
                }
            }

            //*****************************************************
            void LogChanged(object sender, EventArgs args)
            {
                // Acts only when logging is now on and the log is already full; turning logging
                // off never prompts.
                if (Preferences.Bool("General", "CommLog") && Comm.LogFull)
                {
                    UI.MessageBox.Ask("Log full", "Erase log?", new string[] { "Yes", "No" }, button =>
                        {
                            // Index 0 is "Yes": the log is cleared and logging stays on.
                            if (button == 0)
                            {
                                ClearLog();
                            }
                            else
                            {
                                // "No" switches logging back off in the settings and refreshes the
                                // checkbox, since the user's tick is being undone.
                                Preferences.Set("General", "CommLog", false);
                                LogFlag.Refresh();
                            }
                        }
                    );
                }
            }
        }

        //=======================================================
        public class NetworkPage : PrefBox
        {
            /// <summary>
            /// The owning window, used for the manager check and passed on to the static
            /// TestConnection.
            /// </summary>
            Window _Window;
            /// <summary>
            /// The network name as given; it is empty for the default network. TestConnection uses
            /// it to find the matching script.
            /// </summary>
            string _name;
            /// <summary>
            /// The settings section that stores this network's fields, worked out from the name.
            /// </summary>
            string _section;

            //*************************************************
            public NetworkPage(Window window, string name, Script.NetworkInfo[] networks) :
                    base(window, Preferences.NetworkTabName(name), Preferences.NetworkSectionLabel(name))
            {
                _Window = window;
                _name  = name;
                _section = Preferences.NetworkSectionName(name);

                // This server setting is passed as the last PrefStr or PrefInt argument to the
                // fields below and to the Test action; the change handler at the end refreshes the
                // section when the server is edited.
                var server     = new PrefStr(_section, "DRABELIOServer", Locale.Res.LabelGatewayServer);
                var drabelio_ctrl   = new Controls.TextField(window, server, 1, false, false, false, false, null, false);
                AddControl(drabelio_ctrl);

                AddControl(new Controls.TextField(window,
                    new PrefStr(_section, "DBServer", Locale.Res.LabelDBServer, "", false, "", server), 1, false, false, false, false, null, false));

                AddControl(new Controls.TextField(window,
                    new PrefStr(_section, "username", Locale.Res.LabelUsername, "", false, "", server), 1, false, false, false, false, null, false));

                AddControl(new Controls.TextField(window,
                    new PrefStr(_section, "password", Locale.Res.LabelPassword, "", false, "", server), 1, true, false, false, false, null, false));

                // .Result blocks until the fingerprint check finishes, so the section is not built
                // until the answer is known.
                var touchFinger = Plugin.Fingerprint.CrossFingerprint.Current.IsAvailableAsync(true).Result;

                // The fingerprint option is offered only on Android M or later and when the
                // fingerprint check returns true.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M && touchFinger)
                {
                    var flag1 = new Controls.CheckboxField(_Window, new PrefBool(Preferences.NetworkTabName(_section), "UseTouchID", Locale.Res.LabelUseFingerprints));
                    // Besides its own setting, the checkbox copies its state into
                    // Network/UseTouchID whenever it changes.
                    flag1.Changed = (s, e) =>
                    {
                        Preferences.Set("Network", "UseTouchID", flag1.Switch.Checked);
                    };

                    AddControl(flag1);
                }

                // Timeout slider from 0 to 600 with a default of 60; Connect multiplies this value
                // by 1000 to get milliseconds.
                AddControl(new Controls.SliderField(window,
                    new PrefInt(_section, "timeout", Locale.Res.LabelTimeout, 60, false, 0, server),
                    0, 600, 0));

                AddControl(new Controls.ComboBox(window,
                    new PrefStr(_section, "Encryption", Locale.Res.LabelEncryption, "None", false, "", server, true, false,
                                new string[] { "None", "Shared", "Private" })));

                GroupBox rowTop = GroupBox.Row(window, true);
                AddControl(rowTop);
                // The Test button takes the server setting as its dependency, like the fields
                // above.
                rowTop.AddControl(new Controls.Button(window,
                                    new DependantAction(Locale.Res.PrefNetworkTest, TestConnection, server), true));


                rowTop.AddControl(new Controls.Button(window, Locale.Res.ButtonClear, ClearConnection, (Color)Setup.Instance.ButtonNormalColor));
                
                // Refresh on changes (enable auth fields)
                drabelio_ctrl.Changed = (s, e) => Refresh();
            }

            //*****************************************************
            void TestConnection()
            {
                // Tests this section's network through the shared static routine, with no success
                // callback.
                TestConnection(_Window, _name);
            }

            //*****************************************************
            public static void TestConnection(UI.DrabelioActivity activity, string name, Action success = null, bool app_manager_only = false)
            {
                // Shared by this page and by callers elsewhere. success replaces the result
                // dialog, and app_manager_only ignores the script settings in favour of the plain
                // preferences.
                if (!activity.Manager.Check())
                {
                    return;
                }

                // Example: an empty name maps to the default network's section, and each named
                // network maps to a section of its own.
                string section = Preferences.NetworkSectionName(name);

                StringMap options = null;
                string dispatch_module = null;

                // If networks are supported, use preferences.
                //     If defined, use the corresponding scripts parameters to connect.
                // Otherwise just use preferences
                if (String.IsNullOrEmpty(Preferences.Instance[section, "DRABELIOServer"]))
                {
                    UI.MessageBox.Show("Contoso server is not defined for this network");
                    return;
                }

                // A named network takes its options from the first script whose network name
                // matches exactly. License name, version, client and client id are added to the
                // options from GetConnOptions.
                if (!String.IsNullOrEmpty(name))
                {
                    foreach (Script script in ScriptManager.Instance.ToArray())
                    {
                        if (script.Network.Name.Equals(name))
                        {
                            options = Preferences.Instance.GetConnOptions(script.Network);
                            dispatch_module = script.Network.DispatchModule;
                            options["license_name"]           = script.Network.LicenseName;
                            options["license_version"]        = script.Network.LicenseVersion.ToString();
                            options["license_client"]         = "android";
                            options["license_client_id"]      = script.Network.LicenseClientId.ToString();
                            break;
                        }
                    }
                }
                else
                {
                    // For the default network, the first script that has no network name, or whose
                    // named network has no server set, uses the default connection, so its options
                    // are used.
                    foreach (Script script in ScriptManager.Instance.ToArray())
                    {
                        string n = script.Network.Name;
                        if (String.IsNullOrEmpty(n) || String.IsNullOrEmpty(Preferences.Instance[Preferences.NetworkSectionName(n), "DRABELIOServer"]))
                        {
                            options = Preferences.Instance.GetConnOptions(script.Network);
                            dispatch_module = script.Network.DispatchModule;
                            options["license_name"] = script.Network.LicenseName;
                            options["license_version"] = script.Network.LicenseVersion.ToString();
                            options["license_client"] = "android";
                            options["license_client_id"] = script.Network.LicenseClientId.ToString();
                            break;
                        }
                    }
                }
                // With no matching script, or when only the app manager is wanted, the options are
                // built from this section's stored fields, and the dispatch module is
                // DispatchScript.dll.
                if (options == null || app_manager_only)
                {
                    dispatch_module = "DispatchScript.dll";
                    options = new StringMap();
                    options["DRABELIOServer"] = Preferences.Str(section, "DRABELIOServer");
                    options["timeout"] = Preferences.Str(section, "timeout");
                    options["server"] = Preferences.Str(section, "DBServer");
                    options["username"] = Preferences.Str(section, "username");
                    options["password"] = Preferences.Str(section, "password");
                    
                    options["platform"] = "android";
                    options["license_client"] = "android";
                }

                // These values are added whichever way the options were built. Example: with the
                // culture en-US, locale is "en" and region is "en-US".
                options["device"] = Cache.Conn.DefaultLicenseDevice;
                options["locale"] = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                options["region"] = System.Globalization.CultureInfo.CurrentCulture.Name;

                // Push registration details are sent only when the device has a push id.
                if (!String.IsNullOrEmpty(Constants.PushDeviceId))
                {
                    options["pushid"]  = Constants.PushDeviceId;
                    options["platform"] = "android";
                    options["pushversion"] = "4.2.2326.3195";
                }

                UI.MessageBox.Catch(() =>
                {
                    // The connection runs as a manager task with a single step. The finished
                    // callback does its work only when the task succeeded; msg is the text
                    // returned by Connect.
                    activity.Manager.Start<string>((task) =>                 // Function
                    {
                        task.Init(Locale.Res.PrefNetworkTestConnection, 1);
                        return Connect(task, section, dispatch_module, options);
                    }
                    ,
                    (task, msg) =>                          // Finished
                    {
                        if (task.Success)
                        {
                            // A successful login updates the security activity for this network
                            // name before any callback or dialog.
                            Security.Manager.Instance.UpdateActivity(name);

                            if (success != null)
                            {
                                success();
                            }
                            else
                            {
                                UI.MessageBox.Show(Locale.Res.PrefNetworkConnectedToServer, msg);
                            }
                        }
                    });
                });
            }

            //*****************************************************
            public static string Connect(TaskInstance task, string section, string dispatch_module, StringMap options)
            {
                // "DRABELIOServer" is taken out of the options so it is not sent as a login field.
                string server = options["DRABELIOServer"];
                // Taking the server out of the options keeps it out of the LOGIN fields built
                // below.
                options.Remove("DRABELIOServer");

                // Options from GetConnOptions carry the key in lower case.
                if (String.IsNullOrEmpty(server))
                {
                    server = options["drabelioserver"];
                    options.Remove("drabelioserver");
                }

                // The connection is disposed when the block ends, on success or on error;
                // task.Comm lets the running task reach it while it is open.
                using (var comm = new XmlLib.XmlComm(false))
                {
                    task.Comm = comm;

                    task.Subtitle = Locale.Res.MsgConnectTo0.Fmt(server);

                    // Connects to the server and loads the dispatch module before the login step
                    // starts.
                    comm.ConnectAndLoad(server, dispatch_module, true);

                    task.Step("Login");

                    // Every remaining option becomes a field of the LOGIN request, whatever its
                    // name.
                    XmlLib.XmlNode xmlreq = new XmlLib.XmlNode("LOGIN", null, false);

                    foreach (KeyValuePair<string, string> pair in options)
                    {
                        xmlreq.Set(pair.Key, pair.Value);
                    }

                    // The stored timeout is in seconds, with 20 used when none is set. Example: 60
                    // becomes 60000 ms.
                    int timeout = Preferences.Int(section, "timeout", 20) * 1000;

                    var xmlin = comm.WriteAndRead(xmlreq, timeout);


                    // A positive LockTime in the reply is passed to the security manager for this
                    // section; zero or absent does nothing here.
                    int locktime = xmlin.Int("LockTime");

                    if (locktime > 0)
                    {
                        Security.Manager.Instance.CheckExpired(section, locktime);
                    }

                    // The server's messages become the task's result, and TestConnection shows
                    // them on success.
                    return xmlin.GetMessages();
                }
            }

            void ClearConnection()
            {
                if (!_Window.Manager.Check())
                {
                    return;
                }

                // Each direct child that is a field has its value set to null and is then reloaded
                // from that data; buttons and other non-field children are skipped.
                foreach (Controls.ControlBase control in Controls)
                {
                    if (control is Controls.FieldBase)
                    {
                        Controls.FieldBase f = (Controls.FieldBase)control;
                        f.FieldData.SetObj(null);
                        f.GetFromData();
                    }
                }

                // The refresh brings the dependent fields up to date with the now-empty server.
                Refresh();
            }
        }

        //=======================================================
        public class ScannerPage : PrefBox
        {
            Window _Window;

            //*****************************************************
            public ScannerPage(Window window) :
                    base(window, Locale.Res.TabScanner, "", true, false)
            {
                // Builds one group per scanner type; the NFC group is added only when an enabled
                // NFC adapter is found.
                _Window = window;

                // Default scanner
                Controls.GroupBox grp;

                grp = new Controls.GroupBox(_Window, Locale.Res.LabelCameraScanner);
                AddControl(grp);
                // Camera scanner mode, one of three fixed values, with "App Controlled" as the
                // default.
                grp.AddControl(new Controls.ComboBox(window,
                        new PrefStr("Camera", "Mode", Locale.Res.LabelMode, "App Controlled", false, "", null, true, false,
                                new string[] { "App Controlled", "Always Available", "Never Available" })));

                // Socket Mobile scanner
                grp = new Controls.GroupBox(_Window, Locale.Res.LabelSocketMobileScanner);
                AddControl(grp);

                Controls.CheckboxField flagSocket = new Controls.CheckboxField(_Window,
                        new PrefBool("SocketMobile", "Enable", Locale.Res.LabelEnable));

                // Toggling Socket Mobile resets its connection; see SocketMobileEnabledChanged.
                flagSocket.Changed = SocketMobileEnabledChanged;

                grp.AddControl(flagSocket);

                grp.AddControl(new Controls.TextField(_Window,
                                new PropertyFieldData(UI.DrabelioApplication.Instance, "SocketMobileDevice", Locale.Res.LabelState, true, false)));

                // GalteTec scanner
                grp = new Controls.GroupBox(_Window, Locale.Res.LabelGalteTecScanner);
                AddControl(grp);

                Controls.CheckboxField flagPM;
                grp.AddControl(flagPM = new Controls.CheckboxField(_Window,
                        new PrefBool("GalteTec", "Enable", Locale.Res.LabelEnable)));

                // Turning GalteTec on or off restarts its connection.
                flagPM.Changed = GalteTecEnabledChanged;

                // The device list shows only when Bluetooth exists and there are bonded devices.
                // Otherwise the GalteTec group has just the enable switch.
                Android.Bluetooth.BluetoothAdapter ba = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;

                // The device list needs a Bluetooth adapter and a bonded device set; otherwise
                // only the enable switch is shown.
                if (ba != null && ba.BondedDevices != null)
                {
                    var list = ba.BondedDevices.Where(n => n.BondState == Android.Bluetooth.Bond.Bonded).ToList();
                    if (list != null)
                    {
                        // Devices are sorted by name, with a null name treated as empty, and then
                        // by address, so devices with the same name keep a fixed order.
                        list.Sort((x, y) =>
                        {
                            int r = (x.Name ?? "").CompareTo(y.Name ?? "");
                            if (r == 0)
                            {
                                r = (x.Address ?? "").CompareTo(y.Address ?? "");
                            }
                            return r;
                        });

                        // Devices with no name are listed by their address. The chosen text is
                        // stored as GalteTec/name.
                        var channels = list.Select(n => String.IsNullOrEmpty(n.Name) ? n.Address : n.Name).ToArray();

                        Controls.ComboBox combo;
                        grp.AddControl(combo = new Controls.ComboBox(window,
                            new PrefStr("GalteTec", "name", Locale.Res.LabelDevice, "", false, "", null, true, false, channels), true, true));

                        // Choosing another device restarts the GalteTec connection, the same
                        // as toggling enable.
                        combo.Changed = GalteTecEnabledChanged;

                        grp.AddControl(new Controls.TextField(_Window,
                                        new PropertyFieldData(UI.DrabelioApplication.Instance, "GalteTecDevice", Locale.Res.LabelState, true, false)));
                    }
                }

                // EMDK scanner
                grp = new Controls.GroupBox(_Window, Locale.Res.LabelEMDKScanner);
                AddControl(grp);

                Controls.CheckboxField honeywellFlag;
                grp.AddControl(honeywellFlag = new Controls.CheckboxField(_Window,
                        new PrefBool("EMDK", "Enable", Locale.Res.LabelEnable)));

                honeywellFlag.Changed = EMDKEnabledChanged;

                grp.AddControl(new Controls.TextField(_Window,
                                new PropertyFieldData(UI.DrabelioApplication.Instance, "EMDKStatus", Locale.Res.LabelState, true, false)));

                // NFC scanner
                try
                {
                    // The whole NFC lookup is wrapped in try, so any error is written to the
                    // console and the rest of the page is still built.
                    Android.Nfc.NfcManager manager = (Android.Nfc.NfcManager)_Window.GetSystemService(Context.NfcService);
                    if (manager != null)
                    {
                        Android.Nfc.NfcAdapter adapter = manager.DefaultAdapter;

                        if (adapter != null && adapter.IsEnabled)
                        {
                            grp = new Controls.GroupBox(_Window, Locale.Res.LabelNFCScanner);
                            AddControl(grp);

                            // Each option pairs a display label with the encoding name that gets
                            // stored; "utf-8" is the default.
                            var code_opts = new OptionList();
                            code_opts.Add("Unicode", "utf-8");
                            code_opts.Add("ANSI Latin 1; Western European", "Windows-1252");

                            grp.AddControl(new Controls.ComboBox(_Window, new PrefStr("Nfc", "Language",
                                    Locale.Res.LabelCodepage, "utf-8", false, "", null, true, false, code_opts), false));

                            grp.AddControl(new Controls.CheckboxField(_Window,
                                    new PrefBool("Nfc", "SkipReadOnly", Locale.Res.LabelSkipReadonly)));

                            grp.AddControl(new Controls.CheckboxField(_Window,
                                    new PrefBool("Nfc", "SkipID", Locale.Res.LabelSkipID)));

                            grp.AddControl(new Controls.CheckboxField(_Window,
                                    new PrefBool("Nfc", "Beep", Locale.Res.LabelBeep)));
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.GetMessage());
                }

                //Honeywell
                grp = new Controls.GroupBox(_Window, Locale.Res.LabelHoneywellScanner);
                AddControl(grp);

                // The variable from the EMDK group is reused for the Honeywell checkbox; the EMDK
                // checkbox keeps the handler already assigned to it.
                grp.AddControl(honeywellFlag = new Controls.CheckboxField(_Window, new PrefBool("Honeywell", "Enable", Locale.Res.LabelEnable)));

                honeywellFlag.Changed = HoneywellEnabledChanged;

                grp.AddControl(new Controls.TextField(_Window, new PropertyFieldData(UI.DrabelioApplication.Instance, "HoneywellStatus", Locale.Res.LabelState, true, false)));

            }
            
            public void SocketMobileEnabledChanged(object sender, EventArgs e)
            {
                // The reset is called with true every time, whichever way the box was toggled.
                DrabelioApplication.Instance.SocketMobileReset(true);
                Refresh();
            }
            
            public void GalteTecEnabledChanged(object sender, EventArgs e)
            {
                DrabelioApplication.Instance.GalteTecReset(true);
                Refresh();
            }
            
            public void EMDKEnabledChanged(object sender, EventArgs e)
            {
                // The new state is read back from the settings, so the handler relies on the
                // checkbox having written its value before Changed fires.
                bool enable = Preferences.Bool("EMDK", "Enable", false);
                DrabelioApplication.Instance.ResetEMDK(enable);
                Refresh();
            }

            /// <summary>
            /// async void, because it is an event handler: the page refreshes only after Enable
            /// completes, and the control returns to the caller at the first await.
            /// </summary>
            public async void HoneywellEnabledChanged(object sender, EventArgs e)
            {
                bool enable = Preferences.Bool("Honeywell", "Enable", false);
                await HoneywellScannerManager.Instance.Enable(enable);
                Refresh();
            }
        }

        //=======================================================
        public class ScannerPage2 : PrefBox
        {
            Window _Window;
            /// <summary>
            /// The shared Scanndy instance; its Changed event is subscribed in the constructor and
            /// unsubscribed in Cleanup.
            /// </summary>
            Panmobile.Scanndy _PanmobilScanner;

            /// <summary>
            /// Controls are kept in fields, although only EnableFlag's handler and the refreshes
            /// touch them after construction.
            /// </summary>
            Controls.CheckboxField EnableFlag;
            Controls.CheckboxField ScompFlag;
            Controls.CheckboxField NullFlag;

            Controls.SliderField   Timer;
            Controls.SliderField   ReadLength;

            Controls.ComboBox      Language;

            //*****************************************************
            public ScannerPage2(Window window) :
                    base(window, Locale.Res.TabScanner + " 2", "", true, false)
            {
                _Window = window;

                _PanmobilScanner = Panmobile.Scanndy.Instance;
                // The instance outlives this page, so the handler must be removed in Cleanup, or
                // the event would keep refreshing a page that is gone.
                _PanmobilScanner.Changed += PanmobilChanged;

                Controls.GroupBox grp;

                grp = new Controls.GroupBox(_Window, "Panmobil smartSCANNDY");
                AddControl(grp);

                // The enable setting is also passed as the dependency of every other Scanndy field
                // below.
                var panmobilEnable = new PrefBool("Scanndy", "Enable", Locale.Res.LabelEnable, false, false, true);

                EnableFlag = new Controls.CheckboxField(_Window, panmobilEnable);

                EnableFlag.Changed = (s, e) =>
                {
                    PanmobilEnabledChanged();
                };

                grp.AddControl(EnableFlag);

                ScompFlag = new Controls.CheckboxField(_Window,
                                new PrefBool("Scanndy", "UseSComP", Locale.Res.LabelUseSComP, false, false, false, panmobilEnable));
                grp.AddControl(ScompFlag);

                NullFlag = new Controls.CheckboxField(_Window,
                                new PrefBool("Scanndy", "NullToSpace", Locale.Res.LabelNullToSpace, false, false, false, panmobilEnable));
                grp.AddControl(NullFlag);

                // Timeout slider from 0 to 10 with a default of 5.
                Timer = new Controls.SliderField(window,
                                new PrefInt("Scanndy", "timeout", Locale.Res.LabelTimeout, 5, false, 0, panmobilEnable),
                                0, 10, 0);
                grp.AddControl(Timer);

                // Read-length slider from 0 to 256 with a default of 16.
                ReadLength = new Controls.SliderField(window,
                                new PrefInt("Scanndy", "UserReadLen", Locale.Res.LabelUserReadLen, 16, false, 0, panmobilEnable),
                                0, 256, 0);
                grp.AddControl(ReadLength);

                var code_opts = new OptionList();
                code_opts.Add("Unicode", "utf-8");
                code_opts.Add("ANSI Latin 1; Western European", "Windows-1252");

                Language = new Controls.ComboBox(window, new PrefStr("Scanndy", "Language", 
                                                            Locale.Res.LabelCodepage, 
                                                            "utf-8", false, "", panmobilEnable, true, false, 
                                                            code_opts), false);
                grp.AddControl(Language);

                grp.AddControl(new Controls.TextField(_Window,
                                new PropertyFieldData(_PanmobilScanner, "State", Locale.Res.LabelState, true, false)));

                grp.AddControl(new Controls.TextField(_Window,
                                new PropertyFieldData(_PanmobilScanner, "Device", Locale.Res.LabelDevice, true, false)));

                // Applies the stored enable state to the scanner as soon as the page is built, not
                // only when the box is toggled.
                PanmobilEnabledChanged();

                //CYNENIA
                grp = new Controls.GroupBox(_Window, "CYNENIA scanner");
                AddControl(grp);

                // Every CYNENIA field below takes this enable setting as its dependency.
                var cyneniaEnable = new PrefBool("Cynenia", "Enable", Locale.Res.LabelEnable, false, false, true);
                var tslflagEnable = new Controls.CheckboxField(_Window, cyneniaEnable);
                tslflagEnable.Changed = (s, e) =>
                {
                    CyneniaEnableChanged();
                };

                grp.AddControl(tslflagEnable);

                //Max Tag Data
                grp.AddControl(new Controls.SliderField(_Window,
                                new PrefInt("Cynenia", "MaxSize", "Max data len", 0, false, 0, cyneniaEnable), 0, 99, 0));

                //CYNENIA transmit power level
                var readRequest = new ObleMex.Rfid.AsciiProtocol.Commands.ReadTransponderCommand();
                // The power slider uses the range reported by the CYNENIA command and defaults to the
                // maximum.
                int min = readRequest.MinimumOutputPower;
                int max = readRequest.MaximumOutputPower;
                // The power slider's range comes from the values reported by the CYNENIA read
                // command, and its default is the maximum.
                grp.AddControl(new Controls.SliderField(_Window,
                                new PrefInt("Cynenia", "PowerLevel", "Power Level", max, false, 0, cyneniaEnable), min, max, 0));

                //Buzzer
                grp.AddControl(new Controls.ComboBox(window,
                    new PrefStr("Cynenia", "Buzzer", "Sound", "Off", false, "", cyneniaEnable, true, false,
                            new string[] { "Off", "Low", "Medium", "High" })));

                //vibration
                PrefBool vibrationField = new PrefBool("Cynenia", "Vibration", "Vibration", false, false, true, cyneniaEnable);
                var flag = new Controls.CheckboxField(_Window, vibrationField);
                grp.AddControl(flag);


                //Vibration Duration
                grp.AddControl(new Controls.ComboBox(window,
                    new PrefStr("Cynenia", "Duration", "Duration", "Short", false, "", cyneniaEnable, true, false,
                            new string[] { "Short", "Medium", "Long" })));

                // Shows the CYNENIA state string kept by the application object.
                grp.AddControl(new Controls.TextField(_Window,
                                new PropertyFieldData(UI.DrabelioApplication.Instance, "CyneniaStatus", Locale.Res.LabelDevice, true, false)));

            }

            //*****************************************************
            public override void Cleanup()
            {
                // Removes the handler added in the constructor before the base cleanup.
                _PanmobilScanner.Changed -= PanmobilChanged;

                base.Cleanup();
            }

            //*****************************************************
            void CyneniaEnableChanged(bool force = false)
            {
                // Called from the checkbox with force left false, so the application decides
                // whether to start over.
                DrabelioApplication.Instance.InitCynenia(force);
                Refresh();
            }

            //*****************************************************
            void PanmobilChanged(object sender, EventArgs e)
            {
                // Scanner events can arrive on another thread, and Refresh touches views, so in
                // that case it is posted to the UI thread, where the page may be cleaned up by then.
                if (DrabelioApplication.InvokeRequired)
                {
                    Post(() =>
                        {
                            if (Controls != null)
                                Refresh();
                        }
                    );
                }
                else
                {
                    Refresh();
                }
            }

            //*****************************************************
            public void PanmobilEnabledChanged()
            {
                // Reads the enable flag from the settings, so after Restore's reload the scanner
                // follows the stored value again.
                bool enable = Preferences.Bool("Scanndy", "Enable", false);
                _PanmobilScanner.Enable(enable);
                Refresh();
            }
        }

        //=======================================================
        public class AutoUpdatePage : PrefBox
        {
            //*****************************************************
            public AutoUpdatePage(Window window) : base(window, Locale.Res.TabUpdate, "", true, false)
            {
                // Two groups: how updates run, and what triggers them.
                Controls.GroupBox grp;
                grp = new Controls.GroupBox(window, Locale.Res.LabelAutoUpdateOptions);
                AddControl(grp);

                grp.AddControl(new Controls.CheckboxField(window,
                    new PrefBool("AutoUpdate", "AutoBGOnly", Locale.Res.LabelUpdateInBackground, false, false, true, null, true, true)));

                grp.AddControl(new Controls.CheckboxField(window,
                    new PrefBool("AutoUpdate", "AutoNoForeground", Locale.Res.LabelDontUpdateActive, false, false, false, null, true, true)));

                grp = new Controls.GroupBox(window, Locale.Res.LabelAutoUpdateTriggers);
                AddControl(grp);
                grp.AddControl(new Controls.CheckboxField(window,
                    new PrefBool("AutoUpdate", "AutoPush", Locale.Res.LabelUpdateOnPush)));

                // The timer setting is the dependency of the interval combo below; the checkbox
                // refreshes the page so the combo follows it.
                var autotimer = new PrefBool("AutoUpdate", "AutoTimer", Locale.Res.LabelUpdateTimer);
                Controls.CheckboxField timerFlag = new Controls.CheckboxField(window, autotimer);
                timerFlag.Changed = (s, e) => Refresh();
                grp.AddControl(timerFlag);

                // Labels pair a count with a minutes or hours word, and each stored value is in
                // minutes. Example: "2 hours" stores "120".
                OptionList options = new OptionList();
                options.Add("5 " + Locale.Res.LabelMinutes, "5");
                options.Add("10 " + Locale.Res.LabelMinutes, "10");
                options.Add("15 " + Locale.Res.LabelMinutes, "15");
                options.Add("30 " + Locale.Res.LabelMinutes, "30");
                options.Add("1 " + Locale.Res.LabelHour, "60");
                options.Add("2 " + Locale.Res.LabelHours, "120");
                options.Add("3 " + Locale.Res.LabelHours, "180");
                options.Add("4 " + Locale.Res.LabelHours, "240");
                options.Add("8 " + Locale.Res.LabelHours, "480");
                options.Add("24 " + Locale.Res.LabelHours, "1440");

                // The default is the "60" entry (one hour); if that value were missing, the first
                // entry would be used instead.
                var defaultOption = options.FindValue("60") ?? options[0];

                grp.AddControl(new Controls.ComboBox(window,
                    new PrefStr("AutoUpdate", "AutoTimerInterval", Locale.Res.LabelTimerInterval, defaultOption.Value, false, "", autotimer, true, false,
                            options)));
            }
        }
    }
}
