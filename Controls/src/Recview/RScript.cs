using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Common;
using Lanlavo.Locale;

using LTags = Listview.LScript.Tags;

namespace Recview
{
    /// <summary>
    /// The parsed RECVIEW (or QBEVIEW) of a TABLE, bound to one record: its pages (PAGE children,
    /// or the RECVIEW itself when it has none), the tree of controls on each page, and the form's
    /// events. It is also the IRecord that the form's functions work on, so values they set are
    /// shown at once.
    /// </summary>
    public partial class RScript : Cache.IRecord, IDisposable
    {
        #region Attributes

        public Listview.LScript Listview { get; private set; }
        public XmlLib.XmlNode Xml { get; private set; }
        public Cache.Conn Conn => Listview.Conn;
        public TaskManager Manager => Listview.Manager;
        public Window Window { get; set; } = null;

        public Cache.Recordset Rset { get; private set; }
        public Cache.Record Rec { get; private set; }
        public Cache.Table Table { get; private set; }

        public bool IsInsert { get; set; }          // opened for a record not saved yet
        public bool Cached { get; private set; }    // saving writes the record to the cache

        public string TitleFormat { get; private set; }           // label attribute
        public bool SkipDisabled { get; private set; }            // attribute
        public bool IgnoreReadonly { get; private set; }          // attribute
        public bool Allow2d { get; private set; }                 // attribute
        public string BarcodeFormat { get; private set; }         // attribute
        public int BarcodeWidth { get; private set; }             // attribute
        public bool ScannerAlwaysOn { get; private set; }         // attribute
        public bool ScannerAlwaysOff { get; private set; }        // attribute

        public List<TabDef> Tabs { get; private set; }
        public Functions.FunctionList OnStart { get; private set; }
        public Functions.FunctionList OnInsert { get; private set; }
        public Functions.FunctionList OnScan { get; private set; }
        public Functions.FunctionList OnMultiScan { get; private set; }

        /// <summary>
        /// The field being edited; set by the tab when a field takes focus.
        /// </summary>
        public RecviewField ActiveField { get; set; }
        /// <summary>
        /// The field that receives the next scanned barcode.
        /// </summary>
        public RecviewField ScanTarget { get; private set; }

        /// <summary>
        /// One page of the form. Its controls sit in a column built from the PAGE element, with
        /// ONACTIVATE run each time the page is shown.
        /// </summary>
        public class TabDef : IDisposable
        {
            public string Name { get; private set; }
            public string TabLabel { get; private set; }
            public string TabName
            {
                get
                {
                    if (string.IsNullOrEmpty(TabLabel))
                        return Name;
                    return TabLabel;
                }
            }
            public bool EditMode { get; private set; }
            public string EditModeActivateLabel { get; private set; }
            public string EditModeDeactivateLabel { get; private set; }
            public Functions.FunctionList OnActivate { get; private set; }
            public RecviewObjContainer Top { get; private set; }

            public TabDef(XmlLib.XmlNode xml, RScript script, string default_name)
            {
                Name = xml.Str(LTags.AttrName);
                TabLabel = xml.Str(LTags.AttrTabLabel);
                if (string.IsNullOrEmpty(Name))
                    Name = string.IsNullOrEmpty(TabLabel) ? default_name : TabLabel;
                EditMode = xml.BoolYesNo(LTags.AttrEditMode, false);
                EditModeActivateLabel = xml.Str(LTags.AttrEditModeActivateLabel);
                EditModeDeactivateLabel = xml.Str(LTags.AttrEditModeDeactivateLabel);
                OnActivate = new Functions.FunctionList(xml, LTags.ElemOnActivate, null, script, null, script.Listview);
                Top = new Col(xml, this, script);
                // A RECVIEW without pages is the page; its label is the window's title.
                if (xml == script.Xml)
                    Top.HideLabel();
            }

            public void Dispose()
            {
                if (Top != null)
                    Top.Dispose();
                Top = null;
                OnActivate = null;
            }
        }

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Builds the form for a record. It runs off the UI thread, so it loads every field of the
        /// record here. The last flag is false for a QBE form, whose record is never written to the
        /// cache.
        /// </summary>
        [Android.Runtime.Preserve]
        public static RScript MakeScript(Listview.LScript listview, IRecviewParent parent, XmlLib.XmlNode xml,
            Cache.Recordset rset, Cache.Record rec, bool oninsert, bool cached)
        {
            if (xml == null)
                throw new Exception("No " + LTags.ElemRecview + " definition found for form '" + rec.Table.TableName + "'");
            rec.LoadAll();
            try
            {
                return new RScript(listview, parent, xml, rset, rec, oninsert, cached);
            }
            catch (Exception)
            {
                rec.UnloadAll();
                throw;
            }
        }

        public RScript(Listview.LScript listview, IRecviewParent parent, XmlLib.XmlNode xml,
            Cache.Recordset rset, Cache.Record rec, bool oninsert, bool cached)
        {
            Listview = listview;
            Xml = xml;
            Rset = rset;
            Rec = rec;
            Table = rec.Table;
            IsInsert = oninsert;
            Cached = cached;

            TitleFormat = xml.Str(LTags.AttrLabel);
            SkipDisabled = xml.Bool(Tags.AttrSkipDisabled);
            IgnoreReadonly = xml.Bool(Tags.AttrIgnoreReadonly);
            Allow2d = xml.Bool(LTags.AttrAllow2d);
            BarcodeFormat = xml[LTags.AttrBarcodeFormat];
            BarcodeWidth = xml.Int(LTags.AttrBarcodeWidth);
            ScannerAlwaysOn = xml.Bool(Tags.AttrScannerAlwaysOn);
            ScannerAlwaysOff = xml.Bool(Tags.AttrScannerAlwaysOff);

            OnStart = new Functions.FunctionList(xml, LTags.ElemOnStart, null, this, null, listview);
            OnInsert = new Functions.FunctionList(xml, Tags.ElemOnInsert, null, this, null, listview);
            OnScan = new Functions.FunctionList(xml, LTags.ElemOnScan, null, this, null, listview);
            OnMultiScan = new Functions.FunctionList(xml, LTags.ElemOnMultiScan, null, this, null, listview);

            // Each PAGE is a tab; a RECVIEW without pages is a single tab named after its table.
            Tabs = new List<TabDef>();
            foreach (XmlLib.XmlNode child in xml.GetChildren(LTags.ElemPage))
                Tabs.Add(new TabDef(child, this, Table.TableName));
            if (Tabs.Count == 0)
                Tabs.Add(new TabDef(xml, this, Table.TableName));

            CheckDisabled(false);
        }

        /// <summary>
        /// Gives the record back its field set from before the form loaded it.
        /// </summary>
        public void Dispose()
        {
            if (Tabs != null)
            {
                foreach (TabDef tab in Tabs)
                    tab.Dispose();
                Tabs.Clear();
            }
            if (Rec != null)
                Rec.UnloadAll();
            ActiveField = null;
            ScanTarget = null;
            Window = null;
        }

        #endregion

        #region Tree

        private static DynamicCreator<RecviewObj> Creator = new DynamicCreator<RecviewObj>();

        /// <summary>
        /// Builds the control named by the element (TEXTBOX, ROW, RELATEDLIST, ...), or null for an
        /// element that is not a control, such as an event list.
        /// </summary>
        public static RecviewObj Create(XmlLib.XmlNode xml, TabDef tab, RScript script)
        {
            return Creator.Create(xml.Name, xml, tab, script);
        }

        /// <summary>
        /// Every object of the form, page by page, each container before its contents.
        /// </summary>
        public IEnumerable<RecviewObj> AllObjects()
        {
            foreach (TabDef tab in Tabs)
                foreach (RecviewObj obj in Flatten(tab.Top))
                    yield return obj;
        }

        private static IEnumerable<RecviewObj> Flatten(RecviewObj obj)
        {
            if (obj == null)
                yield break;
            yield return obj;
            if (obj is RecviewObjContainer container)
                foreach (RecviewObj child in container.Children)
                    foreach (RecviewObj item in Flatten(child))
                        yield return item;
        }

        public List<T> FindObjects<T>(bool only_enabled) where T : RecviewObj
        {
            return AllObjects().OfType<T>().Where(n => !only_enabled || n.DisableState() == DisableEnum.Enabled).ToList();
        }

        public List<RecviewField> FindAllFields(bool only_enabled = false)
        {
            return FindObjects<RecviewField>(only_enabled);
        }

        public IEnumerable<RecviewField> FindFields(Cache.Field field, bool only_enabled)
        {
            return FindAllFields(only_enabled).Where(n => n.Field == field);
        }

        #endregion

        #region State

        /// <summary>
        /// Re-tests the DISABLED and HIDDEN conditions of every object against the record. With
        /// refresh, the controls and tabs whose state changed are redrawn.
        /// </summary>
        public void CheckDisabled(bool refresh)
        {
            bool changed = false;
            foreach (RecviewObj obj in AllObjects())
                changed |= obj.CheckState();
            if (refresh && changed)
                OnUI(() => Window?.Refresh(false));
        }

        /// <summary>
        /// False when a shown field that must have a value has none. missed lists their labels,
        /// one a line, and first is the first of them.
        /// </summary>
        public bool CheckRequired(out string missed, out int count, out RecviewField first)
        {
            List<string> labels = new List<string>();
            first = null;
            count = 0;
            foreach (RecviewField f in FindAllFields())
            {
                if (f.DisableState() == DisableEnum.Hidden || !f.IsRequired() || f.HasValue())
                    continue;
                count++;
                if (first == null)
                    first = f;
                string label = f.GetLabel();
                if (!labels.Contains(label))
                    labels.Add(label);
            }
            missed = string.Join("\n", labels);
            return count == 0;
        }

        /// <summary>
        /// Runs the given action on the UI thread once the form is shown; without a window there is
        /// nothing to draw.
        /// </summary>
        internal void OnUI(Action action)
        {
            Window window = Window;
            if (window != null)
                UI.ViewExtensions.BeginSafeInvoke(window, action);
        }

        #endregion

        #region Record

        /// <summary>
        /// Writes the record to the cache. A QBE form keeps its record in memory only.
        /// </summary>
        public void Save()
        {
            // A record outside the cached recordsets (found on the server, or made in a list of
            // such records) goes with the orphan records, so it is still sent.
            if (Cached)
                Rec.Save(true, Rset == null || !Rset.Persistent);
            IsInsert = false;
        }

        /// <summary>
        /// Drops the changes not yet saved and shows the values again.
        /// </summary>
        public void Restore()
        {
            Rec.UndoChanges();
            CheckDisabled(false);
            OnUI(() => Window?.Refresh(false));
        }

        /// <summary>
        /// Binds the form to another record. The object states set by functions are cleared, the
        /// page conditions re-tested and ONSTART run again once the window shows it.
        /// </summary>
        public void Bind(Cache.Record rec)
        {
            rec.LoadAll();
            if (Rec != null)
                Rec.UnloadAll();
            Rec = rec;
            ActiveField = null;
            ScanTarget = null;
            foreach (RecviewObj obj in AllObjects())
                obj.Reset();
            CheckDisabled(false);
        }

        /// <summary>
        /// Shows a new record, made from the one on screen, in this form; it counts as inserted
        /// until saved.
        /// </summary>
        public void ChangeRecord(Cache.Record rec, Action done)
        {
            Bind(rec);
            IsInsert = true;
            if (Window != null)
                Window.Rebuild();
            done?.Invoke();
        }

        /// <summary>
        /// Shows a field's new value in every control bound to it but the one it came from, the
        /// labels that name values, and the states that test them.
        /// </summary>
        public void ChangedField(Cache.Field field, RecviewObj source = null)
        {
            Refresh(field, source);
            CheckDisabled(true);
        }

        public void Refresh(Cache.Field field, RecviewObj source = null)
        {
            OnUI(() =>
            {
                foreach (RecviewObj obj in AllObjects())
                {
                    if (obj.Control == null || obj == source)
                        continue;
                    if (obj is RecviewField f && f.Field == field)
                        obj.Control.Refresh();
                    else if (obj.DynamicLabel)
                        obj.Control.RefreshLabel();
                }
            });
        }

        public void SetScanTarget(RecviewField field)
        {
            ScanTarget = field;
            OnUI(() =>
            {
                foreach (RecviewField f in FindAllFields())
                    if (f.Control != null)
                        f.Control.ScanTarget = (f == field);
                Window?.ShowField(field);
            });
        }

        public void ShowField(RecviewField field)
        {
            OnUI(() => Window?.ShowField(field));
        }

        /// <summary>
        /// Puts a scanned barcode into the scan target, else into the active field when it accepts
        /// scans, else into the first field of the shown page that does. The target then moves on
        /// to the next field that accepts scans, so scanning can go on.
        /// </summary>
        public bool BarcodeScan(string barcode, TabDef current)
        {
            List<RecviewField> fields = FindAllFields(true).Where(f => f.AcceptsScan && !f.IsReadonly()).ToList();
            RecviewField target = ScanTarget;
            if (target == null && ActiveField != null && fields.Contains(ActiveField))
                target = ActiveField;
            if (target == null)
                target = fields.FirstOrDefault(f => current == null || f.Tab == current);
            if (target == null)
                return false;

            target.SetObj(barcode);
            Refresh(target.Field);      // SetObj shows the value in the field's other controls only
            target.OnScan.Execute(Rset, this);

            int next = fields.IndexOf(target) + 1;
            if (ScanTarget != null)
                SetScanTarget(next > 0 && next < fields.Count ? fields[next] : null);
            return true;
        }

        #endregion

        #region Cache.IRecord

        public Cache.Record GetRecord()
        {
            return Rec;
        }

        public bool Set(Cache.Field f, object value)
        {
            bool changed = Rec.Set(f, value);
            if (changed)
                ChangedField(f);
            return changed;
        }

        public void SetReadOnly(Cache.Field f, bool state)
        {
            foreach (RecviewField field in FindFields(f, false))
            {
                field.SetReadOnly(state);
                OnUI(() => field.Control?.Refresh());
            }
        }

        #endregion

        #region Nested values

        public enum KeyboardTypes
        {
            NotSpecified,
            Text,
            URL,
            Email,
            Number,
            Decimal
        }

        /// <summary>
        /// A rule a VALIDATE element sets on a field: ValidateRecord with the same name fails when
        /// the test clause in it does not hold.
        /// </summary>
        public class Validate
        {
            public string RuleName { get; private set; }
            public Cache.TestClause Test { get; private set; }
            public string JumpFieldOverride { get; private set; }
            public string Message { get; private set; }
            public bool Warning { get; private set; }

            public Validate(XmlLib.XmlNode xml, Cache.Table table)
            {
                RuleName = xml.Str(LTags.AttrName);
                Test = new Cache.TestClause(xml, table, null);
                JumpFieldOverride = xml.Str(Tags.AttrJumpField);
                Message = xml.Str(Tags.AttrMessage);
                Warning = xml.Bool(Tags.AttrWarning);
            }
        }

        /// <summary>
        /// The PATTERN children of an element: regular expressions tried in order, each with an
        /// optional format that rebuilds the value from the match ($1, $2 ...).
        /// </summary>
        public class PatternList
        {
            private List<KeyValuePair<Regex, string>> Patterns = new List<KeyValuePair<Regex, string>>();

            public int Count => Patterns.Count;

            public PatternList(XmlLib.XmlNode xml)
            {
                if (xml == null)
                    return;
                foreach (XmlLib.XmlNode child in xml.GetChildren(Tags.ElemPattern))
                {
                    string pattern = child.Str(Tags.AttrPattern);
                    if (string.IsNullOrEmpty(pattern))
                        throw new Exception(Tags.ElemPattern + " is missing the '" + Tags.AttrPattern + "' attribute");
                    Patterns.Add(new KeyValuePair<Regex, string>(new Regex(pattern), child.Str(LTags.AttrFormat)));
                }
            }

            /// <summary>
            /// True when the input matches one of the patterns; output is then the match rebuilt by
            /// its format, or the matched text when there is no format. Without patterns every
            /// input passes unchanged.
            /// </summary>
            public bool TestPatterns(string input, ref string output)
            {
                if (Patterns.Count == 0)
                {
                    output = input;
                    return true;
                }
                foreach (KeyValuePair<Regex, string> pattern in Patterns)
                {
                    Match match = pattern.Key.Match(input ?? "");
                    if (match.Success)
                    {
                        output = string.IsNullOrEmpty(pattern.Value) ? match.Value : match.Result(pattern.Value);
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion
    }
}
