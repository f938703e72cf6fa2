/*
 * Drives the sample app in this process through RecordsApp. Each test opens it on a SampleServer
 * of its own and acts through runner lines (Do, Lines, Screen). Ui lambdas run on the app's UI
 * thread to read or change internal state that the screen text does not show. Row order is checked
 * by comparing IndexOf positions in the screen dump. The licence page that follows a record
 * opening marks that a record was opened. The collection attribute keeps these tests from running
 * alongside others that share the in-process app.
 */
using System.Linq;
using Android.Widget;
using Tests.Support;
using Xunit;

namespace Tests.Records
{
    /// <summary>The list of an app: sorting, grouping and the searches.</summary>
    [Collection(InProcessApp.Name)]
    public class ListTests
    {
        /// <summary>
        /// The current tab's selected key, read on the UI thread; the null-conditional gives null
        /// when nothing is selected.
        /// </summary>
        private static string Selected(RecordsApp app) => app.Ui(() => app.List.Current.GetSelection()?.Key);

        [Fact]
        public void SortAndGroupByTheFieldSelector()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            string screen = app.Screen();                       // initialsort="-Due Date"
            Assert.True(screen.IndexOf("WO000002 -") < screen.IndexOf("WO000001 -"));
            // Choosing a field in the Sort selector re-sorts ascending by it, so WO000001 now
            // comes first.
            app.Do("tap Sort");
            app.Do("tap Request ID");
            screen = app.Screen();
            Assert.True(screen.IndexOf("WO000001 -") < screen.IndexOf("WO000002 -"));
            app.Do("tap Group");
            // Alphabetically "Assigned" would come before "New"; the assertion below checks that
            // group headers follow the field's option order instead.
            app.Do("tap Status");                               // in the order of the options
            screen = app.Screen();
            Assert.True(screen.IndexOf("HeaderView \"New\"") < screen.IndexOf("HeaderView \"Assigned\""));
            // A parent that allows a row at most 10 pixels gets a row of that height.
            Assert.Equal(10, app.Ui(() =>
            {
                // Takes the first record cell on screen and measures it on the UI thread with an
                // AtMost height spec.
                var cell = Host.Screen.Visible().OfType<Controls.RecordTable.RecordCell>().First();
                cell.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(720, Android.Views.MeasureSpecMode.AtMost),
                             Android.Views.View.MeasureSpec.MakeMeasureSpec(10, Android.Views.MeasureSpecMode.AtMost));
                return cell.MeasuredHeight;
            }));
        }

        [Fact]
        public void LocalSearchOpensASingleHitAndOffersTheServerForNone()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            app.Do("type \"Scan work order\" WO000003");     // closed: not in this tab
            // A local search runs only against the current tab's cached records.
            app.Do("tap ic_menu_search");
            Assert.Contains("No Records Found", app.Screen());
            // Cancel dismisses the "No Records Found" offer, so the next search starts from the
            // list.
            app.Do("tap Cancel");
            app.Do("type \"Scan work order\" WO000001");
            app.Do("tap ic_menu_search");
            // A single hit is selected and opened at once, with no result list shown in between.
            Assert.Equal("WO000001", Selected(app));              // opened, up to the licence check
            Assert.Contains("Your licence has expired.", app.Screen());
        }

        [Fact]
        public void ScanWhileTheListIsInFront()
        {
            using var server = new SampleServer();
            // Set before Open so the list is built with EMDK scanning on; it is reset at the end
            // for the tests that share the process.
            RecordsApp.Instance.Ui(() => Common.Preferences.Set("EMDK", "Enable", true));
            var app = RecordsApp.Open(server);
            // The runner answers "ok" once the scan is delivered; the scanned key then becomes the
            // selection as a single search hit.
            Assert.Equal("ok", app.Do("scan emdk WO000002"));
            Assert.Equal("WO000002", Selected(app));
            RecordsApp.Instance.Ui(() => Common.Preferences.Set("EMDK", "Enable", false));
        }

        [Fact]
        public void BackAndATapOutsideCloseTheSidebarAndTheCameraPopup()
        {
            using var server = new SampleServer();
            // Set before Open so the list offers the camera "target" tapped below.
            RecordsApp.Instance.Ui(() => Common.Preferences.Set("Camera", "Mode", "Always Available"));
            var app = RecordsApp.Open(server);
            app.Lines("swipe right", "back");
            string screen = app.Screen();
            // Back closes only the sidebar; the list activity stays in front.
            Assert.Contains("activity Listview.Activity", screen);
            Assert.DoesNotContain("popup", screen);
            // A tap outside the sidebar, here on the search box, closes it too.
            app.Lines("swipe right", "tap \"Scan work order\"");
            Assert.DoesNotContain("popup", app.Screen());

            app.Lines("tap target", "back");
            // Checks the popup registry directly, since the screen text alone might not show a
            // popup left open.
            Assert.Empty(app.Ui(() => PopupWindow.Open.ToArray()));
            Assert.Contains("activity Listview.Activity", app.Screen());
            app.Do("tap target");                                                       // ScannerClosed was reported: a new one opens, and the camera was freed
            Assert.True(app.Ui(() => PopupWindow.Open.OfType<UI.ScannerPopup>().Single().HasCamera));
            // A tap on Sync, outside the scanner popup, closes the popup.
            app.Do("tap Sync");
            Assert.Empty(app.Ui(() => PopupWindow.Open.ToArray()));
            RecordsApp.Instance.Ui(() => Common.Preferences.Set("Camera", "Mode", "App Controlled"));
        }

        [Fact]
        public void OnlineSearchFetchesWhatTheCacheLacks()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            // The record is added only to the server's store, so the app's cache lacks it; Touch
            // supplies its modification stamp.
            var form = server.Server.Store.GetForm("WorkOrder");
            var rec = new BackEnd.Record { Key = "WO000010", Modified = form.Touch() };
            rec.Values[1] = "WO000010";
            rec.Values[2] = "Gate sticks";
            rec.Values[3] = "New";
            form.Records[rec.Key] = rec;

            app.Do("type \"Scan work order\" WO000010");
            app.Do("tap ic_menu_search");
            Assert.Contains("No Records Found", app.Screen());
            // Online Search asks the server for what the cache did not find.
            app.Do("tap Online Search");
            Assert.Contains("Your licence has expired.", app.Screen());    // the record found opens
            // The fetched record was stored in the Open tab's recordset, not just displayed.
            Assert.True(app.Ui(() => Forms.Tab(app, "Open").TabDef.Recordset.ToArray().Any(r => r.Key == "WO000010")));
        }

        [Fact]
        public void SearchFunctionGoesToTheServerWithItsServerButton()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            // A task that only the server holds, linked to WO000001 through the field at index 2.
            var tasks = server.Server.Store.GetForm("Task");
            var rec = new BackEnd.Record { Key = "T000009", Modified = tasks.Touch() };
            rec.Values[2] = "WO000001";
            rec.Values[3] = "Check the pressure";
            tasks.Records[rec.Key] = rec;
            // The Find button runs a Search on Task's "All tasks" set for the current record's
            // Request ID; single quotes become double quotes before the XML is parsed.
            Forms.Open(app, "Open", "WO000001", new XmlLib.XmlNode((@"<RECVIEW><PAGE name='Details'><BUTTON label='Find'>
  <ONCLICK activate='Search' form='Task' set='All tasks'><SEARCH><FIELD name='Work Order' data='{Request ID}'/></SEARCH>
  <CELL><LINE format='{Title}'/></CELL></ONCLICK></BUTTON></PAGE></RECVIEW>").Replace('\'', '"'), null, false));
            app.Do("tap Find");
            string cached = app.Screen();
            // The first results come from the cache, which does not have T000009.
            Assert.Contains("\"Fit the new seal\"", cached);
            Assert.DoesNotContain("Check the pressure", cached);
            app.Do("tap Server");
            // Settle waits for the server search to finish before the screen is read.
            app.Settle();
            Assert.Contains("\"Check the pressure\"", app.Screen());
            // The server's hit is shown but is not added to the cached "All tasks" recordset.
            Assert.False(app.Ui(() => app.List.Script.Conn.GetTable("Task").GetRecordset("All tasks").ToArray().Any(r => r.Key == "T000009")));
        }

        [Fact]
        public void QbeEditChangesTheTabsQuery()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var qbe = app.Ui(() =>
            {
                Listview.Tab page = Forms.Tab(app, "Mine");
                page.TabDef.Recordset.ChangeQuery(":QBE:Assigned To:demo");     // a QBE query, as a script gives one
                // Builds a list button whose ONCLICK is EditQBE, executes it against the tab
                // definition and returns its action object.
                var button = new Listview.LScript.Button(new XmlLib.XmlNode("<BUTTON label=\"Filter\"><ONCLICK activate=\"EditQBE\"/></BUTTON>", null, false),
                    app.List.Script, page.TabDef.Table);
                button.Execute(page.TabDef);
                return (Functions.EditQBE)button.Actions[0];
            });
            Assert.Contains("Your licence has expired.", app.Screen());           // the QBE form is behind the check
            app.Ui(() =>
            {
                var table = app.List.Script.Tables.Find("WorkOrder", null);
                // Shows the QBE form directly on the QBE recordset, using the table's Qbeview when
                // it has one and its Recview otherwise.
                Forms.Show(app, qbe, table.Qbeview ?? table.Recview, table.Table.GetRecordset("QBE"), qbe.GetRecord(), false, false);
            });
            // The form is prefilled from the tab's QBE query.
            Assert.Contains("EditText \"demo\"", app.Screen());
            app.Do("type \"Assigned To\" alex");
            app.Do("tap Save");
            var mine = app.Ui(() => app.List.Script.Tabs.Single(t => t.Name == "Mine").Recordset);
            // StartsWith, because the saved query may carry text after the field pairs.
            Assert.StartsWith(":QBE:Assigned To:alex", mine.Query);
            // Only WO000002 is assigned to alex among the tab's records.
            Assert.Equal(new[] { "WO000002" }, app.Ui(() => mine.ToArray().Select(r => r.Key).ToArray()));
        }
    }
}
