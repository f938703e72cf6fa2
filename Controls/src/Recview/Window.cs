using System;
using System.Collections.Generic;
using System.Linq;

using Cache;
using Common;
using UI;
using Lanlavo.Locale;

using Bundle = Android.OS.Bundle;

namespace Recview
{
    /// <summary>
    /// The form of one record: a tab per page of its RScript, an error tab when the server
    /// refused the record, and the Save menu item. Back asks before changes are dropped; a new
    /// record left without saving is deleted.
    /// </summary>
    public class Window : TabFrag<Tab>
    {
        public RScript Script;
        public IRecviewParent _Parent { get; private set; }
        public Listview.Window _Listview { get; private set; }
        public bool ScannerAlwaysOn => Script != null && Script.ScannerAlwaysOn;
        public bool ScannerAlwaysOff => Script != null && Script.ScannerAlwaysOff;
        private bool Initialized = false;

        /// <summary>
        /// Called before the window is started; oninsert marks a record made for this form.
        /// </summary>
        public void Init(Listview.Window listview, IRecviewParent parent, RScript script, bool oninsert)
        {
            _Listview = listview;
            _Parent = parent;
            Script = script;
            Script.IsInsert = oninsert;
            Script.Window = this;
        }

        public override void OnCreate(Bundle bundle)
        {
            MBRequired = 1;
            Title = Script.Listview.Name;

            base.OnCreate(bundle);

            Activity.SetNavBarColors(false);

            // The sidebar lists the form under the app and record, so picking it opens the record.
            WindowName = Script.Listview.Name;
            WindowSubname = Script.Rec.Key;

            Menu.Add(new MenuItem(Res.ButtonSave, Android.Resource.Drawable.IcMenuSave, (s, item) =>
                MessageBox.Catch(() =>
                {
                    if (Manager.Check())
                        Save(true);
                })));
        }

        public override void OnStart()
        {
            base.OnStart();

            if (!Initialized)
            {
                Initialized = true;
                MessageBox.Catch(LoadHeaderFooter);
                AddTabs();
                ReloadTabs();
                RunStart(Script.IsInsert);
            }
            else
            {
                // Back from a form opened from this one.
                RefreshTabs();
                Current?.Refresh();
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();

            if (Script != null)
                Script.Dispose();
            Script = null;
            _Parent = null;
            _Listview = null;
        }

        private void AddTabs()
        {
            foreach (RScript.TabDef tab in Script.Tabs)
                MessageBox.Catch(() => this.AddPage(new Tab(this, tab)));

            Record rec = Script.Rec;
            if ((rec.HasError || rec.Status == Record.StatusEnum.WARNING) && !string.IsNullOrEmpty(rec.ErrorMsg))
                MessageBox.Catch(() => this.AddPage(new ErrorTab(this, Script)));
        }

        /// <summary>
        /// Runs ONINSERT for a record made for the form, then ONSTART, and shows the results.
        /// </summary>
        private void RunStart(bool inserted)
        {
            UpdateLabel();
            MessageBox.Catch(() =>
            {
                if (inserted)
                    Script.OnInsert.Execute(Script.Rset, Script);
                Script.OnStart.Execute(Script.Rset, Script);
            });
            Refresh(false);
        }

        /// <summary>
        /// Builds the tabs again for the record the script is now bound to.
        /// </summary>
        public void Rebuild()
        {
            WindowSubname = Script.Rec.Key;
            Clear();
            AddTabs();
            ReloadTabs();
            RunStart(false);
        }

        public void UpdateLabel()
        {
            string caption = Script.Listview.Name;
            if (!string.IsNullOrEmpty(Script.TitleFormat))
            {
                caption = Script.Rec.InsertValues(Script.TitleFormat, true, false, false);
                caption = Script.Conn.ConvertSpecial(null, caption, false);
            }
            this.SetTitle(caption);
        }

        public override void Refresh(bool sync = false)
        {
            UpdateLabel();
            RefreshTabs();
            Current?.Refresh();
        }

        /// <summary>
        /// The field being typed in gives its text to the record.
        /// </summary>
        private void CommitActiveField()
        {
            Current?.ActiveField?.LoseFocusHandler();
        }

        #region Record

        /// <summary>
        /// Saves the record when every required field shown has a value, else throws and shows
        /// the first field missing (a QBE form requires none). The parent is told, and the form
        /// closes with close.
        /// </summary>
        public void Save(bool close)
        {
            CommitActiveField();

            string missed;
            int count;
            RScript.RecviewField first;
            // A QBE form's record is a search pattern, not a record to keep: nothing is required.
            if (Script.Cached && !Script.CheckRequired(out missed, out count, out first))
            {
                ShowField(first);
                throw new Exception(Res.ErrMissingRequiredValues, new Exception(missed));
            }

            Script.Save();
            _Parent?.RecordChanged(Script.Rec);

            if (close)
                CloseWindow();
            else
                Refresh(false);
        }

        /// <summary>
        /// Closes the form; unsaved changes are asked about unless noCloseMsg, which drops them.
        /// </summary>
        public void Close(bool noCloseMsg)
        {
            if (!Manager.Check())
                return;

            CommitActiveField();

            if (!noCloseMsg && Script.Rec.HasChanged)
            {
                MessageBox.Ask(Res.DlgRecordChanged, Res.DlgChangedMsg,
                    new string[] { Res.ButtonCancel, Res.ButtonSave, Res.DlgDontSave },
                    button =>
                    {
                        if (button == 1)
                            MessageBox.Catch(() => Save(true));
                        else if (button == 2)
                            MessageBox.Catch(Discard);
                    });
                return;
            }

            Discard();
        }

        /// <summary>
        /// Drops the changes, or the whole record when it was made for this form, and closes.
        /// </summary>
        private void Discard()
        {
            Record rec = Script.Rec;
            if (Script.IsInsert)
            {
                Script.IsInsert = false;
                _Parent?.RemoveRecord(rec);
            }
            else
            {
                rec.UndoChanges();
                _Parent?.RefreshTable(rec);
            }
            CloseWindow();
        }

        private void CloseWindow()
        {
            base.OnBackPressed();
        }

        public override void OnBackPressed()
        {
            Close(false);
        }

        /// <summary>
        /// Shows another record of the same list in this form. A record made for the form and
        /// left unsaved is dropped. The caller has saved or discarded the record's changes: the old
        /// pages go first, and what their box with the focus commits on leaving is undone.
        /// </summary>
        public void MoveToRecord(Record rec)
        {
            if (Script.IsInsert)
            {
                Script.IsInsert = false;
                _Parent?.RemoveRecord(Script.Rec);
            }
            Clear();
            Script.Rec.UndoChanges();
            Script.Bind(rec);
            Rebuild();
        }

        /// <summary>
        /// Opens a record in a form of its own on top of this one, after the licence check.
        /// </summary>
        public void ShowRecview(IRecviewParent parent, RScript script, bool oninsert)
        {
            if (script == null)
                return;

            CheckLicense(script.Conn,
                () =>
                {
                    Window win = new Window();
                    win.Init(_Listview, parent, script, oninsert);
                    StartFragment(win);
                });
        }

        #endregion

        #region Fields

        /// <summary>
        /// Selects the tab holding the field and scrolls it into view.
        /// </summary>
        public void ShowField(RScript.RecviewField field)
        {
            if (field == null)
                return;
            Tab page = Pages.FirstOrDefault(p => p.TabDef != null && p.TabDef == field.Tab);
            if (page == null)
                return;
            if (page != Current)
                SelectTab(page);
            if (field.Control != null && field.Control.Control != null)
                page.ShowView(field.Control.Control);
        }

        public SearchWindow ShowSearch(Functions.Search search)
        {
            SearchWindow window = new SearchWindow(_Listview, this, search);
            window.Show();
            return window;
        }

        #endregion

        #region Scanning

        /// <summary>
        /// A scan runs the form's ONSCAN with %barcode set when there is one; otherwise it goes
        /// into the field waiting for scans.
        /// </summary>
        public override void BarcodeScan(string barcode, bool drop_keyboard)
        {
            Top.SafeInvoke(
                () =>
                {
                    try
                    {
                        if (Script.OnScan.Count > 0)
                        {
                            Script.Conn.SetVariable("%barcode", barcode);
                            Script.OnScan.Execute(Script.Rset, Script);
                        }
                        else if (!Script.BarcodeScan(barcode, Current?.TabDef))
                            throw new Exception(Res.NoTabAcceptedBarcode0.Fmt(barcode));

                        if (drop_keyboard)
                            DropKeyboard();
                    }
                    catch (Exception e)
                    {
                        throw new Exception(Res.ErrScanError, e);
                    }
                });
        }

        /// <summary>
        /// With ONMULTISCAN the barcodes are joined by commas in %barcode; otherwise the first is
        /// scanned.
        /// </summary>
        public override void MultiScan(string[] barcodes)
        {
            if (Script.OnMultiScan.Count > 0)
            {
                this.BeginSafeInvoke(
                    () =>
                    {
                        try
                        {
                            Script.Conn.SetVariable("%barcode", String.Join(",", barcodes));
                            Script.OnMultiScan.Execute(Script.Rset, Script);
                        }
                        catch (Exception e)
                        {
                            throw new Exception(Res.ErrScanError, e);
                        }
                    });
                return;
            }

            base.MultiScan(barcodes);
        }

        #endregion

        /// <summary>
        /// A transition to another app or record closes the form, so the list below follows it.
        /// </summary>
        public override void MakeTransition()
        {
            if (string.IsNullOrEmpty(DrabelioApplication.TargetName) ||
                (DrabelioApplication.TargetName == WindowName && DrabelioApplication.TargetSubname == WindowSubname && !DrabelioApplication.HasTransitionInsert))
            {
                DrabelioApplication.ClearTransition();
                return;
            }

            Close(false);
        }
    }
}
