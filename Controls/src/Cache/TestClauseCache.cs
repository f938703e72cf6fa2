/*
 * Models filter and sort criteria for a table and turns them into query text. SortClause holds
 * ordered SortField entries. TestClause is a tree: its leaves are TestField comparisons and its
 * inner nodes are nested AND or OR TestClauses. Both can be parsed from XmlLib nodes, and
 * TestClause can be written back with AddXml. From the tree, BuildWhereClause produces a
 * parameterised WHERE body with "?" placeholders and a matching argument list, while
 * BuildServerQuery inlines the values, in a SQL-like form for most server types and a
 * caret-separated encoded form for ServerEnum.ServiceNow. GetFieldMap on either clause collects
 * the fields used and requires them all to come from one table.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Common;
using Lanlavo.Locale;

namespace Cache
{
    /// <summary>
    /// Represents one field in a Sort clause
    /// </summary>
    public class SortField
    {
        public Field Field { get; set; }
        /// <summary>
        /// Ordering direction; false means ascending, which is what both constructors leave unless
        /// told otherwise.
        /// </summary>
        public bool Descending { get; set; }

        /// <summary>
        /// Builds a sort entry directly; the optional flag lets callers write new SortField(f) for
        /// ascending order.
        /// </summary>
        public SortField(Field field, bool descending = false)
        {
            Field = field;
            Descending = descending;
        }

        /// <summary>
        /// Reads a FIELD node: the "name" attribute is looked up in table.Fields, and "direction"
        /// sets Descending when it begins with the letter d in any case. So "desc", "DESC" and
        /// "down" all sort descending, while a missing, empty or any other value stays ascending.
        /// </summary>
        public SortField(XmlLib.XmlNode xml, Table table)
        {
            Field = table.Fields.Find(xml["name"]);
            string direction = xml["direction"];
            if (!string.IsNullOrEmpty(direction))
                if (direction.StartsWith("d", System.StringComparison.OrdinalIgnoreCase))
                    Descending = true;
        }

        /// <summary>
        /// Convert from field to SortField
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static implicit operator SortField(Field field)
        {
            // A null field converts to a null SortField rather than to an entry wrapping null.
            if (field == null)
                return null;
            return new SortField(field);
        }
    }

    /// <summary>
    /// Represents a SORT clause, which is a series of sorted fields
    /// </summary>
    public class SortClause
    {
        /// <summary>
        /// Entries in the order they were given or parsed.
        /// </summary>
        public List<SortField> Elements { get; set; }

        /// <summary>
        /// The number of Elements in this list
        /// </summary>
        public int Count { get { return Elements.Count; } }

        /// <summary>
        /// Return an enumerator
        /// </summary>
        /// <returns></returns>
        public IEnumerator<SortField> GetEnumerator()
        {
            // Exposing GetEnumerator lets foreach iterate a SortClause directly without going
            // through Elements.
            return Elements.GetEnumerator();
        }

        /// <summary>
        /// Each argument becomes one element in the given order; a null produced by the implicit
        /// Field conversion is kept as a null element.
        /// </summary>
        public SortClause(params SortField[] args)
        {
            Elements = new List<SortField>(args);
        }

        /// <summary>
        /// Only direct children named exactly "FIELD" (case-sensitive) become entries; other
        /// children are ignored and grandchildren are never visited.
        /// </summary>
        public SortClause(XmlLib.XmlNode xml, Table table)
        {
            Elements = new List<SortField>();
            foreach (var node in xml.Children)
                if (node.Name.Equals("FIELD"))
                    Elements.Add(new SortField(node, table));
        }

        /// <summary>
        /// Build a FieldMap of the fields in this clause
        /// </summary>
        /// <returns></returns>
        public FieldMap GetFieldMap()
        {
            // The map stays null until the first element, so an empty clause returns null rather
            // than an empty FieldMap. The first field's table fixes the table every later field
            // must match, otherwise an exception names both tables. Fields are added without the
            // duplicate check that TestClause.GetFieldMap uses.
            FieldMap map = null;
            foreach (var field in Elements)
            {
                if (map == null)
                    map = new FieldMap(field.Field.FieldMap.Table);
                if (field.Field.FieldMap.Table != map.Table)
                    throw new System.Exception("Sort fields from different tables: " + field.Field.FieldMap.Table + ", " + map.Table);
                map.Add(field.Field);
            }
            return map;
        }
    }

    /// <summary>
    /// A node in the Test Tree - either a TestField or a TestClause
    /// </summary>
    #region TestElement Class
    public abstract class TestElement
    {
        /// <summary>
        /// Convert a TestField or TestClause to XML.
        /// Note: TestField entries always start with name="FIELD"
        /// </summary>
        /// <param name="xml"></param>
        public abstract void AddXml(XmlLib.XmlNode xml);
    }
    #endregion TestElement Class

    /// <summary>
    /// Represents one field test in a Test clause
    /// </summary>
    #region TestField Class
    public class TestField : TestElement
    {
        /// <summary>
        /// When the XML had only a "source" attribute and no name, this stays null;
        /// BuildWhereClause and BuildServerQuery then skip the entry entirely.
        /// </summary>
        public Field Field { get; set; }
        /// <summary>
        /// Written back by AddXml as "source"; none of the query builders here read it.
        /// </summary>
        public string SourceValue { get; set; }
        public string TestValue { get; set; }
        /// <summary>
        /// Comparison kind; the two TestType overloads convert between this and the short codes
        /// used in XML.
        /// </summary>
        public TestEnum Test { get; set; }
        /// <summary>
        /// Set only from the XML "patternreverse" attribute when allow_patterns is on; nothing in
        /// this file reads it.
        /// </summary>
        public bool Reverse { get; set; }

        /// <summary>
        /// Builds a test directly; SourceValue and Reverse stay at their defaults.
        /// </summary>
        public TestField(Field field, TestEnum test, string val)
        {
            Field = field;
            TestValue = val;
            Test = test;
        }

        /// <summary>
        /// Shorthand for an equality test.
        /// </summary>
        public TestField(Field field, string val) : this(field, TestEnum.Equal, val)
        {}

        /// <summary>
        /// Parse a <FIELD> element into a TestField
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="table"></param>
        /// <param name="default_fieldname">Used if xml["name"] is empty</param>
        public TestField(XmlLib.XmlNode xml, Table table, string default_fieldname, bool allow_patterns = false)
        {
            // An explicit "name" wins, otherwise default_fieldname is used. The check below throws
            // only when both the name and "source" are missing, and a name that does not resolve
            // in table.Fields throws a localized not-found error. So a source-only FIELD with no
            // default name is accepted with a null Field.
            string fieldname = xml["name"];
            if (string.IsNullOrEmpty(fieldname))
                fieldname = default_fieldname;

            Field = table.Fields[fieldname];
            SourceValue = xml["source"];
            if (string.IsNullOrEmpty(fieldname) && string.IsNullOrEmpty(SourceValue))
                throw new System.Exception("FIELD clause missing field name or source string");

            if (!string.IsNullOrEmpty(fieldname) && Field == null)
                throw new System.Exception(Res.ErrField0NotFoundInTable1.Fmt(fieldname, table.TableName));

            // "data" holds the comparison value and "test" the operator code parsed by TestType,
            // where an unknown code falls back to Equal.
            TestValue = xml["data"];
            Test = TestType(xml["test"]);

            // Extra options for patterns
            if (allow_patterns)
            {
                // With patterns allowed, a non-empty "pattern" overrides both the data value and
                // the test type. For example, pattern="A*" with test="eq" yields Test Pattern and
                // TestValue "A*"; both query builders below throw for Pattern tests.
                string pattern = xml["pattern"];
                if (!string.IsNullOrEmpty(pattern))
                {
                    TestValue = pattern;
                    Test = TestEnum.Pattern;
                    Reverse = xml.Bool("patternreverse");
                }
            }
        }

        /// <summary>
        /// Convert a TestField or TestClause to XML.
        /// Note: TestField entries always start with name="FIELD"
        /// </summary>
        /// <param name="xml"></param>
        public override void AddXml(XmlLib.XmlNode xml)
        {
            // Writes all four attributes even when their values are null. An Equal test is written
            // as an empty "test" string, which TestType(string) reads back as Equal through its
            // default case.
            XmlLib.XmlNode child = xml.AddChild("FIELD");
            child.Set("name", Field != null ? Field.Name : null);
            child.Set("source", SourceValue);
            child.Set("test", TestType(Test));
            child.Set("data", TestValue);
        }

        public static TestEnum TestType(string test)
        {
            // Lowercasing and stripping spaces let the multi-word forms produced by
            // TestType(TestEnum) round-trip: "not one of" becomes "notoneof" and parses to
            // NotOneOf, and "EQ" becomes "eq". Anything unrecognised, including "", returns Equal.
            test = test.ToLower();
            test = test.Replace(" ", "");
            switch (test)
            {
                case "eq": return TestEnum.Equal;
                case "ne": return TestEnum.NotEqual;
                case "lt": return TestEnum.Less;
                case "le": return TestEnum.LessEqual;
                case "gt": return TestEnum.Greater;
                case "ge": return TestEnum.GreaterEqual;
                case "null": return TestEnum.Null;
                case "notnull": return TestEnum.NotNull;
                case "starts": return TestEnum.Starts;
                case "ends": return TestEnum.Ends;
                case "contains": return TestEnum.Contains;
                case "notstarts": return TestEnum.NotStarts;
                case "notends": return TestEnum.NotEnds;
                case "notcontains": return TestEnum.NotContains;
                case "oneof": return TestEnum.OneOf;
                case "notoneof": return TestEnum.NotOneOf;
                case "pattern": return TestEnum.Pattern;
                default: return TestEnum.Equal;
            }
        }

        /// <summary>
        /// Inverse of TestType(string). Equal maps to "" so the default stays blank in XML, and the
        /// negated forms use spaces, which the parser removes again.
        /// </summary>
        public static string TestType(TestEnum test)
        {
            switch (test)
            {
                case TestEnum.Equal: return "";
                case TestEnum.NotEqual: return "ne";
                case TestEnum.Less: return "lt";
                case TestEnum.LessEqual: return "le";
                case TestEnum.Greater: return "gt";
                case TestEnum.GreaterEqual: return "ge";
                case TestEnum.Null: return "null";
                case TestEnum.NotNull: return "notnull";
                case TestEnum.Starts: return "starts";
                case TestEnum.Ends: return "ends";
                case TestEnum.Contains: return "contains";
                case TestEnum.NotStarts: return "not starts";
                case TestEnum.NotEnds: return "not ends";
                case TestEnum.NotContains: return "not contains";
                case TestEnum.OneOf: return "one of";
                case TestEnum.NotOneOf: return "not one of";
                case TestEnum.Pattern: return "pattern";
                default: return "";
            }
        }
    }
    #endregion TestField Class

    /// <summary>
    /// Represents a series of fields being tested together
    /// </summary>
    #region TestClause Class
    public class TestClause : TestElement
    {
        /// <summary>
        /// A TestClause is either AND or OR type.
        /// This is true if this is an AND clause.
        /// </summary>
        public bool AND { get; private set; }

        /// <summary>
        /// A TestClause is either AND or OR type.
        /// This is true if this is an OR clause.
        /// </summary>
        public bool OR { get { return !AND; } }

        /// <summary>
        /// Use AND/OR only if the other elements are not blank
        /// </summary>
        public bool BlankMatch { get; private set; }

        /// <summary>
        /// Children in document order, each either a TestField or a nested TestClause; the query
        /// builders join them with this clause's own AND or OR.
        /// </summary>
        public List<TestElement> Elements { get; set; }

        /// <summary>
        /// Return an enumerator for the Elements list.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TestElement> GetEnumerator()
        {
            // Exposing GetEnumerator lets foreach iterate a TestClause directly.
            return Elements.GetEnumerator();
        }

        /// <summary>
        /// A parameterless clause is an empty AND clause.
        /// </summary>
        public TestClause() : this(true) { }

        /// <summary>
        /// Builds a clause from ready-made elements; BlankMatch stays false here, so blank values
        /// are always compared.
        /// </summary>
        public TestClause(bool and, params TestElement[] args)
        {
            AND = and;
            Elements = new List<TestElement>(args);
        }

        /// <summary>
        /// Parse a TESTS XML node into a TestClause
        /// </summary>
        /// <param name="xml">Only returns empty if xml is null</param>
        /// <param name="table"></param>
        /// <param name="default_fieldname"></param>
        /// <param name="blank_match"></param>
        /// <param name="and"></param>
        public TestClause(XmlLib.XmlNode xml, Table table, string default_fieldname = null, bool blank_match = false, bool allow_patterns = false, bool and = true)
        {
            // Elements is created before the null check, so a null node still yields an empty,
            // usable clause. Children named FIELD become leaves, and AND and OR become nested
            // clauses sharing the same table, default name, blank matching and pattern setting.
            // Other children are ignored, and nesting recurses to any depth.
            Elements = new List<TestElement>();
            if (xml != null)
            {
                AND = and;
                BlankMatch = blank_match;
                foreach (var node in xml.Children)
                {
                    string name = node.Name;
                    if (name.Equals("FIELD"))
                        Elements.Add(new TestField(node, table, default_fieldname, allow_patterns));
                    else if (name.Equals("AND"))
                        Elements.Add(new TestClause(node, table, default_fieldname, blank_match, allow_patterns, true));
                    else if (name.Equals("OR"))
                        Elements.Add(new TestClause(node, table, default_fieldname, blank_match, allow_patterns, false));
                }

                // If the node passed in is itself a FIELD, it becomes the clause's own leaf after
                // its children are scanned, so a single FIELD node parses into a one-element
                // clause.
                if (xml.Name.Equals("FIELD"))
                    Elements.Add(new TestField(xml, table, default_fieldname, allow_patterns));
            }
        }

        /// <summary>
        /// Returns a new root named after the given name or, when none is given, "AND" or "OR",
        /// with children written by AddXml. The XML constructor takes AND from its own parameter
        /// rather than from the root's name.
        /// </summary>
        public XmlLib.XmlNode Xml(string name = null)
        {
            if (name == null)
                name = AND ? "AND" : "OR";
            XmlLib.XmlNode xml = new XmlLib.XmlNode(name);
            foreach (var item in Elements)
                item.AddXml(xml);
            return xml;
        }

        /// <summary>
        /// Convert a TestClause to XML
        /// </summary>
        /// <param name="xml"></param>
        public override void AddXml(XmlLib.XmlNode xml)
        {
            // Unlike Xml, this nests the clause under an existing parent, so a child clause keeps
            // its AND or OR wrapper when a parent is serialised.
            XmlLib.XmlNode child = xml.AddChild(AND ? "AND" : "OR");
            foreach (var element in Elements)
                element.AddXml(child);
        }

        /// <summary>
        /// Build a FieldMap of the fields in this clause
        /// </summary>
        /// <returns></returns>
        public FieldMap GetFieldMap()
        {
            // Walks leaves and nested clauses depth-first, skipping leaves with no Field. Fields
            // are checked by ID so each appears once, and a field from a second table throws.
            // Returns null when no leaf anywhere has a field.
            FieldMap map = null;
            foreach (var element in Elements)
                if (element is TestField)
                {
                    TestField tf = (TestField)element;
                    if (tf.Field != null)
                    {
                        if (map == null)
                            map = new FieldMap(tf.Field.FieldMap.Table);
                        if (tf.Field.FieldMap.Table != map.Table)
                            throw new System.Exception("Test fields from different tables: " + tf.Field.FieldMap.Table + ", " + map.Table);
                        if (map[tf.Field.ID] == null)
                            map.Add(tf.Field);
                    }
                }
                else
                {
                    // A nested clause's map is adopted as-is when nothing has been collected yet.
                    // Otherwise its fields are merged one by one under the same table and
                    // duplicate checks.
                    FieldMap map2 = ((TestClause)element).GetFieldMap();
                    if (map == null)
                        map = map2;
                    else if (map2 != null)
                        foreach (Field f in map2)
                        {
                            if (f.FieldMap.Table != map.Table)
                                throw new System.Exception("Test fields from different tables: " + f.FieldMap.Table + ", " + map.Table);
                            if (map[f.ID] == null)
                                map.Add(f);
                        }
                }
            return map;
        }

        /// <summary>
        /// Build the contents of a SQL WHERE clause
        /// </summary>
        /// <param name="rec">If null, no record for expansions or substitutions</param>
        /// <param name="args">For binding to parameters</param>
        /// <returns></returns>
        public string BuildWhereClause(Record rec, ref List<object> args)
        {
            // The text and args grow together: each "?" appended is matched by exactly one value
            // added to args in the same left-to-right order. Nested clauses add to the same ref
            // list, so the caller must bind args by position.
            StringBuilder query = new StringBuilder();
            foreach (var item in Elements)
            {
                if (item is TestField && ((TestField)item).Field != null)
                {
                    TestField tf = (TestField)item;

                    // The test value is read as a string. When a record is supplied, it passes
                    // through rec.InsertValues and the connection's ConvertSpecial for that field
                    // before use.
                    string val = (string)Cache.Field.Convert(tf.TestValue, typeof(string));
                    if (rec != null)
                    {
                        val = rec.InsertValues(val, false);
                        val = rec.Table.Conn.ConvertSpecial(tf.Field, val);
                    }

                    // Non-string fields get their value normalised through Field.Convert. List
                    // tests are excluded so their comma-separated text stays intact, and so are
                    // blank values that BlankMatch drops anyway.
                    if (tf.Field != null && tf.Test != TestEnum.OneOf && tf.Test != TestEnum.NotOneOf && !(string.IsNullOrEmpty(val) && BlankMatch))
                        if (tf.Field.Datatype != Field.DatatypeEnum.DATATYPE_STRING)
                            val = tf.Field.Convert(val, true).ToString();

                    // Under BlankMatch an empty value removes the test instead of comparing
                    // against empty. Null and NotNull tests are kept, since they need no value.
                    if (string.IsNullOrEmpty(val) && BlankMatch && tf.Test != TestEnum.Null && tf.Test != TestEnum.NotNull)
                        continue;

                    // A separator is added only between emitted terms, so skipped tests leave no
                    // dangling "and" or "or".
                    if (query.Length > 0)
                        query.Append(AND ? " and " : " or ");
                    query.Append(tf.Field.InternalName);
                    switch (tf.Test)
                    {
                        case TestEnum.Equal: query.Append(" = ?"); break;
                        case TestEnum.NotEqual: query.Append(" != ?"); break;
                        case TestEnum.Greater: query.Append(" > ?"); break;
                        case TestEnum.GreaterEqual: query.Append(" >= ?"); break;
                        case TestEnum.Less: query.Append(" < ?"); break;
                        case TestEnum.LessEqual: query.Append(" <= ?"); break;
                        // Null and NotNull clear val, so no argument is added for these terms that
                        // have no placeholder.
                        case TestEnum.Null: query.Append(" is null"); val=null; break;
                        case TestEnum.NotNull: query.Append(" is not null"); val=null; break;
                        // Like tests put the wildcard inside the bound argument: Starts with "ab"
                        // emits "like ?" bound to "ab%", Ends binds "%ab" and Contains binds
                        // "%ab%".
                        case TestEnum.Starts: query.Append(" like ?"); val += "%"; break;
                        case TestEnum.Ends: query.Append(" like ?"); val = "%" + val; break;
                        case TestEnum.Contains: query.Append(" like ?"); val = "%" + val + "%"; break;
                        case TestEnum.NotStarts: query.Append(" not like ?"); val += "%"; break;
                        case TestEnum.NotEnds: query.Append(" not like ?"); val = "%" + val; break;
                        case TestEnum.NotContains: query.Append(" not like ?"); val = "%" + val + "%"; break;

                        case TestEnum.OneOf: {
                            // Splitting "a,b,c" on commas gives three items, so the term becomes "
                            // in (?,?,?)" and a, b, c are appended to args in that order. val is
                            // then cleared so nothing extra is bound.
                            string[] items = val.Split(',');
                            string template = "";
                            for (int i=0; i<items.Length; i++)
                                if (i == 0)
                                    template = "?";
                                else
                                    template += ",?";
                            query.Append(" in (" + template + ")");
                            args.AddRange(items);
                            val = null;
                            break;
                        }

                        case TestEnum.NotOneOf: {
                            // Same expansion as OneOf, emitted as "not in".
                            string[] items = val.Split(',');
                            string template = "";
                            for (int i = 0; i < items.Length; i++)
                                if (i == 0)
                                    template = "?";
                                else
                                    template += ",?";
                            query.Append(" not in (" + template + ")");
                            args.AddRange(items);
                            val = null;
                            break;
                        }

                        case TestEnum.Pattern:
                            // A Pattern test cannot be expressed here, so the whole build aborts
                            // with an exception.
                            throw new System.Exception("Patterns not supported in offline search");

                        default: throw new System.Exception("Type " + tf.Test.ToString() + " not supported in offline search");
                    }

                    if (val != null)
                        args.Add(val);
                }
                else if (item is TestClause)
                {
                    // Nested clauses are built with the same record and argument list and wrapped
                    // in parentheses. One that produces no text, for example when every value is
                    // blank under BlankMatch, is left out along with its separator.
                    string subclause = ((TestClause)item).BuildWhereClause(rec, ref args);
                    if (!string.IsNullOrEmpty(subclause))
                    {
                        if (query.Length > 0)
                            query.Append(AND ? " and " : " or ");
                        query.Append("(" + subclause + ")");
                    }
                }
            }

            return query.ToString();
        }

        public string BuildServerQuery(Record rec, Table table)
        {
            // Values are written straight into the text rather than bound. Every server type
            // except ServerEnum.ServiceNow takes the first branch, which wraps field names and
            // values in the connection's name and value delimiters.
            StringBuilder query = new StringBuilder();

            if (table.Conn.ServerType != Conn.ServerEnum.ServiceNow)
            { 
            // Get the correct delimiters
            string delimit_name_left = table.Conn.Delimiters[Conn.DelimitersType.NameLeft];
            string delimit_name_right = table.Conn.Delimiters[Conn.DelimitersType.NameRight];
            string delimit_val_left = table.Conn.Delimiters[Conn.DelimitersType.ValueLeft];
            string delimit_val_right = table.Conn.Delimiters[Conn.DelimitersType.ValueRight];

            foreach (var item in Elements)
            {
                if (item is TestField && ((TestField)item).Field != null)
                {
                    TestField tf = (TestField)item;

                    string val = (string)Cache.Field.Convert(tf.TestValue, typeof(string));
                    if (rec != null)
                    {
                        val = rec.InsertValues(val, false);
                        val = rec.Table.Conn.ConvertSpecial(tf.Field, val);
                    }

                    // Same blank rule as BuildWhereClause, applied after record substitution.
                    if (string.IsNullOrEmpty(val) && BlankMatch && tf.Test != TestEnum.Null && tf.Test != TestEnum.NotNull)
                        continue;

                    if (query.Length > 0)
                        query.Append(AND ? " and " : " or ");

                    // For ServerEnum.Remedy the negation of a like test is written before the
                    // field name ("not <field> like ..."). Other server types put " not" after the
                    // field name in the switch below.
                    if (table.Conn.ServerType == Conn.ServerEnum.Remedy)
                    {
                        if (tf.Test == TestEnum.NotContains || tf.Test == TestEnum.NotEnds || tf.Test == TestEnum.NotStarts)
                            query.Append(" not ");
                    }

                    // List tests write the field name inside their own subquery, once per value,
                    // so it is not written here. ServerEnum.Remedy names fields by Label, the
                    // others by Name.
                    if (tf.Test != TestEnum.OneOf && tf.Test != TestEnum.NotOneOf)
                    {
                        if (table.Conn.ServerType == Conn.ServerEnum.Remedy)
                            query.Append(delimit_name_left + tf.Field.Label + delimit_name_right);
                        else
                            query.Append(delimit_name_left + tf.Field.Name + delimit_name_right);
                    }

                    string quote_left = delimit_val_left;
                    string quote_right = delimit_val_right;
                    bool unquoted_integer = false;

                    // For the OleDB server type with the Access subtype, integer fields are
                    // compared without value delimiters. The value is normalised through
                    // Field.Convert to plain integer text, except for list tests, which convert
                    // each item later, and null tests, which use no value.
                    if (table.Conn.ServerType == Conn.ServerEnum.OleDB && table.Conn.ServerSubtype == Conn.ServerSubtypeEnum.Access)
                    {
                        if (tf.Field.Datatype == Field.DatatypeEnum.DATATYPE_INTEGER)
                        {
                            quote_left = "";
                            quote_right = "";
                            unquoted_integer = true;
                        }
                    }

                    if (unquoted_integer && tf.Test != TestEnum.OneOf && tf.Test != TestEnum.NotOneOf && tf.Test != TestEnum.Null && tf.Test != TestEnum.NotNull)
                        val = tf.Field.Convert(val, true).ToString();

                    // Doubling the right value delimiter escapes it inside the value; if that
                    // delimiter were a single quote, O'Brien would be written O''Brien.
                    val = val.Replace(delimit_val_right, delimit_val_right + delimit_val_right);

                    switch (tf.Test)
                    {
                        case TestEnum.Equal: query.Append(" = " + quote_left + val + quote_right); break;
                        case TestEnum.NotEqual: query.Append(" != " + quote_left + val + quote_right); break;
                        case TestEnum.Greater: query.Append(" > " + quote_left + val + quote_right); break;
                        case TestEnum.GreaterEqual: query.Append(" >= " + quote_left + val + quote_right); break;
                        case TestEnum.Less: query.Append(" < " + quote_left + val + quote_right); break;
                        case TestEnum.LessEqual: query.Append(" <= " + quote_left + val + quote_right); break;
                        // ServerEnum.Remedy writes "=null" and "!=null" where other types write
                        // "is null" and "is not null".
                        case TestEnum.Null: if (table.Conn.ServerType != Conn.ServerEnum.Remedy) query.Append(" is null"); else query.Append("=null"); break;
                        case TestEnum.NotNull: if (table.Conn.ServerType != Conn.ServerEnum.Remedy) query.Append(" is not null"); else query.Append("!=null"); break;
                        // The wildcard goes inside the value delimiters: Starts with ab becomes "
                        // like <left>ab%<right>".
                        case TestEnum.Starts: query.Append(" like " + quote_left + val + "%" + quote_right); break;
                        case TestEnum.Ends: query.Append(" like " + quote_left + "%" + val + quote_right); break;
                        case TestEnum.Contains: query.Append(" like " + quote_left + "%" + val + "%" + quote_right); break;
                        case TestEnum.NotStarts: if (table.Conn.ServerType != Conn.ServerEnum.Remedy) query.Append(" not"); query.Append(" like " + quote_left + val + "%" + quote_right); break;
                        case TestEnum.NotEnds: if (table.Conn.ServerType != Conn.ServerEnum.Remedy) query.Append(" not"); query.Append(" like " + quote_left + "%" + val + quote_right); break;
                        case TestEnum.NotContains: if (table.Conn.ServerType != Conn.ServerEnum.Remedy) query.Append(" not"); query.Append(" like " + quote_left + "%" + val + "%" + quote_right); break;

                        case TestEnum.OneOf:
                            {
                                // val is split with QuotedSplit, and each item becomes its own
                                // equality on the field, joined by "or" inside parentheses. Items
                                // a and b give "(<name>=<left>a<right> or <name>=<left>b<right>)";
                                // for unquoted integers each item is converted first.
                                string subquery = "";
                                string field_name;
                                if (table.Conn.ServerType == Conn.ServerEnum.Remedy)
                                    field_name = delimit_name_left + tf.Field.Label + delimit_name_right;
                                else
                                    field_name = delimit_name_left + tf.Field.Name + delimit_name_right;

                                foreach (string str in val.QuotedSplit())
                                {
                                    string item_val = unquoted_integer ? tf.Field.Convert(str, true).ToString() : str;
                                    if (subquery.Length > 0)
                                        subquery += " or ";
                                    subquery = subquery + field_name + "=" + quote_left + item_val + quote_right;
                                }

                                query.Append("(" + subquery + ")");
                                break;
                            }

                        case TestEnum.NotOneOf:
                            {
                                // Negated list: each item becomes an inequality and the parts are
                                // joined by "and", so a row matches only if it differs from every
                                // item.
                                string subquery = "";
                                string field_name;
                                if (table.Conn.ServerType == Conn.ServerEnum.Remedy)
                                    field_name = delimit_name_left + tf.Field.Label + delimit_name_right;
                                else
                                    field_name = delimit_name_left + tf.Field.Name + delimit_name_right;

                                foreach (string str in val.QuotedSplit())
                                {
                                    string item_val = unquoted_integer ? tf.Field.Convert(str, true).ToString() : str;
                                    if (subquery.Length > 0)
                                        subquery += " and ";
                                    subquery = subquery + field_name + "!=" + quote_left + item_val + quote_right;
                                }

                                query.Append("(" + subquery + ")");
                                break;
                            }

                        default: throw new System.Exception("Type " + tf.Test.ToString() + " not supported in online search");
                    }
                }
                else if (item is TestClause)
                {
                    // Nested clauses recurse with the same record and table and are parenthesised;
                    // an empty result is skipped together with its separator.
                    string subclause = ((TestClause)item).BuildServerQuery(rec, table);
                    if (!string.IsNullOrEmpty(subclause))
                    {
                        if (query.Length > 0)
                            query.Append(AND ? " and " : " or ");
                        query.Append("(" + subclause + ")");
                    }
                }
            }
            }
            else
            {
                // Builds an encoded query instead: each term is the field name followed by an
                // operator and a URL-encoded value. Terms are joined by "^" for AND and "^OR" for
                // OR.
                foreach (var item in Elements)
                {
                    if (item is TestField && ((TestField)item).Field != null)
                    {
                        TestField tf = (TestField)item;

                        string val = (string)Cache.Field.Convert(tf.TestValue, typeof(string));
                        if (rec != null)
                        {
                            val = rec.InsertValues(val, false);
                            val = rec.Table.Conn.ConvertSpecial(tf.Field, val);
                        }

                        string enddate = "";
                        if (tf.Field.Datatype == Field.DatatypeEnum.DATATYPE_DATE)
                        {
                            // A date value is read as an integer and passed to
                            // Field.ConvertFromUnixTime. The result is shifted to local time, cut
                            // to that day's midnight and shifted back to UTC, giving the start of
                            // the local day, and enddate is set one day later. A value of 0 makes
                            // the test value empty.
                            int unixdate = (int)Cache.Field.Convert(val, typeof(int), true);
                            if (unixdate != 0)
                            {
                                DateTime dt = Field.ConvertFromUnixTime(unixdate);
                                dt = dt.ToLocalTime();
                                dt = dt.Date;
                                dt = dt.ToUniversalTime();
                                val = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                dt = dt + TimeSpan.FromDays(1);
                                enddate = WebUtility.UrlEncode(dt.ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            else
                                val = "";
                        }
                        else if (tf.Field.Datatype == Field.DatatypeEnum.DATATYPE_JULIANDATE)
                        {
                            // Julian values are written as a yyyy-MM-dd date through
                            // Field.ConvertFromJulian; 0 becomes empty.
                            int julian = (int)Cache.Field.Convert(val, typeof(int), true);
                            if (julian != 0)
                                val = Field.ConvertFromJulian(julian).ToString("yyyy-MM-dd");
                            else
                                val = "";
                        }

                        // Encoding happens before the blank check, so BlankMatch sees the encoded
                        // text; an empty value stays empty after encoding.
                        val = WebUtility.UrlEncode(val);

                        if (string.IsNullOrEmpty(val) && BlankMatch && tf.Test != TestEnum.Null && tf.Test != TestEnum.NotNull)
                            continue;
                        
                        // The separator sits directly before the field name: terms state=1 and
                        // priority=2 under AND give "state=1^priority=2".
                        if (query.Length > 0)
                            query.Append(AND ? "^" : "^OR");

                        query.Append(tf.Field.Name);

                        switch (tf.Test)
                        {
                            case TestEnum.Equal:
                                // A date equality becomes "field>=dayStart^field<nextDayStart",
                                // matching any time on that local day.
                                if (tf.Field.Datatype == Field.DatatypeEnum.DATATYPE_DATE)
                                    query.Append(">=" + val + "^" + tf.Field.Name + "<" + enddate);
                                else
                                    query.Append("=" + val);
                                break;
                            case TestEnum.NotEqual: 
                                // Date inequality is the complement: before the day's start, or at
                                // or after the next day's start, joined by ^OR.
                                if (tf.Field.Datatype == Field.DatatypeEnum.DATATYPE_DATE)
                                    query.Append("<" + val + "^OR" + tf.Field.Name + ">=" + enddate);
                                else
                                    query.Append("!=" + val); 
                                break;
                            case TestEnum.Greater: query.Append(">" + val); break;
                            case TestEnum.GreaterEqual: query.Append(">=" + val); break;
                            case TestEnum.Less: query.Append("<" + val); break;
                            case TestEnum.LessEqual: query.Append("<=" + val); break;
                            case TestEnum.Null: query.Append("ISEMPTY"); break;
                            case TestEnum.NotNull: query.Append("ISNOTEMPTY"); break;
                            case TestEnum.Starts: query.Append("STARTSWITH" + val); break;
                            case TestEnum.Ends: query.Append("ENDSWITH" + val); break;
                            case TestEnum.Contains: query.Append("CONTAINS" + val); break;
                            // Of the negated like tests only NotContains is mapped; NotStarts and
                            // NotEnds reach the default case and throw.
                            case TestEnum.NotContains: query.Append("DOES NOT CONTAIN" + val); break;
                            // The list value goes after the operator as given, already
                            // URL-encoded.
                            case TestEnum.OneOf: query.Append("IN" + val); break;

                            case TestEnum.NotOneOf: query.Append("NOT IN" + val); break;

                            default: 
                                throw new System.Exception("Type " + tf.Test.ToString() + " not supported in ServiceNow online search");
                        }
                    }
                    else if (item is TestClause)
                    {
                        // Nested clauses are appended without parentheses, joined only by ^ or
                        // ^OR.
                        string subclause = ((TestClause)item).BuildServerQuery(rec, table);
                        if (!string.IsNullOrEmpty(subclause))
                        {
                            if (query.Length > 0)
                                query.Append(AND ? "^" : "^OR");
                            query.Append(subclause);
                        }
                    }
                }
            }
            return query.ToString();
        }

        public string BuildServerQuery(Record rec)
        {
            // Takes the table from the record, so rec must not be null for this overload.
            return BuildServerQuery(rec, rec.Table);
        }

        public string BuildServerQuery(Table table)
        {
            // With no record, test values are used without record substitution or ConvertSpecial.
            return BuildServerQuery(null, table);
        }
    }
    #endregion TestClause Class
}
