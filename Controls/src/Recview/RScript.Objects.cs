/*
 * Page elements are built from XML nodes into a tree: the container constructors call Create for
 * each child node and keep what comes back, and Dispose walks the same tree downward. Each element
 * reads its own attributes once, in its constructor, and its control reads them from it later.
 * Whether an element shows is worked out from three layers: its hidden/disabled attributes, the
 * DISABLED and HIDDEN conditions that CheckState tests against the record, and a state that
 * SetStatus sets and Reset clears. Labels with "{" and Label data are filled from the script's
 * current record each time they are read, and a Button runs its ONCLICK functions against the
 * script's record set.
 */
using System;
using System.Collections.Generic;

using Common;

using LTags = Listview.LScript.Tags;

namespace Recview
{
    public partial class RScript
    {
        /// <summary>
        /// One element of a page. Its class name, matched to the element name without case
        /// (TEXTBOX is Textbox), also names the control that shows it (Recview.TextBox).
        /// </summary>
        public abstract class RecviewObj : IControlData, IPageEventSubscriber, IDisposable
        {
            public virtual string Name => this.GetType().Name;
            public XmlLib.XmlNode Xml { get; private set; }
            public TabDef Tab { get; private set; }
            public RScript Script { get; private set; }
            public string Label { get; protected set; }
            public string LabelFormat { get; protected set; }
            /// <summary>
            /// True only when the constructor found a "{" in the label, and false again once
            /// HideLabel runs.
            /// </summary>
            public bool DynamicLabel => !string.IsNullOrEmpty(LabelFormat);
            public bool NoStretch { get; protected set; }
            public bool LabelAbove { get; protected set; }
            /// <summary>
            /// The control showing this object while its page exists.
            /// </summary>
            public ControlBase Control { get; private set; }

            /// <summary>
            /// Filled once in the constructor, with one descriptor per ONPAGEEVENT child.
            /// PageEvents hands out this same list, not a copy.
            /// </summary>
            public List<PageEventDescriptor> SubscribedPageEvents = new List<PageEventDescriptor>();
            public List<PageEventDescriptor> PageEvents() { return SubscribedPageEvents; }

            /// <summary>
            /// DisableState compares this value and TestedState as integers and keeps the larger
            /// one.
            /// </summary>
            private DisableEnum DefinedState;     // hidden / disabled attributes
            private DisableEnum TestedState;      // DISABLED / HIDDEN conditions
            /// <summary>
            /// Null means no function has set a state. Once set, it overrides both of the other
            /// states until Reset.
            /// </summary>
            private DisableEnum? StatusState;     // set by a function
            private Cache.TestClause DisabledTest;
            private Cache.TestClause HiddenTest;

            protected RecviewObj(XmlLib.XmlNode xml, TabDef tab, RScript script)
            {
                Xml = xml;
                Tab = tab;
                Script = script;
                Label = xml.Str(LTags.AttrLabel);
                // A label with "{" is a format, filled from the record each time it is read.
                if (Label.Contains('{'))
                {
                    // For example, label="Total {Amount}" moves here and Label stays null until
                    // GetLabel fills it from the record.
                    LabelFormat = Label;
                    Label = null;
                }
                NoStretch = xml.Bool(LTags.AttrNoStretch);
                LabelAbove = xml.Bool(Tags.AttrLabelAbove);

                // When both hidden and disabled are set, hidden wins.
                DefinedState = DisableEnum.Enabled;
                if (xml.Bool(Tags.AttrHidden))
                    DefinedState = DisableEnum.Hidden;
                else if (xml.Bool(Tags.AttrDisabled))
                    DefinedState = DisableEnum.Disabled;
                // The conditions are compiled once here against the script's table. Only
                // CheckState evaluates them, later, against the bound record.
                XmlLib.XmlNode test = xml.Child(Tags.ElemDisabled);
                if (test != null)
                    DisabledTest = new Cache.TestClause(test, script.Table, null);
                test = xml.Child(Tags.ElemHidden);
                if (test != null)
                    HiddenTest = new Cache.TestClause(test, script.Table, null);

                // An event child that has children of its own passes them to the descriptor, and
                // one without children gets the two-argument form.
                foreach (XmlLib.XmlNode child in xml.GetChildren(LTags.ElemOnPageEvent))
                {
                    string Event = child.Str(LTags.AttrEvent);
                    string Action = child.Str(LTags.AttrAction);
                    if (child.Children.Count > 0)
                        SubscribedPageEvents.Add(new PageEventDescriptor(Event, Action, child.Children));
                    else
                        SubscribedPageEvents.Add(new PageEventDescriptor(Event, Action));
                }
            }

            public virtual void Dispose()
            {
                // This only drops the reference. The control itself is not disposed here.
                Control = null;
            }

            /// <summary>
            /// Clearing both fields makes GetLabel return null and turns off DynamicLabel, so no
            /// later read rebuilds the text.
            /// </summary>
            internal void HideLabel()
            {
                Label = null;
                LabelFormat = null;
            }

            public void SetControl(ControlBase control)
            {
                Control = control;
            }

            /// <summary>
            /// A state set by a function wins; otherwise the stronger of the defined state and the
            /// tested conditions (hidden over disabled over enabled).
            /// </summary>
            public virtual DisableEnum DisableState()
            {
                if (StatusState != null)
                    return StatusState.Value;
                // For example, defined Disabled and tested Hidden give Hidden, and defined Hidden
                // with tested Enabled still gives Hidden.
                return (DisableEnum)Math.Max((int)DefinedState, (int)TestedState);
            }

            public void SetStatus(DisableEnum state, bool refresh)
            {
                // When refresh is true, the control is redrawn through Script.OnUI. If no control
                // is bound, the null check makes that a no-op.
                StatusState = state;
                if (refresh)
                    Script.OnUI(() => Control?.Refresh());
            }

            public virtual string GetLabel()
            {
                if (DynamicLabel)
                {
                    // The text is rebuilt from the current record on every call and stored in
                    // Label, so Label holds the text from the last call.
                    Label = Script.Rec.InsertValues(LabelFormat, true, false, false);
                    Label = Script.Conn.ConvertSpecial(null, Label, false);
                }
                return Label;
            }

            public virtual void Refresh(Cache.Field f)
            {
                // Passes the changed field on to the control, and does nothing while no control is
                // bound.
                Control?.Refresh(f);
            }

            /// <summary>
            /// Tests the DISABLED and HIDDEN conditions against the record; true when the state
            /// changed.
            /// </summary>
            internal bool CheckState()
            {
                // The state is taken before TestedState changes, so the comparison sees the whole
                // result. While StatusState is set, the result cannot change and this returns
                // false.
                DisableEnum before = DisableState();
                TestedState = DisableEnum.Enabled;
                // Hidden is tested first, so the DISABLED condition is not evaluated when the
                // HIDDEN one matches.
                if (HiddenTest != null && Script.Rec.Test(HiddenTest, Script.Rec))
                    TestedState = DisableEnum.Hidden;
                else if (DisabledTest != null && Script.Rec.Test(DisabledTest, Script.Rec))
                    TestedState = DisableEnum.Disabled;
                return before != DisableState();
            }

            /// <summary>
            /// Forgets the states that functions set, for a newly bound record.
            /// </summary>
            internal virtual void Reset()
            {
                // Only the function-set layer is cleared. TestedState keeps its value until the
                // next CheckState.
                StatusState = null;
            }
        }

        /// <summary>
        /// An element with child elements, kept in XML order. Dispose frees the children before the
        /// element's own control reference.
        /// </summary>
        public abstract class RecviewObjContainer : RecviewObj
        {
            public List<RecviewObj> Children { get; private set; }

            public RecviewObjContainer(XmlLib.XmlNode xml, TabDef tab, RScript script)
                : base(xml, tab, script)
            {
                Children = new List<RecviewObj>();
                // A bad element is reported and skipped, so the rest of the page still loads.
                foreach (XmlLib.XmlNode child_xml in xml.Children)
                    UI.MessageBox.Catch(() =>
                    {
                        // A null result from Create is skipped without any message.
                        RecviewObj obj = Create(child_xml, tab, script);
                        if (obj != null)
                            Children.Add(obj);
                    });
            }

            public override void Dispose()
            {
                // The children are disposed and the list is emptied, so a second Dispose finds
                // nothing left to free.
                foreach (RecviewObj child in Children)
                    child.Dispose();
                Children.Clear();
                base.Dispose();
            }
        }

        public class GroupBox : RecviewObjContainer
        {
            public GroupBox(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script) { }
        }

        public class Row : RecviewObjContainer
        {
            /// <summary>
            /// Null when the row gives no widths; otherwise in the signed form that LoadWidths
            /// returns.
            /// </summary>
            public int[] Widths { get; private set; }
            public Setup.Color RowBackgroundColor { get; private set; }

            public Row(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Widths = LoadWidths(xml);
                // The background colour is kept only when the attribute gives a valid colour, and
                // stays null otherwise.
                Setup.Color temp = new Setup.Color(null, xml, null, Tags.AttrBackgroundColor, true);
                if (temp.IsValid)
                    RowBackgroundColor = temp;
            }

            /// <summary>
            /// The widths of the cells of a row, from widthlist="2,1,80dp" or from WIDTH children
            /// (relativewidth= or pixelwidth=): a plain number is a share of the free space, a
            /// number in dp a fixed width. They are returned as the group box takes them, shares
            /// negative: { -2, -1, 80 }. Null when none are given.
            /// </summary>
            public static int[] LoadWidths(XmlLib.XmlNode xml)
            {
                List<int> widths = new List<int>();
                // Trace for widthlist="2, 1 ,80dp,x,0": "2" gives -2, "1" gives -1, "80dp" gives
                // 80, "x" gives -1, and "0" gives -1, because a share is at least 1.
                foreach (string item in xml.Str(LTags.AttrWidthList).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string text = item.Trim().ToLower();
                    int value;
                    // Text is lower-cased and the number is trimmed before the "dp" check, so "80
                    // DP" also gives 80. A negative dp value becomes 0.
                    if (text.EndsWith("dp") && int.TryParse(text.Substring(0, text.Length - 2).Trim(), out value))
                        widths.Add(Math.Max(0, value));
                    else if (int.TryParse(text, out value))
                        widths.Add(-Math.Max(1, value));
                    else
                        widths.Add(-1);
                }
                // WIDTH children add to the widths after any widthlist entries, so the two forms
                // can be combined.
                foreach (XmlLib.XmlNode child in xml.GetChildren(LTags.ElemWidth))
                {
                    if (child.Attrs.ContainsKey(LTags.AttrPixelWidth))
                        widths.Add(Math.Max(0, child.Int(LTags.AttrPixelWidth)));
                    else
                        widths.Add(-Math.Max(1, child.Int(LTags.AttrRelativeWidth, 1)));
                }
                // An empty list gives null, not an empty array.
                return widths.Count > 0 ? widths.ToArray() : null;
            }
        }

        public class Col : RecviewObjContainer
        {
            public Setup.Color ColumnBackgroundColor { get; private set; }

            public Col(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Setup.Color temp = new Setup.Color(null, xml, null, Tags.AttrBackgroundColor, true);
                if (temp.IsValid)
                    ColumnBackgroundColor = temp;
            }
        }

        /// <summary>
        /// Static text: data= filled from the record, with an optional label.
        /// </summary>
        public class Label : RecviewObj, IFieldData
        {
            public string Data { get; private set; }
            public bool Center { get; private set; }

            public Label(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Data = xml.Str(LTags.AttrData);
                Center = xml.Bool(LTags.AttrCenter);
            }

            public object GetObj(bool convert_null = false)
            {
                // The data template is filled from the current record and converted on every read,
                // in the same way GetLabel fills a format label.
                string result = Script.Rec.InsertValues(Data, true, false, false);
                return Script.Conn.ConvertSpecial(null, result, false);
            }

            /// <summary>
            /// The value is discarded and success is reported. With HasChanged false and IsReadonly
            /// true, the label never takes an edit.
            /// </summary>
            public bool SetObj(object value) { return true; }
            public bool HasChanged() { return false; }
            public bool IsReadonly() { return true; }
            public bool IsBoldLabel() { return false; }
            public bool IsLabelAbove() { return LabelAbove; }
            /// <summary>
            /// The control draws its own label only when the label is not placed above.
            /// </summary>
            public bool IsAutoLabel() { return !LabelAbove; }
            public OptionList GetOptions() { return null; }
            public int MaxLength() { return 0; }
        }

        public class Image : RecviewObj
        {
            public int Height { get; private set; }
            public Setup.Image ImageData { get; private set; }

            public Image(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Height = xml.Int(LTags.AttrHeight);
                // Images do not stretch unless asked to, unlike the other controls.
                NoStretch = !xml.Bool(LTags.AttrStretch);
                // The image is owned by this object and released in Dispose.
                ImageData = new Setup.Image(Setup.Instance, xml, null);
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

        public class Space : RecviewObj
        {
            public int Height { get; private set; }

            public Space(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Height = xml.Int(LTags.AttrHeight);
            }
        }

        /// <summary>
        /// A button that runs its ONCLICK functions on the form's record.
        /// </summary>
        public class Button : RecviewObj, IAction
        {
            /// <summary>
            /// Where the label goes against the image. Names are lower case, as labelpos= is
            /// lower-cased before it is parsed; bottom is the default.
            /// </summary>
            public enum LabelPosEnum
            {
                bottom,
                top,
                center
            }

            public string Image { get; private set; }
            public LabelPosEnum LabelPos { get; private set; }
            public int ImageWidth { get; private set; }   // attribute
            public int ImageHeight { get; private set; }  // attribute
            public int ExtraMargin { get; private set; }  // attribute
            public bool NoBackground { get; private set; }
            public bool Highlight { get; private set; }
            public Setup.Color Color { get; private set; }      // attribute
            public Setup.Color TextColor { get; private set; }  // attribute
            public Functions.FunctionList Actions { get; private set; }

            public Button(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // Read with the indexer, unlike the other attributes, which use Str.
                Image = xml[LTags.AttrImage];
                LabelPosEnum posenum = LabelPosEnum.bottom;
                // When parsing fails, Enum.TryParse sets posenum to its default, bottom, which is
                // the first member. It also accepts numeric text, so "2" gives center.
                Enum.TryParse(xml.Str(LTags.AttrLabelPos).ToLower(), out posenum);
                LabelPos = posenum;
                ImageWidth = xml.Int(LTags.AttrWidth);
                ImageHeight = xml.Int(LTags.AttrHeight);
                ExtraMargin = xml.Int(LTags.AttrMargin);
                NoBackground = xml.Bool(LTags.AttrNoBackground);
                Highlight = xml.Bool(LTags.AttrHighlight);
                // Colours stay null unless the attribute gives a valid colour.
                Setup.Color temp = new Setup.Color(null, xml, null, LTags.AttrColor, true);
                if (temp.IsValid)
                    Color = temp;
                temp = new Setup.Color(null, xml, null, LTags.AttrTextColor, true);
                if (temp.IsValid)
                    TextColor = temp;
                // The ONCLICK children are compiled once into a function list here, when the page
                // loads.
                Actions = new Functions.FunctionList(xml, LTags.ElemOnClick, this, script, null, script.Listview);
            }

            public string GetImage() { return Image; }
            /// <summary>
            /// Runs the compiled functions against the script's record set at the moment of the
            /// click.
            /// </summary>
            public void Execute() { Actions.Execute(Script.Rset, Script); }
        }
    }
}
