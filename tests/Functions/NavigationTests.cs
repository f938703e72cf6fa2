/*
 * Tests script functions that move between records of the current tab, switch pages, close or
 * refresh the form, and open other scripts, records or list rows. Forms are built through the
 * fixture, often with a Summary textbox so the record now showing can be read from the screen.
 * Several of these functions end at the licence message, so those tests check for that message and
 * for any record the function added.
 */
using System.Linq;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions that move between records, pages, forms and apps.</summary>
    [Collection(InProcessApp.Name)]
    public class NavigationTests : IClassFixture<FunctionsApp>
    {
        private readonly FunctionsApp f;
        public NavigationTests(FunctionsApp fixture) { f = fixture; }

        private const string Summary = "<TEXTBOX name='Summary'/>";
        private const string Licence = "Your licence has expired.";

        [Fact]
        public void MoveToNextRecordShowsTheNextKeyOfTheTab()
        {
            // Starting on WO000002, the next record is WO000001 with Summary 'Replace pump seal'.
            // On WO000001 there is no next record.
            Assert.Contains("EditText \"Replace pump seal\"", f.Go("<ONCLICK activate='MoveToNextRecord'/>", Summary, "WO000002"));
            Assert.Contains("This is the last record.", f.Go("<ONCLICK activate='MoveToNextRecord'/>", Summary));
        }

        [Fact]
        public void MoveToPreviousRecordAsksToSaveChangesFirst()
        {
            // ModifyFields changes Hours first, so the move asks whether to save and lists the
            // changed field in parentheses.
            string asked = f.Go("<ONCLICK activate='ModifyFields'><FIELD name='Hours' data='4'/></ONCLICK><ONCLICK activate='MoveToPreviousRecord'/>", Summary);
            Assert.Contains("(Hours)", asked);
            // Save keeps the change and moves on, leaving WO000001 in the Open tab marked
            // MODIFIED.
            Assert.Contains("EditText \"Annual boiler check\"", f.App.Do("tap Save") + f.App.Screen());
            Assert.Equal(Cache.Record.StatusEnum.MODIFIED, f.App.Ui(() => Forms.Record(f.App, "Open", "WO000001").Status));
        }

        [Fact]
        public void MovingLeavesTheRecordMovedToAsItWas()
        {
            f.Form(FunctionsApp.Button("<ONCLICK activate='MoveToPreviousRecord'/>") + Summary);
            f.App.Do("type Summary Edited");
            f.App.Do("tap Go");
            // "Don't Save" drops the typed Summary before the move.
            Assert.Contains("EditText \"Annual boiler check\"", f.App.Do("tap \"Don't Save\"") + f.App.Screen());
            Assert.Equal("Annual boiler check", f.Field("Summary", "WO000002"));
            Assert.Equal("Replace pump seal", f.Field("Summary"));
            // The record moved to must have no changes of its own.
            Assert.False(f.App.Ui(() => Forms.Record(f.App, "Open", "WO000002").HasChanged));
        }

        [Fact]
        public void JumpToFieldShowsTheFieldAndMakesItTheScanTarget()
        {
            // The markup closes the default page and opens a second page, More, that holds Cost,
            // so the jump has to switch pages.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='JumpToField' field='Cost'/>") + "</PAGE><PAGE name='More'><FLOAT name='Cost' acceptscan='1'/>");
            f.App.Do("tap Go");
            Assert.Contains("tabs: Details [More]", f.App.Screen());
            // The field jumped to becomes the target of later scans.
            Assert.Equal("Cost", f.App.Ui(() => form.ScanTarget.Field.Name));
        }

        [Fact]
        public void JumpToTabSelectsThePage()
        {
            Assert.Contains("tabs: Details [More]", f.Go("<ONCLICK activate='JumpToTab' name='More'/>", "</PAGE><PAGE name='More'>" + Summary));
        }

        [Fact]
        public void CloseLeavesTheFormDroppingChangesWithNoCloseMsg()
        {
            string before = f.Field("Summary");
            // noclosemsg='1' closes without asking, so the change just made is dropped and the
            // list window shows.
            f.Go("<ONCLICK activate='ModifyFields'><FIELD name='Summary' data='Dropped'/></ONCLICK><ONCLICK activate='Close' noclosemsg='1'/>", Summary);
            Assert.True(f.App.Ui(() => UI.DrabelioFragment.CurrentFragment is Listview.Window));
            Assert.Equal(before, f.Field("Summary"));
        }

        [Fact]
        public void RefreshRedrawsTheFormTitle()
        {
            // The form label is {Summary}. The title sits on the first screen line and is redrawn
            // only when Refresh runs.
            f.Form(FunctionsApp.Button("<ONCLICK activate='ModifyFields'><FIELD name='Summary' data='Retitled'/></ONCLICK><ONCLICK activate='Refresh'/>"), attributes: "label='{Summary}'");
            Assert.DoesNotContain("Retitled", f.App.Screen().Split('\n')[0]);
            f.App.Do("tap Go");
            Assert.Contains("\"Retitled\"", f.App.Screen().Split('\n')[0]);
        }

        [Fact]
        public void RunScriptGoesToTheRecordBehindTheLicenceCheck()
        {
            // Starting from WO000002, RunScript targets the Work Orders script at WO000001.
            string screen = f.Go("<ONCLICK activate='RunScript' script='Work Orders' record='WO000001'/>", "", "WO000002");
            Assert.Contains(Licence, screen);
        }

        [Fact]
        public void InsertRecordAddsARecordToTheListTab()
        {
            f.List("<ONCLICK activate='InsertRecord'/>");
            Assert.Contains(Licence, f.App.Screen());
            // Exactly one new record is in the tab's recordset after InsertRecord.
            Assert.Single(f.App.Ui(() => f.App.List.Current.TabDef.Recordset.ToArray().Where(r => r.IsNew)));
        }

        [Fact]
        public void ShowSelectionOpensTheRecordPickedInTheRelatedList()
        {
            // ONSELECT on the related list runs ShowSelection when a row is tapped.
            f.Form("<RELATEDLIST name='Tasks' form='Task' set='All tasks'><SEARCH><FIELD name='Work Order' data='{Request ID}'/></SEARCH>" +
                "<CELL><LINE format='{Title}'/></CELL><ONSELECT activate='ShowSelection'/></RELATEDLIST>");
            f.App.Do("tap Fit the new seal");
            Assert.Contains(Licence, f.App.Screen());
        }
    }
}
