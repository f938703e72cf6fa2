/*
 * Parses and rebuilds query-by-example strings for a Table, holding the test as a TestClause plus
 * a trailing suffix. The two older prefixes carry colon-separated field and value pairs, and the
 * QBEX prefix carries an XML test block. GetRecord fills the test from a Record's values and
 * SetRecord copies the test back into a Record. ToString writes the string again in the format it
 * was read in, and GetSQL turns the test into a server query with the suffix appended.
 */
using System;
using System.Collections.Generic;
using System.Text;
using XmlLib;
using Common;

namespace Cache
{
    public class QBEString
    {
        const string QBE_PREFIX = ":QBE:";
        const string QBEL_PREFIX = ":QBEL:";
        public const string QBEX_PREFIX = ":QBEX:";
        const string QBE_COMMON_PREFIX = ":QBE";

        Table Table;
        TestClause Test;
        bool NewFormat;
        string DefaultPrefix;
        TestEnum DefaultTest;
        string Suffix;

        /// <summary>
        /// Only the shared prefix is checked, so a string that passes can still be rejected by the
        /// constructor, which needs one of the three full prefixes.
        /// </summary>
        public static bool IsQBE(string qbe_string)
        {
            return qbe_string != null && qbe_string.StartsWith(QBE_COMMON_PREFIX);
        }

        /// <summary>
        /// Ampersands are escaped first, so a literal "&amp;col;" becomes "&amp;amp;col;" and
        /// survives UnquoteValue, which undoes the two steps in reverse order; "a:b" becomes
        /// "a&amp;col;b".
        /// </summary>
        private string QuoteValue(string value)
        {
            value = value.Replace("&", "&amp;");
            value = value.Replace(":", "&col;");
            return value;
        }

        private string UnquoteValue(string value)
        {
            value = value.Replace("&col;", ":");
            value = value.Replace("&amp;", "&");
            return value;
        }

        /// <summary>
        /// A null string is treated as empty, fails every prefix test and throws. DefaultTest keeps
        /// its default except after the QBEL prefix, which makes each old-format field test a
        /// Contains test.
        /// </summary>
        public QBEString(Table table, string qbe_string)
        {
            DefaultPrefix = QBE_PREFIX;

            this.Table = table;
            Test = new TestClause();
            Suffix = "";

            if (qbe_string == null) qbe_string = "";

            if (qbe_string.StartsWith(QBEL_PREFIX))
            {
                DefaultPrefix = QBEL_PREFIX;
                DefaultTest = TestEnum.Contains;
                qbe_string = qbe_string.Substring(QBEL_PREFIX.Length);
            }
            else if (qbe_string.StartsWith(QBE_PREFIX))
            {
                qbe_string = qbe_string.Substring(QBE_PREFIX.Length);
            }
            else if (qbe_string.StartsWith(QBEX_PREFIX))
            {
                qbe_string = qbe_string.Substring(QBEX_PREFIX.Length);
                NewFormat = true;
            }
            else
            {
                throw new Exception("Invalid QBE string\r\n" + qbe_string);
            }

            // this is old format, prior to <test> block. Deprecate
            if (!NewFormat)
            {
                // Tokens alternate key and value. ToString writes each pair as key:value: and the
                // suffix after one more colon, so "Name:Bob::X" splits to Name, Bob, empty, X, and
                // the empty key stores X as the suffix. A key the table's field map does not
                // resolve is skipped.
                string[] tokens = qbe_string.Split(':');
                for (int i = 0, n = tokens.Length; i < n; i += 2)
                {
                    string key = tokens[i];
                    string value = "";

                    if ((i + 1) < n)
                        value = UnquoteValue(tokens[i + 1]);

                    // these are server props, not record fields
                    if (string.IsNullOrEmpty(key))
                    {
                        Suffix = value;
                    }
                    else
                    {
                        Field f = this.Table.Fields[key];
                        if (f != null)
                        {
                            TestField tf = new TestField(f, DefaultTest, value);
                            Test.Elements.Add(tf);
                        }
                    }
                }
            }
            else
            {
                XmlNode node = new XmlNode(qbe_string);
                Suffix = node["suffix"];
                // Replaces the empty clause built above with one read from the XML against this
                // table's fields.
                Test = new TestClause(node, table);
            }
        }

        public override string ToString()
        {
            StringBuilder qbe = new StringBuilder();

            // Old-format output keeps only top-level field tests that have a value; nested clauses
            // survive only in the QBEX format.
            if (NewFormat)
            {
                qbe.Append(QBEX_PREFIX);
                if (Test != null)
                {
                    XmlNode node = Test.Xml();
                    if (!string.IsNullOrEmpty(Suffix))
                    {
                        node.Set("suffix", Suffix);
                    }

                    qbe.Append(node.Xml());
                }
            }
            else
            {
                qbe.Append(DefaultPrefix);

                if (Test != null)
                {
                    foreach (TestElement te in Test)
                    {
                        if (te is TestField)
                        {
                            TestField tf = (TestField)te;
                            if (!string.IsNullOrEmpty(tf.TestValue))
                            {
                                qbe.Append(tf.Field.Name + ":" + QuoteValue(tf.TestValue) + ":");
                            }
                        }
                    }
                }

                // these are server props, not record fields
                if (!string.IsNullOrEmpty(Suffix))
                {
                    qbe.Append(":" + QuoteValue(Suffix));
                }
            }

            return qbe.ToString();
        }

        public void SetRecord(Record rec)
        {
            SetRecord(rec, Test);
        }

        /// <summary>
        /// Recurses into nested clauses, so a field test at any depth sets its value on the record.
        /// </summary>
        public void SetRecord(Record rec, TestClause test)
        {
            foreach (TestElement te in test)
            {
                if (te is TestField)
                {
                    TestField tf = (TestField)te;
                    rec.Set(tf.Field, tf.TestValue);
                }
                else if (te is TestClause)
                {
                    SetRecord(rec, (TestClause)te);
                }
            }
        }

        public void GetRecord(Record rec, FieldMap fieldmap = null)
        {
            if (NewFormat)
            {
                // Only fields the test already names are touched here. The list is narrowed to
                // those also in fieldmap and in the record, and a test naming no fields throws.
                FieldMap qbefields = Test.GetFieldMap();

                if (qbefields == null || qbefields.Count == 0)
                {
                    throw new Exception("No fields defined in QBE");
                }
                qbefields = qbefields.Intersection(fieldmap);

                qbefields = qbefields.Intersection(rec.Fields);

                StringMap map = new StringMap();
                foreach (Field field in qbefields)
                {
                    string key = field.Name;
                    string value = rec.Str(field, false);

                    // A field left out of the map because its value is empty is still cleared by
                    // the recursive pass, since it stays in qbefields.
                    if (!string.IsNullOrEmpty(value))
                    {
                        map[key] = value;
                    }
                }

                GetRecord(map, qbefields, Test);
            }
            else
            {
                // The old format can add tests for any table field. A non-empty record value
                // updates the matching test or adds one with DefaultTest, and an empty value
                // removes the test. The cast inside Find treats every element as a TestField, as
                // the old-format parser builds them.
                FieldMap maprecfields = Table.Fields.Intersection(fieldmap).Intersection(rec.Fields);

                foreach (Field f in maprecfields)
                {
                    string key = f.Name;
                    string value = rec.Str(f, false);
                    TestField tf = (TestField)Test.Elements.Find(te => ((TestField)te).Field.Name.Equals(key));

                    if (!string.IsNullOrEmpty(value))
                    {
                        Field qbef = this.Table.Fields[key];
                        if (qbef != null)
                        {
                            if (tf != null)
                            {
                                tf.TestValue = value;
                            }
                            else
                            {
                                tf = new TestField(qbef, DefaultTest, value);
                                Test.Elements.Add(tf);
                            }
                        }
                    }
                    else
                    {
                        if (tf != null)
                        {
                            Test.Elements.Remove(tf);
                        }
                    }
                }
            }
        }


        public void GetRecord(Common.StringMap map, FieldMap fieldmap, TestClause test)
        {
            foreach (TestElement te in test)
            {
                if (te is TestField)
                {
                    TestField tf = (TestField)te;

                    // A field found in the map takes its value; one missing from the map but
                    // listed in fieldmap is cleared; any other field keeps its current test value.
                    if (map.ContainsKey(tf.Field.Name))
                    {
                        tf.TestValue = map[tf.Field.Name];
                    }
                    else if (fieldmap[tf.Field.Name] != null)
                    {
                        tf.TestValue = "";
                    }
                }
                else if (te is TestClause)
                {
                    GetRecord(map, fieldmap, (TestClause)te);
                }
            }
        }


        public FieldMap GetFieldMap()
        {
            if (Test != null)
            {
                return Test.GetFieldMap();
            }
            else
            {
                return null;
            }
        }

        public string GetSQL()
        {
            string sql = Test.BuildServerQuery(Table);

            if (!string.IsNullOrEmpty(Suffix))
            {
                // An empty query becomes 1=1, so the suffix still follows a condition.
                if (sql.Length == 0)
                {
                    sql = "1=1";
                }

                // ServiceNow Suffix is complete in itself
                if (Table.Conn.ServerType != Conn.ServerEnum.ServiceNow)
                {
                    // Wrapping makes the suffix apply to the whole condition: "A=1 OR B=2" with
                    // suffix S becomes "(A=1 OR B=2)S".
                    sql = "(" + sql + ")" + Suffix;
                }
                else
                {
                    sql += Suffix;
                }
            }

            return sql;
        }
    }
}
