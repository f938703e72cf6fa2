/*
 * Checks the record rules the jobs depend on, against the WorkOrder table of one app opened per
 * class. RulesApp is the class fixture: it creates a SampleServer, opens the app and looks up
 * records of the Open tab on the UI thread. TestClause objects are built from FIELD/AND/OR XML.
 * Each clause is evaluated against records, turned into a cache where clause with bound arguments,
 * and into server query text for several dispatch modules. The tests also cover QBE strings,
 * datatype conversion, macro expansion and the change and save states of a record.
 */
using System;
using System.Collections.Generic;
using Cache;
using Tests.Support;
using Xunit;
using Record = Cache.Record;

namespace Tests.Records
{
    /// <summary>The sample app opened once, for the rules that the record jobs rest on.</summary>
    public sealed class RulesApp : IDisposable
    {
        /// <summary>
        /// Created along with the fixture and disposed in Dispose, so the whole class uses one
        /// server.
        /// </summary>
        public SampleServer Server { get; } = new SampleServer();
        public RecordsApp App { get; }
        public Table Orders { get; }

        public RulesApp()
        {
            App = RecordsApp.Open(Server);
            // Read on the UI thread like every other access to the app's script objects.
            Orders = App.Ui(() => App.List.Script.Conn.GetTable("WorkOrder"));
        }

        /// <summary>
        /// A record of the Open tab by key, looked up on the UI thread.
        /// </summary>
        public Record Order(string key) => App.Ui(() => Forms.Record(App, "Open", key));

        public void Dispose() => Server.Dispose();
    }

    [Collection(InProcessApp.Name)]
    public class RulesTests : IClassFixture<RulesApp>
    {
        private readonly RulesApp rules;
        private Table Orders => rules.Orders;

        public RulesTests(RulesApp rules) { this.rules = rules; }

        /// <summary>
        /// Single quotes are turned into double quotes so the XML can be written inline; the clause
        /// is parsed against the WorkOrder table.
        /// </summary>
        private TestClause Clause(string xml) =>
            new TestClause(new XmlLib.XmlNode(xml.Replace('\'', '"'), null, false), Orders);

        /// <summary>
        /// Status is Assigned, and either Priority is at least 2 or Summary contains "boiler".
        /// </summary>
        private const string AssignedUrgentOrBoiler =
            "<AND><FIELD name='Status' data='Assigned'/><OR><FIELD name='Priority' test='ge' data='2'/>" +
            "<FIELD name='Summary' test='contains' data='boiler'/></OR></AND>";

        [Fact]
        public void RecordTestsAndCacheQueries()
        {
            TestClause test = Clause(AssignedUrgentOrBoiler);
            // The null second argument to Test is passed in every check here.
            Assert.True(rules.Order("WO000001").Test(test, null));
            Assert.False(rules.Order("WO000002").Test(test, null));        // New, medium, a boiler
            // "one of" takes a comma-separated list; "null" matches a field with no value.
            Assert.True(rules.Order("WO000002").Test(Clause("<AND><FIELD name='Status' test='one of' data='New,Closed'/><FIELD name='Ticket' test='null'/></AND>"), null));

            var args = new List<object>();
            // Fields become cache columns (Status F3, Priority F4, Summary F2) with ?
            // placeholders; "contains" becomes like with % on both sides.
            Assert.Equal("F3 = ? and (F4 >= ? or F2 like ?)", test.BuildWhereClause(null, ref args));
            // Arguments are bound in the order the placeholders appear, and Priority's value stays
            // the string "2".
            Assert.Equal(new object[] { "Assigned", "2", "%boiler%" }, args);
            // {field} takes the value of the record the clause is built for.
            args.Clear();
            // {Request ID} is replaced by the record's value, and "starts" appends a single
            // trailing %.
            Clause("<AND><FIELD name='Request ID' test='starts' data='{Request ID}'/></AND>").BuildWhereClause(rules.Order("WO000001"), ref args);
            Assert.Equal(new object[] { "WO000001%" }, args);
            // A one-of list on a number field binds each number.
            args.Clear();
            Assert.Equal("F4 in (?,?)", Clause("<AND><FIELD name='Priority' test='one of' data='1,2'/></AND>").BuildWhereClause(null, ref args));
            Assert.Equal(new object[] { "1", "2" }, args);
        }

        [Fact]
        public void ServerQueriesInEachDialect()
        {
            TestClause test = Clause(AssignedUrgentOrBoiler);
            // In the default dialect, names are double-quoted and values single-quoted; the OR
            // group keeps its parentheses.
            Assert.Equal("\"Status\" = 'Assigned' and (\"Priority\" >= '2' or \"Summary\" like '%boiler%')", test.BuildServerQuery(Orders));
            // "one of" expands to equalities joined by or; the &apos; entity yields a quote, which
            // is doubled inside the literal.
            Assert.Equal("(\"Status\"='New' or \"Status\"='O''Neil')",
                Clause("<AND><FIELD name='Status' test='one of' data='New,O&apos;Neil'/></AND>").BuildServerQuery(Orders));
            string remedy = Dialect("DispatchRemedy.dll", () => test.BuildServerQuery(Orders) + " | " +
                Clause("<AND><FIELD name='Summary' test='not contains' data='x'/><FIELD name='Photo' test='null'/></AND>").BuildServerQuery(Orders));
            // In the Remedy dialect, "not contains" becomes a prefixed not with like, and "null"
            // becomes ="null" with no space.
            Assert.Equal("\"Status\" = 'Assigned' and (\"Priority\" >= '2' or \"Summary\" like '%boiler%') |  not \"Summary\" like '%x%' and \"Photo\"=null", remedy);
            string servicenow = Dialect("DispatchServiceNow.dll", () => test.BuildServerQuery(Orders));
            // In the ServiceNow dialect, conditions are joined with ^ (^OR for or), values are
            // unquoted and contains becomes CONTAINS.
            Assert.Equal("Status=Assigned^Priority>=2^ORSummaryCONTAINSboiler", servicenow);
        }

        /// <summary>
        /// Swaps the connection's dispatch module on the UI thread only for the query; the finally
        /// block restores the network's own module even if the query throws.
        /// </summary>
        private string Dialect(string dispatch, Func<string> query) => rules.App.Ui(() =>
        {
            Conn conn = Orders.Conn;
            var options = Common.Preferences.Instance.GetConnOptions(rules.App.List.Script.Base.Network);
            try
            {
                conn.SetConnection(dispatch, options);
                return query();
            }
            finally
            {
                conn.SetConnection(rules.App.List.Script.Base.Network.DispatchModule, options);
            }
        });

        [Fact]
        public void QbeStringsRoundTripAndBecomeServerQueries()
        {
            // After :QBE:, the text holds field:value pairs, with &col; standing for a colon
            // inside a value; after "::" comes a tail.
            var qbe = new QBEString(Orders, ":QBE:Status:Assigned:Summary:a&col;b::order by 1");
            Assert.Equal(":QBE:Status:Assigned:Summary:a&col;b::order by 1", qbe.ToString());
            // GetSQL ands the unescaped equalities in parentheses and appends the tail with no
            // space.
            Assert.Equal("(\"Status\" = 'Assigned' and \"Summary\" = 'a:b')order by 1", qbe.GetSQL());
            // :QBEL: makes a like match with % on both sides; :QBEX: below carries a clause as
            // XML.
            Assert.Equal("\"Summary\" like '%pump%'", new QBEString(Orders, ":QBEL:Summary:pump").GetSQL());
            Assert.Equal("\"Priority\" > '0'", new QBEString(Orders,
                ":QBEX:<QBE><FIELD name=\"Priority\" test=\"gt\" data=\"0\"/></QBE>").GetSQL());

            Record rec = rules.App.Ui(() => Orders.GetRecordset("QBE").NewRecord("QBE"));
            // SetRecord writes the string's values into the record; GetRecord reads the edited
            // record back into the string.
            qbe.SetRecord(rec);
            Assert.Equal("a:b", rec.Str(Orders.Fields["Summary"]));
            rec.Set(Orders.Fields["Status"], "New");
            qbe.GetRecord(rec);
            Assert.StartsWith(":QBE:Status:New:Summary:a&col;b", qbe.ToString());
        }

        [Fact]
        public void ValuesConvertByDatatype()
        {
            Record rec = rules.App.Ui(() => Orders.GetRecordset("Scratch", null, false).NewRecord("Scratch"));
            var f = Orders.Fields;
            // Text with a leading number converts to that number for a number field.
            rec.Set(f["Quantity"], "12 boxes");
            rec.Set(f["Cost"], "3.5");
            rec.Set(f["Priority"], 2);
            rec.Set(f["Due Date"], 1737392400);
            rec.Set(f["Visit Date"], 45672);
            Assert.Equal(12, rec.Get(f["Quantity"]));
            Assert.Equal(3.5, rec.Get(f["Cost"]));
            Assert.Equal("2", rec.Str(f["Priority"]));
            // Str returns the stored value, while StrFormatted shows the option label for Priority
            // and a formatted date for the date fields.
            Assert.Equal("High", rec.StrFormatted(f["Priority"]));
            Assert.Equal("1737392400", rec.Str(f["Due Date"]));
            Assert.Equal("01/20/2025 17:00", rec.StrFormatted(f["Due Date"]));
            Assert.Equal("01/15/2025", rec.StrFormatted(f["Visit Date"]));
            // "True" converts to 1 for int; for empty text, the third argument chooses between 0
            // and null.
            Assert.Equal(1, Field.Convert("True", typeof(int)));
            Assert.Equal(0, Field.Convert("", typeof(int), true));
            Assert.Null(Field.Convert("", typeof(int), false));
        }

        [Fact]
        public void MacrosExpand()
        {
            Record rec = rules.Order("WO000001");
            Conn conn = Orders.Conn;
            // Macros take formatted values unless false is passed, as on the next line.
            Assert.Equal("WO000001 - Replace pump seal, High, 01/20/2025 17:00", rec.InsertValues("{Request ID} - {Summary}, {Priority}, {Due Date}"));
            Assert.Equal("2 1737392400", rec.InsertValues("{Priority} {Due Date}", false));
            // A brace after a backslash is plain text.
            var escaped = System.Threading.Tasks.Task.Run(() => rec.InsertValues("\\{Priority} {Priority}"));
            Assert.True(escaped.Wait(10000));
            Assert.Equal("{Priority} High", escaped.Result);
            // $USER$ is the user name, $UPPER:…$ upper-cases, and $ADD:…$ adds its arguments.
            Assert.Equal("demo DEMO 3", rules.App.Ui(() => conn.ConvertSpecial(null, "$USER$ $UPPER:demo$ $ADD:1,2$")));
            // With true, special tokens are left as written.
            Assert.Equal("$USER$", conn.ConvertSpecial(null, "$USER$", true));
            // The network username preference expands, while the password preference is left
            // unexpanded.
            Assert.Equal("demo $PREF:Network,password$", conn.ConvertSpecial(null, "$PREF:Network,username$ $PREF:Network,password$"));
            // From Wednesday 2025-01-15 (45672) to Monday: back with "t", else forward.
            Assert.Equal("45670 45677", conn.ConvertSpecial(null, "$WEEKDAY:45672,1,t$ $WEEKDAY:45672,1$"));
            // A %-prefixed DB variable set on the connection is inserted by {%name}.
            conn.SetVariable("%site", "North");
            Assert.Equal("North", conn.InsertValues("{%site}"));
        }

        [Fact]
        public void StatusFollowsSavesAndResets()
        {
            Record rec = rules.Order("WO000002");
            Field summary = Orders.Fields["Summary"];
            rules.App.Ui(() =>
            {
                rec.Set(summary, "Boiler and flue check");
                // Set only marks the record changed; UndoChanges restores the loaded value.
                Assert.True(rec.HasChanged);
                rec.UndoChanges();
                Assert.Equal("Annual boiler check", rec.Str(summary));
                rec.Set(summary, "Boiler and flue check");
                // After Save the status is MODIFIED, and Str with true still returns the server's
                // value; UndoSave returns to SUCCESS with that value.
                rec.Save(true, false);
                Assert.Equal(Record.StatusEnum.MODIFIED, rec.Status);
                Assert.Equal("Annual boiler check", rec.Str(summary, true));       // the server's value is kept
                rec.UndoSave();
                Assert.Equal(Record.StatusEnum.SUCCESS, rec.Status);
                Assert.Equal("Annual boiler check", rec.Str(summary));
            });
        }
    }
}
