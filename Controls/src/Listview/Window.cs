/*
 * Hosts a tabbed list screen driven by an LScript taken from the owning activity. On start it may
 * first lock the screen behind a security check, then runs Script.Init in the background, builds
 * one Tab or Page per tab definition, applies initial updates to a new database and fires the
 * first startup button. Barcode, multi-scan and NFC input go to the current tab or are searched
 * across tabs, which can lead to a local result picker, an online server search or a record-insert
 * dialog. Records open in a Recview.Window after a license check, and pending application
 * transitions (open a record, insert a record) are handled once startup is done.
 */
using System;
using System.Collections.Generic;

using Android.OS;
using Android.App;
using Android.Content;
using Android.Views.InputMethods;
using Android.Views;
using Android.Widget;

using Java.Net;
using Java.IO;

using Cache;
using Recview;
using Common;
using UI;
using System.Linq;
using Lanlavo.Locale;

using Bundle = Android.OS.Bundle;

namespace Listview
{

    public partial class Window : TabFrag<Tab> 
    {

        /// <summary>
        /// Taken from the hosting Listview.Activity in OnCreate, and disposed and set to null in
        /// Cleanup; nearly every other method dereferences it without a null check.
        /// </summary>
        public LScript Script;
        /// <summary>
        /// Points at the most recently created window; Cleanup clears it only while it still points
        /// at this instance, so an older window's cleanup cannot unregister a newer one.
        /// </summary>
        public static Window Instance { get; private set; }
        /// <summary>
        /// The local multi-search result dialog; assigned when MultiSearch shows it and reset by
        /// SearchSelect.
        /// </summary>
        private SelectRecord MultiSearchSelector;
        /// <summary>
        /// The insert-target dialog built by BarcodeInsert; any previous one is disposed before a
        /// new one is made, and Cleanup disposes the last one.
        /// </summary>
        private SelectFormField Selector;
        /// <summary>
        /// Non-null while the online search dialog is open; OnlineSearch's completion step checks
        /// it to choose between opening a new dialog and refreshing the table of the open one, and
        /// OnlineCleanup resets it.
        /// </summary>
        private SelectRecord OnlineSearchSelector;
        /// <summary>
        /// Written by the background step of OnlineSearch and read by its completion step, which
        /// runs afterwards.
        /// </summary>
        private SelectRecord.TableList OnlineSearchItems;
        /// <summary>
        /// Becomes true once the tabs exist; MakeTransition returns without acting until then.
        /// </summary>
        private bool DoneStartup = false;
        /// <summary>
        /// Makes OnStart run initialization only once; later starts only refresh the tabs.
        /// </summary>
        private bool Initialized = false;

        public override void OnCreate(Bundle bundle) {

            MBRequired = 1;
            Title = Res.TitleListview;

            base.OnCreate(bundle);

            ((DrabelioActivity)Activity).SetNavBarColors(false);

            // The window and script point at each other, so the script can reach this window
            // through Script.Window.
            Script = ((Listview.Activity)Activity).Script;
            Script.Window = this;

            // MakeTransition compares this name with the application's transition target to decide
            // whether this window is the one being asked for.
            WindowName = Script.Name;

            Instance = this;

        }

        public override void Cleanup() {

            // Clearing only on a match keeps a newer window's registration intact.
            if (Instance == this)
                Instance = null;

            if (Script != null)
                Script.Dispose();

            Script = null;

            if (Selector != null)
                Selector.Dispose();

            Selector = null;

            base.Cleanup();

        }

        public override void OnStart() 
        {
            base.OnStart();

            // The first start runs initialization, and every later start only redraws the tabs.
            if (!Initialized) {

                // When the script's base is secure and the security manager reports an expiry for
                // its network, the activity is locked with InitWindow as the callback. The early
                // return means initialization waits for that callback instead of running now.
                if (Script.Base.Secure && Security.Manager.Instance.CheckExpired(
                        Script.Base.Network.Name, 0)) {

                    Activity.Lock(Script.Base.Network.Name, InitWindow, false);
                    return;

                }

                InitWindow();

            } else {

                RefreshTabs();

            }

        }

        private void InitWindow() 
        {
            // Set before the background work starts, so an OnStart that arrives while Script.Init
            // is still running does not start a second initialization.
            Initialized = true;

            // Script.Init runs as a managed task, and FinishLoad is passed as the completion
            // delegate; MessageBox.Catch wraps the call that starts it.
            MessageBox.Catch(() =>
                Manager.Start(Script.Init, (t) => FinishLoad())
            );           
        }

        /// <summary>
        /// Runs when Script.Init is over: a script that reached its ready state gets its tabs,
        /// one that failed (the error has been shown) closes the window, and Cleanup then drops
        /// the half-made cache.
        /// </summary>
        private void FinishLoad() {

            if (Script.Ready)
                ContinueFinishLoad();
            else
                Close(true);

        }

        private void ContinueFinishLoad() {

            // For a secure base, security handling starts for the base's network once the script
            // is ready.
            if (Script.Base.Secure)
                Activity.StartSecurity(Script.Base.Network.Name);

            // The activity is flagged as needing location, and it starts watching whether location
            // is available.
            if (Script.Base.LocationRequired) {
                Activity.LocationRequired = true;
                Activity.StartMonitoringLocationAvailibility();
            }

            // HideTabs is copied from the script before any page is added.
            HideTabs = Script.HideTabs;

            // Header and footer loading is wrapped separately, so an error there still lets the
            // tabs be built.
            MessageBox.Catch(LoadHeaderFooter);

            // Each tab definition is built inside its own MessageBox.Catch, so one bad definition
            // does not stop the others. PageDef entries become Page objects, and every other
            // definition becomes a plain Tab.
            foreach (LScript.TabDef tab in Script.Tabs) {
                MessageBox.Catch(
                    delegate {
                        if (tab is LScript.PageDef)
                            this.AddPage(new Page(this, (LScript.PageDef)tab));
                        else
                            this.AddPage(new Tab(this, tab));
                    }
                );
            }

            // The tab strip is reloaded once, after all pages have been added.
            this.ReloadTabs();

            // Set after the tabs exist but before the initial update and startup button. From here
            // on, the CheckTransition call inside ReloadAll can let MakeTransition act.
            DoneStartup = true;

            // A new database first gets the script's InitialUpdates in a background task, and the
            // startup button runs when that finishes. An existing database goes straight to
            // RunStartButton.
            if (Script.Conn.IsNewDatabase) {
                MessageBox.Catch(
                    () => Manager.Start(t => Script.Update(t, Script.InitialUpdates), t => RunStartButton())
                );
            } else {
                RunStartButton();
            }


        }

        /// <summary>
        /// Picks the first button on the current tab flagged Startup, or StartupOnInit when the
        /// database is new. It searches button rows first, then toolbar buttons, then popup
        /// buttons, and the null checks keep the earliest match. For example, on a new database a
        /// StartupOnInit row button wins over a Startup toolbar button.
        /// </summary>
        private void RunStartButton() {

            LScript.Button StartButton = null;

            // ButtonRows is iterated without a null check, so it must be non-null; the toolbar and
            // popup lists may be null.
            foreach (LScript.ButtonList row in Current.TabDef.Table.ButtonRows) {
                foreach (LScript.Button bdef in row) {
                    if (bdef.Startup || (bdef.StartupOnInit && Script.Conn.IsNewDatabase)) {
                        if (StartButton == null)
                            StartButton = bdef;
                    }
                }
            }

            if (Current.TabDef.Table.ToolbarButtons != null) {
                foreach (LScript.Button tdef in Current.TabDef.Table.ToolbarButtons) {
                    if (tdef.Startup || (tdef.StartupOnInit && Script.Conn.IsNewDatabase)) {
                        if (StartButton == null)
                            StartButton = tdef;
                    }
                }
            }

            if (Current.TabDef.Table.PopupButtons != null) {
                foreach (LScript.ButtonList pdef_list in Current.TabDef.Table.PopupButtons) {
                    foreach (LScript.Button pdef in pdef_list) {
                        if (pdef.Startup || (pdef.StartupOnInit && Script.Conn.IsNewDatabase)) {
                            if (StartButton == null)
                                StartButton = pdef;
                        }
                    }
                }
            }

            // A chosen button executes in a managed procedure and ReloadAll runs after it. With no
            // button, ReloadAll runs at once.
            if (StartButton != null) {

                MessageBox.Catch(
                    () => Manager.StartProc(t => {
                            StartButton.Execute(Current.TabDef);
                        }, t => { ReloadAll(); }
                    )
                );
                
            } else {
                ReloadAll();
            }

            // Activate is called on the current tab on both paths.
            Current.Activate();

        }

        public override void OnBackPressed() {

            // When Manager.Check returns false, the back press is ignored. Otherwise the script is
            // closed before the base fragment handles back.
            if(!Manager.Check())
                return;

            Script.Close();

            base.OnBackPressed();

        }


        public override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// The sync argument is not used; only the current tab's table is reloaded, and nothing
        /// happens while no tab is current.
        /// </summary>
        public override void Refresh(bool sync = false) {
            if (Current != null)
                Current.ReloadTable();
        }

        /// <summary>
        /// Menu-item handler form of UpdateAll. Passing null sets asks Script.Update for a full
        /// update, and ReloadAll then reloads every tab.
        /// </summary>
        public void UpdateAll(object sender, UI.MenuItem item) {
            MessageBox.Catch(
                () => Update(null, null, null)
            );
        }

        public void UpdateAll() {
            MessageBox.Catch(
                () => Update(null, null, null)
            );
        }

        /// <summary>
        /// Runs Script.Update in a managed task, then calls ReloadAll with the same sets, so only
        /// tabs whose recordset is among them are reloaded. The optional action runs last, and its
        /// errors are caught separately, so a failing action does not undo the reload.
        /// </summary>
        public void Update(Recordset[] sets, string[] write_keys = null, string[] read_keys = null, Action action = null) {

            Manager.Start(t => Script.Update(t, sets, write_keys, read_keys),
                          t => {

                              ReloadAll(sets);

                              if (action != null)
                                  MessageBox.Catch(() => action());

                          });

        }
            
        /// <summary>
        /// Runs each tab's pending OnStart actions, then reloads the affected tabs. The current tab
        /// gets a full reload. Other tabs are cleared, but those marked HideIfEmpty and ShowActive
        /// are reloaded just before the clear. Afterwards the tab strip is refreshed and, if this
        /// fragment is in front, pending transitions are checked.
        /// </summary>
        public void ReloadAll(Cache.Recordset[] sets = null) {

            foreach (Tab tab in Pages) {

                if (tab.TabDef.OnStart != null && tab.TabDef.OnStart.Count > 0) {
                    MessageBox.Catch(
                        () => tab.TabDef.OnStart.Execute(tab.TabDef.Recordset, null)
                    );
                    // Cleared right after execution, so these OnStart actions run at most once.
                    tab.TabDef.OnStart.Clear();
                }

                // A null sets array means every tab is affected; otherwise a tab is reloaded only
                // if its recordset is in the array.
                if (sets == null || sets.Contains(tab.TabDef.Recordset)) {
                   if (tab != Current) {
                        if (tab.TabDef.Table.HideIfEmpty && tab.TabDef.Table.ShowActive)
                            tab.ReloadTable();
                        tab.ClearTable();
                    } else {
                        tab.ReloadTable();
                    }
                }

            }

            RefreshTabs();

            if (UI.DrabelioFragment.CurrentFragment == this)
                CheckTransition();

        }

        /// <summary>
        /// Applies the HideIfEmpty/ShowActive reload-and-clear step to every tab except skip.
        /// RefreshTabs runs only if at least one tab was touched.
        /// </summary>
        public void ReloadHidden(Tab skip) {
            bool reload_tabs = false;
            foreach (Tab tab in Pages) {
                if (tab.TabDef.Table.HideIfEmpty && tab.TabDef.Table.ShowActive && tab != skip) {
                    tab.ReloadTable();
                    tab.ClearTable();
                    reload_tabs = true;
                }
            }
            if (reload_tabs)
                this.RefreshTabs();
        }


        /// <summary>
        /// Uses the script's Label when it is set, and the base name otherwise. A caption
        /// containing '$' or '{' is expanded: $COUNT$ becomes the current tab's record count, and
        /// the connection then inserts values and converts special tokens. For example, "Orders
        /// ($COUNT$)" with 12 records becomes "Orders (12)" before the other substitutions.
        /// </summary>
        public void UpdateLabel() {
            string caption = Script.Base.Name;

            if (!string.IsNullOrEmpty(Script.Label)) {
                caption = Script.Label;
            }

            if (caption.IndexOf('$') >= 0 || caption.IndexOf('{') >= 0) {

                if (Script != null) {

                    caption = caption.Replace("$COUNT$", Current.RecordCount.ToString());
                    caption = Script.Conn.InsertValues(caption, true, false, false);
                    caption = Script.Conn.ConvertSpecial(null, caption, false);

                }

            }

            this.SetTitle(caption);

        }

        public void FixScroll(bool reset_scroll) {
        }

        public override void BarcodeScan(string barcode, bool drop_keyboard) {

	        // The scan is handled through Top.SafeInvoke.
	        Top.SafeInvoke(
                    () => {

                        try {
			                    
			                // The current tab gets the first chance to accept the barcode. When it
			                // refuses, an exception carries either the table's own ScanErrmsg,
			                // with the barcode value inserted under the name "barcode", or a
			                // generic message naming the barcode.
			                if (!Current.BarcodeScan(barcode, drop_keyboard)) {
			                    
			                    if (Current.TabDef.Table.Barcode != null && !string.IsNullOrEmpty(Current.TabDef.Table.Barcode.ScanErrmsg)) {
			                        StringMap valuemap = new StringMap();
			                        valuemap.Add("barcode", barcode);
			                        throw new Exception(Cache.Record.InsertValues(Current.TabDef.Table.Barcode.ScanErrmsg, valuemap.FindMapping, true, false, false));
			                    }
			                    
			                    throw new Exception(Res.NoTabAcceptedBarcode0.Fmt(barcode));
			                }
			                
			            } catch (Exception e) {
			                // Every failure, including the two raised just above, is rethrown
			                // wrapped in ErrScanError, with the original exception kept as the
			                // inner one.
			                throw new Exception(Res.ErrScanError, e);
			            }
	                    
	        });

        }

        public override void MultiScan(string[] barcodes)
        {


	        // When the current tab defines OnMultiScan actions, they handle the batch and
	        // base.MultiScan is skipped. Otherwise the base class handles it.
	        if (Current.TabDef.OnMultiScan != null && Current.TabDef.OnMultiScan.Count > 0) {
	            this.BeginSafeInvoke(
	                  delegate {
                            try {
                                // The barcodes are joined with commas into the %barcode script
                                // variable before the actions run; for example, {"A1","B2"}
                                // becomes "A1,B2".
                                string barcode = String.Join(",", barcodes);
                                Script.Conn.SetVariable("%barcode", barcode);
		                        Current.TabDef.OnMultiScan.Execute(Current.TabDef.Recordset, null);
		                    } catch (Exception e) {
                                throw new Exception(Res.ErrScanError, e);
		                    }
		            }
		        );
		        return;
	        }
	        
	        base.MultiScan(barcodes);
	
        }

        public bool SetSearch(string barcode_value) 
        {

            // ret starts false, so the current tab is always tried first.
            bool ret = false;
            Tab tab = Current;

            if (!ret) {
                ret = tab.SetSearch(barcode_value, null);
            }

            if (!ret) {
                // The other tabs are tried in page order. The first one that accepts the value is
                // selected, and the loop stops there.
                foreach (Tab atab in Pages) {
                    if (atab != tab)
                        ret = atab.SetSearch(barcode_value, null);
                    if (ret) {
                        SelectTab(atab);
                        break;
                    }
                }
            }

            return ret;

        }

        public override void OnNfcText(StringMap valuemap) {
            
            base.OnNfcText(valuemap);

            // The "#L" entry of the NFC values is handled as a barcode scan that does not drop the
            // keyboard.
            string nfc = valuemap["#L"];

            if (!string.IsNullOrEmpty(nfc))
                BarcodeScan(nfc, false);            
        }

        /// <summary>
        /// While set, any MultiSearch call returns true at once without searching, which prevents
        /// re-entry while the other tabs are being told to search.
        /// </summary>
        private bool MultiSearchActive = false;
        /// <summary>
        /// Spreads a barcode search from originator to every other tab, then gathers the tabs that
        /// recognize the text and have results. It returns false when nothing was found or no text
        /// was given, so the caller can fall back to other handling. Results are only shown when
        /// more than one tab recognizes the barcode.
        /// </summary>
        public bool MultiSearch(Tab originator, string rawtext, string text, string field, StringMap insert_values) {

            bool ret = true;

            if (!MultiSearchActive) {

                ret = false;

                //Get a list of field names from the validated fields
                string[] search_fields = new List<LScript.BarcodeDef.BarcodeFieldDef>(originator.Barcode.ValidFields(rawtext, null)).Select(f => f.Label).ToArray();

                //Flag all tabs that should search as part of this multi search
                MultiSearchActive = true;
                // Each other tab searches on the raw text, limited to the labels of the fields the
                // originator validated.
                foreach (Tab atab in Pages) {
                    if (atab != originator)
                        atab.SetSearch(rawtext, search_fields);
                }
                MultiSearchActive = false;


                if (!string.IsNullOrEmpty(text)) {

                    // Counts how many tabs have a barcode definition that validates the text,
                    // whether or not they found records.
                    int recognizing = 0;
                    SelectRecord.TableList tables = new SelectRecord.TableList();

                    //First gather results from other tables
                    foreach (Tab tab in Pages) {
                        if (tab.Barcode != null) {
                            LScript.BarcodeDef.BarcodeFieldDef[] vfields =tab.Barcode.ValidFields(rawtext, search_fields);
                            if (vfields != null && vfields.Length > 0) {
                                recognizing++;
                                if (tab.SearchRecords != null && tab.SearchRecords.Count > 0) {
                                    // Only recognizing tabs with at least one search hit
                                    // contribute a table to the picker.
                                    tables.Add(new SelectRecord.TableNode(tab.LabelName, tab.GetCellLayout(), tab.SearchRecords, tab));
                                }
                            }
                            
                        }
                    }

                    if (tables.Count > 0) {
                        ret = true;
                        //We found some results, lets display the match screen
                        if (recognizing > 1) {

                            if (tables.Count == 1 && tables[0].Records.Count == 1 && !originator.TabDef.Table.Barcode.NoAutoSelect)
                                SearchSelect(tables[0], 0);
                            else {
                                MultiSearchSelector = new SelectRecord(this, Res.DlgLocalSearch, tables, SearchSelect);
                                // When the originator allows online search, the picker gets a
                                // button that runs OnlineSearch with the same arguments.
                                if (originator.TabDef.Table.Barcode.OnlineSearch) {
                                    MultiSearchSelector.SetFunction(Res.DlgOnlineSearch,
                                        s => OnlineSearch(originator, rawtext, text, field, insert_values, s)
                                        );
                                }
                                MultiSearchSelector.Show();
                            }
                        }

                    }

                }

            }

            return ret;

        }

        /// <summary>
        /// Switches to the tab that owns the chosen result, opens the record in view mode, and
        /// releases the multi-search dialog.
        /// </summary>
        public void SearchSelect(SelectRecord.TableNode node, int index) {
            SelectTab(node.Page);

            MessageBox.Catch(
                () => ShowRecord(node.Page, node.Page.TabDef.Table, node.Page.TabDef.Recordset, node.Records[index], false)
            );
            MultiSearchSelector = null;
        }

        public void OnlineSearch(Tab originator, string rawtext, string text, string field, StringMap insert_values, SelectRecord selector) {

            // In AdvancedMode only the originator's single SearchField is searched. Otherwise the
            // labels of all fields validating the raw text are searched.
            string[] search_fields = (originator.TabDef.Table.Barcode.AdvancedMode) ? 
                new string[] { originator.Barcode.SearchField} :
                new List<LScript.BarcodeDef.BarcodeFieldDef>(
                    originator.Barcode.ValidFields(rawtext, null)).Select(n => n.Label).ToArray();

            // In BarcodeSingleOnline mode the server search is limited to one table. That table is
            // the one currently picked in an open online dialog, or else the originator's barcode
            // name.
            string active_table = null;
            if (this.Script.BarcodeSingleOnline) {
                if (OnlineSearchSelector != null) {
                    active_table = OnlineSearchSelector.SelectorValue;
                } else {
                    active_table = originator.TabDef.Table.Barcode.Name;
                }
            }

            bool had_exception = false;

            // Collects every table eligible for the search, even those skipped by the single-table
            // filter, so the dialog's table chooser can offer them.
            List<string> active_table_list = new List<string>();

            Manager.StartProc(
                        t => {

                            SelectRecord.TableList tables = new SelectRecord.TableList();

                            // The progress count is the number of script tables in multi-search
                            // mode, and 1 otherwise.
                            t.Init(Res.DlgOnlineSearch, (Script.BarcodeMultiSearch) ? Script.Tables.Count : 1);

                            try {

                                foreach (LScript.TableDef table in Script.Tables) {
                                       // A table is searched if it has an online-enabled barcode
                                       // definition and either multi-search is on or it is the
                                       // originator's table.
                                       if ((Script.BarcodeMultiSearch || table == originator.TabDef.Table) 
                                        && (table.Barcode != null && table.Barcode.OnlineSearch)) {

                                        string tname = table.Barcode.Name;
                                        t.Step(tname);

                                        // Every searched table must have a page in this window;
                                        // otherwise the whole search fails with an error naming
                                        // the table.
                                        Tab page = Pages.Where(p => p.TabDef.Table == table).FirstOrDefault();
                                        if (page == null)
                                            throw new Exception(Res.ErrFailedToFindPage0.Fmt(table.Table.TableName));

                                        // Tables that map none of the search fields, or whose
                                        // barcode fields match none of the mapped labels, are
                                        // skipped without being listed.
                                        string[] target_fields = page.Barcode.SearchFields(search_fields);

                                        if (target_fields == null || target_fields.Length == 0)
                                            continue;

                                        LScript.BarcodeDef.BarcodeFieldDef[] vfields = table.Barcode.Fields.Where(f => target_fields.Contains(f.Label)).ToArray();
                                        if (vfields.Length == 0)
                                            continue;

                                        if(!active_table_list.Contains(tname))
                                            active_table_list.Add(tname);

                                        if (active_table == null || tname.Equals(active_table)) {

                                            string option = table.Barcode.Option;

                                            // With no configured Option, a server query is built
                                            // from one test per matching field against the text,
                                            // after connecting the table's connection. A
                                            // configured Option is used as a template with the
                                            // text inserted under the name "barcode".
                                            if (string.IsNullOrEmpty(option)) {

                                                TestField[] vTests = vfields.Select(f => new TestField(f.Field, f.Style, text)).ToArray();

                                                TestClause testClause = new TestClause(false, vTests);
                                                table.Table.Conn.Connect(t);
                                                option = testClause.BuildServerQuery(table.Table);

                                            } else {
                                                //Insert the barcode value into the option
                                                StringMap valuemap = new StringMap();
                                                valuemap.Add("barcode", text);
                                                option = Cache.Record.InsertValues(option, valuemap.FindMapping, true, false, false);

                                            }

                                            // For Remedy, empty query is a mistake because it will get thousands of hits back.
                                            // This will ensure everything that matches the left join condition is retrieved, but nothing else.
                                            if (String.IsNullOrEmpty(option) && table.Table.Conn.ServerType == Conn.ServerEnum.Remedy) {
                                                option = "1=1";
                                            }

                                            // Results go into a separate recordset named "Online_"
                                            // plus the table name, filled by a background update
                                            // on the table's own connection.
                                            Recordset results = new Recordset(table.Table, "Online_" + table.Table.TableName, option, false);
                                            table.Table.Conn.BackgroundUpdate(t, new Recordset[] { results }, null, null);

                                            if (results.Count > 0) {
                                                tables.Add(new SelectRecord.TableNode(page.LabelName, page.GetCellLayout(), results, page));
                                            }
                                        }

                                    }
                                }

                                // Stored on the window so the completion step can read it.
                                this.OnlineSearchItems = tables;

                            } catch (Exception e) {
                                // The flag is set before rethrowing, so the completion step opens
                                // no dialog after a failure.
                                had_exception = true;
                                throw e;
                            }

                        },
                        t => {

                            // Without an open online dialog, this result decides what happens
                            // next. With one open, the search was repeated from that dialog's
                            // table chooser, and only its table contents are replaced.
                            if (OnlineSearchSelector == null) {

                                if (!had_exception) {
                                    
                                    //Everything turned out ok
                                    if (OnlineSearchItems.Count > 0 || Script.BarcodeSingleOnline) {

                                        // Check if we can automatically fetch the record
                                        if (OnlineSearchItems.Count == 1 && OnlineSearchItems[0].Records.Count == 1 && !OnlineSearchItems[0].Page.TabDef.Table.Barcode.NoAutoSelect && !Script.BarcodeSingleOnline) {
                                            // Exactly one table with one record opens directly,
                                            // unless the table has NoAutoSelect or single-table
                                            // mode is on. In single-table mode the dialog is
                                            // always shown, even with no results, so the user can
                                            // switch tables.
                                            this.OnlineSelect(OnlineSearchItems[0], 0);
                                        } else {

                                            //Show the selector first because we found record/s
                                            OnlineSearchSelector = new SelectRecord(this, Res.DlgOnlineSearchMsg, OnlineSearchItems, OnlineSelect, OnlineCleanup);

                                            // The table chooser is added only in single-table
                                            // mode. Choosing a table reruns OnlineSearch, which
                                            // now finds OnlineSearchSelector set and refreshes the
                                            // open dialog.
                                            if (active_table != null) {
                                                active_table_list.Sort();
                                                OnlineSearchSelector.SetSelector(active_table_list.ToArray(), active_table, 
                                                    obj => OnlineSearch(originator, rawtext, text, field, insert_values, null)
                                                    );
                                            }

                                            // An insert button is offered when at least one script
                                            // table allows inserts; it starts the insert flow and
                                            // then releases the online dialog.
                                            if (Script.Tables.Any(table => !table.NoInsert)) {
                                                OnlineSearchSelector.SetFunction(Res.DlgInsertRecord,
                                                    obj => {
                                                        BarcodeInsert(originator, rawtext, text, field, insert_values, false);
                                                        OnlineCleanup();
                                                    }
                                                );
                                            }

                                            OnlineSearchSelector.Show();
                                        }
                                    } else {
                                        //Nothing was found
                                        BarcodeInsert(originator, rawtext, text, field, insert_values, false);
                                    }
                                    
                                }

                            } else {

                                //Update our table source
                                OnlineSearchSelector.UpdateTable(OnlineSearchItems);

                            }

                        },
                        true
                        );

        }

        /// <summary>
        /// Adds the online record to the tab's recordset, then fetches it back by key, so the
        /// editor works on the record held by that recordset.
        /// </summary>
        public void OnlineSelect(SelectRecord.TableNode node, int index) {
            //Selected record: show the record editor

            MessageBox.Catch(() => {

                Tab page = node.Page;
                Record rec = node.Records[index];
                page.TabDef.Recordset.Add(rec);
                rec = page.TabDef.Recordset.GetRecord(rec.Key);

                SelectTab(page);
                ShowRecord(page, page.TabDef.Table, page.TabDef.Recordset, rec, false);

            });
            
        }

        /// <summary>
        /// Releases the online dialog and its results, so the next online search opens a new
        /// dialog.
        /// </summary>
        public void OnlineCleanup() {
            OnlineSearchSelector = null;
            OnlineSearchItems = null;
        }

        /// <summary>
        /// Called when a scan found nothing. Without online search it goes straight to inserting.
        /// With AutoOnline it searches the server at once. Otherwise it asks the user: button 0
        /// cancels, 1 searches online and 2 inserts; the insert passes noprompt true because the
        /// user has already chosen it.
        /// </summary>
        public void BarcodePrompt(Tab originator, string rawtext, string text, string field, StringMap insert_values) {

            if (originator.TabDef.Table.Barcode.OnlineSearch) {
                if (originator.TabDef.Table.Barcode.AutoOnline) {
                    OnlineSearch(originator, rawtext, text, field, insert_values, null);
                } else {
                    MessageBox.Ask(Res.DlgNoRecordsFound, Res.DlgNoRecordsFoundMsg, new string[] { Res.ButtonCancel, Res.DlgOnlineSearch, Res.DlgInsertRecord },
                        button => {
                            switch (button) {
                                case 1: OnlineSearch(originator, rawtext, text, field, insert_values, null);
                                    break;
                                case 2: BarcodeInsert(originator, rawtext, text, field, insert_values, true);
                                    break;
                            }
                        }
                    );
                }
            } else {
                BarcodeInsert(originator, rawtext, text, field, insert_values, false);
            }
        }

        /// <summary>
        /// Builds the insert-target dialog from (table, field) pairs that can take the barcode. In
        /// single-search mode these are the originator's valid fields. In multi-search mode every
        /// table with a barcode definition and a matching tab by Form adds the valid fields of that
        /// tab. Fields marked NoInsert are left out.
        /// </summary>
        public void BarcodeInsert(Tab originator, string rawtext, string text, string field, StringMap insert_values, bool noprompt) {

            LScript.BarcodeDef.BarcodeFieldDef[] fields = originator.Barcode.ValidFields(rawtext, null);
            string[] skip_fields = new List<LScript.BarcodeDef.BarcodeFieldDef>(fields).Select(n => n.Label).ToArray();

            if (Selector != null)
                Selector.Dispose();

            Selector = new SelectFormField(this, Res.DlgInsertingRecord, Res.DlgInsertingRecordMsg, text, InsertCallback, insert_values);
            //Add the table that searched first.
            if (!Script.BarcodeMultiSearch) {

                foreach (LScript.BarcodeDef.BarcodeFieldDef field_def in fields) {
                    if (!field_def.NoInsert)
                        Selector.Add(originator.TabDef.Table.Barcode.Name, originator.TabDef.Table, field_def.Label, field_def, false);
                }

            } else {

                foreach (LScript.TableDef form in Script.Tables) {

                    if (form.Barcode != null) {
                        Tab target = Pages.Find(t => t.TabDef.Table.Form.Equals(form.Form));
                        if (target != null && target.Barcode != null) {

                            // The labels of the originator's valid fields are passed as the second
                            // argument to each target tab's ValidFields.
                            foreach (LScript.BarcodeDef.BarcodeFieldDef field_def in target.Barcode.ValidFields(rawtext, skip_fields)) {
                                if (!field_def.NoInsert)
                                    Selector.Add(form.Barcode.Name, form, field_def.Label, field_def, false);
                            }

                        }
                    }

                }
            }

            Selector.Sort();

            // No candidate shows the table's InsertErrmsg, with the text inserted under the name
            // "barcode", or a generic message. Exactly one form with one field inserts directly
            // when NoPrompt or noprompt is set, and otherwise asks first (button 0 is Yes). More
            // candidates open the dialog.
            if (Selector.Forms.Count == 0) {                
                if (originator.TabDef.Table.Barcode != null && !string.IsNullOrEmpty(originator.TabDef.Table.Barcode.InsertErrmsg)) {
                    StringMap valuemap = new StringMap();
                    valuemap.Add("barcode", text);
                    MessageBox.Show(Cache.Record.InsertValues(originator.TabDef.Table.Barcode.InsertErrmsg, valuemap.FindMapping, true, false, false));
                } else {
                    MessageBox.Show(Res.DlgNoTabsWillAccept0ForInsert.Fmt(text));
                }
            } else if (Selector.Forms.Count == 1 && Selector.Forms[0].Fields.Count == 1) {
                if (originator.TabDef.Table.Barcode.NoPrompt || noprompt) {
                    Selector.SelectedField = Selector.Forms[0].Fields[0];
                    InsertCallback(Selector);
                } else {
                    MessageBox.Catch(
                        () => MessageBox.Ask(Res.DlgInsertRecord, Res.DlgInsertRecordMsg.Fmt(Selector.Forms[0].FormName, Selector.Forms[0].Fields[0].FieldName, text),
                            new string[] { Res.DlgYes, Res.DlgNo }, button => {
                                if (button == 0) {
                                    Selector.SelectedField = Selector.Forms[0].Fields[0];
                                    InsertCallback(Selector);
                                }
                            }
                        )
                    );
                    
                }
            } else {
                Selector.Show();
            }

        }

        /// <summary>
        /// Finds the tab whose table is the chosen field's FormTag; with no break, the last
        /// matching tab wins, and no match throws. It then inserts a record, stores the barcode in
        /// the chosen field, applies any extra insert values and opens the record as a new one.
        /// </summary>
        private void InsertCallback(SelectFormField obj) {

            Tab page = null;
            foreach (Tab tab in Pages) {
                if (tab.TabDef.Table == obj.SelectedField.Parent.FormTag) {
                   page = tab;
                }
            }
            if (page == null)
                throw new Exception(Res.ErrCantFindPage);

            SelectTab(page);

            LScript.BarcodeDef.BarcodeFieldDef field_def = (LScript.BarcodeDef.BarcodeFieldDef)obj.SelectedField.FieldTag;
            Cache.Record rec = null;

            MessageBox.Catch(
                delegate {

                    Recordset rset = page.TabDef.Recordset;

                    rec = Script.Insert(page.TabDef.Table, rset);

                    rec.Set(field_def.Field, obj.BarcodeValue);

                    if (obj.InsertValues != null) {
                        try {
                            foreach (KeyValuePair<string, string> pair in obj.InsertValues)
                                rec.Set(pair.Key, pair.Value);
                        } catch (Exception) {
                        }
                    }

                    ShowRecord(page, page.TabDef.Table, page.TabDef.Recordset, rec, true);

                }, 
                delegate {
                    if (rec != null) {
                        rec.Delete();
                        rec = null;                         
                    }
                }
            );
            
        }

        /// <summary>
        /// Builds the record-view script in a managed task and opens the view when it is ready.
        /// </summary>
        public void ShowRecord(Tab tab, LScript.TableDef table, Cache.Recordset rset, Cache.Record rec, bool oninsert) {

            MessageBox.Catch(
                () =>
                    Manager.Start<RScript>(
                        t => RScript.MakeScript(Script, tab, table.Recview, rset, rec, oninsert, true),
                        (t, script) => ShowRecview(tab, script, oninsert)
                    )
            );
        }

        /// <summary>
        /// Uses the table's Qbeview when it has one, and falls back to Recview; the view never
        /// opens in insert mode.
        /// </summary>
        public void ShowQBE(LScript.TableDef table, IRecviewParent parent, Cache.Recordset rset, Cache.Record rec) {

            MessageBox.Catch(
                () =>
                    Manager.Start<RScript>(
                        t => RScript.MakeScript(Script, parent, table.Qbeview ?? table.Recview, rset, rec, false, false),
                        (t, script) => ShowRecview(parent, script, false)
                    )
            );
        }
            

        private void ShowRecview(IRecviewParent parent, RScript script, bool oninsert) {

            // A null script from the task means nothing is opened.
            if (script == null)
                return;

            // The Recview.Window is created and started only from the license check's callback.
            CheckLicense(Script.Conn,
                     () => {
                         Recview.Window win = new Recview.Window();
                         win.Init(this, parent, script, oninsert);
                         StartFragment(win);
                     });
            
        }      

        public override void MakeTransition() {

            // With no target name, any leftover transition state is cleared.
            if (string.IsNullOrEmpty(DrabelioApplication.TargetName)) {
                DrabelioApplication.ClearTransition();
                return;
            }

            // Returns without clearing, so the transition stays pending until startup finishes;
            // ReloadAll checks it again then.
            if (!DoneStartup)
                return;

            //check to see if we are on the correct window
            if (!string.Equals(DrabelioApplication.TargetName, WindowName)) {
                // When this is not the target window, it closes itself by handling back.
                this.OnBackPressed();
                return;
            }

            // With a target subname, the tabs are searched in page order for a record with that
            // key, and the first tab holding it is selected and the record opened.
            if (!string.IsNullOrEmpty(DrabelioApplication.TargetSubname)) {

                bool record_found = false;
                foreach (Tab test_tab in Pages) {
                    if (test_tab.TabDef.Recordset.HasRecord(DrabelioApplication.TargetSubname)) {
                        SelectTab(test_tab);
                        ShowRecord(test_tab, test_tab.TabDef.Table, test_tab.TabDef.Recordset, test_tab.TabDef.Recordset.GetRecord(DrabelioApplication.TargetSubname), false);
                        record_found = true;
                        break;
                    }
                }
                
                if (!record_found) {
                    // On the first miss the user is asked whether to update. Yes clears
                    // TargetFirstPass and runs a full update, and the ReloadAll that follows
                    // checks the transition again; a second miss shows a message and clears the
                    // transition.
                    if (DrabelioApplication.TargetFirstPass) {
                        MessageBox.Ask(Res.DlgRecordNotFound, Res.DlgRecordNotFoundMsg,
                            new string[] { Res.DlgNo, Res.DlgYes },
                            button => {

                                //No
                                if (button == 0) {
                                    DrabelioApplication.ClearTransition();
                                    return;
                                }

                                DrabelioApplication.TargetFirstPass = false;

                                //Yes
                                Manager.StartProc(
                                    t => Script.Update(t, null), t => { ReloadAll(); }
                                );

                            }
                            );
                    } else {
                        MessageBox.Show(Res.DlgRecordNotFound, Res.DlgPushRecordNotFound);
                        DrabelioApplication.ClearTransition();
                    }
                }

            } else if (DrabelioApplication.HasTransitionInsert) {

                string tabname = DrabelioApplication.TargetInsertTab;
                StringMap values = DrabelioApplication.TargetValues;
                // The tab name and values are read into locals before ClearTransition and used
                // from those locals afterwards.
                DrabelioApplication.ClearTransition();

                // The named tab is selected when it is found; with no name, the first page is
                // selected.
                if (!string.IsNullOrEmpty(tabname)) {
                    foreach (Tab test_tab in Pages) {
                        if (test_tab.TabDef.Name.Equals(tabname)) {
                            SelectTab(test_tab);
                            break;
                        }
                    }
                } else {
                    SelectTab(Pages[0]);
                }

                Tab page = Current;
                Cache.Record rec = null;

                MessageBox.Catch(
                    delegate {

                        Recordset rset = page.TabDef.Recordset;
                        rec = Script.Insert(page.TabDef.Table, rset);
                        if (values != null) {
                            foreach (KeyValuePair<string, string> pair in values)
                                rec.Set(pair.Key, pair.Value);
                        }

                        ShowRecord(page, page.TabDef.Table, page.TabDef.Recordset, rec, true);

                    }, delegate {
                        if (rec != null) {
                            rec.Delete();
                            rec = null;
                        }
                    }
                );

            } else {

                DrabelioApplication.ClearTransition();

            }
        }

        public void Close(bool noCloseMsg) {

            // Follows the same path as OnBackPressed: it is blocked while Manager.Check returns
            // false, and otherwise closes the script before the base back handling.
            if (!Manager.Check())
                return;                

            Script.Close();

            base.OnBackPressed();

        }

    }

}
