/*
 * Runs script functions that change a record or its form, each from a button, through the
 * `FunctionsApp` fixture shared by every test in the class. Each test builds ONCLICK markup,
 * sometimes with extra form fields, and runs it with `f.Go`, or builds a form with `f.Form` and
 * taps Go. It then reads back the screen text, field values, `%` variables or cache records.
 * Several tests chain ONCLICK elements, which run in the order written, so a later step sees what
 * an earlier step did.
 */
using System.Linq;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions that change the record or its form, run from a form's button.</summary>
    [Collection(InProcessApp.Name)]
    public class RecordEditTests : IClassFixture<FunctionsApp>
    {
        /// <summary>
        /// xUnit creates the fixture once for the class and passes the same instance to every test,
        /// so all tests here share one running app.
        /// </summary>
        private readonly FunctionsApp f;
        public RecordEditTests(FunctionsApp fixture) { f = fixture; }

        /// <summary>
        /// Summary is listed first and Assigned To second, and the tests that index
        /// `FindAllFields()` rely on this order.
        /// </summary>
        private const string Fields = "<TEXTBOX name='Summary'/><TEXTBOX name='Assigned To'/>";

        [Fact]
        public void ModifyFieldsSetsFieldsAndVariables()
        {
            // `{Request ID}` expands to the current record's key, WO000001, as the first assertion
            // shows.
            string screen = f.Go("<ONCLICK activate='ModifyFields'><FIELD name='Summary' data='Seal {Request ID}\\n'/>" +
                "<FIELD name='Priority' data='High'/><VARIABLE name='count' data='7'/></ONCLICK>", Fields);
            Assert.Contains("EditText \"Seal WO000001\\n\"", screen);
            // The field was given the text 'High' but holds "2", so the value stored for Priority
            // differs from the text written in the script.
            Assert.Equal("2", f.Field("Priority"));
            // A VARIABLE declared without a `%` is read back under the `%` name.
            Assert.Equal("7", f.Var("%count"));
        }

        [Fact]
        public void ModifySelectedItemsChangesTheSelectedRecordsOfTheSet()
        {
            // The form holds only the button, so the function acts on the records selected in the
            // set rather than on one open record.
            f.Form(FunctionsApp.Button("<ONCLICK activate='ModifySelectedItems'><FIELD name='Hours' data='9'/></ONCLICK>"));
            // The selection is set on the UI thread before the tap.
            f.App.Ui(() => Forms.Record(f.App, "Open", "WO000002").Selected = true);
            f.App.Do("tap Go");
            // Only the selected record takes the new Hours value.
            Assert.Equal("9", f.Field("Hours", "WO000002"));
            // The record read by default keeps its old Hours, so records that are not selected are
            // left alone.
            Assert.Equal("3.25", f.Field("Hours"));
        }

        [Fact]
        public void AddRecordMakesARecordAndRunsOnInsert()
        {
            // Inside ONINSERT, `{Request ID}` still expands to the calling work order WO000001,
            // which links the new task to it.
            f.Go("<ONCLICK activate='AddRecord' form='Task' set='All tasks'><ONINSERT activate='ModifyFields'>" +
                "<FIELD name='Title' data='Call about {Request ID}'/><FIELD name='Work Order' data='{Request ID}'/></ONINSERT></ONCLICK>");
            // `Single` fails the test if the Tasks recordset holds no new record or more than one.
            Cache.Record task = f.App.Ui(() => Forms.Tab(f.App, "Tasks").TabDef.Recordset.ToArray().Single(r => r.IsNew));
            Assert.Equal("Call about WO000001", task.Str(task.Table.Fields["Title"]));
        }

        [Fact]
        public void FindRecordRunsFoundWithTheMatchOrNotFound()
        {
            // The two FindRecord steps run in order: WO000002 has a task, so FOUND copies its
            // Title, while WO000009 matches nothing, so only NOTFOUND runs.
            f.Go("<ONCLICK activate='FindRecord' form='Task' set='All tasks'><SEARCH><FIELD name='Work Order' data='WO000002'/></SEARCH>" +
                "<FOUND activate='ModifyFields'><FIELD name='%found' data='{Title}'/></FOUND></ONCLICK>" +
                "<ONCLICK activate='FindRecord' form='Task' set='All tasks'><SEARCH><FIELD name='Work Order' data='WO000009'/></SEARCH>" +
                "<NOTFOUND activate='ModifyFields'><FIELD name='%missing' data='none'/></NOTFOUND></ONCLICK>");
            Assert.Equal("Read the flue gas values", f.Var("%found"));
            Assert.Equal("none", f.Var("%missing"));
        }

        [Fact]
        public void SaveWritesTheRecordAndRunsOnComplete()
        {
            // The first step edits Summary so that Save has a change to write. `noclose='1'` keeps
            // the form open, and ONCOMPLETE runs after the save.
            f.Go("<ONCLICK activate='ModifyFields'><FIELD name='Summary' data='Saved seal'/></ONCLICK>" +
                "<ONCLICK activate='Save' noclose='1'><ONCOMPLETE activate='ModifyFields'><FIELD name='%saved' data='yes'/></ONCOMPLETE></ONCLICK>", Fields);
            Cache.Record rec = f.App.Ui(() => Forms.Record(f.App, "Open", "WO000001"));
            // After the save the record's Status is MODIFIED while `HasChanged` is false.
            Assert.Equal(Cache.Record.StatusEnum.MODIFIED, rec.Status);
            Assert.False(rec.HasChanged);
            Assert.Equal("yes", f.Var("%saved"));
        }

        [Fact]
        public void SetFieldReadOnlyFollowsItsTest()
        {
            // Summary's test matches WO000001's summary 'Replace pump seal', so that field becomes
            // read-only. Assigned To, with `default='1'`, stays editable, giving [true, false] in
            // field order.
            var form = f.Form(Fields + FunctionsApp.Button("<ONCLICK activate='SetFieldReadOnly'>" +
                "<READONLY name='Summary'><FIELD name='Summary' data='Replace pump seal'/></READONLY>" +
                "<READONLY name='Assigned To' default='1'><FIELD name='Assigned To' data='demo'/></READONLY></ONCLICK>"));
            f.App.Do("tap Go");
            Assert.Equal(new[] { true, false }, f.App.Ui(() => form.FindAllFields().Select(n => n.IsReadonly()).ToArray()));
        }

        [Fact]
        public void SetRequiredMarksTheListedFields()
        {
            var form = f.Form(Fields + FunctionsApp.Button("<ONCLICK activate='SetRequired' required='1' fieldlist='Assigned To'/>"));
            f.App.Do("tap Go");
            // Index 1 is Assigned To, following the order in `Fields`.
            Assert.True(f.App.Ui(() => form.FindAllFields()[1].IsRequired()));
        }

        [Fact]
        public void SetStatusHidesTheListedFields()
        {
            string screen = f.Go("<ONCLICK activate='SetStatus' status='hidden' fieldlist='Summary'/>", Fields);
            // A hidden field's name leaves the screen entirely, while the field not listed stays
            // shown.
            Assert.DoesNotContain("Summary", screen);
            Assert.Contains("Assigned To", screen);
        }

        [Fact]
        public void CheckDisabledRetestsTheDisabledConditions()
        {
            // One tap first sets Status to Closed and then runs CheckDisabled, which re-tests
            // Notes' DISABLED condition against the new value. Notes is the only field, so it is
            // at index 0.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='ModifyFields'><FIELD name='Status' data='Closed'/></ONCLICK><ONCLICK activate='CheckDisabled'/>") +
                "<TEXTBOX name='Notes'><DISABLED><FIELD name='Status' data='Closed'/></DISABLED></TEXTBOX>");
            f.App.Do("tap Go");
            Assert.Equal(Common.DisableEnum.Disabled, f.App.Ui(() => form.FindAllFields()[0].DisableState()));
        }

        [Fact]
        public void CheckRequiredStopsAtAnEmptyRequiredField()
        {
            // Summary is emptied before CheckRequired runs. The third ONCLICK only records whether
            // the chain went on past the check.
            var form = f.Form(Fields + FunctionsApp.Button("<ONCLICK activate='ModifyFields'><FIELD name='Summary' data=''/></ONCLICK>" +
                "<ONCLICK activate='CheckRequired'/><ONCLICK activate='ModifyFields'><FIELD name='%after' data='ran'/></ONCLICK>"));
            f.App.Do("tap Go");
            Assert.Contains("Missing required values", f.App.Screen());
            // The failed check moves the form's scan target to the empty field.
            Assert.Equal("Summary", f.App.Ui(() => form.ScanTarget.Field.Name));
            // `%after` was never set, so CheckRequired halted the remaining steps.
            Assert.NotEqual("ran", f.Var("%after"));
        }

        [Fact]
        public void ValidateRecordFailsOnABrokenRuleAndPassesOtherwise()
        {
            // Rule 'price' needs Cost > 500 and rule 'sane' needs Cost ≥ 0. ValidateRecord checks
            // only the rule named in its call.
            const string cost = "<FLOAT name='Cost'><VALIDATE name='price' message='Too cheap'><FIELD name='Cost' test='gt' data='500'/></VALIDATE>" +
                "<VALIDATE name='sane' message='Negative'><FIELD name='Cost' test='ge' data='0'/></VALIDATE></FLOAT>";
            // 'price' fails on the record's Cost, so its message is shown.
            Assert.Contains("\"Too cheap\"", f.Go("<ONCLICK activate='ValidateRecord' name='price'/>", cost));
            // 'sane' passes, and the `successmsg` text is shown instead.
            Assert.Contains("\"Looks right\"", f.Go("<ONCLICK activate='ValidateRecord' name='sane' successmsg='Looks right'/>", cost));
        }

        [Fact]
        public void ForeachRunsOnValueForEachItem()
        {
            // The list expands to "a;WO000001" and is split on ';'. ONSTART sets `%all` to
            // "start", then each ONVALUE appends `%value`: start → start+a → start+a+WO000001.
            f.Go("<ONCLICK activate='Foreach' list='a;{Request ID}' separator=';'><ONSTART activate='ModifyFields'><FIELD name='%all' data='start'/></ONSTART>" +
                "<ONVALUE activate='ModifyFields'><FIELD name='%all' data='{%all}+{%value}'/></ONVALUE></ONCLICK>");
            Assert.Equal("start+a+WO000001", f.Var("%all"));
        }
    }
}
