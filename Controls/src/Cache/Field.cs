/*
 * Describes one column of a cached table layout. It is built either from a stored field-table row
 * or from an XML node, and holds the datatype, limits, flags and keyword options. From the ID it
 * derives internal names that serve as column names and value-map keys. The static Convert coerces
 * loose values between string, int, float, double and bool, and the instance Convert, HasValue and
 * Compare build on it to read, default and order values by datatype. CreateIndex and DeleteIndex
 * keep the IsIndexed flag, the field-table row and a data-table index in step through the SQLite
 * connection reached via FieldMap. Static helpers turn DateTime into Unix-second or day-count
 * integers and back, and render packed diary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Global;
using XmlLib;

namespace Cache
{
    /// <summary>
    /// Identity properties (ID, Name, Datatype, Size) are fixed after construction and checked by
    /// Merge; the remaining properties can be replaced by Merge. Dispose releases nothing.
    /// </summary>
    public class Field : IDisposable
    {
        /// <summary>
        /// Raw required flag from the source row or XML; the IsRequired getter may override it
        /// through SpecialField.
        /// </summary>
        bool _IsRequired;

        public FieldMap FieldMap { get; private set; }
        /// <summary>
        /// Delegates to FieldMap, so FieldMap must be set before any database work; both
        /// constructors assign it first.
        /// </summary>
        public SQLite.SQLiteConnection Database { get { return FieldMap.Database; } }

        public int ID { get; private set; }
        public int Size { get; private set; }
        public DatatypeEnum Datatype { get; private set; }
        public int Min { get; private set; }
        public int Max { get; private set; }
        public string Name { get; private set; }
        public string Label { get; private set; }
        public string DependentOn { get; private set; }
        public string Reference { get; private set; }
        /// <summary>
        /// Left false by the FieldTable constructor; only the XML constructor and Merge assign it.
        /// </summary>
        public bool HasLargeObjectSupport;

        /// <summary>
        /// Effective required state: a SpecialField with Required forces true, and one with
        /// NotRequired forces false; otherwise the stored flag is used.
        /// </summary>
        public bool IsRequired
        {
            get
            {
                // Required is tested before NotRequired, so a special field with both set counts
                // as required. Each of the three subclasses shown sets NotRequired, so attaching
                // any of them makes the field not required.
                if (SpecialField != null && SpecialField.Required)
                    return true;

                if (SpecialField != null && SpecialField.NotRequired)
                    return false;

                return _IsRequired;
            }
            
            private set
            {
                _IsRequired = value;
            }
        }

        public bool IsDiary { get; private set; }
        public bool IsIndexed { get; private set; }

        public bool IsAttachment
        {
            get 
            {
                return (Field.DatatypeEnum)Datatype == DatatypeEnum.DATATYPE_FILE;
            }
        }

        /// <summary>
        /// File fields count as strings here as well, matching GetFieldType, which maps
        /// DATATYPE_FILE to string.
        /// </summary>
        public bool IsString
        {
            get
            {
                return   (Field.DatatypeEnum)Datatype == DatatypeEnum.DATATYPE_STRING
                      || (Field.DatatypeEnum)Datatype == DatatypeEnum.DATATYPE_KEYWORD
                      || (Field.DatatypeEnum)Datatype == DatatypeEnum.DATATYPE_FILE;
            }
        }

        /// <summary>
        /// Marker attached to a field through SpecialField; the protected constructor means only
        /// subclasses can create it, and Type is fixed at construction.
        /// </summary>
        public class SpecialFieldBase
        {
            public enum SpecialType
            {
                TagGen,
                NoUpdate,
                NoSave
            }

            public SpecialType Type { get; private set; }
            public bool Required { get; protected set; }
            public bool NotRequired { get; protected set; }
            public bool Readonly { get; protected set;}

            protected SpecialFieldBase(SpecialType type) { Type = type; }
        }

        public class SpecialFieldNoUpdate : SpecialFieldBase
        {
            public SpecialFieldNoUpdate() : base(SpecialType.NoUpdate) {
                NotRequired = true;
            }
        }

        public class SpecialFieldNoSave : SpecialFieldBase
        {
            public SpecialFieldNoSave() : base(SpecialType.NoSave) {
                NotRequired = true;
            }
        }

        /// <summary>
        /// Carries the form name given at construction in TagGenForm and, like the other
        /// subclasses, makes the field not required.
        /// </summary>
        public class SpecialFieldTagGen : SpecialFieldBase
        {
            public string TagGenForm { get; private set; }
            public SpecialFieldTagGen(string form_name) : base(SpecialType.TagGen) {
                TagGenForm = form_name;
                NotRequired = true;
            }
        }

        /// <summary>
        /// Publicly settable and not assigned by either constructor or by Merge, so it stays null
        /// unless the caller attaches one.
        /// </summary>
        public SpecialFieldBase SpecialField { get; set; }

        /// <summary>
        /// Filled by Init: InternalName is always set. InternalDiaryName is set only for diary
        /// fields and InternalAttachmentName only for file fields; otherwise they stay null.
        /// </summary>
        public string InternalName { get; private set; }
        public string InternalDiaryName { get; private set; }
        public string InternalAttachmentName { get; private set; }

        public OptionList Options { get; private set; }

        public enum DatatypeEnum
        {
            DATATYPE_STRING = 1,
            DATATYPE_KEYWORD = 2,
            DATATYPE_INTEGER = 3,
            DATATYPE_DATE = 4,
            DATATYPE_DECIMAL = 5,
            DATATYPE_REAL = 6,
            DATATYPE_KEYWORDNUM = 7,
            DATATYPE_FILE = 8,
            DATATYPE_JULIANDATE = 9,
        }

        /// <summary>
        /// Example: a field with ID 12 and name Qty in table T prints as "Field: T/12/Qty".
        /// </summary>
        public override string ToString()
        {
            return String.Format("Field: {0}/{1}/{2}", FieldMap.Table.TableName, ID, Name);
        }

        /// <summary>
        /// Builds a field from a stored field-table row; this path creates no keyword options and
        /// leaves HasLargeObjectSupport false.
        /// </summary>
        public Field(FieldMap fieldmap, FieldTable f)
        {
            FieldMap = fieldmap;
            ID = f.ID;
            Size = f.Size;
            Datatype = (DatatypeEnum)f.DataType;
            Min = f.Min;
            Max = f.Max;
            IsRequired = f.IsRequired;
            IsDiary = f.IsDiary;
            IsIndexed = f.IsIndexed;
            Name = f.Name;
            Label = f.Label;
            DependentOn = f.DependentOn;
            Reference = f.Reference;
            
            Options = new OptionList();

            Init();
        }

        /// <summary>
        /// Builds a field from an XML definition. IsIndexed always starts false on this path,
        /// because index state is kept in the field table and changed by CreateIndex and
        /// DeleteIndex.
        /// </summary>
        public Field(FieldMap fieldmap, XmlNode xml)
        {
            FieldMap = fieldmap;
            ID = xml.Int("id");
            Size = xml.Int("size");
            Datatype = (DatatypeEnum)xml.Int("datatype");
            Min = xml.Int("min");
            Max = xml.Int("max");
            IsRequired = xml.Bool("required");
            IsDiary = xml.Bool("diary");
            IsIndexed = false;
            Name = xml["name"];
            Label = xml["label"];
            DependentOn = xml["dependent_on"];
            Reference = xml["reference"];
            // The flag is touched only when the attribute is present, and it becomes true only for
            // the exact text "1"; "true" gives false.
            if(xml["largeobjectsupport"] != null)
            {
                HasLargeObjectSupport = xml.Str("largeobjectsupport").Equals("1");
            }

            Options = new OptionList();
            // Each node enumerated from the XML becomes one option: its text is the label, and its
            // value and dependent attributes are copied, with no record attached.
            foreach (XmlNode option in xml)
            {
                string label = option.Text;
                string value = option["value"];
                string dependent = option["dependent"];

                Options.Add(label, value, (Record)null, dependent);
            }

            Init();
        }

        /// <summary>
        /// Takes a newer definition of the same field: ID, name, datatype and size must match or an
        /// Exception naming the field is thrown, and in that case nothing is copied.
        /// </summary>
        public void Merge(Field other)
        {
            if (ID != other.ID)
                throw new Exception("Field.Merge: Field '" + Name + "' IDs don't match");

            if (Name != other.Name)
                throw new Exception("Field.Merge: Field '" + Name + "' names don't match");

            if (Datatype != other.Datatype)
                throw new Exception("Field.Merge: Field '" + Name + "' datatypes don't match");

            if (Size != other.Size)
                throw new Exception("Field.Merge: Field '" + Name + "' sizes don't match");

            Min = other.Min;
            Max = other.Max;
            // Reads the other field's IsRequired getter, so that field's SpecialField override is
            // folded into this field's stored flag; this field's own SpecialField is kept.
            IsRequired = other.IsRequired;
            IsDiary = other.IsDiary;
            IsIndexed = other.IsIndexed;
            Label = other.Label;
            DependentOn = other.DependentOn;
            Reference = other.Reference;
            HasLargeObjectSupport = other.HasLargeObjectSupport;

            // The option list object is shared with the other field, not copied. Init is not
            // rerun, so the internal names keep their constructor values even if IsDiary changes.
            Options = other.Options;
        }

        private void Init()
        {
            // Example: ID 12 gives "F12", plus "D12" for a diary field and "A12" for a file field.
            InternalName = "F" + ID.ToString();
            if (IsDiary)
                InternalDiaryName = "D" + ID.ToString();
            if (IsAttachment)
                InternalAttachmentName = "A" + ID.ToString();
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Maps the datatype to the CLR type used for its values. Both date kinds and KEYWORDNUM
        /// are integers, DECIMAL and REAL are doubles, and any value outside the enum falls back to
        /// string. Float and bool are never returned.
        /// </summary>
        public Type GetFieldType()
        {
            Type cstype = typeof(string);
            switch ((DatatypeEnum)Datatype)
            {
                case DatatypeEnum.DATATYPE_STRING: cstype = typeof(string); break;
                case DatatypeEnum.DATATYPE_KEYWORD: cstype = typeof(string); break;
                case DatatypeEnum.DATATYPE_INTEGER: cstype = typeof(int); break;
                case DatatypeEnum.DATATYPE_DATE: cstype = typeof(int); break;
                case DatatypeEnum.DATATYPE_DECIMAL: cstype = typeof(double); break;
                case DatatypeEnum.DATATYPE_REAL: cstype = typeof(double); break;
                case DatatypeEnum.DATATYPE_KEYWORDNUM: cstype = typeof(int); break;
                case DatatypeEnum.DATATYPE_FILE: cstype = typeof(string); break;
                case DatatypeEnum.DATATYPE_JULIANDATE: cstype = typeof(int); break;
            }
            return cstype;
        }

        /// <summary>
        /// Converts the specified value to the specified field type or if no field type is specified, the default field type
        /// </summary>
        /// <param name="obj">the value to convert to the specified type</param>
        /// <param name="newtype">to convert the value to if not null or the default type for the field if null</param>
        /// <param name="convert_null">if set to <c>true</c>, convert any null values to the default type</param>
        /// <returns></returns>
        public static object Convert(object obj, Type newtype, bool convert_null = true)
        {
            // Stays null when obj is null, when an empty string is converted to a numeric type, or
            // when the target type is unsupported and obj is null; the convert_null step below may
            // then replace it with a default.
            object converted_obj = null;

            if (obj != null)
            {
                // An exact type match is returned unchanged, before any parsing.
                if (obj.GetType() == newtype)
                    converted_obj = obj;
                else
                {
                    // Bools become "1" or "0" rather than "True" or "False", which matches the
                    // bool branch further down that treats a leading '1' as true.
                    if( newtype == typeof(string) )
                    {
                        if (obj is string)
                            converted_obj = obj as string;
                        else if (obj is int)
                            converted_obj = ((int)obj).ToString();
                        else if (obj is float)
                            converted_obj = ((float)obj).ToString();
                        else if (obj is double)
                            converted_obj = ((double)obj).ToString();
                        else if (obj is bool)
                            converted_obj = ((bool)obj)?"1":"0";
                        else
                            throw new InvalidCastException(String.Format("Can't convert {0} to {1}", obj.GetType().Name, newtype.Name));
                    }
                    else if (newtype == typeof(int))
                    {
                        if (obj is string)
                        {
                            if (!String.IsNullOrEmpty((string)obj))
                            {
                                int i = 0;
                                // int.TryParse uses the current culture and accepts surrounding
                                // whitespace, so " 42 " gives 42 directly.
                                if (int.TryParse((string)obj, out i))
                                    converted_obj = i; //If the string can be straight converted to an int, return that value
                                else
                                {
                                    //Get the first sequence of only digits from the string, and return that value if it's the beginning of the string
                                    char[] arr = ((string)obj).Trim().TakeWhile(c => Char.IsDigit(c)).ToArray();
                                    // Fallback keeps the leading run of digits from the trimmed
                                    // text: "12abc" gives 12. A leading sign is not a digit, so
                                    // "-5x" yields an empty run and falls through.
                                    if (int.TryParse(new string(arr), out i))
                                        converted_obj = i;
                                    else
                                    {
                                        // Reached when no leading digits exist: any text starting
                                        // with T or t (such as "True" or "test") gives 1, and
                                        // everything else gives 0, including "-5x".
                                        if (((string)obj).StartsWith("T", StringComparison.CurrentCultureIgnoreCase))
                                            converted_obj = 1; //Special Case: Handle converted the text 'True' to 1
                                        else
                                            converted_obj = 0;
                                    }
                                }
                            }
                        }
                        else if (obj is int)
                            converted_obj = (int)obj;
                        else if (obj is float)
                            converted_obj = (int)(float)obj;
                        else if (obj is double)
                            converted_obj = (int)(double)obj;
                        else if (obj is bool)
                            converted_obj = ((bool)obj)?1:0;
                        else
                            throw new InvalidCastException(String.Format("Can't convert {0} to {1}", obj.GetType().Name, newtype.Name));
                    }
                    else if (newtype == typeof(float))
                    {
                        if (obj is string)
                        {
                            if (!String.IsNullOrEmpty((string)obj))
                            {
                                double d = 0.0d;
                                if (double.TryParse((string)obj, out d))
                                    converted_obj = (float)d; //If the string can be straight converted to an double, return that value
                                else
                                {
                                    //Get the first sequence of digits from the string, and return that value if it's the beginning of the string
                                    char[] arr = ((string)obj).Trim().TakeWhile(c => Char.IsDigit(c) || c == '.' || c == ',').ToArray();
                                    // The fallback keeps leading digits, dots and commas, then
                                    // parses with the current culture; for example "3.5kg" gives
                                    // 3.5 where '.' is the decimal separator, and text with no
                                    // leading number gives 0.
                                    if (double.TryParse(new string(arr), out d))
                                        converted_obj = (float)d;
                                    else
                                        converted_obj = 0.0f;
                                }
                            }
                        }
                        else if (obj is int)
                            converted_obj = (float)(int)obj;
                        else if (obj is float)
                            converted_obj = (float)obj;
                        else if (obj is double)
                            converted_obj = (float)(double)obj;
                        else if (obj is bool)
                            converted_obj = ((bool)obj)?1.0f:0.0f;
                        else
                            throw new InvalidCastException(String.Format("Can't convert {0} to {1}", obj.GetType().Name, newtype.Name));
                    }
                    else if (newtype == typeof(double))
                    {
                        if (obj is string)
                        {
                            if (!String.IsNullOrEmpty((string)obj))
                            {
                                double d = 0.0d;
                                if (double.TryParse((string)obj, out d))
                                    converted_obj = d; //If the string can be straight converted to an double, return that value
                                else
                                {
                                    //Get the first sequence of digits from the string, and return that value if it's the beginning of the string
                                    char[] arr = ((string)obj).Trim().TakeWhile(c => Char.IsDigit(c) || c == '.' || c == ',').ToArray();
                                    // Same fallback as the float branch. A value that parses still
                                    // converts, so "7 units" gives 7 and "abc" gives 0.
                                    if (double.TryParse(new string(arr), out d))
                                        converted_obj = d;
                                    else
                                        converted_obj = 0.0d;
                                }
                            }
                        }
                        else if (obj is int)
                            converted_obj = (double)(int)obj;
                        else if (obj is float)
                            converted_obj = (double)(float)obj;
                        else if (obj is double)
                            converted_obj = (double)obj;
                        else if (obj is bool)
                            converted_obj = ((bool)obj)?1.0d:0.0d;
                        else
                            throw new InvalidCastException(String.Format("Can't convert {0} to {1}", obj.GetType().Name, newtype.Name));
                    }
                    else if (newtype == typeof(bool))
                    {
                        // Only a string whose first character is '1' is true, so "True" and "yes"
                        // both become false. Numbers are true when nonzero.
                        if (obj is string)
                            converted_obj = ((string)obj).Length>0 && ((string)obj)[0]=='1'?true:false;
                        else if (obj is int)
                            converted_obj = ((int)obj)!=0?true:false;
                        else if (obj is float)
                            converted_obj = ((float)obj)!=0?true:false;
                        else if (obj is double)
                            converted_obj = ((double)obj)!=0?true:false;
                        else if (obj is bool)
                            converted_obj = obj;
                        else
                            throw new InvalidCastException(String.Format("Can't convert {0} to {1}", obj.GetType().Name, newtype.Name));
                    }
                    else
                        throw new InvalidCastException(String.Format("Can't convert to {0}", newtype.Name));
                    
                }
            }

            // Applies only when nothing was produced: null input, an empty string for a numeric
            // type, or null with an unsupported type. Supported types get "", 0, 0.0 or false; any
            // other type still returns null.
            if(convert_null && converted_obj == null)
            {
                if (newtype == typeof(string))
                    converted_obj = "";
                else if (newtype == typeof(int))
                    converted_obj = (int)0;
                else if (newtype == typeof(float))
                    converted_obj = (float)0;
                else if (newtype == typeof(double))
                    converted_obj = (double)0;
                else if (newtype == typeof(bool))
                    converted_obj = false;
            }
            return converted_obj;
        }


        /// <summary>
        /// Converts from the specified type to the field's default type
        /// </summary>
        /// <param name="obj">the object to convert to the field's default type</param>
        /// <param name="convert_null">if set to <c>true</c>, convert any null values to the default type</param>
        /// <returns></returns>
        public object Convert(object obj, bool convert_null)
        {
            // Example: on an INTEGER field, Convert("", true) returns 0 while Convert("", false)
            // returns null.
            return Field.Convert(obj, GetFieldType(), convert_null);
        }

        /// <summary>
        /// Converts the input object the the field's default datatype
        /// </summary>
        /// <param name="obj">object to convert to the field's datatype</param>
        /// <returns>the converted datatype</returns>
        public object Convert(object obj)
        {
            // Calls the static overload with convert_null false, so null input or an empty numeric
            // string comes back as null, not as a default.
            return Convert(obj, GetFieldType(), false);
        }

        /// <summary>
        /// Gets the field datatype's default value
        /// </summary>
        /// <returns>the default value</returns>
        public object DefaultValue()
        {
            // With GetFieldType as shown, only the string, int and double branches are reached, so
            // the throw is not hit for any datatype value.
            Type fieldtype = this.GetFieldType();

            if (fieldtype == typeof(string))
                return "";
            else if (fieldtype == typeof(int))
                return (int)0;
            else if (fieldtype == typeof(float))
                return (float)0;
            else if (fieldtype == typeof(double))
                return (double)0;
            else
                throw new InvalidCastException(String.Format("Can't convert to {0}", fieldtype.Name));
        }

        /// <summary>
        /// True only when the record holds something other than the type's default. Example: an
        /// INTEGER field storing 0, or a STRING field storing "", reports no value.
        /// </summary>
        public bool HasValue(Record rec)
        {
            object val = rec.Get(this, GetFieldType(), false, false);
            // An empty string is treated as absent before the default check, so it returns false
            // without being converted.
            if (val is string && ((string)val).Length == 0)
                val = null;
            if (val == null)
                return false;

            object df = DefaultValue();
            bool diff = !CompareObj(val, df);

            return diff;
        }

        /// <summary>
        /// Two nulls are equal, and one null is never equal to a value. Otherwise obj1 is converted
        /// to obj2's runtime type through Data.ChangeType before Equals, so the order of the
        /// arguments decides which side is converted.
        /// </summary>
        public static bool CompareObj(object obj1, object obj2)
        {
            if (obj1 == null && obj2 != null)
                return false;

            if (obj1 != null && obj2 == null)
                return false;

            if (obj1 != null && obj2 != null)
            {
                obj1 = Data.ChangeType(obj1, obj2.GetType());

                if (!obj2.Equals(obj1))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Orders two stored string values by the field's datatype and returns a negative, zero or
        /// positive result; datatypes not listed in the switch always compare as 0.
        /// </summary>
        public int Compare(string s1, string s2)
        {
            int ret = 0;

            switch ((DatatypeEnum)Datatype)
            {
                case DatatypeEnum.DATATYPE_STRING:
                    // When both sides are null or empty the result stays 0; otherwise the
                    // comparison uses Global.Constants.CompareType.
                    if (!String.IsNullOrEmpty(s1) || !String.IsNullOrEmpty(s2))
                        ret = String.Compare(s1, s2, Global.Constants.CompareType);
                    break;

                // Keywords sort by their position in Options rather than alphabetically; equal
                // positions, including two values both absent from the list, fall back to the
                // string comparison.
                case DatatypeEnum.DATATYPE_KEYWORD:
                    int i1 = Options.IndexOf(s1);
                    int i2 = Options.IndexOf(s2);

                    if (i1 < i2)
                        ret = -1;
                    else if (i1 > i2)
                        ret = 1;
                    else if (i1 == i2)
                        ret = String.Compare(s1, s2, Global.Constants.CompareType);
                    break;

                case DatatypeEnum.DATATYPE_INTEGER:
                case DatatypeEnum.DATATYPE_DATE:
                case DatatypeEnum.DATATYPE_KEYWORDNUM:
                case DatatypeEnum.DATATYPE_JULIANDATE:
                    // Numeric comparison with convert_null true, so null or empty values compare
                    // as 0. Example: "10" against "9" gives 1, where a plain string comparison
                    // would give -1.
                    int n1 = (int)Convert(s1, typeof(int), true);
                    int n2 = (int)Convert(s2, typeof(int), true);

                    if (n1 < n2)
                        ret = -1;
                    else if (n1 > n2)
                        ret = 1;
                    break;

                case DatatypeEnum.DATATYPE_DECIMAL:
                case DatatypeEnum.DATATYPE_REAL:
                    // Text without a leading number converts to 0.0, so it sorts with zero.
                    double d1 = (double)Convert(s1, typeof(double), true);
                    double d2 = (double)Convert(s2, typeof(double), true);

                    if (d1 < d2)
                        ret = -1;
                    else if (d1 > d2)
                        ret = 1;

                    break;
            }

            return ret;
        }

        /// <summary>
        /// Does nothing when the field is already flagged as indexed. Otherwise it sets the flag,
        /// records it in the field table row for this ID, then creates the index on the data table.
        /// </summary>
        public void CreateIndex()
        {
            if (!IsIndexed)
            {
                IsIndexed = true;

                string query = "update " + FieldMap.Table.FieldTableMap.TableName + " set IsIndexed=\"1\" where ID=?";
                Database.Execute(query, this.ID);

                // The index is named after the data table and internal name: for data table T and
                // ID 12 this gives "T_F12" on T("F12"). "if not exists" lets the statement run
                // again without error.
                query = String.Format("create index if not exists \"{0}\" on \"{1}\"(\"{2}\"", FieldMap.DataTable + "_" + InternalName, FieldMap.DataTable, InternalName);

                // Case-insensitive collation is added only for STRING fields when
                // Global.Constants.IgnoreCase is set; keyword fields keep the default collation.
                if (Global.Constants.IgnoreCase && Datatype == DatatypeEnum.DATATYPE_STRING)
                    query += " collate nocase";

                query += ")";

                Database.Execute(query);
            }
        }

        /// <summary>
        /// Mirrors CreateIndex: it runs only when the field is flagged. It clears the flag, records
        /// 0 in the field table, then drops the index by the same derived name.
        /// </summary>
        public void DeleteIndex()
        {
            if (IsIndexed)
            {
                IsIndexed = false;

                string query = "update " + FieldMap.Table.FieldTableMap.TableName + " set IsIndexed=\"0\" where ID=?";
                Database.Execute(query, this.ID);

                query = "drop index if exists \"" + FieldMap.DataTable + "_" + InternalName + "\"";

                Database.Execute(query);
            }
        }

        /// <summary>
        /// Returns whole seconds since 1970-01-01 UTC after converting the input to UTC, and the
        /// fractional part is truncated. Dates before 1970 give a negative result, which is clamped
        /// to 0. Example: 1970-01-01 00:01:30.7 UTC gives 90.
        /// </summary>
        public static int ConvertToUnixTime(DateTime input)
        {
            DateTime utc_1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan ts = input.ToUniversalTime() - utc_1970;
            int ret = (int)ts.TotalSeconds;
            if (ret < 0)
                ret = 0;
            return ret;
        }

        /// <summary>
        /// Inverse of ConvertToUnixTime, but the result is returned in local time. Example: 90
        /// gives 00:01:30 UTC shown in the local zone.
        /// </summary>
        public static DateTime ConvertFromUnixTime(int timestamp)
        {
            DateTime utc_1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return utc_1970.AddSeconds(timestamp).ToLocalTime();
        }

        /// <summary>
        /// Treats the integer as whole days after 1899-12-30. Example: 2 gives 1900-01-01. If the
        /// result falls outside the DateTime range, the exception is caught and the current UTC
        /// time is returned.
        /// </summary>
        public static DateTime ConvertFromJulian(int timestamp)
        {
            try
            {
                DateTime utc_1899 = new DateTime(year: 1899, month: 12, day: 30, hour: 0, minute: 0, second: 0, millisecond: 0, kind: DateTimeKind.Local);
                utc_1899 = utc_1899.Add( new TimeSpan(timestamp, 0, 0, 0) );
                utc_1899 = utc_1899.ToLocalTime();
                return utc_1899;
            }
            catch( Exception )
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Counts days from 1899-12-30 in local time, truncating toward zero. Example: 1899-12-31
        /// 18:00 is 1.75 days and gives 1.
        /// </summary>
        public static int ConvertToJulian(DateTime input)
        {
            DateTime local = input.ToLocalTime();

            DateTime utc_1899 = new DateTime(year:1899, month:12, day:30, hour:0, minute:0, second:0, millisecond:0, kind:DateTimeKind.Local);
            TimeSpan ts = local - utc_1899;
            int ret = (int)ts.TotalDays;
            return ret;
        }

        /// <summary>
        /// Unix-second values are shown with the standard "g" pattern, a short date plus a short
        /// time in the current culture.
        /// </summary>
        public const string DEFAULT_UNIX_DATE_FORMAT = "g";
        public static string ConvertDate(int input, string format=DEFAULT_UNIX_DATE_FORMAT)
        {
            return ConvertFromUnixTime(input).ToString(format);
        }

        public static string ConvertDate(string input, string format=DEFAULT_UNIX_DATE_FORMAT)
        {
            try
            {
                // Any failure, whether bad number text or a bad format, is reported as
                // InvalidOperationException carrying the input text, and the original exception is
                // dropped.
                return ConvertDate(int.Parse(input), format);
            }
            catch (Exception)
            {
                throw new InvalidOperationException(String.Format("Invalid date string '{0}'", input));
            }
        }

        /// <summary>
        /// Day counts are shown with the standard "d" short-date pattern, which has no time part.
        /// </summary>
        public const string DEFAULT_JULIAN_DATE_FORMAT = "d";
        public static string ConvertJulian(int input, string format=DEFAULT_JULIAN_DATE_FORMAT)
        {
            return ConvertFromJulian(input).ToString(format);
        }

        public static string ConvertJulian(string input, string format=DEFAULT_JULIAN_DATE_FORMAT)
        {
            try
            {
                return ConvertJulian(int.Parse(input), format);
            }
            catch (Exception)
            {
                throw new InvalidOperationException(String.Format("Invalid date string '{0}'", input));
            }
        }

        /// <summary>
        /// Renders packed diary text. Entries are separated by character 3, and the parts inside an
        /// entry are separated by character 4 or a newline. Each part goes on its own line, and
        /// each entry ends with a blank line.
        /// </summary>
        public static string ConvertDiary(string input, string date_format)
        {
            if (String.IsNullOrEmpty(input))
                return "";

            StringBuilder sb = new StringBuilder();
            foreach (string s1 in input.Split('\x03'))
            {
                if (!String.IsNullOrEmpty(s1))
                {
                    List<string> s2 = new List<string>(s1.Split('\x04', '\n'));
                    try
                    {
                        string datestr = s2[0] as string;
                        // When the first part starts with a digit, it is read as Unix seconds and
                        // replaced by a formatted date line. Example: "90", char 4, "hello" gives
                        // the date for 90 seconds, then "hello", then a blank line.
                        if (datestr.Length > 0 && Char.IsDigit(datestr[0]))
                        {
                            int unixtime = int.Parse(datestr);
                            string datetime = ConvertDate(unixtime, date_format);
                            sb.AppendLine(datetime);
                            // The removal happens only after the date line is written. If parsing
                            // or formatting throws, for example on "12a", the exception is
                            // swallowed and the first part is printed unchanged.
                            s2.RemoveAt(0);
                        }
                    }
                    catch (Exception) { }
                    foreach (string s3 in s2)
                        sb.AppendLine(s3);
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same "g" date pattern as ConvertDate.
        /// </summary>
        public static string ConvertDiary(string input)
        {
            return ConvertDiary(input, DEFAULT_UNIX_DATE_FORMAT);
        }

        /// <summary>
        /// Copies this field's entries between value maps under its internal names. The diary and
        /// attachment entries are copied only for fields that have those names, so keys that are
        /// null for this field are never used.
        /// </summary>
        public void CopyValue(ValueMap input, ValueMap output)
        {
            output[this.InternalName] = input[this.InternalName];
            if (IsDiary)
                output[this.InternalDiaryName] = input[this.InternalDiaryName];
            if (IsAttachment)
                output[this.InternalAttachmentName] = input[this.InternalAttachmentName];
        }
    }
}
