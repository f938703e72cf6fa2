/*
 * Turns a listview script's XML into definitions of recordsets, tables, tabs, cell layouts,
 * colours, barcode lookups, buttons and custom pages, opens the local cache connection, and drives
 * updates. Init fills these collections: it reads the LISTVIEW root, creates the connection,
 * resolves each form to a cache table, rebuilds the tab list from saved keys or the tables'
 * default groups, attaches recordsets, runs every TableDef.Init and then every TabDef.Init, and
 * finally splices pages into the tab list. Sort, group and tab choices persist per script file
 * through ScriptManager.Info. Dispose tears these objects down.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Lanlavo.Locale;

namespace Listview
{
    public partial class LScript : IDisposable
    {
        #region Attributes

        /// <summary>
        /// Null until Init creates it after the XML has been parsed. Dispose disposes it and sets
        /// it back to null.
        /// </summary>
        public Cache.Conn Conn { get; private set; }
        /// <summary>
        /// The script this listview is built from. Its Xml, Name, Filename and Network supply
        /// everything Init reads.
        /// </summary>
        public Common.Script Base { get; private set; }
        public string Name => Base.Name;

        public bool HideTabs { get; private set; }
        public String Label { get; private set; }
        public bool BarcodeMultiSearch { get; private set; }           // attribute
        public bool BarcodeSingleOnline { get; private set; }          // attribute
        public bool SharedQbe { get; private set; }                    // attribute
        /// <summary>
        /// Stays null unless at least one recordset or tab named in firstupdate exists, so callers
        /// see null rather than an empty array.
        /// </summary>
        public Cache.Recordset[] InitialUpdates { get; private set; }  // attribute
        public bool DisableCameraScanner { get; private set; }         // attribute

        /// <summary>
        /// Set only as the last step of Init. A cancelled or failed Init leaves it false, and
        /// Dispose uses that to decide whether to call Base.Delete on a new database.
        /// </summary>
        public bool Ready { get; private set; }
        /// <summary>
        /// Must be assigned before BarcodeScan is called, because that method forwards straight to
        /// it.
        /// </summary>
        public Window Window { get; set; } = null;
        /// <summary>
        /// Holds the result of Setup.PushSetup for the SETUP child read during Init. Close pops the
        /// setup once when this is true.
        /// </summary>
        public bool HasSetup { get; private set; }

        public TaskManager Manager => Common.TaskManager.Instance;

        /// <summary>
        /// Find matches each definition's Form, not its Name, with case-sensitive equality. It
        /// returns the first match, or null when none matches.
        /// </summary>
        public class RecordsetList : List<RecordsetDef>
        {
            public RecordsetDef Find(string name)
            {
                foreach (RecordsetDef defn in this)
                    if (defn.Form.Equals(name))
                        return defn;
                return null;
            }
        }

        /// <summary>
        /// A named recordset declared under RECORDSETS. Init fills Table from Form and Preload,
        /// then fills Recordset, and may replace Sql with the stored query.
        /// </summary>
        public class RecordsetDef
        {
            public string Name { get; private set; }
            public string Form { get; private set; }
            public string Sql { get; set; }
            public string[] Indexes { get; private set; }
            public string Preload { get; set; }      // attribute

            public Cache.Table Table { get; set; }
            public Cache.Recordset Recordset { get; set; }

            public RecordsetDef(XmlLib.XmlNode Xml)
            {
                Name = Xml[Tags.AttrName];
                Form = Xml[Tags.AttrForm];
                // A missing or empty preload becomes *, the value GetTable then receives.
                Preload = Xml[Tags.AttrPreload];
                if (string.IsNullOrEmpty(Preload))
                    Preload = "*";
                // The option attribute holds the query. Init replaces it with the stored query
                // when the table already has a recordset of this name.
                Sql = Xml[Tags.AttrOption];
                Indexes = Xml[Tags.AttrIndex].QuotedSplit();
            }
        }
        public RecordsetList Recordsets { get; private set; }

        /// <summary>
        /// Returns the last definition for the form whose default tabs include tabname. Failing
        /// that it returns the first definition for the form, or null if none has that form. For
        /// example, with two TABLE entries for one form where only the second has a default tab
        /// named Open, Find(form, Open) gives the second entry and Find(form, Other) gives the
        /// first.
        /// </summary>
        public class TableList : List<TableDef>
        {
            public TableDef Find(string form, string tabname)
            {
                TableDef best = null;
                foreach (TableDef tdef in this)
                {
                    if (tdef.Form.Equals(form))
                    {
                        if (best == null)
                            best = tdef;
                        if (tdef.DefaultTabs.Names().Contains(tabname))
                            best = tdef;
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// One TABLE element. The constructor reads only what needs no cache table. LScript.Init
        /// then assigns Table and calls Init, which parses the cell layout, colours, barcode,
        /// special fields, buttons, map and calendar, all of which look fields up on Table.
        /// </summary>
        public class TableDef
        {
            public XmlLib.XmlNode Xml { get; private set; }
            public string Form { get; private set; }
            public string Preload { get; set; }      // attribute
            public string[] Indexes { get; private set; }
            public bool ShowActive { get; private set; }   // attribute
            public bool NoUpdateAll { get; private set; }  // attribute
            public bool NoInsert { get; private set; }     // attribute
            public bool NoResetAll { get; private set; }   // attribute
            public bool QbeInsert { get; private set; }    // attribute
            public bool HideIfEmpty { get; private set; }  // attribute
            public bool NoModified { get; private set; }  // Can this record update the DateMod or LabelMod system fields?
            public bool EditMode { get; private set; }  // Should this start in edit mode?
            public string EditModeActivateLabel { get; private set; }
            public string EditModeDeactivateLabel { get; private set; }

            public TabList DefaultTabs { get; private set; }
            public CellDef Cell { get; private set; }
            public ColorList Colors { get; private set; }
            public BarcodeDef Barcode { get; private set; }
            public XmlLib.XmlNode Recview { get; private set; }
            public XmlLib.XmlNode Qbeview { get; private set; }
            public List<ButtonList> ButtonRows { get; private set; }
            public ButtonList ToolbarButtons { get; private set; }
            public List<ButtonList> PopupButtons { get; private set; }

            /// <summary>
            /// True when the MAP gave a combined lat/long field, both separate fields, or a format
            /// string. Without a MAP child every part is null, so it stays false.
            /// </summary>
            public bool HasMap => MapLatLongField != null
                || (MapLatField != null && MapLongField != null) || !string.IsNullOrEmpty( MapLatLongFormat );
            public Cache.Field MapLatLongField { get; private set; }
            public Cache.Field MapLatField { get; private set; }
            public Cache.Field MapLongField { get; private set; }
            public string MapLatLongFormat { get; private set; }
            public bool MapShowRoute { get; private set; }
            public bool MapRouteData { get; private set; }
            public int MapRouteDirLines { get; private set; }
            public bool MapFirst { get; private set; }
            public string MapTitle { get; private set; }
            public string MapSubtitle { get; private set; }

            /// <summary>
            /// Depends only on the startdate field resolving; the other calendar settings do not
            /// switch the calendar on.
            /// </summary>
            public bool HasCalendar => StartDateField != null;
            public int WorkStartHour { get; private set; }
            public int WorkEndHour { get; private set; }
            public bool ExcludeWeekends { get; private set; }
            public Cache.Field StartDateField { get; private set; }
            public Cache.Field EndDateField { get; private set; }
            public string SubjectField { get; private set; }
            public Cache.Field LocationField { get; private set; }
            public string NotesField { get; private set; }
            public bool CalendarFirst { get; private set; }
            public string MonthAppointmentDisplayStyle { get; private set; }
            public enumAppointmentActions AppointmentSingleTapAction { get; private set; }
            public enumAppointmentActions AppointmentDoubleTapAction { get; private set; }
            public enumAppointmentActions AppointmentLongPressAction { get; private set; }

            // other stuff
            public Cache.Table Table { get; set; }

            public TableDef(XmlLib.XmlNode Xml)
            {
                this.Xml = Xml;
                Form = Xml[Tags.AttrForm];
                Preload = Xml[Tags.AttrPreload];
                if (string.IsNullOrEmpty(Preload))
                    Preload = "*";
                // Split on commas with empty entries kept. Names that match no field are skipped
                // later when indexes are created.
                Indexes = Xml[Tags.AttrIndex].Split(',', StringSplitOptions.None);

                ShowActive = Xml.Bool(Tags.AttrShowActive);
                NoUpdateAll = Xml.Bool(Tags.AttrNoUpdateAll);
                NoInsert = Xml.Bool(Tags.AttrNoInsert);
                NoResetAll = Xml.Bool(Tags.AttrNoResetAll);
                QbeInsert = Xml.Bool(Tags.AttrQbeInsert);
                HideIfEmpty = Xml.Bool(Tags.AttrHideIfEmpty);
                NoModified = Xml.Bool(Tags.AttrNoModified);
                EditMode = Xml.BoolYesNo(Tags.AttrEditMode, false);
                EditModeActivateLabel = Xml.Str(Tags.AttrEditModeActivateLabel);
                EditModeDeactivateLabel = Xml.Str(Tags.AttrEditModeDeactivateLabel);

                Recview = Xml.Child(Tags.ElemRecview);
                Qbeview = Xml.Child(Tags.ElemQbeview);

                // Default tabs are built here, before Init, because LScript.Init may copy these
                // very objects into its tab list and TableList.Find checks their names.
                DefaultTabs = new TabList();
                XmlLib.XmlNode deftabs = Xml.Child(Tags.ElemDefaultGroups);
                if (deftabs != null)
                    foreach (XmlLib.XmlNode defn in deftabs)
                        DefaultTabs.Add(new TabDef(defn, this));
            }

            /// <summary>
            /// Must run after Table is set. The layout source is chosen in this order: CELL, then
            /// COLUMNSET, then DATAGRID, then the CELL inside a fragment named by INCLUDE. It
            /// throws if none of these gives a node.
            /// </summary>
            public void Init(LScript script)
            {
                // Falls back to four built-in colours when there is no COLORLIST. The cell layout
                // keeps this same list for its colour-field lookups.
                Colors = new ColorList(Xml.Child(Tags.ElemColorList));
                XmlLib.XmlNode celldef = Xml.Child( Tags.ElemCell );
                if (celldef == null)
                    celldef = Xml.Child( Tags.ElemColumnSet );
                if (celldef == null)
                    celldef = Xml.Child( Tags.ElemDataGrid );

                // allow table definition to point to fragment definition
                if (celldef == null)
                {
                    XmlLib.XmlNode includedef = Xml.Child( Tags.ElemInclude );
                    if (includedef != null)
                    {
                        string name = includedef[Tags.AttrName];
                        if (string.IsNullOrEmpty(name))
                            throw new Exception( "INCLUDE node is missing the 'name' attribute" );
                        if (Table.Fields.Fragments == null || !Table.Fields.Fragments.ContainsKey(name))
                            throw new Exception( "Table '" + Table.TableName + "' doesn't have a fragment named '" + name + "'" );
                        // The fragment text is parsed into a new node tree, and only a CELL child
                        // of that tree is looked for.
                        XmlLib.XmlNode xDoc = new XmlLib.XmlNode( Table.Fields.Fragments[name], null, false );
                        celldef = xDoc.Child( Tags.ElemCell );
                    }
                }

                if (celldef != null)
                    Cell = new CellDef(celldef, Table, Colors);
                else
                    throw new Exception( "Can't find CELL, COLUMNSET or DATAGRID for TABLE '" + Form + "'" );

                // barcode lookup
                XmlLib.XmlNode bcdef = Xml.Child( Tags.ElemBarcode );
                // BARCODE is optional. BarcodeDef throws if any of its child fields names an
                // unknown field.
                if (bcdef != null)
                    Barcode = new BarcodeDef(bcdef, this);

                // special fields
                foreach (XmlLib.XmlNode specialdef in Xml.GetChildren( Tags.ElemSpecialField ))
                {
                    // For NoUpdate and NoSave, a non-empty form attribute picks another table to
                    // find the field in. For TagGen the field always comes from this table, and
                    // form is passed to the behaviour instead. An unknown type leaves deffield
                    // null, so the node is ignored.
                    string name = specialdef[Tags.AttrField];
                    string stype = specialdef[Tags.AttrType];
                    string form = specialdef[Tags.AttrForm];
                    Cache.Field deffield = null;
                    Cache.Field.SpecialFieldBase spec = null;
                    switch (stype)
                    {
                        case Tags.ValNoUpdate:
                            if (string.IsNullOrEmpty(form))
                                deffield = Table.Fields[name];
                            else
                                deffield = Table.Conn.GetTable(form).Fields[name];
                            spec = new Cache.Field.SpecialFieldNoUpdate();
                            break;
                        case Tags.ValNoSave:
                            if (string.IsNullOrEmpty(form))
                                deffield = Table.Fields[name];
                            else
                                deffield = Table.Conn.GetTable(form).Fields[name];
                            spec = new Cache.Field.SpecialFieldNoSave();
                            break;
                        case Tags.ValTagGen:
                            deffield = Table.Fields[name];
                            spec = new Cache.Field.SpecialFieldTagGen(form);
                            break;
                    }
                    if (deffield != null)
                    {
                        // A field that already carries a special behaviour makes a second
                        // SPECIALFIELD for it throw, rather than replacing the first.
                        if (deffield.SpecialField != null)
                            throw new Exception( "Field '" + deffield.Name + "' cannot have multiple SPECIALFIELD clauses" );
                        deffield.SpecialField = spec;
                    }
                }

                // Children are scanned in document order. A lone BUTTON becomes a one-button row,
                // a ROW becomes a row of its BUTTON children with widths, TOOLBAR fills
                // ToolbarButtons and POPUP fills PopupButtons. A later TOOLBAR or POPUP replaces
                // an earlier one.
                ButtonRows = new List<ButtonList>();
                foreach (XmlLib.XmlNode child in Xml.Children)
                {
                    if (child.Name.Equals(Tags.ElemButton))
                    {
                        ButtonList row = new ButtonList();
                        row.Add(new Button(child, script, this));
                        ButtonRows.Add(row);
                    }
                    else if (child.Name.Equals(Tags.ElemRow))
                    {
                        ButtonList row = new ButtonList(child, script, this);
                        // Only these rows get widths; the popup rows built below keep Widths null.
                        row.Widths = PageDef.Row.LoadWidths(child);
                        ButtonRows.Add(row);
                    }
                    else if (child.Name.Equals(Tags.ElemToolbar))
                        ToolbarButtons = new ButtonList(child, script, this);
                    else if (child.Name.Equals(Tags.ElemPopup))
                    {
                        PopupButtons = new List<ButtonList>();
                        foreach (XmlLib.XmlNode def in child)
                        {
                            if (def.Name.Equals(Tags.ElemButton))
                            {
                                ButtonList row = new ButtonList();
                                row.Add(new Button(def, script, this));
                                PopupButtons.Add(row);
                            }
                            else if (def.Name.Equals(Tags.ElemRow))
                            {
                                ButtonList row = new ButtonList(def, script, this);
                                PopupButtons.Add(row);
                            }
                        }
                    }
                }

                // Without a MAP child every map field stays null and the flags stay false.
                XmlLib.XmlNode mapdef = Xml.Child( Tags.ElemMap );
                if (mapdef != null)
                {
                    MapLatLongField = Table.Fields[mapdef[Tags.AttrLatLong]];
                    MapLatField = Table.Fields[mapdef[Tags.AttrLat]];
                    MapLongField = Table.Fields[mapdef[Tags.AttrLong]];
                    MapLatLongFormat = mapdef[Tags.AttrLatLongFormat];
                    MapShowRoute = mapdef.Bool(Tags.AttrShowRoute);
                    MapRouteData = mapdef.Bool(Tags.AttrRouteData);
                    MapRouteDirLines = mapdef.Int(Tags.AttrRouteDir);
                    MapFirst = mapdef.Bool(Tags.AttrMapFirst);
                    MapTitle = mapdef[Tags.AttrTitle];
                    MapSubtitle = mapdef[Tags.AttrSubtitle];
                }


                // Without a CALENDAR child StartDateField stays null and HasCalendar is false. The
                // three gesture actions then keep their default value, None, the enum's first
                // member.
                XmlLib.XmlNode calendef = Xml.Child( Tags.ElemCalendar );
                if (calendef != null)
                {
                    WorkStartHour = calendef.Int(Tags.AttrWorkStartHour);
                    WorkEndHour = calendef.Int(Tags.AttrWorkEndHour);
                    // Only the exact string Yes turns this on; yes or true leave it off.
                    ExcludeWeekends = calendef[Tags.AttrExcludeWeekends].Equals("Yes");
                    MonthAppointmentDisplayStyle = calendef.Str(Tags.AttrMonthAppointmentDisplay);
                    // Each gesture maps Show Record and Show Summary to the matching action, and
                    // any other text, including an absent attribute, to None.
                    switch (calendef.Str(Tags.AttrAppointmentSingleTapAction))
                    {
                        case "Show Record":
                            {
                                AppointmentSingleTapAction = enumAppointmentActions.ShowRecord;
                                break;
                            }
                        case "Show Summary":
                            {
                                AppointmentSingleTapAction = enumAppointmentActions.ShowSummary;
                                break;
                            }
                        default:
                            {
                                AppointmentSingleTapAction = enumAppointmentActions.None;
                                break;
                            }
                    }
                    switch (calendef.Str(Tags.AttrAppointmentDoubleTapAction))
                    {
                        case "Show Record":
                            {
                                AppointmentDoubleTapAction = enumAppointmentActions.ShowRecord;
                                break;
                            }
                        case "Show Summary":
                            {
                                AppointmentDoubleTapAction = enumAppointmentActions.ShowSummary;
                                break;
                            }
                        default:
                            {
                                AppointmentDoubleTapAction = enumAppointmentActions.None;
                                break;
                            }
                    }
                    switch (calendef.Str(Tags.AttrAppointmentLongPressAction))
                    {
                        case "Show Record":
                            {
                                AppointmentLongPressAction = enumAppointmentActions.ShowRecord;
                                break;
                            }
                        case "Show Summary":
                            {
                                AppointmentLongPressAction = enumAppointmentActions.ShowSummary;
                                break;
                            }
                        default:
                            {
                                AppointmentLongPressAction = enumAppointmentActions.None;
                                break;
                            }
                    }
                    StartDateField = Table.Fields[calendef[Tags.AttrStartDate]];
                    EndDateField = Table.Fields[calendef[Tags.AttrEndDate]];
                    // Subject and notes are kept as field names, unlike the date and location
                    // settings, which are resolved to fields.
                    SubjectField = calendef.Str(Tags.AttrSubject);
                    LocationField = Table.Fields[calendef[Tags.AttrLocation]];
                    NotesField = calendef.Str(Tags.AttrNotes);
                    CalendarFirst = calendef.Bool(Tags.AttrCalendarFirst);
                }
            }
        }
        public TableList Tables { get; private set; }

        /// <summary>
        /// Names returns each tab's Name in list order; TableList.Find uses it to match a tab to a
        /// table definition.
        /// </summary>
        public class TabList : List<TabDef>
        {
            public string[] Names() => this.Select(n => n.Name).ToArray();
        }

        /// <summary>
        /// A tab: a named recordset on a table definition, with its query and event-handler lists.
        /// It is built either from a DEFAULTGROUPS entry or from a saved three-part string, and
        /// PageDef derives from it for custom pages.
        /// </summary>
        public class TabDef : IDisposable
        {
            public XmlLib.XmlNode MainXml { get; protected set; }
            public TableDef Table { get; protected set; }
            public string Name { get; protected set; }
            public string TabLabel { get; protected set; }
            /// <summary>
            /// Shows the tab label when one is set, and falls back to Name when the label is null
            /// or empty.
            /// </summary>
            public string TabName
            {
                get
                {
                    if (string.IsNullOrEmpty(TabLabel))
                        return Name;
                    return TabLabel;
                }
            }

            public string Sql { get; set; }
            public Cache.Recordset Recordset { get; set; }
            public Functions.FunctionList OnStart { get; private set; }
            public Functions.FunctionList OnActivate { get; private set; }
            public Functions.FunctionList OnRefresh { get; private set; }
            public Functions.FunctionList OnScan { get; private set; }
            public Functions.FunctionList OnMultiScan { get; private set; }

            /// <summary>
            /// MainXml is the owning TABLE node when there is one, so event handlers come from the
            /// table rather than from the group entry. A PageDef passes a null table and uses its
            /// own node instead.
            /// </summary>
            public TabDef(XmlLib.XmlNode xml, TableDef table)
            {
                MainXml = table != null ? table.Xml : xml;
                Table = table;
                Name = xml[Tags.AttrName];
                TabLabel = xml[Tags.AttrTabLabel];
                Sql = xml[Tags.AttrOption];
                // qbe node is separate object to make script editor easier to implement
                XmlLib.XmlNode qbe = xml.Child( Tags.ElemQbe );
                // A QBE child takes precedence over the option attribute. Its XML is stored as the
                // query text, behind a :QBEX: marker.
                if (qbe != null)
                    Sql = ":QBEX:" + qbe.Xml();
            }

            /// <summary>
            /// Rebuilds a tab from the text ToString produced, which must have exactly three quoted
            /// parts: form, tab name and query; any other count throws. For example, parts Orders,
            /// Open and a query give tab Open on the Orders definition that TableList.Find picks
            /// for Open.
            /// </summary>
            public TabDef(string input, TableList Tables)
            {
                string[] parts = input.QuotedSplit();
                if (parts.Length != 3)
                    throw new Exception("Invalid tab definition\r\n" + input);
                Name = parts[1];
                Sql = parts[2];
                TabLabel = "";
                TableDef tdef = Tables.Find(parts[0], Name);
                if (tdef == null)
                    throw new Exception("Unknown table name\r\n" + parts[0]);
                else
                    Table = tdef;
                MainXml = Table.Xml;
                // The label comes from a default tab with the same name, compared ignoring case.
                // If several match, the last one wins; if none matches, the label stays empty.
                foreach (TabDef defn in Table.DefaultTabs)
                    if (defn.Name.Equals(Name, StringComparison.CurrentCultureIgnoreCase))
                        TabLabel = defn.TabLabel;
            }
            /// <summary>
            /// Drops references so the tab no longer holds its XML, table definition or recordset.
            /// </summary>
            public virtual void Dispose()
            {
                MainXml = null;
                Table = null;
                Recordset = null;
                OnActivate = null;
                OnScan = null;
                OnMultiScan = null;
            }

            /// <summary>
            /// Builds one function list per event tag from MainXml. For table tabs, every tab of
            /// the same table gets its handlers from the same TABLE node.
            /// </summary>
            public virtual void Init(LScript script)
            {
                OnStart = new Functions.FunctionList(MainXml, Tags.ElemOnStart, null, null, null, script);
                OnActivate = new Functions.FunctionList(MainXml, Tags.ElemOnActivate, null, null, null, script);
                OnRefresh = new Functions.FunctionList(MainXml, Tags.ElemOnRefresh, null, null, null, script);
                OnScan = new Functions.FunctionList(MainXml, Tags.ElemOnScan, null, null, null, script);
                OnMultiScan = new Functions.FunctionList(MainXml, Tags.ElemOnMultiScan, null, null, null, script);
            }

            /// <summary>
            /// Joins form, name and query with QuotedCombine, the format the string constructor
            /// parses back. SaveTabs stores this text. A null Table gives a null form part.
            /// </summary>
            public override string ToString()
            {
                return new string[] { Table?.Form, Name, Sql }.QuotedCombine();
            }
        }

        /// <summary>
        /// The ordered tab list. After Init it holds the table tabs, with any PageDef entries
        /// inserted among them.
        /// </summary>
        public TabList Tabs { get; private set; }

        /// <summary>
        /// Filled during Init's XML scan. Each page is also placed into Tabs once it has been
        /// initialised.
        /// </summary>
        public List<PageDef> Pages = new List<PageDef>();

        /// <summary>
        /// Describes how records of one table are drawn: lines, columns, icons and conditional
        /// colours, plus the sort, group and colour fields. The constructor picks a loader by the
        /// node's name: COLUMNSET, DATAGRID, or anything else treated as CELL. Sort and group
        /// choices are saved against the node's XML path and override the script's defaults on the
        /// next load.
        /// </summary>
        public class CellDef : CellLayoutBase
        {
            /// <summary>
            /// A layout element that may carry a test built from its child nodes. Test stays null
            /// when there are no children or when the parsed clause has no elements.
            /// </summary>
            public class ConditionalObj
            {
                public XmlLib.XmlNode Xml { get; private set; }
                public CellDef Cell { get; private set; }
                public Cache.TestClause Test { get; private set; }
                public ConditionalObj(XmlLib.XmlNode xml, CellDef cell)
                {
                    Xml = xml;
                    Cell = cell;
                    if (xml != null && xml.Children.Count > 0)
                    {
                        Test = new Cache.TestClause(xml, cell.Table, null);
                        if (Test.Elements.Count == 0)
                            Test = null;
                    }
                }
            }

            public class ConditionalList<T> : List<T>
                where T:ConditionalObj
            {
                /// <summary>
                /// With no record it returns every element. Otherwise it keeps elements whose test
                /// passes on the record, and keeps elements without a test only when
                /// keep_empty_tests is true.
                /// </summary>
                public T[] Filter(Cache.Record rec, bool keep_empty_tests=true)
                {
                    if (rec == null)
                        return ToArray();
                    return this.Where( n => n.Test != null ? rec.Test( n.Test, rec ) : keep_empty_tests ).ToArray();
                }
            }

            public class ColorObj : ConditionalObj
            {
                public ColorDef Color { get; private set; }
                public ColorDef BgColor { get; private set; }

                /// <summary>
                /// The foreground uses the node's default colour attributes. The background is read
                /// from bgvalue with allow_rgb false.
                /// </summary>
                public ColorObj(XmlLib.XmlNode xml, CellDef cell)
                    : base(xml, cell)
                {
                    Color = new ColorDef(xml);
                    BgColor = new ColorDef(xml, "bgvalue", false);
                }
            }
            public class LineObj : ConditionalObj
            {
                public string Format { get; private set; }
                public ColorDef Color { get; private set; }
                public ColorDef BgColor { get; private set; }
                public LineObj(XmlLib.XmlNode xml, CellDef cell)
                    : base(xml, cell)
                {
                    Format = xml[Tags.AttrFormat];
                    Color = new ColorDef( xml );
                    BgColor = new ColorDef( xml, "bgvalue", false );
                }

                /// <summary>
                /// Used for COLUMNSET columns. The generated line has no test and an undefined
                /// black colour, so GetColor falls back to the colour field. BgColor is left null
                /// here, so callers must allow for null.
                /// </summary>
                public LineObj(string format, CellDef cell)
                    : base(null, cell)
                {
                    Format = format;
                    Color = new ColorDef();
                }

                /// <summary>
                /// An explicit colour wins. Otherwise the record's colour-field value is looked up
                /// in the field's option list, and that position picks from ColorList; a value not
                /// in the options, or past the end of the list, takes the last colour. For example,
                /// with options A, B, C and the four default colours, B gives index 1 (green) and Z
                /// gives index 3 (red).
                /// </summary>
                public ColorDef GetColor(Cache.Record rec)
                {
                    if (!Color.IsDefined && Cell.ColorField != null && Cell.ColorList != null && rec != null)
                    {
                        string checkval = rec.Str(Cell.ColorField);
                        int index = Cell.ColorField.Options.IndexOf(checkval);
                        if (index < 0 || index >= Cell.ColorList.Count)
                            index = Cell.ColorList.Count - 1;   // last color is default
                        return Cell.ColorList[index];
                    }
                    return Color;
                }
            }
            public class ColumnObj : ConditionalObj
            {
                public string Name { get; private set; }
                public string Format { get; private set; }
                public string Header { get; private set; }
                public ColorDef Color { get; private set; }
                public ColorDef BgColor { get; private set; }

                public ColumnObj(XmlLib.XmlNode xml, CellDef cell)
                    : base(xml, cell)
                {
                    // CELL columns have no name; only the DATAGRID constructor below sets one.
                    Name = "";
                    Format = xml[Tags.AttrFormat];
                    Header = xml[Tags.AttrLabel];
                    Color = new ColorDef( xml );
                    BgColor = new ColorDef( xml, "bgvalue", false );
                }

                /// <summary>
                /// Used for DATAGRID columns. The colour is undefined, so GetColor uses the colour
                /// field, and BgColor is left null.
                /// </summary>
                public ColumnObj(XmlLib.XmlNode xml, string name, string format, string header, CellDef cell)
                    : base(xml, cell)
                {
                    Name = name;
                    Format = format;
                    Header = header;
                    Color = new ColorDef();
                }

                /// <summary>
                /// Uses the same option-index lookup and last-colour fallback as LineObj.GetColor.
                /// </summary>
                public ColorDef GetColor(Cache.Record rec)
                {
                    if (!Color.IsDefined && Cell.ColorField != null && Cell.ColorList != null && rec != null)
                    {
                        string checkval = rec.Str(Cell.ColorField);
                        int index = Cell.ColorField.Options.IndexOf(checkval);
                        if (index < 0 || index >= Cell.ColorList.Count)
                            index = Cell.ColorList.Count - 1;   // last color is default
                        return Cell.ColorList[index];
                    }
                    return Color;
                }
            }
            /// <summary>
            /// An icon in a cell. It is either a fixed file or driven by a field or format, can
            /// optionally look a value up in another table, and can have an optional ONCLICK
            /// handler.
            /// </summary>
            public class IconObj : ConditionalObj
            {
                public string Filename { get; private set; }
                public string Format { get; private set; }
                public Cache.Field IconField { get; private set; }
                public Cache.Field RefSource { get; private set; }
                public Cache.Table RefForm { get; private set; }
                public string RefSet { get; private set; }
                public Cache.Field RefTarget { get; private set; }
                public Cache.Field RefField { get; private set; }
                public bool IsLeft { get; private set; }
                public int Width { get; set; }
                public int Height { get; private set; }
                public ColorDef BgColor { get; private set; }
                public bool HasOnClick { get; private set; }

                public IconObj(XmlLib.XmlNode xml, CellDef cell)
                    : base(xml, cell)
                {
                    Format = xml[Tags.AttrFormat];
                    Filename = xml[Tags.AttrFilename];
                    string temp = xml[Tags.AttrName];
                    if (!string.IsNullOrEmpty(temp))
                        IconField = cell.Table.Fields[temp];

                    // refsource switches on a lookup into another table. refform names that table,
                    // and reftarget and reffield are fields of it, so those attributes are read
                    // only when refsource is set.
                    temp = xml[Tags.AttrRefSource];
                    if (!string.IsNullOrEmpty(temp))
                    {
                        RefSource = cell.Table.Fields[temp];
                        RefForm = cell.Table.Conn.GetTable(xml[Tags.AttrRefForm]);
                        RefSet = xml[Tags.AttrRefSet];
                        RefTarget = RefForm.Fields[xml[Tags.AttrRefTarget]];
                        RefField = RefForm.Fields[xml[Tags.AttrRefField]];
                    }
                    string location = xml[Tags.AttrLocation];
                    // The icon goes on the left unless location is non-empty and something other
                    // than left, compared ignoring case.
                    IsLeft = string.IsNullOrEmpty(location) || location.Equals("left", StringComparison.CurrentCultureIgnoreCase);
                    Width = xml.Int(Tags.AttrWidth);
                    Height = xml.Int(Tags.AttrHeight);
                    BgColor = new ColorDef( xml, "bgvalue", false );
                    // Only whether ONCLICK exists is recorded here; Execute parses the handler
                    // again on each click.
                    HasOnClick = xml.GetChildren(Tags.ElemOnClick).Count() != 0;
                }

                #region Public

                /// <summary>
                /// Does nothing without ONCLICK. Otherwise it builds the function list from this
                /// icon's XML with the given record view and listview, runs it on the record and
                /// the optional second record, and then calls callback. All of this runs inside
                /// UI.MessageBox.Catch, and callback is reached only after the handler returns.
                /// </summary>
                public void Execute(LScript listview, Recview.RScript recview,
                    Cache.Recordset rset, Cache.IRecord rec,
                    Cache.Recordset other_set = null, Cache.IRecord other_rec = null,
                    Action callback = null)
                {
                    if (HasOnClick)
                    {
                        UI.MessageBox.Catch(() =>
                        {
                            Functions.FunctionList onclick = new Functions.FunctionList( Xml, Tags.ElemOnClick,
                                null, recview, null, listview );
                            onclick.Execute( rset, rec, other_set, other_rec );
                            callback?.Invoke();
                        });
                    }
                }

                #endregion
            }

            public Cache.Table Table { get; private set; }
            public ColorList ColorList { get; private set; }
            public XmlLib.XmlNode Xml { get; private set; }

            public ConditionalList<LineObj> Lines { get; private set; }
            public ConditionalList<ColumnObj> Columns { get; private set; }
            public ConditionalList<IconObj> Icons { get; private set; }
            public ConditionalList<ColorObj> Colors { get; private set; }

            public List<Cache.Field> SortFields { get; private set; }
            public List<Cache.Field> GroupFields { get; private set; }
            public Cache.Field ColorField { get; private set; }
            /// <summary>
            /// Starts from Table.Fields.Filter() and gains every field the layout references, each
            /// added once. LScript.Init assigns it as DefaultFields on each tab's recordset for
            /// this table.
            /// </summary>
            public Cache.FieldMap DefaultFields { get; private set; }
            public Cache.Field GroupField { get; set; }
            public bool ReverseGroup { get; set; }
            public Cache.Field SortField { get; set; }
            public bool ReverseSort { get; set; }
            /// <summary>
            /// Null rather than empty when there is no secondary sort.
            /// </summary>
            public List<Cache.Field> SecondarySort { get; private set; }
            public bool ReverseSecondary { get; private set; }
            public bool AllowMultiSelect { get; private set; }
            /// <summary>
            /// A copy of the DATAGRID node's attributes; it stays null for the CELL and COLUMNSET
            /// layouts.
            /// </summary>
            public StringMap Attrs { get; private set; }

            /// <summary>
            /// Table and ColorList are set before the loaders run, because the loaders look up
            /// fields and colours through them.
            /// </summary>
            public CellDef(XmlLib.XmlNode xml, Cache.Table table, ColorList colors )
            {
                Xml = xml;
                Table = table;
                ColorList = colors;
                Lines = new ConditionalList<LineObj>();
                Columns = new ConditionalList<ColumnObj>();
                Icons = new ConditionalList<IconObj>();
                Colors = new ConditionalList<ColorObj>();
                DefaultFields = Table.Fields.Filter();
                if (xml.Name.Equals( Tags.ElemColumnSet ))
                    LoadColumnset( xml );
                else if (xml.Name.Equals( Tags.ElemDataGrid ))
                    LoadDataGrid(xml);
                else
                    LoadCell( xml );
            }

            /// <summary>
            /// Leaves every member null; no loader runs.
            /// </summary>
            public CellDef()
            {}

            /// <summary>
            /// Each COLUMN with a known field becomes a line formatted as label: {field} and joins
            /// the sort and group candidates. Unknown names show a message and are skipped. For
            /// example, name Qty with no label, on a field labelled Quantity, gives the line
            /// Quantity: {Qty}.
            /// </summary>
            private void LoadColumnset(XmlLib.XmlNode xml)
            {
                SortFields = new List<Cache.Field>();
                GroupFields = new List<Cache.Field>();

                foreach (XmlLib.XmlNode child in xml.Children)
                {
                    if (child.Name.Equals( Tags.ElemColumn ))
                    {
                        string name = child[Tags.AttrName];
                        string label = child[Tags.AttrLabel];
                        string defsort = child[Tags.AttrDefsort];
                        bool iscolor = (child.Bool( Tags.AttrColor ));
                        int secsort = (child.Int( Tags.AttrSecondarySort ));
                        Cache.Field deffield = Table.Fields[ name ];
                        if (deffield != null)
                        {
                            DefaultFields.Add(deffield);
                            if (string.IsNullOrEmpty(label))
                                label = deffield.Label;
                            string format = label + ": {" + name + "}";
                            Lines.Add(new LineObj(format, this));
                            SortFields.Add(deffield);
                            GroupFields.Add(deffield);
                            if (iscolor)
                                ColorField = deffield;
                            // secondarysort is a 1-based slot, and the list is padded with nulls
                            // up to that slot, so columns can name slots in any order. For
                            // example, slot 3 on X and then slot 1 on Y give [Y, null, X].
                            if (secsort != 0)
                            {
                                if (SecondarySort == null)
                                    SecondarySort = new List<Cache.Field>();
                                while (SecondarySort.Count < secsort)
                                    SecondarySort.Add(null);
                                SecondarySort[secsort - 1] = deffield;
                            }

                            if (!string.IsNullOrEmpty(defsort))
                            {
                                SortField = deffield;
                                if (defsort.StartsWith("d", StringComparison.CurrentCultureIgnoreCase))
                                    ReverseSort = true;
                            }
                        }
                        else
                            UI.MessageBox.Show( Res.MsgUnknownField0.Fmt(name) );
                    }
                }
                // Gaps left by unused slots are removed, keeping the order. From [Y, null, X] this
                // gives [Y, X]. A list made only of gaps becomes null.
                if (SecondarySort != null)
                    for (int j = 0; j < SecondarySort.Count; j++)
                        if (SecondarySort[j] == null)
                        {
                            SecondarySort.RemoveAt(j);
                            // j steps back so the element that moved into position j is checked
                            // too.
                            j--;
                        }
                if (SecondarySort != null && SecondarySort.Count == 0)
                    SecondarySort = null;

                // COLUMNSET has no initialsort, so only a saved choice can override the defsort
                // column here. Reverse is kept only when the saved name resolves to a field.
                bool reverse = false;
                string sort = GetSavedName("", Tags.PrefixSort, ref reverse);
                if (!string.IsNullOrEmpty(sort))
                {
                    SortField = Table.Fields[sort];
                    ReverseSort = (reverse && SortField != null);
                }
                reverse = false;
                sort = GetSavedName("", Tags.PrefixGroup, ref reverse);
                if (!string.IsNullOrEmpty(sort))
                {
                    GroupField = Table.Fields[sort];
                    ReverseGroup = (reverse && GroupField != null);
                }
            }

            /// <summary>
            /// A named column must match a field. It takes that field's label as header and {name}
            /// as format, whatever label or format the XML gave. An unnamed column keeps its own
            /// format and label, and offers the first field in its format as a group choice only
            /// when that field's label equals the column label and no group choice already has that
            /// label.
            /// </summary>
            private void LoadDataGrid(XmlLib.XmlNode xml)
            {
                // The grid's color attribute sets the colour field first; a column marked color
                // replaces it.
                ColorField = Table.Fields[xml[Tags.AttrColor]];
                bool old_style = false;

                if (!old_style)
                {
                    SortFields = new List<Cache.Field>();
                    GroupFields = new List<Cache.Field>();
                }

                foreach (XmlLib.XmlNode child in xml.Children)
                {
                    if (child.Name.Equals( Tags.ElemColumn ))
                    {
                        string name = child[Tags.AttrName];
                        string format = child[Tags.AttrFormat];
                        string label = child[Tags.AttrLabel];
                        string defsort = child[Tags.AttrDefsort];
                        bool iscolor = (child.Bool(Tags.AttrColor));
                        int secsort = (child.Int(Tags.AttrSecondarySort));
                        if (!string.IsNullOrEmpty(name))
                        {
                            Cache.Field deffield = Table.Fields[name];
                            if (deffield != null)
                            {
                                DefaultFields.Add(deffield);
                                label = deffield.Label;
                                format = "{" + name + "}";
                                Columns.Add(new ColumnObj( child, name, format, label, this));
                                if (!old_style)
                                {
                                    SortFields.Add(deffield);
                                    GroupFields.Add(deffield);
                                    if (iscolor)
                                        ColorField = deffield;
                                    if (secsort != 0)
                                    {
                                        if (SecondarySort == null)
                                            SecondarySort = new List<Cache.Field>();
                                        while (SecondarySort.Count < secsort)
                                            SecondarySort.Add(null);
                                        SecondarySort[secsort - 1] = deffield;
                                    }
                                    if (!string.IsNullOrEmpty(defsort))
                                    {
                                        SortField = deffield;
                                        if (defsort.StartsWith("d", StringComparison.CurrentCultureIgnoreCase))
                                            ReverseSort = true;
                                    }
                                }
                            }
                            else
                                UI.MessageBox.Show( Res.MsgUnknownField0.Fmt(name) );
                        }
                        else
                        {
                            Columns.Add(new ColumnObj(child, name, format, label, this));
                            if (!old_style)
                            {
                                Cache.Field[] fields = Table.GetFields(format);
                                if (fields != null && fields.Length > 0)
                                {
                                    Cache.Field first = fields[0];
                                    if (first.Label.Equals(label) && !GroupFields.Any( item => item.Label == first.Label ))
                                        GroupFields.Add(first);
                                }
                            }
                        }
                    }
                    else if (child.Name.Equals( Tags.ElemIcon ))
                    {
                        // The icon's format fields, or failing that its icon field, are added to
                        // DefaultFields without duplicates.
                        IconObj def = new IconObj(child, this);
                        Icons.Add(def);
                        if (!string.IsNullOrEmpty(def.Format))
                        {
                            foreach (Cache.Field field in Table.GetFields(def.Format))
                                if (!DefaultFields.Contains(field))
                                    DefaultFields.Add(field);
                        }
                        else if (def.IconField != null && !DefaultFields.Contains(def.IconField))
                            DefaultFields.Add(def.IconField);
                    }
                    else if (child.Name.Equals( Tags.ElemColor ))
                    {
                        ColorObj def = new ColorObj(child, this);
                        Colors.Add(def);
                    }
                }

                if (SecondarySort != null)
                    for (int j = 0; j < SecondarySort.Count; j++)
                        if (SecondarySort[j] == null)
                        {
                            SecondarySort.RemoveAt(j);
                            j--;
                        }
                if (SecondarySort != null && SecondarySort.Count == 0)
                    SecondarySort = null;

                // The starting sort comes from reversesort and initialsort, and a saved choice
                // overrides both. The result is then cleared unless some column header equals that
                // field's label.
                bool reverse = xml.Bool( Tags.AttrReverseSort );
                string sort = GetSavedName(xml[Tags.AttrInitialSort], Tags.PrefixSort, ref reverse);
                if (!string.IsNullOrEmpty(sort))
                {
                    SortField = Table.Fields[sort];
                    ReverseSort = (reverse && SortField != null);
                }
                // secsort is set up by iteration through columns
                if (!old_style && SortField != null && Columns.FirstOrDefault(n => n.Header.Equals(SortField.Label)) == null)
                    SortField = null;

                // Grouping follows the same rules: reversegroup and initialgroup, overridden by a
                // saved choice, then cleared below unless a column header equals the field's
                // label.
                reverse = xml.Bool( Tags.AttrReverseGroup );
                sort = GetSavedName( xml[Tags.AttrInitialGroup], Tags.PrefixGroup, ref reverse);
                if (!string.IsNullOrEmpty(sort))
                {
                    GroupField = Table.Fields[sort];
                    ReverseGroup = (reverse && GroupField != null);
                }
                if (!old_style && GroupField != null && Columns.FirstOrDefault(n => n.Header.Equals(GroupField.Label)) == null)
                    GroupField = null;

                // Read with BoolYesNo, defaulting to false. LoadColumnset never sets it, so it
                // stays false for COLUMNSET.
                AllowMultiSelect = xml.BoolYesNo( Tags.AttrMultiSelect, false );
                // Each attribute is copied one by one into a new map; with no attributes the map
                // stays empty.
                Attrs = new StringMap();
                if (xml.Attrs != null)
                    foreach (var kvp in xml.Attrs)
                        Attrs[kvp.Key] = kvp.Value;
            }

            /// <summary>
            /// Each LINE, COLUMN and ICON adds the fields its format uses to DefaultFields once.
            /// COLOR children are kept as conditional colours.
            /// </summary>
            private void LoadCell(XmlLib.XmlNode xml)
            {
                foreach (XmlLib.XmlNode child in xml.Children)
                {
                    if (child.Name.Equals( Tags.ElemLine ))
                    {
                        LineObj def = new LineObj(child, this);
                        Lines.Add(def);
                        foreach (Cache.Field field in Table.GetFields(def.Format))
                            if (!DefaultFields.Contains(field))
                                DefaultFields.Add(field);
                    }
                    else if (child.Name.Equals( Tags.ElemColumn ))
                    {
                        ColumnObj def = new ColumnObj(child, this);
                        Columns.Add(def);
                        foreach (Cache.Field field in Table.GetFields(def.Format))
                            if (!DefaultFields.Contains(field))
                                DefaultFields.Add(field);
                    }
                    else if (child.Name.Equals( Tags.ElemIcon ))
                    {
                        IconObj def = new IconObj(child, this);
                        Icons.Add(def);
                        if (!string.IsNullOrEmpty(def.Format))
                        {
                            foreach (Cache.Field field in Table.GetFields(def.Format))
                                if (!DefaultFields.Contains(field))
                                    DefaultFields.Add(field);
                        }
                        else if (def.IconField != null && !DefaultFields.Contains(def.IconField))
                            DefaultFields.Add(def.IconField);
                    }
                    else if (child.Name.Equals( Tags.ElemColor ))
                    {
                        ColorObj def = new ColorObj(child, this);
                        Colors.Add(def);
                    }
                }

                // The layout counts as variable when any line, icon or colour has a test; column
                // tests are not checked.
                IsVariableLayout = Lines.Any( n => n.Test != null ) || Icons.Any(n => n.Test != null) || Colors.Any(n => n.Test != null);
                ColorField = Table.Fields[xml[Tags.AttrColor]];
                // Unlike the other loaders, sort and group candidates come from the sortfields and
                // groupfields lists, not from the columns.
                SortFields = Table.Fields.GetList(xml[Tags.AttrSortFields]);
                GroupFields = Table.Fields.GetList(xml[Tags.AttrGroupFields]);
                bool reverse = xml.Bool( Tags.AttrReverseSort );
                string sort = GetSavedName( xml[Tags.AttrInitialSort], Tags.PrefixSort, ref reverse) ;
                SortField = Table.Fields[sort];
                ReverseSort = (reverse && SortField != null);
                reverse = xml.Bool( Tags.AttrReverseGroup );
                sort = GetSavedName(xml[Tags.AttrInitialGroup], Tags.PrefixGroup, ref reverse);
                GroupField = Table.Fields[sort];
                ReverseGroup = (reverse && GroupField != null);
                // Secondary sort here is an attribute list with its own reverse flag; the other
                // loaders never set ReverseSecondary.
                SecondarySort = Table.Fields.GetList(xml[Tags.AttrSecondarySort]);
                ReverseSecondary = xml.Bool(Tags.AttrReverseSecondary);
                AllowMultiSelect = xml.BoolYesNo(Tags.AttrMultiSelect, false);
            }

            /// <summary>
            /// Returns the value saved for this node's XML path when the script has a filename and
            /// a non-empty value is stored; otherwise it returns xml_value. A leading minus is
            /// stripped and sets reverse, so a saved -Date gives Date with reverse true. reverse is
            /// only ever set to true here, which is why callers reset it first.
            /// </summary>
            private string GetSavedName(string xml_value, string prefix, ref bool reverse)
            {
                string filename = Xml.GetTop().Filename;
                // can't save setup states
                if (!string.IsNullOrEmpty( filename ))
                {
                    string path = Xml.GetPath();
                    // The key is the prefix followed by the node's path, stored under the script's
                    // filename. The same key is written by SetSavedName.
                    string saved = Common.ScriptManager.Info[filename, prefix + path];
                    if (!string.IsNullOrEmpty(saved))
                        xml_value = saved;
                }
                if (xml_value.StartsWith("-"))
                {
                    reverse = true;
                    xml_value = xml_value.Substring(1);
                }
                return xml_value;
            }

            /// <summary>
            /// Mirrors GetSavedName: it stores the value, with a leading minus when reversed. It
            /// only updates ScriptManager.Info in memory; SaveGroupSort persists it.
            /// </summary>
            private void SetSavedName(string prefix, string value, bool reverse)
            {
                string filename = Xml.GetTop().Filename;
                // can't save setup states
                if (!string.IsNullOrEmpty( filename ))
                {
                    string path = Xml.GetPath();
                    string saved = value;
                    if (reverse)
                        saved = "-" + value;
                    Common.ScriptManager.Info[filename, prefix + path] = saved;
                }
            }

            /// <summary>
            /// Stores * when no field is chosen. The saved entry is then non-empty and overrides
            /// the script's initial sort or group on the next load. ScriptManager.Info is saved
            /// afterwards.
            /// </summary>
            public void SaveGroupSort()
            {
                // save group/sort
                if (SortField != null)
                    SetSavedName(Tags.PrefixSort, SortField.Name, ReverseSort);
                else
                    SetSavedName(Tags.PrefixSort, "*", ReverseSort);

                if (GroupField != null)
                    SetSavedName(Tags.PrefixGroup, GroupField.Name, ReverseGroup);
                else
                    SetSavedName(Tags.PrefixGroup, "*", ReverseGroup);
                Common.ScriptManager.Info.Save();
            }
        }

        /// <summary>
        /// A read-only list of colours indexed by position. GetColor picks from it using the colour
        /// field's option index.
        /// </summary>
        public class ColorList
        {
            public ColorDef this[int index] => Colors[index];
            public int Count => Colors.Count;
            private List<ColorDef> Colors = new List<ColorDef>();

            public ColorList(XmlLib.XmlNode xml)
            {
                if (xml != null)
                {
                    foreach (XmlLib.XmlNode node in xml.Children)
                        Colors.Add(new ColorDef(node));
                }
                else
                {
                    // Without a COLORLIST the defaults are black (marked as defined), green, blue
                    // and red, in that order. Red, the last, is what unmatched values get.
                    Colors.Add( new ColorDef( 0, 0, 0, true ) );
                    Colors.Add(new ColorDef(0, 160, 0 ));
                    Colors.Add(new ColorDef(0, 0, 255 ));
                    Colors.Add(new ColorDef(255, 0, 0 ));
                }
            }
        }

        public class ColorDef
        {
            public int Red { get; private set; }
            public int Green { get; private set; }
            public int Blue { get; private set; }
            // used to think black was default for everything, but setups
            // use black as a default color, so have to track whether defined or not
            public bool IsDefined { get; private set; }

            /// <summary>
            /// Reads the colour through Setup.Color from the node, optionally under a named
            /// attribute, and takes that colour's validity as IsDefined.
            /// </summary>
            public ColorDef(XmlLib.XmlNode xml, string attr_name = null, bool allow_rgb = true)
            {
                Common.Setup.Color temp = new Common.Setup.Color(null, xml, null, attr_name, allow_rgb);
                Red = temp.Red;
                Green = temp.Green;
                Blue = temp.Blue;
                IsDefined = temp.IsValid;
            }

            public ColorDef(int red, int green, int blue, bool defined = false )
            {
                Red = red;
                Green = green;
                Blue = blue;
                // Any non-black value counts as defined. Black is defined only when asked for, as
                // with the first default colour.
                IsDefined = defined || (Red != 0 || Green != 0 || Blue != 0);
            }

            public ColorDef()
                : this(0, 0, 0)
            {}

            /// <summary>
            /// The alpha is 0xFF, fully opaque, whether or not the colour is defined.
            /// </summary>
            public static implicit operator Common.Setup.Color(ColorDef input)
            {
                return new Common.Setup.Color( input.Red, input.Green, input.Blue, 0xFF );
            }

            /// <summary>
            /// Gives an upper-case hex string; the default green (0, 160, 0) becomes #00A000.
            /// </summary>
            public string Get()
            {
                return string.Format( "#{0:X2}{1:X2}{2:X2}", Red, Green, Blue );
            }
        }

        /// <summary>
        /// Barcode lookup settings for one table, plus the fields a scan is matched against. Every
        /// child of BARCODE becomes a field definition.
        /// </summary>
        public class BarcodeDef
        {
            public bool AdvancedMode { get; private set; }
            public string Label { get; private set; }     // attribute
            public string Name { get; private set; }
            public Cache.TestEnum Style { get; private set; }  // attribute
            public List<BarcodeFieldDef> Fields { get; private set; }
            public string Option { get; private set; }     // attribute
            public string ScanErrmsg { get; private set; }    // attribute
            public string InsertErrmsg { get; private set; }    // attribute
            public bool NoPrompt { get; private set; }     // attribute
            public bool NoHide { get; private set; }       // attribute
            public bool NoAutoSelect { get; private set; } // attribute
            public bool OnlineSearch { get; private set; } // attribute
            public bool AutoOnline { get; private set; }       // attribute
            public bool CameraScanner { get; private set; } // attribute
            public bool Allow2d { get; private set; } // attribute
            public string BarcodeFormat { get; private set; }   // attribute
            public bool StartArmed { get; private set; }   // attribute
            public int AutoRearmTime { get; private set; } // attribute
            public int KeyboardHeight { get; private set; } // attribute
            public int BarcodeWidth { get; private set; }  // attribute

            public BarcodeDef( XmlLib.XmlNode xml, TableDef table )
            {
                Fields = new List<BarcodeFieldDef>();
                // Advanced mode is on unless basic is set.
                AdvancedMode = !xml.Bool( Tags.AttrBasic );
                Label = xml[Tags.AttrLabel];
                Name = xml[Tags.AttrName];
                // The name falls back to the table's form name.
                if (string.IsNullOrEmpty(Name))
                    Name = table.Form;
                // The table-wide match style defaults to Equal, and each field inherits it unless
                // it sets its own.
                Style = ConvertStyle( xml[Tags.AttrBarcodePartialSearch], Cache.TestEnum.Equal );
                Option = xml[Tags.AttrOption];
                ScanErrmsg = xml[Tags.AttrScanErrmsg];
                InsertErrmsg = xml[Tags.AttrInsertErrmsg];
                NoPrompt = xml.Bool( Tags.AttrNoPrompt );
                NoHide = xml.Bool( Tags.AttrNoHide );
                NoAutoSelect = xml.Bool( Tags.AttrNoAutoSelect );
                OnlineSearch = xml.Bool( Tags.AttrOnlineSearch );
                AutoOnline = xml.Bool( Tags.AttrAutoOnline );
                CameraScanner = xml.Bool( Tags.AttrCameraScanner );
                Allow2d = xml.Bool( Tags.AttrAllow2d );
                BarcodeFormat = xml[Tags.AttrBarcodeFormat];
                StartArmed = xml.Bool( Tags.AttrStartArmed );
                AutoRearmTime = xml.Int( Tags.AttrAutoRearmTime );
                KeyboardHeight = xml.Int( Tags.AttrKeyboardHeight );
                BarcodeWidth = xml.Int( Tags.AttrBarcodeWidth );
                foreach (XmlLib.XmlNode child in xml.Children)
                    Fields.Add(new BarcodeFieldDef(child, table, this));
            }

            /// <summary>
            /// Maps none, start, end and middle to Equal, Starts, Ends and Contains, compared
            /// case-sensitively. An empty or unrecognised value returns def.
            /// </summary>
            public Cache.TestEnum ConvertStyle( string style, Cache.TestEnum def )
            {
                Cache.TestEnum conv = def;
                if (!string.IsNullOrEmpty( style ))
                {
                    if (style.Equals( "none" ))
                        conv = Cache.TestEnum.Equal;
                    else if (style.Equals( "start" ))
                        conv = Cache.TestEnum.Starts;
                    else if (style.Equals( "end" ))
                        conv = Cache.TestEnum.Ends;
                    else if (style.Equals( "middle" ))
                        conv = Cache.TestEnum.Contains;
                }
                return conv;
            }

            public class BarcodeFieldDef
            {
                public Cache.Field Field { get; private set; }
                public Cache.TestEnum Style { get; private set; }   // attribute
                public string Label { get; private set; }   // attribute
                public bool NoInsert { get; private set; }   // attribute

                public Recview.RScript.PatternList Patterns { get; private set; }
                public bool HasPatterns => Patterns != null && Patterns.Count > 0;

                /// <summary>
                /// Throws when the name matches no field of the table's cache table, so this needs
                /// TableDef.Table to be set, which TableDef.Init guarantees.
                /// </summary>
                public BarcodeFieldDef( XmlLib.XmlNode xml, TableDef table, BarcodeDef parent )
                {
                    string fieldname = xml[Tags.AttrName];
                    string fieldlabel = xml[Tags.AttrLabel];
                    Style = parent.ConvertStyle( xml[Tags.AttrBarcodePartialSearch], parent.Style );
                    NoInsert = xml.Bool( Tags.AttrBarcodeNoInsert );
                    Field = table.Table.Fields[fieldname];
                    if (Field == null)
                        throw new Exception( "Unknown barcode field '" + fieldname + "'" );
                    if (!string.IsNullOrEmpty( fieldlabel ))
                        Label = fieldlabel;
                    else
                        Label = Field.Label;

                    Patterns = new Recview.RScript.PatternList( xml );
                }

                #region Public

                /// <summary>
                /// Test the given input against each of the patterns
                /// </summary>
                /// <param name="input"></param>
                /// <param name="output"></param>
                /// <returns>true if input matches pattern(s); output will contain the reformatted string</returns>
                public bool TestPatterns(string input, ref string output)
                {
                    return Patterns.TestPatterns( input, ref output );
                }

                #endregion
            }
        }

        /// <summary>
        /// Takes only the BUTTON children of the node and ignores the rest. Callers set Widths for
        /// ROW nodes.
        /// </summary>
        public class ButtonList : List<Button>
        {
            public int[] Widths { get; set; }

            public ButtonList(XmlLib.XmlNode xml, LScript listview, TableDef tabledef)
            {
                foreach (XmlLib.XmlNode child in xml.Children)
                    if (child.Name.Equals(Tags.ElemButton))
                        Add(new Button(child, listview, tabledef));
            }

            public ButtonList()
            {}
        }

        /// <summary>
        /// Base for buttons and page objects that subscribe to page events. PageEvents returns the
        /// same list that constructors add to, not a copy.
        /// </summary>
        public class ListviewObj : IPageEventSubscriber
        {
            public List<PageEventDescriptor> PageEvents() { return SubscribedPageEvents; }
            public List<PageEventDescriptor> SubscribedPageEvents = new List<Common.PageEventDescriptor>();
            public ListviewObj() {}
        }

        /// <summary>
        /// A table-level button whose ONCLICK actions run against the recordset of the tab passed
        /// to Execute.
        /// </summary>
        public class Button : ListviewObj
        {
            public string Label { get; private set; }
            public string Image { get; private set; }
            public Recview.RScript.Button.LabelPosEnum LabelPos { get; private set; }
            public int ImageWidth { get; private set; }   // attribute
            public int ImageHeight { get; private set; }  // attribute
            public int ExtraMargin { get; private set; }  // attribute
            public bool NoBackground { get; private set; }
            public bool Highlight { get; private set; }
            public Setup.Color Color { get; private set; }      // attribute
            public Setup.Color TextColor { get; private set; }  // attribute
            public bool Startup { get; private set; }    // attribute
            public bool StartupOnInit { get; private set; }
            public Functions.FunctionList Actions { get; private set; }
            public TableDef Table { get; private set; }
            public TabDef Tab { get; private set; }

            public Button(XmlLib.XmlNode xml, LScript listview, TableDef tabledef)
            {
                Table = tabledef;
                Label = xml[Tags.AttrLabel];
                Image = xml[Tags.AttrImage];
                string pos = xml.Str( Tags.AttrLabelPos ).ToLower();
                Recview.RScript.Button.LabelPosEnum posenum = Recview.RScript.Button.LabelPosEnum.bottom;
                Enum.TryParse( pos, out posenum );
                LabelPos = posenum;
                ImageWidth = xml.Int( Tags.AttrWidth );
                ImageHeight = xml.Int( Tags.AttrHeight );
                ExtraMargin = xml.Int( Tags.AttrMargin );
                NoBackground = xml.Bool( Tags.AttrNoBackground );
                Highlight = xml.Bool( Tags.AttrHighlight );
                // Color and TextColor stay null unless the attribute gives a valid colour.
                Setup.Color temp = new Setup.Color( null, xml, null, Tags.AttrColor, true );
                if (temp.IsValid)
                    Color = temp;
                temp = new Setup.Color( null, xml, null, Tags.AttrTextColor, true );
                if (temp.IsValid)
                    TextColor = temp;
                Startup = xml.Bool( Tags.AttrStartup );
                StartupOnInit = xml.Bool( Tags.AttrStartupOnInit );
                // Both this button and the listview are passed to the function list.
                Actions = new Functions.FunctionList( xml, Tags.ElemOnClick,
                    null, null, this, listview );
                // Each ONPAGEEVENT child adds a subscription. Its child nodes are passed along
                // only when there are some.
                foreach (XmlLib.XmlNode child in xml)
                {
                    if (child.Name.Equals( Tags.ElemOnPageEvent ))
                    {
                        string Event = child.Str( Tags.AttrEvent );
                        string Action = child.Str( Tags.AttrAction );
                        if (child.Children.Count > 0)
                            SubscribedPageEvents.Add( new Common.PageEventDescriptor( Event, Action, child.Children ) );
                        else
                            SubscribedPageEvents.Add( new Common.PageEventDescriptor( Event, Action ) );
                    }
                }
            }

            /// <summary>
            /// Tab is recorded before the actions run, so it holds the tab of the latest click. The
            /// actions run with no current record.
            /// </summary>
            public void Execute( TabDef tab )
            {
                Tab = tab;
                Actions.Execute( tab.Recordset, null );
            }
        }

        /// <summary>
        /// A custom PAGE shown as a tab. It records how many TABLE elements came before it so Init
        /// can place it among that table's tabs, and its content is a tree of page objects built
        /// from the PAGE node.
        /// </summary>
        public class PageDef : TabDef
        {
            public int TableIndex { get; private set; }
            public PageObjContainer Top { get; private set; }

            public PageDef( XmlLib.XmlNode xml, int table_index )
                : base( xml, null )
            {
                // This is Tables.Count at the moment the PAGE was read, so 0 means the page came
                // before any TABLE.
                TableIndex = table_index;
            }

            /// <summary>
            /// Disposes the page-object tree first, then clears the tab's own references.
            /// </summary>
            public override void Dispose()
            {
                Top.Dispose();
                base.Dispose();
            }

            /// <summary>
            /// Handlers come from the PAGE node. The page borrows the table and recordset of the
            /// given tab, and its content is built as a Col over the PAGE node's children.
            /// </summary>
            public void Init(LScript script, TabDef tab)
            {
                base.Init(script);
                Table = tab.Table;
                Recordset = tab.Recordset;
                Top = new Col( MainXml, tab, script );
            }

            private static DynamicCreator<PageObj> Creator = new DynamicCreator<PageObj>();

            /// <summary>
            /// Each child of a container goes through here by element name. A null result is
            /// skipped by the caller.
            /// </summary>
            public static PageObj Create(XmlLib.XmlNode xml, TabDef tab, LScript script)
            {
                return Creator.Create( xml.Name, xml, tab, script );
            }

            /// <summary>
            /// Base of every page element. A label containing { is treated as a format and filled
            /// in each time GetLabel is called.
            /// </summary>
            public abstract class PageObj : ListviewObj, IControlData, IDisposable
            {
                public virtual string Name => this.GetType().Name;
                public XmlLib.XmlNode Xml { get; private set; }
                public TabDef Tab { get; private set; }
                public LScript Script { get; private set; }
                public string Label { get; protected set; }
                public string LabelFormat { get; protected set; }
                public bool NoStretch { get; protected set; }

                public PageObj( XmlLib.XmlNode xml, TabDef tab, LScript script )
                {
                    Xml = xml;
                    Tab = tab;
                    Script = script;
                    Label = Xml[Tags.AttrLabel];
                    // A braced label moves into LabelFormat, and Label stays null until GetLabel
                    // fills it.
                    if (this.Label.Contains( '{' ))
                    {
                        LabelFormat = this.Label;
                        Label = null;
                    }
                    NoStretch = xml.Bool( Tags.AttrNoStretch );
                }

                public virtual void Dispose()
                {
                    Xml = null;
                    Tab = null;
                    Script = null;
                }

                public virtual Common.DisableEnum DisableState()
                {
                    return Common.DisableEnum.Enabled;
                }

                /// <summary>
                /// With a format, it inserts current values through the connection, converts
                /// special tokens, and caches the result in Label. Otherwise it returns the fixed
                /// label.
                /// </summary>
                public virtual string GetLabel()
                {
                    if (! string.IsNullOrEmpty( LabelFormat ))
                    {
                        Label = Script.Conn.InsertValues( LabelFormat, true, false, false );
                        Label = Script.Conn.ConvertSpecial( null, Label, false );
                    }
                    return Label;
                }
            }

            /// <summary>
            /// A page element that supplies a value through IFieldData. By default it reports no
            /// change, refuses SetObj by returning false, gives no options, uses an automatic
            /// label, and has a max length of 0.
            /// </summary>
            public abstract class PageDataObj : PageObj, IFieldData, IControlData
            {
                public PageDataObj( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script )
                { }

                public abstract object GetObj( bool convert_null = false );
                public virtual bool SetObj( object value ) { return false; }
                public virtual bool HasChanged() { return false; }
                public virtual bool IsReadonly() { return false; }
                public virtual bool IsBoldLabel() { return false; }
                public virtual bool IsLabelAbove() { return false; }
                public virtual bool IsAutoLabel() { return true; }
                public virtual OptionList GetOptions() { return null; }
                public int MaxLength() { return 0; }
            }

            /// <summary>
            /// Builds its children from every child node in order. Each one is created inside
            /// UI.MessageBox.Catch and added only when Create returns non-null.
            /// </summary>
            public abstract class PageObjContainer : PageObj
            {
                public List<PageObj> Children { get; protected set; }

                public PageObjContainer( XmlLib.XmlNode xml, TabDef tab, LScript script )
                    : base( xml, tab, script )
                {
                    Children = new List<PageObj>();
                    foreach (XmlLib.XmlNode child_xml in xml.Children)
                        UI.MessageBox.Catch(()=>
                        {
                            PageObj obj = Create( child_xml, tab, script );
                            if (obj != null)
                                Children.Add( obj );
                        });
                }

                /// <summary>
                /// Disposes the children depth first, then clears its own references.
                /// </summary>
                public override void Dispose()
                {
                    foreach (PageObj child in Children)
                        child.Dispose();
                    Children.Clear();
                    base.Dispose();
                }
            }

            public class GroupBox : PageObjContainer
            {
                public GroupBox( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script ) { }
            }

            /// <summary>
            /// The base constructor has already passed every child, ONPAGEEVENT nodes included, to
            /// Create. This loop also turns ONPAGEEVENT children into subscriptions on the row.
            /// </summary>
            public class Row : PageObjContainer
            {
                public int[] Widths { get; private set; }

                public Row( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script )
                {
                    Widths = Recview.RScript.Row.LoadWidths( xml );
                    foreach (XmlLib.XmlNode child in xml)
                    {
                        if (child.Name.Equals( Tags.ElemOnPageEvent ))
                        {
                            string Event = child.Str( Tags.AttrEvent );
                            string Action = child.Str( Tags.AttrAction );
                            if (child.Children.Count > 0)
                                SubscribedPageEvents.Add( new Common.PageEventDescriptor( Event, Action, child.Children ) );
                            else
                                SubscribedPageEvents.Add( new Common.PageEventDescriptor( Event, Action ) );
                        }
                    }
                }

                /// <summary>
                /// Shared with the table-level ROW buttons, so both read widths through the record
                /// view's row parser.
                /// </summary>
                public static int[] LoadWidths( XmlLib.XmlNode xml )
                {
                    return Recview.RScript.Row.LoadWidths( xml );
                }
            }

            public class Col : PageObjContainer
            {
                public Col( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script ) { }
            }

            /// <summary>
            /// A text element whose data is filled with current values every time GetObj is called.
            /// </summary>
            public class Label : PageDataObj, IFieldData, IControlData
            {
                public string Data { get; private set; }
                public bool Center { get; private set; }

                public Label( XmlLib.XmlNode xml, TabDef tab, LScript script )
                    : base( xml, tab, script )
                {
                    Data = xml[Tags.AttrData];
                    Center = xml.Bool( Tags.AttrCenter );
                }

                /// <summary>
                /// Runs the same insert-then-convert steps as GetLabel, but on Data and without
                /// caching the result.
                /// </summary>
                public override object GetObj( bool convert_null = false )
                {
                    string result = Script.Conn.InsertValues( Data, true, false, false );
                    result = Script.Conn.ConvertSpecial( null, result, false );
                    return result;
                }
            }

            /// <summary>
            /// Unlike the table-level button, it has no startup flags and is bound to the tab the
            /// page was built for.
            /// </summary>
            public class Button : PageObj, IAction, IControlData
            {
                public string Image { get; private set; }
                public Recview.RScript.Button.LabelPosEnum LabelPos { get; private set; }
                public int ImageWidth { get; private set; }   // attribute
                public int ImageHeight { get; private set; }  // attribute
                public int ExtraMargin { get; private set; }  // attribute
                public bool NoBackground { get; private set; }
                public bool Highlight { get; private set; }
                public Common.Setup.Color Color { get; private set; }      // attribute
                public Common.Setup.Color TextColor { get; private set; }  // attribute
                public Functions.FunctionList Actions { get; private set; }

                public Button( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script )
                {
                    Image = xml[Tags.AttrImage];
                    string pos = xml.Str( Tags.AttrLabelPos ).ToLower();
                    Recview.RScript.Button.LabelPosEnum posenum = Recview.RScript.Button.LabelPosEnum.bottom;
                    Enum.TryParse( pos, out posenum );
                    LabelPos = posenum;
                    ImageWidth = xml.Int( Tags.AttrWidth );
                    ImageHeight = xml.Int( Tags.AttrHeight );
                    ExtraMargin = xml.Int( Tags.AttrMargin );
                    NoBackground = xml.Bool( Tags.AttrNoBackground );
                    Highlight = xml.Bool( Tags.AttrHighlight );
                    Common.Setup.Color temp = new Common.Setup.Color( null, xml, null, Tags.AttrColor, true );
                    if (temp.IsValid)
                        Color = temp;
                    temp = new Common.Setup.Color( null, xml, null, Tags.AttrTextColor, true );
                    if (temp.IsValid)
                        TextColor = temp;
                    Actions = new Functions.FunctionList( xml, Tags.ElemOnClick,
                        null, null, null, Script );
                    foreach (XmlLib.XmlNode child in xml)
                    {
                        if (child.Name.Equals( Tags.ElemOnPageEvent ))
                        {
                            string Event = child.Str( Tags.AttrEvent );
                            string Action = child.Str( Tags.AttrAction );
                            if (child.Children.Count > 0)
                                SubscribedPageEvents.Add( new Common.PageEventDescriptor( Event, Action, child.Children ) );
                            else
                                SubscribedPageEvents.Add( new Common.PageEventDescriptor( Event, Action ) );
                        }
                    }
                }

                public string GetImage() { return Image; }
                /// <summary>
                /// Tab is the tab the page borrowed in PageDef.Init, so the actions run on that
                /// recordset with no current record.
                /// </summary>
                public void Execute() { Actions.Execute( Tab.Recordset, null ); }
            }

            public class Image : PageObj
            {
                public int Height { get; private set; }
                public Common.Setup.Image ImageData { get; private set; }

                public Image( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script )
                {
                    Height = xml.Int( Tags.AttrHeight );
                    // Images don't stretch unless stretch is set; this replaces the nostretch
                    // value the base read.
                    NoStretch = (! xml.Bool( Tags.AttrStretch ));
                    ImageData = new Common.Setup.Image( Common.Setup.Instance, xml );
                }

                public override void Dispose()
                {
                    if (ImageData != null)
                    {
                        ImageData.Dispose();
                        ImageData = null;
                    }
                    base.Dispose();
                }
            }

            public class Space : PageObj
            {
                public int Height { get; private set; }
                public Space( XmlLib.XmlNode xml, TabDef tab, LScript script ) : base( xml, tab, script )
                {
                    Height = xml.Int( Tags.AttrHeight );
                }
            }
        }

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Only stores the script; nothing else is usable until Init runs.
        /// </summary>
        public LScript(Common.Script script)
        {
            Base = script;
        }

        /// <summary>
        /// Pops the setup pushed during Init. It should be called once per LScript.
        /// </summary>
        public void Close()
        {
            if (HasSetup)
                Common.Setup.Pop();
        }

        /// <summary>
        /// Disposes each tab, and through PageDef each page tree, clears the definition lists and
        /// disposes the connection. Last, it calls Base.Delete when the database was new and Init
        /// never reached Ready.
        /// </summary>
        public void Dispose()
        {
            bool was_new = false;
            if (Pages != null)
            {
                Pages.Clear();
            }
            if (Tabs != null)
            {
                foreach (TabDef tabdef in Tabs)
                    tabdef.Dispose();
                Tabs.Clear();
            }
            if (Recordsets != null)
            {
                Recordsets.Clear();
            }
            if (Tables != null)
            {
                Tables.Clear();
            }
            if (Conn != null)
            {
                // if failed to get to ready state, delete DB
                was_new = (Conn.IsNewDatabase && !Ready);
                Conn.Dispose();
                Conn = null;
            }
            if (was_new)
                Base.Delete();
        }

        #endregion

        #region Init

        /// <summary>
        /// Runs as a task and returns null in every case. It returns early whenever task.Cancelled
        /// is seen, which leaves Ready false. Order matters: the XML is read before the connection
        /// exists, cache tables are fetched before tabs are rebuilt, recordsets are attached before
        /// TableDef.Init runs, and table definitions are initialised before tabs copy their cell
        /// fields.
        /// </summary>
        [Android.Runtime.Preserve]
        public object Init(TaskInstance task)
        {
            task.Init( "Init " + Base.Name, 1 );
            XmlLib.XmlNode root = Base.Xml.Child( Tags.ElemListview );
            if (root == null)
                throw new Exception( "Listview node not found" );
            Label = root[Tags.AttrLabel];
            BarcodeMultiSearch = root.Bool( Tags.AttrBarcodeMultiSearch );
            BarcodeSingleOnline = root.Bool( Tags.AttrBarcodeSingleOnline );
            SharedQbe = root.Bool( Tags.AttrSharedQBE );
            // Names are split on commas, trimmed and lower-cased, then compared with lower-cased
            // recordset and tab names. For example, " Open, ALL " gives open and all.
            string[] upd = root[Tags.AttrFirstUpdate].Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
            upd = upd.Select(n => n.Trim().ToLower()).ToArray();
            DisableCameraScanner = root.Bool( Tags.AttrNoCameraScanner );
            HideTabs = root.Bool( Tags.AttrHideTabs );
            bool dont_cancel_updates = root.Bool( Tags.AttrDontCancelUpdates );
            Recordsets = new RecordsetList();
            Tables = new TableList();
            // Children are handled in document order, which matters for PAGE, because it records
            // how many TABLE elements came before it.
            foreach (XmlLib.XmlNode child in root)
            {
                string name = child.Name;
                if (name.Equals( Tags.ElemRecordsets ))
                {
                    foreach (XmlLib.XmlNode xml in child)
                        if (xml.Name.Equals( Tags.ElemRecordset ))
                            Recordsets.Add(new RecordsetDef(xml));
                }
                else if (name.Equals( Tags.ElemTable ))
                    Tables.Add(new TableDef(child));
                else if (name.Equals( Tags.ElemSetup ))
                    HasSetup = Setup.PushSetup( child );
                else if (name.Equals( Tags.ElemPage ))
                    Pages.Add(new PageDef(child, Tables.Count));
            }

            // At least one TABLE is required; a script with only recordsets or pages is rejected
            // here.
            if (Tables.Count == 0)
                throw new Exception("No table definitions found");

            // The encryption key comes from the preferences for the script's network and its
            // secure-cache setting.
            Conn = new Cache.Conn( Base.Network.Name, Base.DatabasePath, Preferences.Instance.GetEncryptionKey(Base.Network, Base.SecureCache), task.Manager, dont_cancel_updates );
            // A new database clears the values saved for this script file, so tabs and sort or
            // group choices start from the script's defaults.
            if (Conn.IsNewDatabase)
                ScriptManager.Info[Base.Filename].Clear(null);

            var options = Preferences.Instance.GetConnOptions(Base.Network);
            Conn.SetConnection(Base.Network.DispatchModule, options);
            // The license call is told whether any TABLE has a BARCODE child.
            bool has_barcode = Tables.Select( n => n.Xml.Child( Tags.ElemBarcode ) != null ).Any( n => n );
            Conn.SetLicense( Base.Network.LicenseName, Base.Network.LicenseVersion, Base.Network.LicenseClientId, has_barcode );

            // One progress step is counted for each recordset and each table fetched below.
            task.Range = Recordsets.Count + Tables.Count;
            task.ShowNestedProgress = true;
            if (task.Cancelled)
                return null;

            foreach (RecordsetDef defn in Recordsets)
            {
                task.Title = defn.Form;
                task.Value += 1;
                defn.Table = Conn.GetTable(defn.Form, defn.Preload);
                if (task.Cancelled)
                    return null;
            }

            foreach (TableDef defn in Tables)
            {
                task.Title = defn.Form;
                task.Value += 1;
                defn.Table = Conn.GetTable(defn.Form, defn.Preload);
                if (task.Cancelled)
                    return null;
            }

            task.Step("Finish init " + Base.Name);
            Tabs = new TabList();
            // Saved tab_ keys are sorted so tabs come back in saved order. SaveTabs numbers them
            // with four digits, such as tab_0000 and tab_0001, so string order matches numeric
            // order. An entry that fails to parse or names an unknown table is skipped.
            ScriptManager.ScriptInfo.ScriptMap info = ScriptManager.Info[Base.Filename];
            List<string> keys = new List<string>( info.Keys );
            keys.Sort();
            foreach (string key in keys)
            {
                try
                {
                    if (key.StartsWith(Tags.PrefixTab))
                        Tabs.Add(new TabDef(info[key], Tables));
                }
                catch (Exception)
                {}
            }
            // With no valid saved tabs, every table's default tabs are used, in table order. These
            // are the same TabDef objects held in TableDef.DefaultTabs.
            if (Tabs.Count == 0)
                foreach (TableDef defn in Tables)
                    Tabs.AddRange(defn.DefaultTabs);
            List<Cache.Recordset> initupd = new List<Cache.Recordset>();
            foreach (RecordsetDef defn in Recordsets)
            {
                // An existing recordset of the same name wins, and its stored query replaces the
                // script's query. Otherwise a recordset is created from the script query.
                if (defn.Table.HasRecordset(defn.Name))
                {
                    defn.Recordset = defn.Table.GetRecordset(defn.Name, null);
                    defn.Sql = defn.Recordset.Query;
                }
                else
                    defn.Recordset = defn.Table.GetRecordset(defn.Name, defn.Sql);

                if (upd.Contains(defn.Name.ToLower())) initupd.Add(defn.Recordset);
            }
            foreach (TabDef defn in Tabs)
            {
                // Tabs follow the same rule against their table's cache table.
                if (defn.Table.Table.HasRecordset(defn.Name))
                {
                    defn.Recordset = defn.Table.Table.GetRecordset(defn.Name, null);
                    defn.Sql = defn.Recordset.Query;
                }
                else
                    defn.Recordset = defn.Table.Table.GetRecordset(defn.Name, defn.Sql);
                if (upd.Contains(defn.Name.ToLower())) initupd.Add(defn.Recordset);
            }
            // Saved straight away so the stored list matches the tabs actually built. Pages are
            // not in Tabs yet, and SaveTabs skips them anyway.
            SaveTabs();


            // Only a non-empty collection is published, so InitialUpdates is either null or has at
            // least one entry.
            if (initupd.Count > 0) InitialUpdates = initupd.ToArray();

            // Every TableDef.Init runs before any TabDef.Init, because each tab then copies its
            // table's Cell.DefaultFields onto its recordset.
            foreach (TableDef defn in Tables)
                defn.Init(this);
            foreach (TabDef defn in Tabs)
            {
                defn.Init(this);
                defn.Recordset.DefaultFields = defn.Table.Cell.DefaultFields;
            }
            // Each page goes before the first tab of the TABLE that follows it in the XML, and
            // borrows that tab's table and recordset. For example, with TABLE A, PAGE P, TABLE B,
            // P has TableIndex 1 and is inserted before B's first tab. A page after the last
            // TABLE, or whose table has no tab, is appended and borrows the last tab.
            foreach (PageDef defn in Pages)
            {
                int index = -1;
                if (defn.TableIndex == 0)
                {
                    index = Tabs.FindIndex(n => !(n is PageDef));
                    if (index < 0)
                        index = Tabs.Count;
                }
                else if (defn.TableIndex < Tables.Count)
                {
                    TableDef table = Tables[ defn.TableIndex ];
                    index = Tabs.FindIndex( n => !(n is PageDef) && n.Table == table );
                }
                TabDef tab = index >= 0 ? Tabs[index] : Tabs.Last();
                defn.Init( this, tab );
                if (index == -1)
                    Tabs.Add( defn );
                else
                    Tabs.Insert( index, defn );
            }

            // Indexes are created only for a new database. Names that resolve to no field are
            // skipped.
            if (Conn.IsNewDatabase)
            {
                foreach (RecordsetDef defn in Recordsets)
                    foreach (string indexname in defn.Indexes)
                    {
                        Cache.Field idxfield = defn.Table.Fields[ indexname ];
                        if (idxfield != null)
                            idxfield.CreateIndex();
                    }

                foreach (TableDef defn in Tables)
                    foreach (string indexname in defn.Indexes)
                    {
                        Cache.Field idxfield = defn.Table.Fields[ indexname ];
                        if (idxfield != null)
                            idxfield.CreateIndex();
                    }
            }

            // Reached only when nothing above threw or was cancelled.
            Ready = true;
            return null;
        }

        /// <summary>
        /// Replaces all tab_ entries with the current non-page tabs, numbered from 0000, and saves
        /// ScriptManager.Info. Pages don't take numbers, so the entries stay consecutive.
        /// </summary>
        public void SaveTabs()
        {
            ScriptManager.ScriptInfo.ScriptMap info = ScriptManager.Info[ Base.Filename ];
            info.Clear( Tags.PrefixTab );
            int i = 0;
            foreach (TabDef tab in Tabs)
            {
                if (! (tab is PageDef))
                {
                    string key = Tags.PrefixTab + i.ToString("d4");
                    info.Add( key, tab.ToString() );
                    i++;
                }
            }
            ScriptManager.Info.Save();
        }

        #endregion

        #region Script Functions

        /// <summary>
        /// Creates a record named New in the recordset. When the table allows qbeinsert and the
        /// recordset's query is a QBE query, the query is applied to the new record with SetRecord.
        /// On failure the partly made record is deleted and the error is rethrown, wrapped.
        /// </summary>
        [Android.Runtime.Preserve]
        public Cache.Record Insert(TableDef table, Cache.Recordset rset)
        {
            Cache.Record newrec = null;
            try
            {
                newrec = rset.NewRecord("New");
                if (table.QbeInsert && Cache.QBEString.IsQBE(rset.Query))
                {
                    Cache.QBEString qbe = new Cache.QBEString(rset.Table, rset.Query);
                    qbe.SetRecord(newrec);
                }
            }
            catch (Exception ex)
            {
                if (newrec != null)
                    newrec.Delete();
                throw new Exception("Error creating new record", ex);
            }
            return newrec;
        }

        /// <summary>
        /// Without explicit sets, it collects known recordsets from both table definitions and
        /// named recordset definitions, adding each only once even when both reach it. The sets
        /// then go to the connection's background update, and afterwards the script's auto status
        /// is refreshed from the connection.
        /// </summary>
        [Android.Runtime.Preserve]
        public object Update(TaskInstance task, Cache.Recordset[] sets, string[] write_keys = null, string[] read_keys = null)
        {
            if (sets == null || sets.Length == 0)
            {
                // for first push, update all record sources that aren't orphans. for future download, update all
                List<Cache.Recordset> temp = new List<Cache.Recordset>();
                foreach (TableDef tabdef in Tables)
                    foreach (Cache.Recordset rset in tabdef.Table.KnownRecordsets)
                        if (! temp.Contains( rset ))
                            if (rset.Persistent || rset.IsOrphan)     // only add if is persistent or not attached to form
                                temp.Add( rset );
                foreach (RecordsetDef defn in Recordsets)
                    foreach (Cache.Recordset rset in defn.Table.KnownRecordsets)
                        if (! temp.Contains( rset ))
                            if (rset.Persistent || rset.IsOrphan)     // only add if is persistent or not attached to form
                                temp.Add( rset );
                sets = temp.ToArray();
            }

            Conn.BackgroundUpdate(task, sets, write_keys, read_keys);
            Base.UpdateAutoStatus( Conn );
            return null;
        }

        /// <summary>
        /// Needs Window to be set; it only forwards the call.
        /// </summary>
        public void BarcodeScan(string barcode, bool drop_barcode)
        {
            Window.BarcodeScan(barcode, drop_barcode);
        }

        #endregion

        #region Multi-Barcode

        /// <summary>
        /// A multi-field barcode is wrapped in % at both ends; its clauses are separated by ; and
        /// each clause is field,value.
        /// </summary>
        public const string MultiBarcodeFlag = "%";
        const char MultiBarcodeClauseSep = ';';
        const char MultiBarcodeValueSep = ',';

        // if such a barcode exists, parses it and returns a dictionary of field:value pairs
        public StringMap BarcodeParse(ref string barcode, String[] search_fields)
        {
            // Returns null for anything shorter than three characters or not wrapped in % at both
            // ends. That leaves the caller's barcode unchanged.
            if (string.IsNullOrEmpty(barcode) || barcode.Length < 3 ||
                !barcode.StartsWith(MultiBarcodeFlag) || !barcode.EndsWith(MultiBarcodeFlag))
                return null;

            string search = null;

            StringMap barcoded = new StringMap();

            // Every clause with exactly one comma adds field to value; other clauses are dropped.
            // For example, %Part,123;Lot,9% gives Part=123 and Lot=9.
            foreach (string clause in barcode.Substring(1, barcode.Length - 2).Split(MultiBarcodeClauseSep))
            {
                string[] parts = clause.Split(MultiBarcodeValueSep);
                if (parts != null && parts.Length == 2)
                {
                    string fieldname = parts[0];
                    string fieldvalue = parts[1];
                    barcoded.Add(fieldname, fieldvalue);
                    // The first clause whose field is one of search_fields supplies the search
                    // value. With search field Lot in the example above, that value is 9.
                    if (search_fields != null && search_fields.Contains(fieldname) && search == null)
                        search = fieldvalue;
                }
            }
            // When a search field matched, the caller's barcode is replaced by its value;
            // otherwise the barcode is left as scanned.
            if (search != null)
                barcode = search;
            return barcoded;
        }

        #endregion

        #region Multi-Barcode

        /// <summary>
        /// Applies the same wrapper test as BarcodeParse without parsing, so %x% counts even when
        /// it holds no valid clause.
        /// </summary>
        public bool IsMultiBarcode(string barcode)
        {
            if (string.IsNullOrEmpty(barcode) || barcode.Length < 3 ||
                !barcode.StartsWith(MultiBarcodeFlag) || !barcode.EndsWith(MultiBarcodeFlag))
                return false;
            return true;
        }

        #endregion
    }
}
