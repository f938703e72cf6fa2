/*
 * Tests script functions that act on a form's related lists, run searches, and change the queries
 * of the list view's recordsets. Tasks is a related list of cached Task records whose Work Order
 * matches the record, sorted by Title. Online reaches the same rows through a server option
 * string. Seal is a SEARCH block matching the task 'Fit the new seal'. List finds the form's only
 * related list, so tests can inspect its selection, base recordset and sorted recordsets on the UI
 * thread.
 */
using System.Linq;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions on related lists, searches and the list's recordsets.</summary>
    [Collection(InProcessApp.Name)]
    public class ListTests : IClassFixture<FunctionsApp>
    {
        private readonly FunctionsApp f;
        public ListTests(FunctionsApp fixture) { f = fixture; }

        // The work order's tasks from the cache, and the same read from the server.
        private const string Tasks = "<RELATEDLIST name='Tasks' form='Task' set='All tasks'><SEARCH><FIELD name='Work Order' data='{Request ID}'/></SEARCH>" +
            "<CELL initialsort='Title'><LINE format='{Title}'/></CELL></RELATEDLIST>";
        /// <summary>
        /// &amp;quot; and &amp;apos; are XML escapes, so the option reads "Work Order" = '{Request
        /// ID}' with the key filled in.
        /// </summary>
        private const string Online = "<RELATEDLIST name='Tasks' form='Task' option='&quot;Work Order&quot; = &apos;{Request ID}&apos;'>" +
            "<CELL sortfields='Title'><LINE format='{Title}'/></CELL></RELATEDLIST>";
        private const string Seal = "<SEARCH><FIELD name='Title' data='Fit the new seal'/></SEARCH>";

        /// <summary>
        /// Single throws unless the form has exactly one related list.
        /// </summary>
        private static Recview.RScript.RelatedList List(Recview.RScript form) => form.FindObjects<Recview.RScript.RelatedList>(false).Single();

        [Fact]
        public void SelectRelatedListSelectsTheMatch()
        {
            var form = f.Form(Tasks + FunctionsApp.Button("<ONCLICK activate='SelectRelatedList' related='Tasks'>" + Seal + "</ONCLICK>"));
            f.App.Do("tap Go");
            // T000002 is the task that Seal matches. It must be both the list's selected record
            // and flagged as selected.
            Cache.Record picked = f.App.Ui(() => List(form).SelectedRecord);
            Assert.Equal("T000002", picked.Key);
            Assert.True(picked.Selected);
        }

        [Fact]
        public void ModifySelectedItemsRelatedListChangesTheSelectedRows()
        {
            var form = f.Form(Tasks + FunctionsApp.Button("<ONCLICK activate='SelectRelatedList' related='Tasks'>" + Seal + "</ONCLICK>" +
                "<ONCLICK activate='ModifySelectedItems_RelatedList' related='Tasks'><FIELD name='Done' data='Yes'/><FIELD name='Hours' data='{Hours}'/></ONCLICK>"));
            f.App.Do("tap Go");
            var done = f.App.Ui(() => List(form).BaseRecordset.ToArray().ToDictionary(r => r.Key, r => r.Str(r.Table.Fields["Hours"])));
            // Only the selected row is changed. T000001 was not selected and keeps Hours 0.5.
            Assert.Equal("3.25", done["T000002"]);
            Assert.Equal("0.5", done["T000001"]);
        }

        [Fact]
        public void InsertRelatedListAddsARowFromTheForm()
        {
            // noshow='1' inserts without opening the task form. ONINSERT fills the new row, which
            // then shows in the list without any dialog.
            string screen = f.Go("<ONCLICK activate='InsertRelatedList' related='Tasks' noshow='1'><ONINSERT activate='ModifyFields'>" +
                "<FIELD name='Title' data='Check {Summary}'/><FIELD name='Work Order' data='{Request ID}'/></ONINSERT></ONCLICK>", Tasks);
            Assert.Contains("TextView \"Check Replace pump seal\"", screen);
            Assert.DoesNotContain("dialog", screen);
        }

        [Fact]
        public void RefreshRelatedListSortsTheRowsAgain()
        {
            var form = f.Form(Tasks + FunctionsApp.Button("<ONCLICK activate='RefreshRelatedList' related='Tasks'/>"));
            // Returns the order of the two known tasks in the first sorted recordset, ignoring any
            // other rows.
            string[] Order() => f.App.Ui(() => List(form).ActiveRecordsets[0].Keys.Where(k => k == "T000001" || k == "T000002").ToArray());
            // Retitling T000001 'A pump isolated' makes it sort first by Title. The sorted view
            // keeps the old order until the list is refreshed.
            f.App.Ui(() => { var rec = List(form).BaseRecordset.ToArray().Single(r => r.Key == "T000001"); rec.Set(rec.Table.Fields["Title"], "A pump isolated"); });
            Assert.Equal(new[] { "T000002", "T000001" }, Order());
            f.App.Do("tap Go");
            // After the tap the order follows the new title.
            Assert.Equal(new[] { "T000001", "T000002" }, Order());
        }

        [Fact]
        public void SearchRelatedListSearchesTheCacheAgain()
        {
            // AddRecord creates a Task for this work order in the cache. SearchRelatedList then
            // reruns the list's search, so the new row appears.
            string screen = f.Go("<ONCLICK activate='AddRecord' form='Task' set='All tasks'><ONINSERT activate='ModifyFields'><FIELD name='Title' data='Extra task'/>" +
                "<FIELD name='Work Order' data='{Request ID}'/></ONINSERT></ONCLICK><ONCLICK activate='SearchRelatedList' related='Tasks'>" +
                "<ONCOMPLETE activate='ModifyFields'><FIELD name='%searched' data='yes'/></ONCOMPLETE></ONCLICK>", Tasks);
            Assert.Contains("\"Extra task\"", screen);
            Assert.Equal("yes", f.Var("%searched"));
        }

        [Fact]
        public void UpdateRelatedListReadsTheServerAgain()
        {
            f.Form(Online + FunctionsApp.Button("<ONCLICK activate='UpdateRelatedList' related='Tasks'><ONCOMPLETE activate='ModifyFields'>" +
                "<FIELD name='%updated' data='yes'/></ONCOMPLETE></ONCLICK>"), "WO000002");
            // Changes T000003 only in the server's store, not in the cache. New text on screen can
            // then come only from UpdateRelatedList reading the server again.
            BackEnd.Form tasks = f.Server.Server.Store.GetForm("Task");
            lock (tasks) { tasks.Records["T000003"].Values[3] = "Flue gas read"; tasks.Records["T000003"].Modified = tasks.Touch(); }
            f.App.Do("tap Go");
            Assert.Contains("\"Flue gas read\"", f.App.Screen());
            Assert.Equal("yes", f.Var("%updated"));
        }

        [Fact]
        public void SearchListsTheMatchesAndOnSelectTakesThePick()
        {
            // $COUNT$ in the title becomes the number of matches, which is 2 for this record's
            // tasks.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='Search' form='Task' set='All tasks' title='$COUNT$ tasks'><SEARCH><FIELD name='Work Order' data='{Request ID}'/></SEARCH>" +
                "<CELL><LINE format='{Title}'/></CELL><ONSELECT activate='ModifyFields'><FIELD name='Assigned To' data='{Title}'/></ONSELECT></ONCLICK>"));
            f.App.Do("tap Go");
            Assert.Contains("dialog SearchWindow \"2 tasks\"", f.App.Screen());
            // Tapping a result runs ONSELECT with braces taken from the picked task, so its Title
            // lands in the form's Assigned To.
            f.App.Do("tap Fit the new seal");
            Assert.Equal("Fit the new seal", f.App.Ui(() => form.Rec.Str(form.Table.Fields["Assigned To"])));
        }

        [Fact]
        public void SearchLeavesTheRelatedListItsOwnRows()
        {
            // The search matches a single task, yet T000001 is still in the related list
            // afterwards, so the search left the list's recordset alone.
            var form = f.Form(Tasks + FunctionsApp.Button("<ONCLICK activate='Search' form='Task' set='All tasks' auto='1'>" + Seal + "<CELL><LINE format='{Title}'/></CELL></ONCLICK>"));
            f.App.Do("tap Go");
            Assert.Contains("T000001", f.App.Ui(() => List(form).BaseRecordset.Keys));
        }

        [Fact]
        public void ChangeQueryGivesARecordsetANewQuery()
        {
            // ChangeQuery sets the Closed recordset's query to Status = 'New', and
            // UpdateRecordsets reloads it. Only WO000002 matches.
            f.List("<ONCLICK activate='ChangeQuery' form='WorkOrder' name='Closed' option='&quot;Status&quot; = &apos;New&apos;'/>" +
                "<ONCLICK activate='UpdateRecordsets'><RECORDSET form='WorkOrder' name='Closed'/></ONCLICK>", "Closed");
            Assert.Equal(new[] { "WO000002" }, f.App.Ui(() => Forms.Tab(f.App, "Closed").TabDef.Recordset.Keys));
        }

        [Fact]
        public void EditQBEOpensTheQueryFormAndAppliesItsChanges()
        {
            // The query starts as a QBE string selecting Status Closed. EditQBE then tries to open
            // the query form, and the licence message appears.
            var button = f.List("<ONCLICK activate='ChangeQuery' form='WorkOrder' name='Closed' option=':QBE:Status:Closed:'/><ONCLICK activate='EditQBE'/>", "Closed");
            Assert.Contains("Your licence has expired.", f.App.Screen());
            // The second action is the EditQBE function itself, which serves as the query form's
            // parent.
            var qbe = (Recview.IRecviewParent)button.Actions[1];
            f.App.Ui(() =>
            {
                // The query record is built from the QBE string, so Status reads Closed.
                Cache.Record query = qbe.GetRecord();
                Assert.Equal("Closed", query.Str(query.Table.Fields["Status"]));
                query.Set(query.Table.Fields["Status"], "New");
                qbe.RecordChanged(query);       // as the query form's Save tells its parent
            });
            // Reporting the changed record rewrites the tab's query string and reloads its
            // recordset.
            Assert.Equal(":QBE:Status:New:", button.Tab.Sql);
            Assert.Equal(new[] { "WO000002" }, f.App.Ui(() => button.Tab.Recordset.Keys));
        }
    }
}
