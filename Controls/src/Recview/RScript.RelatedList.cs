/*
 * Keeps the records of another form that relate to the current record, serves them to a table
 * control through IRecordTable, and acts as parent to the record views it opens through
 * IRecviewParent. The constructor reads the XML settings. Init then loads through Search (cached)
 * or Update (server); both go through Run, which on success calls Refresh, then ReloadTable, which
 * fills ActiveRecordsets, the sections that the table methods read by section and row.
 * BaseRecordset, ActiveRecordsets and SelectedRecord are the shared state. Any change to
 * BaseRecordset must be followed by Refresh before the section methods show it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cache;
using Common;
using Lanlavo.Locale;

using CellDef = Listview.LScript.CellDef;
using ColorList = Listview.LScript.ColorList;
using LTags = Listview.LScript.Tags;

namespace Recview
{
    public partial class RScript
    {
        /// <summary>
        /// The records of another form that belong to this record, listed with a CELL, COLUMNSET
        /// or DATAGRID as in the list view. They come from a cached recordset of that form
        /// (set=), searched with the SEARCH clause against this record, or from the server with
        /// option= (record values put in) or the SEARCH clause. A tapped record opens in its own
        /// form: the RECVIEW child, else the RECVIEW of the list's TABLE for that form.
        /// </summary>
        public class RelatedList : RecviewObj, IRecordTable, IRecviewParent
        {
            public string RelatedName { get; private set; }
            public string RecordsetName { get; private set; }
            public string Form { get; private set; }
            public string OnlineOption { get; private set; }
            public Cache.Table RelTable { get; private set; }
            public Recordset OfflineRecordset { get; private set; }
            public TestClause SearchClause { get; private set; }
            public CellDef Cell { get; private set; }
            public XmlLib.XmlNode RecviewXml { get; private set; }
            public Recordset BaseRecordset { get; private set; }
            public Recordset[] ActiveRecordsets { get; private set; }
            public Record SelectedRecord { get; private set; }

            public bool NoUpdateButton { get; private set; }
            public bool NoSearchButton { get; private set; }
            public bool InsertButton { get; private set; }
            public bool DetailsButton { get; private set; }
            public bool DeleteButton { get; private set; }
            public bool NoResetAll { get; private set; }
            public bool AddGroupBox { get; private set; }
            public bool AllowMultiSelect => Cell.AllowMultiSelect;
            public int Lines { get; private set; }

            public Functions.FunctionList OnInsert { get; private set; }
            public Functions.FunctionList OnSelect { get; private set; }

            public RelatedList(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // Form is required because it names both the table RelTable is fetched for and the
                // form whose RECVIEW ShowRecord falls back to.
                Form = xml.Str(LTags.AttrForm);
                if (string.IsNullOrEmpty(Form))
                    throw new Exception("RELATEDLIST is missing the '" + LTags.AttrForm + "' attribute");
                RelatedName = xml.Str(LTags.AttrName);
                RecordsetName = xml.Str(Tags.AttrRecordset);
                // Without a recordset attribute the name is built from the list name, else the
                // form. With no name and form Orders, for example, it becomes Related_Orders.
                if (string.IsNullOrEmpty(RecordsetName))
                    RecordsetName = "Related_" + (string.IsNullOrEmpty(RelatedName) ? Form : RelatedName);
                OnlineOption = xml.Str(LTags.AttrOption);
                string preload = xml.Str(LTags.AttrPreload);
                // An empty preload attribute is passed to GetTable as "*".
                RelTable = script.Conn.GetTable(Form, string.IsNullOrEmpty(preload) ? "*" : preload);

                // A comma list of cached recordsets; the first one the form has is searched.
                string sets = xml.Str(Tags.AttrSet);
                // Blank entries such as the one in "a,,b" are skipped, but names are not trimmed,
                // so "a, b" looks up " b".
                foreach (string name in sets.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (RelTable.HasRecordset(name))
                    {
                        OfflineRecordset = RelTable.GetRecordset(name);
                        break;
                    }
                }
                // A set list in which no name matched is an error. No set attribute at all leaves
                // OfflineRecordset null, and the list then loads from the server.
                if (OfflineRecordset == null && !string.IsNullOrEmpty(sets))
                    throw new Exception("Offline recordset '" + sets + "' not defined for table " + Form);

                XmlLib.XmlNode search = xml.Child(Tags.ElemSearch);
                if (search != null)
                    SearchClause = new TestClause(search, RelTable, null, !search.Bool(Tags.AttrNoBlankMatch), false);

                // Only the first of CELL, COLUMNSET or DATAGRID found, in that order, is used.
                XmlLib.XmlNode celldef = xml.Child(LTags.ElemCell) ?? xml.Child(LTags.ElemColumnSet) ?? xml.Child(LTags.ElemDataGrid);
                if (celldef == null)
                    throw new Exception("Can't find CELL, COLUMNSET or DATAGRID for RELATEDLIST '" + Form + "'");
                // The color list child is passed as found, even when the element has none.
                Cell = new CellDef(celldef, RelTable, new ColorList(xml.Child(LTags.ElemColorList)));
                // May be null; ShowRecord then uses the RECVIEW of the list's TABLE for Form.
                RecviewXml = xml.Child(LTags.ElemRecview);

                // && binds before ||, so this is true when the attribute says so or when there is
                // neither an option nor a SEARCH clause. With nothing to query by, Init never
                // calls Update.
                NoUpdateButton = xml.Bool(Tags.AttrNoUpdate) || string.IsNullOrEmpty(OnlineOption) && SearchClause == null;
                NoSearchButton = xml.Bool(Tags.AttrNoSearch);
                InsertButton = xml.Bool(Tags.AttrInsert);
                DetailsButton = xml.Bool(Tags.AttrDetails);
                DeleteButton = xml.Bool(Tags.AttrDelete);
                NoResetAll = xml.Bool(LTags.AttrNoResetAll);
                AddGroupBox = !xml.Bool(Tags.AttrNoGroupBox);
                // Defaults to 4 and is what GetTableHeight reports.
                Lines = xml.Int(Tags.AttrLines, 4);

                // OnInsert always runs in Insert. OnSelect's Count decides whether a tap runs
                // functions or opens the record.
                OnInsert = new Functions.FunctionList(xml, Tags.ElemOnInsert, this, script, null, script.Listview);
                OnSelect = new Functions.FunctionList(xml, Tags.ElemOnSelect, this, script, null, script.Listview);
            }

            public override void Dispose()
            {
                // References to recordsets and the selection are dropped before the base object
                // disposes.
                BaseRecordset = null;
                ActiveRecordsets = null;
                SelectedRecord = null;
                base.Dispose();
            }

            #region Loading

            /// <summary>
            /// Fills the list when its control is built: from the cached recordset when there is
            /// one, else from the server.
            /// </summary>
            public void Init()
            {
                // The cached recordset takes precedence over the server. With neither,
                // BaseRecordset stays null and the table shows one empty section.
                if (OfflineRecordset != null)
                    Search(true, null);
                else if (!NoUpdateButton)
                    Update(true, null);
            }

            /// <summary>
            /// Searches the cached recordset for this record's related records, into the list's own set.
            /// </summary>
            public void Search(bool allow_queue = false, Functions.FunctionList onComplete = null)
            {
                // Thrown at once, before any task is started or queued.
                if (OfflineRecordset == null)
                    throw new Exception("Offline recordset not defined");
                Run(allow_queue, task =>
                {
                    task.Init(Res.DlgOfflineSearch, 1);
                    // Without SEARCH the cached recordset itself becomes BaseRecordset, so later
                    // adds, removes and sorts act on that shared object. With SEARCH, a separate
                    // result recordset is passed RecordsetName.
                    if (SearchClause == null)
                        BaseRecordset = OfflineRecordset;
                    else
                        BaseRecordset = OfflineRecordset.Search(SearchClause, Script.Rec, false, RecordsetName);
                }, onComplete);
            }

            /// <summary>
            /// Reads this record's related records from the server.
            /// </summary>
            public void Update(bool allow_queue = false, Functions.FunctionList onComplete = null)
            {
                Run(allow_queue, task =>
                {
                    string query = null;
                    // An option string takes precedence over the SEARCH clause; the connection is
                    // opened only for the clause, before its server query is built.
                    if (!string.IsNullOrEmpty(OnlineOption))
                        query = Script.Rec.InsertValues(OnlineOption, false, false, false);
                    else if (SearchClause != null)
                    {
                        RelTable.Conn.Connect(task);
                        query = SearchClause.BuildServerQuery(Script.Rec);
                    }
                    // Remedy servers get a match-all query when nothing narrows the search.
                    if (string.IsNullOrEmpty(query) && RelTable.Conn.ServerType == Conn.ServerEnum.Remedy)
                        query = "1=1";
                    Recordset results = BaseRecordset;
                    // When nothing is loaded yet, or BaseRecordset is still the cached set after a
                    // Search, a new recordset is made so the cached one is never requeried.
                    // Otherwise the existing result recordset is reused with the new query.
                    if (results == null || results == OfflineRecordset)
                        results = new Recordset(RelTable, RecordsetName, query, false);
                    else
                        results.ChangeQuery(query);
                    // BaseRecordset is assigned only after the update returns, so if it throws the
                    // previous value stays, although a reused recordset already has its query
                    // changed.
                    RelTable.Conn.BackgroundUpdate(task, new Recordset[] { results }, null, null);
                    BaseRecordset = results;
                }, onComplete);
            }

            private void Run(bool allow_queue, Action<TaskInstance> load, Functions.FunctionList onComplete)
            {
                // When allow_queue is false and Manager.Check() is false, nothing runs and no
                // message is shown here; Init passes true so the first load can be queued.
                if (!allow_queue && !Script.Manager.Check())
                    return;
                UI.MessageBox.Catch(() =>
                    Script.Manager.StartProc(task => load(task), task =>
                    {
                        // A failed task skips both the redraw and onComplete, leaving the list as
                        // it was.
                        if (!task.Success)
                            return;
                        Refresh();
                        // onComplete gets the loaded BaseRecordset as its recordset.
                        if (onComplete != null && onComplete.Count > 0)
                            onComplete.Execute(BaseRecordset, Script, Script.Rset, Script);
                    }, allow_queue));
            }

            /// <summary>
            /// Sorts and groups the records into sections, as the cell asks.
            /// </summary>
            public void ReloadTable()
            {
                // Cleared first, so with no BaseRecordset the table reports one section with no
                // rows.
                ActiveRecordsets = null;
                if (BaseRecordset == null)
                    return;
                // The clause is built as the primary sort field, then each secondary field that
                // differs from it. With SortField Date and SecondarySort Date,Name, the order is
                // Date (ReverseSort) and then Name (ReverseSecondary). With no SortField, the
                // first secondary field starts the clause.
                SortClause sort_clause = null;
                if (Cell.SortField != null)
                    sort_clause = new SortClause(new SortField(Cell.SortField, Cell.ReverseSort));
                if (Cell.SecondarySort != null)
                {
                    foreach (Cache.Field f in Cell.SecondarySort)
                    {
                        if (f.Equals(Cell.SortField))
                            continue;
                        if (sort_clause == null)
                            sort_clause = new SortClause(new SortField(f, Cell.ReverseSecondary));
                        else
                            sort_clause.Elements.Add(new SortField(f, Cell.ReverseSecondary));
                    }
                }
                if (Cell.GroupField == null)
                {
                    // Sort is called on BaseRecordset itself, which is the cached recordset when
                    // there is no SEARCH clause.
                    ActiveRecordsets = new Recordset[] { BaseRecordset };
                    if (sort_clause != null)
                        BaseRecordset.Sort(sort_clause, false);
                }
                else
                    ActiveRecordsets = BaseRecordset.Group(new SortClause(new SortField(Cell.GroupField, Cell.ReverseGroup)), sort_clause, false);
            }

            /// <summary>
            /// Re-sorts the records and redraws the list.
            /// </summary>
            public void Refresh()
            {
                // Sections are rebuilt on the calling thread; only the redraw is posted through
                // OnUI.
                ReloadTable();
                Script.OnUI(() =>
                {
                    // The control may not exist yet, since Init can run while it is being built.
                    if (Control != null && Control.Control != null)
                    {
                        Control.Control.Refresh(0);
                        Control.Refresh();
                    }
                });
            }

            /// <summary>
            /// The records the list shows.
            /// </summary>
            public Recordset ActiveRecordset()
            {
                // The whole unsorted base set, not one section.
                return BaseRecordset;
            }

            #endregion

            #region Records

            /// <summary>
            /// Adds a record of the related form, in the cached recordset when there is one. Its
            /// ONINSERT and the given functions run with the form's record as the other record, so
            /// they can copy its values; then it opens in its form unless noShow.
            /// </summary>
            public void Insert(bool noShow, Functions.FunctionList onInsert = null)
            {
                if (!Script.Manager.Check())
                    return;
                // The new record goes in the cached recordset first, else BaseRecordset, else a
                // new empty recordset that also becomes BaseRecordset.
                Recordset rset = OfflineRecordset ?? BaseRecordset;
                if (rset == null)
                {
                    BaseRecordset = new Recordset(RelTable, RecordsetName, null, false);
                    rset = BaseRecordset;
                }
                Record rec = null;
                try
                {
                    rec = rset.NewRecord("New");
                    // The list's own ONINSERT runs before the caller's functions, so the caller's
                    // values win.
                    OnInsert.Execute(rset, rec, Script.Rset, Script);
                    if (onInsert != null)
                        onInsert.Execute(rset, rec, Script.Rset, Script);
                    // When BaseRecordset is a separate search result, the record is added there
                    // too. When it is the cached set, NewRecord already placed it, so it is not
                    // added twice.
                    if (BaseRecordset != null && BaseRecordset != rset)
                        BaseRecordset.Add(rec);
                }
                catch (Exception ex)
                {
                    // A half-built record is deleted and the error is rethrown wrapped; the list
                    // is not refreshed.
                    if (rec != null)
                        rec.Delete();
                    throw new Exception("Error creating new record", ex);
                }
                Refresh();
                if (!noShow)
                    ShowRecord(rec, true);
            }

            public void Details()
            {
                if (SelectedRecord == null)
                {
                    UI.MessageBox.Show(Res.DlgSelectARecord);
                    return;
                }
                ShowRecord(SelectedRecord, false);
            }

            /// <summary>
            /// Opens a record in the related form's own window, after the licence check.
            /// </summary>
            public void ShowRecord(Record rec, bool oninsert)
            {
                if (rec == null)
                {
                    UI.MessageBox.Show(Res.DlgSelectARecord);
                    return;
                }
                Window window = Script.Window;
                // With no window, nothing opens and no message is shown.
                if (window == null)
                    return;
                XmlLib.XmlNode xml = RecviewXml;
                if (xml == null)
                {
                    Listview.LScript.TableDef table = Script.Listview.Tables.Find(Form, null);
                    xml = table?.Recview;
                }
                if (xml == null)
                    throw new Exception("No " + LTags.ElemRecview + " definition found for form '" + Form + "'");
                // The child view gets the loaded set in preference to the cached one.
                Recordset rset = BaseRecordset ?? OfflineRecordset;
                // Set before the view starts, so GetRecord returns this record to it.
                SelectedRecord = rec;
                UI.MessageBox.Catch(() =>
                    Script.Manager.Start<RScript>(
                        t => MakeScript(Script.Listview, this, xml, rset, rec, oninsert, true),
                        (t, script) => window.ShowRecview(this, script, oninsert)));
            }

            public void SelectRecord(Record rec)
            {
                // Redrawing the table clears its selection, so the record is marked after it.
                Refresh();
                // The previous record's mark is cleared; a null rec leaves nothing selected.
                if (SelectedRecord != null)
                    SelectedRecord.Selected = false;
                SelectedRecord = rec;
                if (rec != null)
                    rec.Selected = true;
            }

            /// <summary>
            /// Deletes the selected record from the list, the cache and the server, after asking.
            /// </summary>
            public void DeleteRow()
            {
                // Captured before the prompt, so the record selected when asked is the one
                // deleted, even if the selection changes meanwhile.
                Record rec = SelectedRecord;
                if (rec == null)
                {
                    UI.MessageBox.Show(Res.DlgSelectARecord);
                    return;
                }
                if (!Script.Manager.Check())
                    return;
                UI.MessageBox.Ask(Res.DlgDeleteRecord, Res.DlgDeleteRecordMsg, new string[] { Res.DlgNo, Res.DlgYes }, button =>
                {
                    // Index 1 is Yes, by the order of the button array.
                    if (button != 1)
                        return;
                    UI.MessageBox.Catch(() =>
                        Script.Manager.StartProc(task =>
                        {
                            // A record the server holds is deleted there first; one not yet sent is only dropped here.
                            if (!rec.IsNew)
                                RelTable.ServerDeleteKey(rec.Key);
                        }, task =>
                        {
                            if (!task.Success)
                                return;
                            // ONDELETE runs after the record has been removed from the list and
                            // deleted.
                            Recordset rset = BaseRecordset;
                            RemoveRecord(rec);
                            ExecuteCellAction(Tags.ElemOnDelete, rec, rset);
                        }, false));
                });
            }

            /// <summary>
            /// Discards a record's unsent changes: a changed record gets its server values back,
            /// a new one is deleted.
            /// </summary>
            private void ResetRecord(Record rec)
            {
                Recordset rset = BaseRecordset;
                // Checked in this order, so a record that is both modified and new is undone, not
                // removed.
                if (rec.IsModified)
                {
                    rec.UndoSave();
                    ExecuteCellAction(Tags.ElemOnReset, rec, rset);
                }
                else if (rec.IsNew)
                {
                    RemoveRecord(rec);
                    ExecuteCellAction(Tags.ElemOnDelete, rec, rset);
                }
            }

            public void ResetAll()
            {
                if (BaseRecordset == null)
                    return;
                // A copy is walked because ResetRecord can remove records from BaseRecordset. Each
                // reset has its own Catch, so one failure does not stop the rest.
                foreach (Record rec in BaseRecordset.ToArray())
                    if (rec.CanReset)
                        UI.MessageBox.Catch(() => ResetRecord(rec));
                Refresh();
            }

            private void ExecuteCellAction(string tag, Record rec, Recordset rset)
            {
                // The function list is built fresh on each call, and only when the cell XML has
                // that child.
                if (Cell.Xml.GetChildren(tag).Count > 0)
                {
                    Functions.FunctionList program = new Functions.FunctionList(Cell.Xml, tag, this, Script, null, Script.Listview);
                    program.Execute(rset, rec, Script.Rset, Script);
                }
            }

            #endregion

            #region IRecviewParent

            public Record GetRecord()
            {
                return SelectedRecord;
            }

            public void RecordChanged(Record rec)
            {
                // A record the child view saved that is not yet in the list is added once;
                // HasRecord prevents duplicates.
                if (BaseRecordset != null && rec != null && !BaseRecordset.HasRecord(rec))
                    BaseRecordset.Add(rec);
                Refresh();
            }

            public void RemoveRecord(Record rec)
            {
                // The record leaves the list by key, loses the selection if it held it, and is
                // then deleted itself.
                if (BaseRecordset != null)
                    BaseRecordset.RemoveKey(rec.Key);
                if (rec == SelectedRecord)
                    SelectedRecord = null;
                rec.Delete();
                Refresh();
            }

            public void RefreshTable(Record rec)
            {
                Refresh();
            }

            #endregion

            #region IRecordTable

            public int GetTableHeight()
            {
                return Lines;
            }

            public bool CanStretch()
            {
                return !NoStretch;
            }

            public int NumberOfSections()
            {
                // Reports one section when nothing is loaded, so the control always has a section
                // to draw.
                return ActiveRecordsets != null ? ActiveRecordsets.Length : 1;
            }

            public string TitleOfSection(int section)
            {
                // Titles exist only when grouping; out-of-range sections get null.
                if (ActiveRecordsets != null && section >= 0 && section < ActiveRecordsets.Length && Cell.GroupField != null)
                    return ActiveRecordsets[section].GroupName;
                return null;
            }

            public int RowsInSection(int section)
            {
                // Out-of-range sections report no rows rather than throwing.
                if (ActiveRecordsets == null || section < 0 || section >= ActiveRecordsets.Length)
                    return 0;
                return ActiveRecordsets[section].Count;
            }

            public Record GetData(int section, int row)
            {
                // Out-of-range positions give null, which callers here treat as no record.
                if (ActiveRecordsets != null && section >= 0 && section < ActiveRecordsets.Length && row >= 0 && row < ActiveRecordsets[section].Count)
                    return ActiveRecordsets[section][row];
                return null;
            }

            public CellDef GetCellLayout()
            {
                return Cell;
            }

            public CellDef GetCellLayout(int section, int row)
            {
                return Cell;
            }

            /// <summary>
            /// A tap runs ONSELECT when there is one, else opens the record; in edit mode
            /// (showRecord false) the record is only marked.
            /// </summary>
            public bool SelectRow(int section, int row, bool showRecord)
            {
                // Assigned before the check, so tapping an out-of-range row clears the selection
                // and returns false.
                SelectedRecord = GetData(section, row);
                if (SelectedRecord == null)
                    return false;
                // In edit mode the record is only marked. Otherwise ONSELECT runs with errors
                // caught, or, without one, the record opens.
                if (!showRecord)
                    SelectedRecord.Selected = true;
                else if (OnSelect.Count > 0)
                    UI.MessageBox.Catch(() => OnSelect.Execute(BaseRecordset, SelectedRecord, Script.Rset, Script));
                else
                    ShowRecord(SelectedRecord, false);
                return true;
            }

            public bool SelectRow(int section, int row)
            {
                // This overload always opens or runs ONSELECT.
                return SelectRow(section, row, true);
            }

            public void DeselectRow(int section, int row)
            {
                // Only the flag is cleared; SelectedRecord is left unchanged.
                Record rec = GetData(section, row);
                if (rec != null)
                    rec.Selected = false;
            }

            public void ClearSelection()
            {
                // Clears both the list's own selection and the marks in every section.
                SelectedRecord = null;
                if (ActiveRecordsets != null)
                    foreach (Recordset rset in ActiveRecordsets)
                        rset.ClearSelections();
            }

            public Record GetSelection()
            {
                return SelectedRecord;
            }

            public bool CanReset(int section, int row)
            {
                Record rec = GetData(section, row);
                return rec != null && rec.CanReset;
            }

            public string ResetTitle(int section, int row)
            {
                return Res.ButtonReset;
            }

            public bool ResetRow(int section, int row)
            {
                Record rec = GetData(section, row);
                // Always returns true, even when the row holds no record or has nothing to reset.
                if (rec == null)
                    return true;
                if (!rec.CanReset)
                {
                    UI.MessageBox.Show(Res.DlgNoChangesToReset);
                    return true;
                }
                // ResetRecord may already refresh through RemoveRecord; this Refresh also covers
                // the undo path.
                UI.MessageBox.Catch(() => ResetRecord(rec));
                Refresh();
                return true;
            }

            public void ExecuteIconAction(CellDef.IconObj icon, int section, int row)
            {
                Record rec = GetData(section, row);
                if (rec != null)
                    icon.Execute(Script.Listview, Script, BaseRecordset, rec, Script.Rset, Script, () => Refresh());
            }

            #endregion
        }
    }
}
