/*
 * Drives the Tasks related list on a work order's form. The tests cover sorting, grouping and
 * refreshing the list, inserting, editing, deleting and resetting task rows, deleting a sent task
 * on the server, and the Details button stopping at the licence check. Tasks opens the form and
 * its Tasks page and hands back the list control. The tests query that control's BaseRecordset and
 * OfflineRecordset on the UI thread. EditTask opens one of the list's records in the Task form,
 * applies one screen step and saves.
 */
using System.Linq;
using Tests.Support;
using Xunit;
using Record = Cache.Record;

namespace Tests.Records
{
    /// <summary>The tasks of a work order, a related list on its form.</summary>
    [Collection(InProcessApp.Name)]
    public class RelatedListTests
    {
        /// <summary>
        /// Returns the one RelatedList on the form, and Single throws if the page holds none or
        /// several. The form comes back through out for tests that need it.
        /// </summary>
        private static Recview.RScript.RelatedList Tasks(RecordsApp app, string key, out Recview.RScript form)
        {
            form = Forms.Open(app, "Open", key);
            app.Do("tap Tasks");
            return form.FindObjects<Recview.RScript.RelatedList>(false).Single();
        }

        /// <summary>Opens a task in its own form (as Details does past the licence check) and edits it.</summary>
        private static void EditTask(RecordsApp app, Recview.RScript.RelatedList list, Record task, bool inserted, string line)
        {
            // The Task table's Recview comes from the list's script, and the list's offline
            // recordset is passed with the record. The inserted flag tells Show whether the task
            // is new.
            Forms.Show(app, list, app.List.Script.Tables.Find("Task", null).Recview, list.OfflineRecordset, task, inserted);
            app.Do(line);
            // After this Save the tests find the edited title on the list's screen again.
            app.Do("tap Save");
        }

        [Fact]
        public void SortGroupUpdateAndSearch()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Tasks(app, "WO000001", out _);
            string screen = app.Screen();
            // Before any sorting, Isolate comes before Fit, and only WO000001's tasks are listed.
            Assert.True(screen.IndexOf("Isolate the pump") < screen.IndexOf("Fit the new seal"));
            Assert.DoesNotContain("Read the flue gas values", screen);   // another work order's
            app.Do("tap Sort");
            app.Do("tap Title");
            screen = app.Screen();
            // Sorting by Title puts Fit before Isolate alphabetically, the reverse of the list's
            // own order.
            Assert.True(screen.IndexOf("Fit the new seal") < screen.IndexOf("Isolate the pump"));
            app.Do("tap Group");
            app.Do("tap Done");
            // A HeaderView in the dump shows that the rows are now grouped.
            Assert.Contains("HeaderView \"No\"", app.Screen());

            var store = server.Server.Store.GetForm("Task");
            // The task is added straight into the server's store and stamped with store.Touch(),
            // the way ServerSets in SyncTests restamps a change. Values[2] links it to WO000001
            // and Values[3] is the title the list shows.
            var added = new BackEnd.Record { Key = "T000009", Modified = store.Touch() };
            added.Values[2] = "WO000001";
            added.Values[3] = "Check the pressure";
            store.Records[added.Key] = added;
            app.Do("tap Update");                     // from the server
            Assert.Contains("\"Check the pressure\"", app.Screen());
            app.Do("tap Search");                     // in the cache
            // The fresh task is on screen after Update but gone after a cache search, which tells
            // the two paths apart.
            Assert.DoesNotContain("Check the pressure", app.Screen());
        }

        [Fact]
        public void InsertDeleteAndReset()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var list = Tasks(app, "WO000001", out var form);
            // Insert(true) adds a new record to the list, and the test picks it out as the single
            // row with IsNew set.
            Record task = app.Ui(() => { list.Insert(true); return list.BaseRecordset.ToArray().Single(r => r.IsNew); });
            EditTask(app, list, task, true, "type Title Drain the pump");
            Assert.Contains("\"Drain the pump\"", app.Screen());
            Assert.Equal(Record.StatusEnum.NEW, task.Status);
            Assert.Equal("WO000001", task.Str(task.Table.Fields["Work Order"]));    // ONINSERT

            app.Ui(() => list.SelectRecord(task));
            app.Do("tap Delete");
            app.Do("tap Yes");
            Assert.DoesNotContain("Drain the pump", app.Screen());
            // Deleting the unsent NEW task removes it from the list's offline recordset as well as
            // from the screen.
            Assert.False(app.Ui(() => list.OfflineRecordset.HasRecord(task)));

            // Both rows are taken from BaseRecordset by key, so the status checks below look at
            // the same objects the list holds.
            Record fit = app.Ui(() => list.BaseRecordset.ToArray().Single(r => r.Key == "T000002"));
            Record isolate = app.Ui(() => list.BaseRecordset.ToArray().Single(r => r.Key == "T000001"));
            EditTask(app, list, fit, false, "type Title Fit two seals");
            EditTask(app, list, isolate, false, "type Title Isolate both pumps");
            app.Do("longtap Isolate both pumps");     // resets that row only
            // The long tap reset only Isolate; Fit keeps its unsent edit until ResetAll.
            Assert.Equal(Record.StatusEnum.SUCCESS, isolate.Status);
            Assert.Equal(Record.StatusEnum.MODIFIED, fit.Status);
            // ResetAll, once confirmed, undoes the edit that remains, so both original titles come
            // back and Fit returns to SUCCESS.
            app.Do("tap ResetAll");
            app.Do("tap Yes");
            string screen = app.Screen();
            Assert.Contains("\"Fit the new seal\"", screen);
            Assert.Contains("\"Isolate the pump\"", screen);
            Assert.Equal(Record.StatusEnum.SUCCESS, fit.Status);
        }

        [Fact]
        public void DeleteOfASentRecordDeletesItOnTheServer()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var list = Tasks(app, "WO000001", out _);
            // T000002 is a task already on the server, unlike the insert in InsertDeleteAndReset,
            // so this delete has to reach the server's store.
            app.Ui(() => list.SelectRecord(list.BaseRecordset.ToArray().Single(r => r.Key == "T000002")));
            app.Do("tap Delete");
            Assert.Contains("Delete the selected record?", app.Screen());
            app.Do("tap Yes");
            Assert.False(server.Server.Store.GetForm("Task").Records.ContainsKey("T000002"));
            Assert.DoesNotContain("Fit the new seal", app.Screen());
        }

        [Fact]
        public void DetailsStopAtTheLicenceCheck()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var list = Tasks(app, "WO000001", out _);
            Rows.TapIcon(app, "Details");                 // the toolbar's, not the Details page
            // With no row selected, Details first asks for one; the licence message comes only
            // once a record is selected.
            Assert.Contains("Select a Record", app.Screen());
            app.Do("tap OK");
            app.Ui(() => list.SelectRecord(list.BaseRecordset.ToArray().First()));
            Rows.TapIcon(app, "Details");
            Assert.Contains("Your licence has expired.", app.Screen());
        }
    }
}
