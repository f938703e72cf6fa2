/*
 * Defines the form elements that show and edit a record's fields. Each is built once from its XML
 * node with the table and script, then queried by the controls when they display. RecviewField
 * resolves name= to a table field and routes every read and write through Script.Rec; a write that
 * changes the value notifies the script through ChangedField and then runs the ONCHANGE functions.
 * Read-only and required each come from three layers: a state set by a function, then the XML
 * attribute, then the field definition, and Reset clears the function layer. Subclasses add their
 * control's settings and, for dates, maps, signatures and attachments, the conversions and file
 * handling those controls need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common;
using Lanlavo.Locale;

using LTags = Listview.LScript.Tags;

namespace Recview
{
    public partial class RScript
    {
        /// <summary>
        /// An element bound to a field of the record (name= is the field). Its value is read from
        /// and written to the record; label= defaults to the field's label.
        /// </summary>
        public abstract class RecviewField : RecviewObj, IFieldData
        {
            /// <summary>
            /// Resolved once in the constructor and never null afterwards, because a missing field
            /// throws there.
            /// </summary>
            public Cache.Field Field { get; private set; }
            /// <summary>
            /// This is the raw acceptscan= attribute. Controls consult AcceptsScan, which Textbox
            /// and ComboBox combine with the script's scanner settings.
            /// </summary>
            public bool AcceptScan { get; protected set; }
            /// <summary>
            /// Whether scanned barcodes go into this field, with the form's scanner settings.
            /// </summary>
            public virtual bool AcceptsScan => false;
            /// <summary>
            /// Holds one entry per VALIDATE child, each built against the script's table.
            /// </summary>
            public List<Validate> Validate { get; private set; }
            public Functions.FunctionList OnChange { get; private set; }
            public Functions.FunctionList OnScan { get; private set; }

            /// <summary>
            /// These hold the values from the XML; the two State fields below override them
            /// whenever they are not null.
            /// </summary>
            private bool ReadonlyDefined;
            /// <summary>
            /// Null when required= is absent, so the field definition decides; an explicit
            /// required= overrides the field in either direction.
            /// </summary>
            private bool? RequiredDefined;
            /// <summary>
            /// Is 0 when maxlength= is absent, and MaxLength then falls back to the field size.
            /// </summary>
            private int MaxLengthDefined;
            private bool? ReadonlyState;        // set by a function
            private bool? RequiredState;        // set by a function

            /// <summary>
            /// Cache for GetOptions: the controlling field's value and the filtered list that was
            /// built for it.
            /// </summary>
            private string DependentValue;
            private OptionList DependentOptions;

            public RecviewField(XmlLib.XmlNode xml, TabDef tab, RScript script)
                : base(xml, tab, script)
            {
                // name= must name a field of the script's table. An unknown name throws with the
                // field and table names, so a bad form fails while it is being built.
                string name = xml.Str(LTags.AttrName);
                Field = script.Table.Fields[name];
                if (Field == null)
                    throw new Exception(Res.ErrField0NotFoundInTable1.Fmt(name, script.Table.TableName));
                AcceptScan = xml.Bool(Tags.AttrAcceptScan);
                ReadonlyDefined = xml.Bool(Tags.AttrReadonly);
                // Checked with ContainsKey, so an absent attribute leaves null rather than false.
                if (xml.Attrs.ContainsKey(Tags.AttrRequired))
                    RequiredDefined = xml.Bool(Tags.AttrRequired);
                MaxLengthDefined = xml.Int(Tags.AttrMaxLength);
                Validate = new List<Validate>();
                foreach (XmlLib.XmlNode child in xml.GetChildren(Tags.ElemValidate))
                    Validate.Add(new Validate(child, script.Table));
                // SetObj executes ONCHANGE only when this list's Count is above zero.
                OnChange = new Functions.FunctionList(xml, Tags.ElemOnChange, this, script, null, script.Listview);
                OnScan = new Functions.FunctionList(xml, LTags.ElemOnScan, this, script, null, script.Listview);
            }

            public override string GetLabel()
            {
                // Only an explicit label= replaces the table field's own label.
                if (!Xml.Attrs.ContainsKey(LTags.AttrLabel))
                    return Field.Label;
                return base.GetLabel();
            }

            public bool IsRequired()
            {
                // The first non-null value wins: function state, then required=, then the field's
                // flag. Example: required="1" on a field that is not required gives true until a
                // function calls SetRequired(false).
                return RequiredState ?? RequiredDefined ?? Field.IsRequired;
            }

            public void SetRequired(bool required)
            {
                RequiredState = required;
                // The control is told through Script.OnUI. Control may be null, and then only the
                // stored state changes.
                Script.OnUI(() => Control?.SetRequired(required));
            }

            public void SetReadOnly(bool state)
            {
                // Unlike SetRequired, no control is told here; IsReadonly reads this state when it
                // is asked.
                ReadonlyState = state;
            }

            internal override void Reset()
            {
                // Drops the states that functions set, so the XML and field values apply again.
                ReadonlyState = null;
                RequiredState = null;
                base.Reset();
            }

            /// <summary>
            /// A diary counts as filled when it has entries, even with no new one.
            /// </summary>
            public bool HasValue()
            {
                // An ordinary value counts first. A diary field with no new entry still counts as
                // filled when the record already holds entries.
                if (Field.HasValue(Script.Rec))
                    return true;
                return Field.IsDiary && !string.IsNullOrEmpty(Script.Rec.Diary(Field));
            }

            #region IFieldData

            public virtual object GetObj(bool convert_null = false)
            {
                return Script.Rec.Get(Field, false, convert_null);
            }

            /// <summary>
            /// True when the value stayed as it was. A change is shown in the other controls of the
            /// field and then runs ONCHANGE.
            /// </summary>
            public virtual bool SetObj(object value)
            {
                // A read-only field ignores the write and reports no change, so ONCHANGE does not
                // run.
                if (IsReadonly())
                    return true;
                // Rec.Set reports whether the stored value differs. ChangedField runs before
                // ONCHANGE so the other controls show the new value first, and the ONCHANGE run is
                // wrapped in UI.MessageBox.Catch.
                bool changed = Script.Rec.Set(Field, value);
                if (changed)
                {
                    Script.ChangedField(Field, this);
                    if (OnChange.Count > 0)
                        UI.MessageBox.Catch(() => OnChange.Execute(Script.Rset, Script));
                }
                // The result is inverted: true means the value was left as it was, the same sense
                // as DiaryField.SetObj returning true.
                return !changed;
            }

            public bool HasChanged()
            {
                return Script.Rec.HasFieldChanged(Field);
            }

            public bool IsReadonly()
            {
                // A function's state overrides everything. Otherwise readonly= or a read-only
                // special field makes the field read-only, so readonly="0" cannot make a read-only
                // special field writable.
                return ReadonlyState ?? (ReadonlyDefined || (Field.SpecialField != null && Field.SpecialField.Readonly));
            }

            /// <summary>
            /// Required fields get a bold label. LabelAbove chooses between a label above the
            /// control and an automatic label.
            /// </summary>
            public bool IsBoldLabel() { return IsRequired(); }
            public bool IsLabelAbove() { return LabelAbove; }
            public bool IsAutoLabel() { return !LabelAbove; }

            /// <summary>
            /// The field's options; for a field that depends on another, those of the other field's
            /// current value. The list is kept while that value stays, so the control keeps it.
            /// </summary>
            public virtual OptionList GetOptions()
            {
                // Without DependentOn, the table field's full list is returned.
                if (string.IsNullOrEmpty(Field.DependentOn))
                    return Field.Options;
                Cache.Field dependent = Script.Table.Fields[Field.DependentOn];
                // If DependentOn names no field of the table, the list is filtered by a null
                // value.
                string value = dependent != null ? Script.Rec.Str(dependent) : null;
                // The list is rebuilt only when the controlling value changes, so repeated calls
                // return the same object. Example: while Country holds "NL" every call returns one
                // cached list, and changing it to "BE" builds a new one.
                if (DependentOptions == null || value != DependentValue)
                {
                    DependentValue = value;
                    DependentOptions = Field.Options.FilterDependent(value);
                }
                return DependentOptions;
            }

            public int MaxLength()
            {
                // A maxlength= above zero wins. Otherwise string fields that are not attachments
                // are limited to their size, and all other fields get 0.
                if (MaxLengthDefined > 0)
                    return MaxLengthDefined;
                return Field.IsString && !Field.IsAttachment ? Field.Size : 0;
            }

            #endregion

            /// <summary>
            /// The entries of a diary field, shown read-only under the box for the new entry.
            /// </summary>
            public class DiaryField : IFieldData
            {
                /// <summary>
                /// The owning field; the diary entries are read through its record on each call.
                /// </summary>
                private RecviewField Parent;

                public DiaryField(RecviewField parent)
                {
                    Parent = parent;
                }

                public object GetObj(bool convert_null = false)
                {
                    // Read fresh from the record each time and passed through ConvertDiary for
                    // display.
                    return Cache.Field.ConvertDiary(Parent.Script.Rec.Diary(Parent.Field));
                }

                /// <summary>
                /// Writes are ignored and reported as unchanged, because the entries are read-only.
                /// </summary>
                public bool SetObj(object value) { return true; }
                public bool HasChanged() { return false; }
                public bool IsReadonly() { return true; }
                /// <summary>
                /// Follows the parent only for hiding; when the parent is disabled, the entries
                /// still show enabled, since they are read-only anyway.
                /// </summary>
                public DisableEnum DisableState() { return Parent.DisableState() == DisableEnum.Hidden ? DisableEnum.Hidden : DisableEnum.Enabled; }
                public string GetLabel() { return null; }
                public bool IsBoldLabel() { return false; }
                public bool IsLabelAbove() { return false; }
                public bool IsAutoLabel() { return true; }
                public OptionList GetOptions() { return null; }
                public int MaxLength() { return 0; }
            }
        }

        public class Textbox : RecviewField
        {
            public int Lines { get; private set; }
            public bool Password { get; private set; }
            public bool Phone { get; private set; }
            public bool NoAutoCorrect { get; private set; }
            public bool DelayUpdate { get; private set; }
            public KeyboardTypes KeyboardType { get; private set; }
            /// <summary>
            /// A GravityFlags name (Left, Right, Center ...), or "".
            /// </summary>
            public string Align { get; private set; }
            public int DiaryLines { get; private set; }

            /// <summary>
            /// Script.ScannerAlwaysOff wins over everything. Otherwise either AcceptScan or
            /// Script.ScannerAlwaysOn enables scanning.
            /// </summary>
            public override bool AcceptsScan => !Script.ScannerAlwaysOff && (AcceptScan || Script.ScannerAlwaysOn);

            public Textbox(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // Defaults to one line when lines= is absent.
                Lines = xml.Int(Tags.AttrLines, 1);
                Password = xml.Bool(Tags.AttrPassword);
                Phone = xml.Bool(Tags.AttrPhone);
                NoAutoCorrect = xml.Bool(Tags.AttrNoAutoCorrect);
                DelayUpdate = xml.Bool(Tags.AttrDelayUpdate);
                KeyboardTypes keyboard;
                // keyboard= is matched case-insensitively against KeyboardTypes names, and a
                // numeric string parses too. An absent or unknown value gives NotSpecified.
                KeyboardType = Enum.TryParse(xml.Str(Tags.AttrKeyboard), true, out keyboard) ? keyboard : KeyboardTypes.NotSpecified;
                Align = xml.Str(Tags.AttrAlign);
                // diarylines= is ignored for fields that are not diaries and stays 0.
                DiaryLines = Field.IsDiary ? xml.Int(Tags.AttrDiaryLines) : 0;
            }
        }

        public class ComboBox : RecviewField
        {
            public bool DropList { get; private set; }
            public bool AddClear { get; private set; }
            public bool NoAutoCorrect { get; private set; }
            /// <summary>
            /// The OPTION children (label=, value=); without them the field's own options.
            /// </summary>
            public OptionList Options { get; private set; }

            /// <summary>
            /// Uses the same scanner rule as Textbox.
            /// </summary>
            public override bool AcceptsScan => !Script.ScannerAlwaysOff && (AcceptScan || Script.ScannerAlwaysOn);

            public ComboBox(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                DropList = xml.Bool(Tags.AttrDropList);
                AddClear = xml.Bool(Tags.AttrAddClear);
                NoAutoCorrect = xml.Bool(Tags.AttrNoAutoCorrect);
                // A list is built only when OPTION children exist. Otherwise Options stays null
                // and GetOptions falls back to the field's own options, including their dependent
                // filtering.
                XmlLib.XmlNode.NodeList options = xml.GetChildren(Tags.ElemOption);
                if (options.Count > 0)
                {
                    Options = new OptionList();
                    foreach (XmlLib.XmlNode option in options)
                        Options.Add(option.Str(LTags.AttrLabel), option.Str(Tags.AttrValue));
                }
            }

            public override OptionList GetOptions()
            {
                // A fixed OPTION list is never filtered by a controlling field.
                return Options ?? base.GetOptions();
            }
        }

        public class MultiSelect : RecviewField
        {
            public string Delimiter { get; private set; }

            public MultiSelect(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // delimiter= defaults to a comma.
                Delimiter = xml.Str(Tags.AttrDelimiter, ",");
            }
        }

        /// <summary>
        /// A slider with a number box. min= and max= default to the field's range, else 0 to 100.
        /// </summary>
        public class Integer : RecviewField
        {
            public double Min { get; protected set; }
            public double Max { get; protected set; }

            public Integer(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Min = Field.Min;
                Max = Field.Max;
                // An empty or reversed field range, such as Min 5 and Max 5, falls back to 0 to
                // 100 before the attributes are applied.
                if (Min >= Max)
                {
                    Min = 0;
                    Max = 100;
                }
                // min= and max= each replace only their own bound.
                Min = xml.Real(Tags.AttrMin, Min);
                Max = xml.Real(Tags.AttrMax, Max);
            }
        }

        public class Float : Integer
        {
            public int Decimal { get; private set; }

            public Float(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // decimal= defaults to two places.
                Decimal = xml.Int(Tags.AttrDecimal, 2);
            }
        }

        public class Date : RecviewField
        {
            /// <summary>
            /// Labels for the four parts that SplitDuration returns, in the same order.
            /// </summary>
            private static readonly string[] DurationLabels = { "Days", "Hours", "Minutes", "Seconds" };

            public bool ShowDate { get; private set; }
            public bool ShowTime { get; private set; }
            public bool ShowDuration { get; private set; }
            public int DurationBase { get; private set; }
            public DateFilterDef DateFilter { get; private set; }

            /// <summary>
            /// The earliest and latest date a picker offers: mindate= and maxdate=, each a time in
            /// Unix seconds, a date, a value from the record ("{Start Date}") or a number of days
            /// from now ("+7", "-30"). Either may be left out.
            /// </summary>
            public class DateFilterDef
            {
                /// <summary>
                /// Raw attribute text, resolved against the record each time FilteredDateRange is
                /// called.
                /// </summary>
                private string MinDate;
                private string MaxDate;
                private Cache.Conn Conn;

                public DateFilterDef(XmlLib.XmlNode xml, Cache.Conn conn)
                {
                    MinDate = xml.Str(Tags.AttrMinDate);
                    MaxDate = xml.Str(Tags.AttrMaxDate);
                    Conn = conn;
                }

                public (int?, int?) FilteredDateRange(Cache.Record rec)
                {
                    // Both bounds are worked out on every call, because they can depend on record
                    // values and on the current time.
                    return (Bound(MinDate, rec), Bound(MaxDate, rec));
                }

                private int? Bound(string format, Cache.Record rec)
                {
                    // An absent attribute gives no bound.
                    if (string.IsNullOrEmpty(format))
                        return null;
                    // Record values are inserted first, then ConvertSpecial runs; an empty result
                    // gives no bound.
                    string value = rec.InsertValues(format, false);
                    value = Conn.ConvertSpecial(null, value, false);
                    if (string.IsNullOrEmpty(value))
                        return null;
                    value = value.Trim();
                    int number;
                    // Signed values are tried first, because the plain integer case would read
                    // "+7" or "-30" as Unix seconds. Example: "-30" gives the Unix time of 30 days
                    // before now.
                    if ((value.StartsWith("+") || value.StartsWith("-")) && int.TryParse(value, out number))
                        return DateTimeUtilities.DateTimeToUnixTime(DateTime.UtcNow.AddDays(number));
                    // An unsigned integer is taken as Unix seconds as it stands.
                    if (int.TryParse(value, out number))
                        return number;
                    DateTime date;
                    // Anything else is parsed as a date in the current culture; text that does not
                    // parse gives no bound.
                    if (DateTime.TryParse(value, out date))
                        return DateTimeUtilities.DateTimeToUnixTime(date);
                    return null;
                }
            }

            public Date(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // Date and time are shown by default; the duration view has to be asked for.
                ShowDate = xml.Bool(Tags.AttrShowDate, true);
                ShowTime = xml.Bool(Tags.AttrShowTime, true);
                ShowDuration = xml.Bool(Tags.AttrShowDuration);
                DurationBase = xml.Int(Tags.AttrDurationBase);
                DateFilter = new DateFilterDef(xml, script.Conn);
            }

            public int GetDurationBase()
            {
                return DurationBase;
            }

            public string[] GetDurationLabels()
            {
                // Returns a copy, so callers cannot change the shared static labels.
                return DurationLabels.ToArray();
            }

            /// <summary>
            /// Days, hours, minutes and seconds of a stored duration, less the base.
            /// </summary>
            public int[] SplitDuration(int value)
            {
                // A value below the base clamps to zero. Example: base 0 and value 93784 give 1
                // day, 2 hours, 3 minutes and 4 seconds (86400 + 7200 + 180 + 4).
                int seconds = Math.Max(0, value - DurationBase);
                return new int[] { seconds / 86400, seconds / 3600 % 24, seconds / 60 % 60, seconds % 60 };
            }

            /// <summary>
            /// A stored duration as "2 Days 03:04:05", or "03:04:05" under a day.
            /// </summary>
            public string FormatDuration(int value)
            {
                int[] parts = SplitDuration(value);
                // Hours are the remainder after whole days, so 93784 seconds gives "1 Days
                // 02:03:04".
                string time = string.Format("{0:00}:{1:00}:{2:00}", parts[1], parts[2], parts[3]);
                if (parts[0] > 0)
                    return parts[0] + " " + DurationLabels[0] + " " + time;
                return time;
            }
        }

        /// <summary>
        /// A switch that stores checked= (default "1") or unchecked= (default "0").
        /// </summary>
        public class Checkbox : RecviewField
        {
            public string Checked { get; private set; }
            public string Unchecked { get; private set; }
            public string CheckedLabel { get; private set; }
            public string UncheckedLabel { get; private set; }

            public Checkbox(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // The values written to the field for the two states of the switch.
                Checked = xml.Str(Tags.AttrChecked, "1");
                Unchecked = xml.Str(Tags.AttrUnchecked, "0");
                CheckedLabel = xml.Str(Tags.AttrCheckedLabel);
                UncheckedLabel = xml.Str(Tags.AttrUncheckedLabel);
            }
        }

        /// <summary>
        /// A web view of url= (record values put in URL-encoded) or of the element's text (or
        /// data=) as HTML.
        /// </summary>
        public class Html : RecviewObj
        {
            public bool NoExternal { get; private set; }
            public int Lines { get; private set; }
            public string UrlBase { get; private set; }
            /// <summary>
            /// A non-empty url= takes precedence over the text content.
            /// </summary>
            public bool UseUrl => !string.IsNullOrEmpty(Url);
            private string Url;
            private string Text;

            public Html(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                NoExternal = xml.Bool(Tags.AttrNoExternal);
                Lines = xml.Int(Tags.AttrLines);
                UrlBase = xml.Str(Tags.AttrUrlBase);
                Url = xml.Str(Tags.AttrUrl);
                // The element's text wins; data= is used only when the text is empty.
                Text = string.IsNullOrEmpty(xml.Text) ? xml.Str(LTags.AttrData) : xml.Text;
            }

            public string GetUrl()
            {
                // Record values are inserted with the extra true argument, unlike GetHtml, and
                // ConvertSpecial then runs on the result.
                string url = Script.Rec.InsertValues(Url, false, true);
                return Script.Conn.ConvertSpecial(null, url, false);
            }

            public string GetHtml()
            {
                // InsertValues gets true as its second argument here, where the date bounds and
                // the URL pass false.
                string html = Script.Rec.InsertValues(Text, true);
                return Script.Conn.ConvertSpecial(null, html, false);
            }
        }

        /// <summary>
        /// A map of the record's position: the MAP element and each LOCATION child name a GPS
        /// field (latlong=), latitude and longitude fields (lat=, long=), a fixed position
        /// (latlongformat=) or address fields to look up (geocode=), with title= and subtitle=.
        /// </summary>
        public class Map : RecviewObj
        {
            public int Height { get; private set; }
            public bool ShowMe { get; private set; }
            public bool ShowRoute { get; private set; }
            public string MapType { get; private set; }
            /// <summary>
            /// The MAP node itself is the first location, followed by its LOCATION children in
            /// document order.
            /// </summary>
            private List<XmlLib.XmlNode> Locations = new List<XmlLib.XmlNode>();
            private Cache.Field RouteDistance;
            private Cache.Field RouteTime;
            private Cache.Field RouteDirections;

            public Map(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                // Height defaults to 200 and the map type to "Standard".
                Height = xml.Int(LTags.AttrHeight, 200);
                ShowMe = xml.Bool(Tags.AttrShowMe);
                ShowRoute = xml.Bool(LTags.AttrShowRoute);
                MapType = xml.Str(Tags.AttrMapType, "Standard");
                // UpdateRoute skips any of these three fields that is null.
                RouteDistance = script.Table.Fields[xml.Str(Tags.AttrRouteDistance)];
                RouteTime = script.Table.Fields[xml.Str(Tags.AttrRouteTime)];
                RouteDirections = script.Table.Fields[xml.Str(Tags.AttrRouteDirections)];
                Locations.Add(xml);
                Locations.AddRange(xml.GetChildren(Tags.ElemLocation));
            }

            /// <summary>
            /// Built fresh on each call, so titles and positions follow the current record; nodes
            /// that define no position are left out.
            /// </summary>
            public LocationList GetLocations()
            {
                LocationList ret = new LocationList();
                foreach (XmlLib.XmlNode xml in Locations)
                {
                    LocationValue location = MakeLocation(xml);
                    if (location != null)
                        ret.Add(location);
                }
                return ret;
            }

            private LocationValue MakeLocation(XmlLib.XmlNode xml)
            {
                Cache.FieldMap fields = Script.Table.Fields;
                // Each attribute is looked up as a field name, and the first complete kind wins
                // below.
                Cache.Field latlong = fields[xml.Str(LTags.AttrLatLong)];
                Cache.Field lat = fields[xml.Str(LTags.AttrLat)];
                Cache.Field lng = fields[xml.Str(LTags.AttrLong)];
                Cache.Field accuracy = fields[xml.Str(Tags.AttrAccuracy)];
                string format = xml.Str(LTags.AttrLatLongFormat);
                // geocode= lists several fields; without the attribute, geocode stays null.
                List<Cache.Field> geocode = xml.Attrs.ContainsKey(Tags.AttrGeocode) ? fields.GetList(xml[Tags.AttrGeocode]) : null;
                string title = Script.Rec.InsertValues(xml.Str(LTags.AttrTitle));
                string subtitle = Script.Rec.InsertValues(xml.Str(LTags.AttrSubtitle));
                // The form itself is the record, so positions set on the map show in its fields.
                if (latlong != null)
                    return new GpsLocationValue(latlong, accuracy, Script, geocode, title, subtitle);
                if (lat != null && lng != null)
                    return new LatLongLocationValue(lat, lng, accuracy, Script, geocode, title, subtitle);
                // latlongformat= is filled from the record each time GetLocations runs.
                if (!string.IsNullOrEmpty(format))
                    return new ReadonlyLocationValue(Script.Rec.InsertValues(format, false), Script, geocode, title, subtitle);
                if (geocode != null && geocode.Count > 0)
                    return new GeocodeOnlyLocationValue(Script, geocode, title, subtitle);
                return null;
            }

            /// <summary>
            /// Stores a calculated route in the fields routedistance=, routetime= and
            /// routedirections= name: text fields as "12.3 km" and "1:02:05", others as metres
            /// and seconds.
            /// </summary>
            public void UpdateRoute(int distance, int time, string directions)
            {
                // Text fields get formatted values; numeric fields get the raw numbers. Example: a
                // time of 3725 becomes "1:02:05" with the TimeSpan "g" format, or stays 3725.
                if (RouteDistance != null)
                    Script.Set(RouteDistance, RouteDistance.Datatype == Cache.Field.DatatypeEnum.DATATYPE_STRING ? Global.Constants.Distance(distance) : (object)distance);
                if (RouteTime != null)
                    Script.Set(RouteTime, RouteTime.Datatype == Cache.Field.DatatypeEnum.DATATYPE_STRING ? new TimeSpan(0, 0, time).ToString("g") : (object)time);
                if (RouteDirections != null)
                    Script.Set(RouteDirections, directions);
            }
        }

        /// <summary>
        /// A signature pad; the strokes are stored in the field as text.
        /// </summary>
        public class Signature : RecviewField
        {
            public int Height { get; private set; }

            public Signature(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Height = xml.Int(LTags.AttrHeight);
            }

            public override object GetObj(bool convert_null = false)
            {
                // An empty field gives null rather than an empty signature.
                string data = Script.Rec.Str(Field);
                return string.IsNullOrEmpty(data) ? null : new SignatureData(data);
            }

            public override bool SetObj(object value)
            {
                SignatureData data = value as SignatureData;
                // A signature with no strokes, or a value of another type, clears the field.
                return base.SetObj(data == null || data.Count == 0 ? null : data.ToString());
            }

            /// <summary>
            /// Strokes of points in data units (ScaleBase per inch of the device they were drawn
            /// on). Scale and Offset map them to the view: dev = data * Scale / ScaleBase + Offset.
            /// As text: "SIG1;scalebase;x,y x,y ...;x,y ..." with one part per stroke.
            /// </summary>
            public class SignatureData : IEnumerable<SignatureData.PointVector>
            {
                /// <summary>
                /// The first part of the text form; with any other header the parser keeps an empty
                /// signature.
                /// </summary>
                private const string Header = "SIG1";

                public class Point
                {
                    public int x;
                    public int y;

                    public Point(int x, int y)
                    {
                        this.x = x;
                        this.y = y;
                    }

                    public bool IsEqual(Point other)
                    {
                        return other != null && other.x == x && other.y == y;
                    }
                }

                public class PointVector : List<Point>
                {
                    /// <summary>
                    /// Adds a point unless it repeats the last one; the final point of a stroke is
                    /// always added, so a tap gives two equal points (a dot).
                    /// </summary>
                    public bool AddPoint(Point pt, bool final)
                    {
                        // Only repeats that are not final are skipped, so a final point equal to
                        // the last one still goes in.
                        if (!final && Count > 0 && this[Count - 1].IsEqual(pt))
                            return false;
                        Add(pt);
                        return true;
                    }
                }

                private List<PointVector> Vectors = new List<PointVector>();

                public int ScaleBase { get; private set; }
                public int Scale { get; private set; }
                public Point Offset { get; private set; }
                /// <summary>
                /// The number of strokes, not points.
                /// </summary>
                public int Count => Vectors.Count;

                public SignatureData(int dpi)
                {
                    // A dpi of zero or below becomes 1, so the divisions by ScaleBase never divide
                    // by zero. Scale starts equal to it, giving a 1:1 mapping.
                    ScaleBase = Math.Max(1, dpi);
                    Scale = ScaleBase;
                    Offset = new Point(0, 0);
                }

                /// <summary>
                /// The text is parsed assuming 160 units per inch until the stored scalebase
                /// replaces that.
                /// </summary>
                public SignatureData(string data) : this(160)
                {
                    string[] parts = (data ?? "").Split(';');
                    // Null, empty or foreign text yields an empty signature instead of an error.
                    if (parts.Length < 2 || parts[0] != Header)
                        return;
                    int scale_base;
                    // A missing or non-positive scalebase keeps 160.
                    if (int.TryParse(parts[1], out scale_base) && scale_base > 0)
                        ScaleBase = Scale = scale_base;
                    for (int i = 2; i < parts.Length; i++)
                    {
                        PointVector vector = new PointVector();
                        // Points that fail to parse are dropped one by one, and a stroke left
                        // empty is not kept.
                        foreach (string pt in parts[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] xy = pt.Split(',');
                            int x, y;
                            if (xy.Length == 2 && int.TryParse(xy[0], out x) && int.TryParse(xy[1], out y))
                                vector.Add(new Point(x, y));
                        }
                        if (vector.Count > 0)
                            Vectors.Add(vector);
                    }
                }

                /// <summary>
                /// Adds the stroke as given; AddPoint's repeat filtering applies only while a
                /// stroke is being built.
                /// </summary>
                public void Add(PointVector vector)
                {
                    Vectors.Add(vector);
                }

                public Point ScalePtToDev(Point pt)
                {
                    // Uses integer arithmetic. Example: ScaleBase 160, Scale 320 and Offset (10,0)
                    // map the point (5,5) to (20,10).
                    return new Point(pt.x * Scale / ScaleBase + Offset.x, pt.y * Scale / ScaleBase + Offset.y);
                }

                public Point ScalePtToData(Point pt)
                {
                    // The inverse of ScalePtToDev, up to integer rounding: (20,10) maps back to
                    // (5,5).
                    return new Point((pt.x - Offset.x) * ScaleBase / Scale, (pt.y - Offset.y) * ScaleBase / Scale);
                }

                /// <summary>
                /// Scales and centres the strokes to fill 90% of a view of the given size.
                /// </summary>
                public void scaleToFit(int width, int height)
                {
                    // Gathers all points of all strokes; an empty signature or an empty view
                    // restores the 1:1 mapping.
                    List<Point> points = Vectors.SelectMany(v => v).ToList();
                    if (points.Count == 0 || width <= 0 || height <= 0)
                    {
                        Scale = ScaleBase;
                        Offset = new Point(0, 0);
                        return;
                    }
                    int min_x = points.Min(p => p.x), max_x = points.Max(p => p.x);
                    int min_y = points.Min(p => p.y), max_y = points.Max(p => p.y);
                    // Spans are at least 1, so a single dot or a straight line does not divide by
                    // zero.
                    double span_x = Math.Max(1, max_x - min_x);
                    double span_y = Math.Max(1, max_y - min_y);
                    // The tighter of the two ratios keeps the aspect ratio. Example: x from 0 to
                    // 100 and y from 0 to 50 in a 200x200 view give factor 0.9 × min(2, 4) = 1.8,
                    // so ScaleBase 160 gives Scale 288.
                    double factor = 0.9 * Math.Min(width / span_x, height / span_y);
                    Scale = Math.Max(1, (int)(ScaleBase * factor));
                    // Centres the scaled box, then shifts by the scaled minimum. In the example,
                    // the box is 180 by 90, so the offset is ((200-180)/2, (200-90)/2) = (10, 55).
                    Offset = new Point(
                        (width - (int)(span_x * Scale / ScaleBase)) / 2 - min_x * Scale / ScaleBase,
                        (height - (int)(span_y * Scale / ScaleBase)) / 2 - min_y * Scale / ScaleBase);
                }

                /// <summary>
                /// Zooms from start_scale to scale about the centre of the view, after the offset
                /// has been moved by the pan.
                /// </summary>
                public void Resize(int scale, int start_scale, Point offset, int width, int height)
                {
                    // Both scales are kept at least 1, so their ratio is always defined.
                    scale = Math.Max(1, scale);
                    start_scale = Math.Max(1, start_scale);
                    int cx = width / 2;
                    int cy = height / 2;
                    // The view centre stays fixed while its distance to the offset grows by
                    // scale/start_scale. Example: in a 200x200 view with offset (0,0), doubling
                    // the scale gives (100-100×2, 100-100×2) = (-100,-100).
                    Offset = new Point(cx - (cx - offset.x) * scale / start_scale, cy - (cy - offset.y) * scale / start_scale);
                    Scale = scale;
                }

                public IEnumerator<PointVector> GetEnumerator()
                {
                    return Vectors.GetEnumerator();
                }

                System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                {
                    return GetEnumerator();
                }

                public override string ToString()
                {
                    // Points are written as x,y separated by spaces, one ;-separated part per
                    // stroke. Scale and Offset are view state and are not stored.
                    IEnumerable<string> strokes = Vectors.Select(v => string.Join(" ", v.Select(p => p.x + "," + p.y)));
                    return string.Join(";", new string[] { Header, ScaleBase.ToString() }.Concat(strokes));
                }

                public override bool Equals(object obj)
                {
                    SignatureData other = obj as SignatureData;
                    // Equality and the hash both go through the text form, so two signatures shown
                    // at different zoom levels compare equal.
                    return other != null && other.ToString() == ToString();
                }

                public override int GetHashCode()
                {
                    return ToString().GetHashCode();
                }
            }
        }

        /// <summary>
        /// An attachment field: shows the file (images drawn), loads it from the server, and takes
        /// a new one from the camera, the gallery or a file, or an edited or copied one.
        /// </summary>
        public class File : RecviewField
        {
            public enum AttachSource
            {
                Camera,
                Gallery,
                File
            }

            public enum OutputTypeEnum
            {
                JPG,
                PNG,
                PDF
            }

            public int Height { get; private set; }
            public bool NoDelete { get; private set; }
            public bool NoSave { get; private set; }
            public bool NoCamera { get; private set; }
            public bool ExternalCamera { get; private set; }
            public bool NoGallery { get; private set; }
            public bool NoPicker { get; private set; }
            public bool AllowEdit { get; private set; }
            /// <summary>
            /// The field an edited file is stored in, or null for this one.
            /// </summary>
            public Cache.Field EditCopy { get; private set; }
            public Cache.Field CopyFrom { get; private set; }
            public Cache.Field CopyTo { get; private set; }
            public bool HasCopyFrom => CopyFrom != null;
            public bool HasCopyTo => CopyTo != null;
            /// <summary>
            /// The other field of the record a copy goes to, or null when it comes to this one.
            /// </summary>
            public Cache.Field CopyDestLocal => HasCopyFrom ? null : CopyTo;
            public int FixedScale { get; private set; }     // percent
            public int MaxSize { get; private set; }        // pixels
            public bool AskResize { get; private set; }
            public int SizeLimit { get; private set; }      // KB
            public int JpegQuality { get; private set; }
            public bool BlackAndWhite { get; private set; }
            public bool DocumentMode { get; private set; }
            public OutputTypeEnum OutputType { get; private set; }

            /// <summary>
            /// The field's stored value is the file name; the data is held in the record
            /// separately.
            /// </summary>
            public string FileName => Script.Rec.Str(Field);
            public bool HasAttachment => Script.Rec.HasAttachment(Field);
            /// <summary>
            /// Means a file exists but is not yet in the cache; LoadFile fetches it.
            /// </summary>
            public bool NeedsLoad => HasAttachment && !Script.Rec.IsAttachmentInCache(Field);

            /// <summary>
            /// Paths written by GetTempFile, which Cleanup deletes again.
            /// </summary>
            private List<string> TempFiles = new List<string>();

            public File(XmlLib.XmlNode xml, TabDef tab, RScript script) : base(xml, tab, script)
            {
                Height = xml.Int(LTags.AttrHeight, 200);
                NoDelete = xml.Bool(Tags.AttrNoDelete);
                NoSave = xml.Bool(Tags.AttrNoSave);
                NoCamera = xml.Bool(Tags.AttrNoCamera);
                ExternalCamera = xml.Bool(Tags.AttrExternalCamera);
                NoGallery = xml.Bool(Tags.AttrNoGallery);
                NoPicker = xml.Bool(Tags.AttrNoPicker);
                AllowEdit = xml.Bool(Tags.AttrAllowEdit);
                // Each of these must name an attachment field, or AttachmentField throws; an
                // absent attribute leaves null.
                EditCopy = AttachmentField(xml, Tags.AttrEditCopy);
                CopyFrom = AttachmentField(xml, Tags.AttrCopyFrom);
                CopyTo = AttachmentField(xml, Tags.AttrCopyTo);
                FixedScale = xml.Int(Tags.AttrFixedScale);
                MaxSize = xml.Int(Tags.AttrMaxSize);
                AskResize = xml.Bool(Tags.AttrAskResize);
                SizeLimit = xml.Int(Tags.AttrSizeLimit);
                // JPEG quality defaults to 90 and the output type to JPG; outputtype= is matched
                // case-insensitively.
                JpegQuality = xml.Int(Tags.AttrJpegQuality, 90);
                BlackAndWhite = xml.Bool(Tags.AttrBlackAndWhite);
                DocumentMode = xml.Bool(Tags.AttrDocumentMode);
                OutputTypeEnum output;
                OutputType = Enum.TryParse(xml.Str(Tags.AttrOutputType), true, out output) ? output : OutputTypeEnum.JPG;
            }

            private Cache.Field AttachmentField(XmlLib.XmlNode xml, string attr)
            {
                string name = xml.Str(attr);
                if (string.IsNullOrEmpty(name))
                    return null;
                Cache.Field field = Script.Table.Fields[name];
                if (field == null)
                    throw new Exception(Res.ErrField0NotFoundInTable1.Fmt(name, Script.Table.TableName));
                if (!field.IsAttachment)
                    throw new Exception(Res.ErrFieldNotAttachment.Fmt(name));
                return field;
            }

            /// <summary>
            /// Writes the cached file to the temporary folder under its own name and gives the
            /// path, or null when there is no file or it is not loaded yet.
            /// </summary>
            public string GetTempFile()
            {
                // Nothing is written until the data is in the cache; call LoadFile first while
                // NeedsLoad is true.
                if (!HasAttachment || NeedsLoad)
                    return null;
                // Any directory part of the stored name is dropped, and an empty name falls back
                // to the field name.
                string name = Path.GetFileName(FileName);
                if (string.IsNullOrEmpty(name))
                    name = Field.Name;
                // Each field ID gets its own folder, so files of different fields that share a
                // name do not overwrite each other.
                string dir = Path.Combine(Global.Constants.TempPath, "Attach_" + Field.ID);
                Directory.CreateDirectory(dir);
                Script.Rec.WriteAttachmentToFile(Field, dir, name);
                string path = Path.Combine(dir, name);
                // A path is recorded once, however often the file is written.
                if (!TempFiles.Contains(path))
                    TempFiles.Add(path);
                return path;
            }

            /// <summary>
            /// Fetches the file from the server; runs in a background task.
            /// </summary>
            public void LoadFile()
            {
                Script.Rec.GetAttachmentFromServer(Field);
            }

            public void ClearFile()
            {
                Script.Rec.ClearAttachment(Field);
                // ChangedField follows each change so the other controls of the field update.
                Script.ChangedField(Field, this);
            }

            public void SetFile(byte[] data, string name, AttachSource source)
            {
                // The name and the data replace the stored file together.
                Script.Rec.SetAttachment(Field, name, data);
                Script.ChangedField(Field, this);
            }

            /// <summary>
            /// Opens the file in the image or PDF editor; what it saves goes into editcopy= or
            /// back into this field.
            /// </summary>
            public void EditFile(Action done)
            {
                if (NeedsLoad)
                    throw new Exception(Res.DlgFileNotLoaded);
                if (!HasAttachment)
                    throw new Exception(Res.DlgNoDocumentToSave);
                // Editing may save into another field, but the data and name always come from this
                // one.
                Cache.Field target = EditCopy ?? Field;
                string name = Path.GetFileName(FileName);
                byte[] data = Script.Rec.Attachment(Field);
                // The editor calls this with the saved bytes; the file keeps its original name.
                Controls.FileEditor.OnSaveFunc onsave = bytes =>
                {
                    Script.Rec.SetAttachment(target, name, bytes);
                    Script.ChangedField(target);
                };
                Controls.FileEditor.OnCompleteFunc oncomplete = () => done?.Invoke();
                // The editor is chosen by the lower-cased extension; other types throw before any
                // editor opens.
                string ext = Path.GetExtension(name).ToLower();
                Controls.FileEditor editor;
                if (ext == ".pdf")
                    editor = new Controls.PDFEditor(this, name, data, onsave, oncomplete);
                else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif")
                    editor = new Controls.ImageEditor(this, name, data, onsave, oncomplete);
                else
                    throw new Exception("File '" + name + "' is not supported for editing");
                editor.Edit();
            }

            /// <summary>
            /// Whether there is a file to copy: in copyfrom= for a copy into this field, else in
            /// this field.
            /// </summary>
            public bool CopyDataIsValid()
            {
                // With copyfrom= the data comes from that field into this one; otherwise it goes
                // from this field to copyto=. The source file must be cached, not just present.
                Cache.Field source = HasCopyFrom ? CopyFrom : Field;
                return Script.Rec.HasAttachment(source) && Script.Rec.IsAttachmentInCache(source);
            }

            public void CopyFile(Action done)
            {
                // Without either attribute there is nothing to copy, and done is not called.
                if (!HasCopyFrom && !HasCopyTo)
                    return;
                Cache.Field source = HasCopyFrom ? CopyFrom : Field;
                Cache.Field dest = HasCopyFrom ? Field : CopyTo;
                if (!CopyDataIsValid())
                    throw new Exception(Res.DlgFileNotLoaded);
                // The source's stored name goes along with the data.
                Script.Rec.SetAttachment(dest, Script.Rec.Str(source), Script.Rec.Attachment(source));
                Script.ChangedField(dest);
                done?.Invoke();
            }

            /// <summary>
            /// Deletes the temporary copies this field wrote.
            /// </summary>
            public void Cleanup()
            {
                // A failed delete is ignored, so the loop continues with the rest, and the list is
                // emptied either way.
                foreach (string path in TempFiles)
                {
                    try
                    {
                        if (System.IO.File.Exists(path))
                            System.IO.File.Delete(path);
                    }
                    catch (Exception)
                    { }
                }
                TempFiles.Clear();
            }

            /// <summary>
            /// Makes way for a new temporary file: deletes it, and the older files of its folder
            /// with the same prefix (up to the first "_") and extension.
            /// </summary>
            public static void CleanTempFiles(string path)
            {
                string dir = Path.GetDirectoryName(path);
                string name = Path.GetFileName(path);
                // A path with no folder part, or a folder that does not exist, deletes nothing.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return;
                int sep = name.IndexOf('_');
                // Example: for photo_3.jpg the prefix is "photo_", and every photo_*.jpg in that
                // folder is deleted, the named file included.
                string prefix = sep > 0 ? name.Substring(0, sep + 1) : name;
                string ext = Path.GetExtension(name);
                foreach (string file in Directory.GetFiles(dir, prefix + "*" + ext))
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (Exception)
                    { }
                }
            }
        }
    }
}
