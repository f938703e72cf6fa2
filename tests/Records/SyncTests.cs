/*
 * Checks the app's sync with the sample server. Edits go up and server changes come down on
 * Update, and a new record takes the server's key. The tests also cover attachments going both
 * ways, refusals and a truncation warning marking a record, login over each encryption setting,
 * and the launcher's Update All and the auto-update timer. ServerSets changes a WorkOrder field
 * directly in the server's store and restamps it. ServerValue reads a field back by index.
 * Together they let a test act for the office on one side and check the result on the other. Field
 * 2 is the Summary in every check here.
 */
using System.IO;
using System.Linq;
using Tests.Support;
using Xunit;
using Record = Cache.Record;

namespace Tests.Records
{
    /// <summary>Sync with the server replacement: the list's Update All, the launcher's and the timer's; over an encrypted link.</summary>
    [Collection(InProcessApp.Name)]
    public class SyncTests
    {
        /// <summary>
        /// Setting Modified from form.Touch() gives the change a new stamp. The client fetches a
        /// record again only when the server's stamp differs from its own.
        /// </summary>
        private static void ServerSets(SampleServer server, string key, int field, string value)
        {
            BackEnd.Form form = server.Server.Store.GetForm("WorkOrder");
            form.Records[key].Values[field] = value;
            form.Records[key].Modified = form.Touch();
        }

        /// <summary>
        /// Reads straight from the server's store, not through the app.
        /// </summary>
        private static string ServerValue(SampleServer server, string key, int field) =>
            server.Server.Store.GetForm("WorkOrder").Records[key].Get(field);

        [Fact]
        public void ChangesGoUpAndServerChangesComeDown()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            // Forms.Edit leaves WO000001 with a new Summary in the cache; nothing is sent until
            // the Update below.
            Forms.Edit(app, "WO000001", "Replace both seals");
            ServerSets(server, "WO000002", 2, "Boiler check and flue test");
            app.Do("tap Update");
            Assert.Equal("Replace both seals", ServerValue(server, "WO000001", 2));
            // A record the server accepted goes back to SUCCESS.
            Assert.Equal(Record.StatusEnum.SUCCESS, app.Ui(() => Forms.Record(app, "Open", "WO000001")).Status);
            // The list line joins key and Summary, so the server's new Summary for WO000002 shows
            // in it.
            Assert.Contains("\"WO000002 - Boiler check and flue test\"", app.Screen());
        }

        [Fact]
        public void NewRecordGoesUpAndTakesTheServerKey()
        {
            // The client fetches a sent record again only when the server's stamp differs from its
            // own, which a server answering in the same second may not give: its stamps run ahead.
            using var server = new SampleServer(store =>
            {
                string path = Path.Combine(store, "records", "WorkOrder.xml");
                // The store's WorkOrder.xml has its lastmodified attribute rewritten to a larger
                // value before the app opens, as the comment above explains.
                File.WriteAllText(path, File.ReadAllText(path).Replace("lastmodified=\"1736499603\"", "lastmodified=\"4000000000\""));
            });
            var app = RecordsApp.Open(server);
            var form = Forms.Insert(app, "Open");
            app.Do("type Summary Leaking tap");
            app.Do("tap Save");
            app.Do("tap Update");
            Record rec = form.Rec;
            // The same Rec object now carries the key the server gave it in place of its local
            // one.
            Assert.Equal("WO000004", rec.Key);
            Assert.Equal(Record.StatusEnum.SUCCESS, rec.Status);
            Assert.Equal("Leaking tap", ServerValue(server, "WO000004", 2));
            Assert.Equal("1", ServerValue(server, "WO000004", 15));     // AUTOFIELD
            Assert.Contains("\"WO000004 - Leaking tap\"", app.Screen());
        }

        [Fact]
        public void AttachmentsGoUpAndComeBack()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var photo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            var form = Forms.Open(app, "Open", "WO000002");
            // SetFile attaches the bytes directly, as a pick from the gallery would, without
            // opening a picker.
            app.Ui(() => form.FindObjects<Recview.RScript.File>(false).Single().SetFile(photo, "meter.png", Recview.RScript.File.AttachSource.Gallery));
            app.Do("tap Save");
            app.Do("tap Update");
            // Field 9 holds the attachment's file name. The bytes are stored under
            // files/WorkOrder, named by the record's key and the field index.
            Assert.Equal("meter.png", ServerValue(server, "WO000002", 9));
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(server.Store, "files", "WorkOrder", "WO000002.9")));

            form = Forms.Open(app, "Open", "WO000001");
            app.Do("tap Photo");
            // ServerLoad on the visible FileField fetches WO000001's existing photo from the
            // server into the record.
            app.Ui(() => Host.Screen.Visible().OfType<Controls.FileField>().Single().ServerLoad());
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Store, "files", "WorkOrder", "WO000001.9")),
                app.Ui(() => form.Rec.Attachment(form.Table.Fields["Photo"])));
        }

        [Fact]
        public void RefusalsMarkTheRecordWithTheirMessage()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            ServerSets(server, "WO000001", 2, "Changed in the office");
            Forms.Edit(app, "WO000001", "Changed on site");
            Record nosummary = app.Ui(() =>
            {
                var tab = Forms.Tab(app, "Open");
                // A blank record is inserted straight into the tab's recordset and saved, so it
                // goes up with no Summary.
                Record rec = app.List.Script.Insert(tab.TabDef.Table, tab.TabDef.Recordset);
                rec.Save(true, false);
                return rec;
            });
            app.Do("tap Update");

            Record conflict = app.Ui(() => Forms.Record(app, "Open", "WO000001"));
            // The server refuses the edit because its copy was changed by ServerSets after the
            // client's download. The record keeps the server's reason in ErrorMsg.
            Assert.Equal(Record.StatusEnum.MODIFIED_ERROR, conflict.Status);
            Assert.Contains("was changed on the server", conflict.ErrorMsg);
            Assert.Equal(Record.StatusEnum.NEW_ERROR, nosummary.Status);
            Assert.Contains("Required field 'Summary' has no value", nosummary.ErrorMsg);
            // Neither refusal touched the server's copy.
            Assert.Equal("Changed in the office", ServerValue(server, "WO000001", 2));

            // Tapping the row's flag shows the ErrorMsg stored on the record.
            Rows.TapFlag(app, "WO000001 - Changed on site");
            Assert.Contains("was changed on the server", app.Screen());

            // The download keeps the refused change; a reset drops it and the server's comes down.
            app.Do("tap OK");
            // After the refused Update, the local edit is still in the cache.
            Assert.Equal("Changed on site", conflict.Str(conflict.Table.Fields["Summary"]));
            app.Do("longtap WO000001 - Changed on site");
            app.Do("tap Yes");
            app.Do("tap Update");
            Assert.Contains("\"WO000001 - Changed in the office\"", app.Screen());
        }

        [Fact]
        public void ATextCutToItsSizeMarksTheRecordWithTheWarning()
        {
            // An open form's text box keeps to the field's size; a value set on the record with no form open need not.
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            string summary = string.Concat(Enumerable.Repeat("0123456789", 12));     // Summary's size is 100
            Record rec = app.Ui(() =>
            {
                Record r = Forms.Record(app, "Open", "WO000001");
                // Set on the record with no form open, so nothing cuts the 120 characters to the
                // field's size before they are sent.
                r.Set("Summary", summary);
                r.Save(true, false);
                return r;
            });
            app.Do("tap Update");

            // The server keeps the first 100 characters and answers with a warning rather than a
            // refusal, so the record ends as WARNING, not an error status.
            Assert.Equal(summary.Substring(0, 100), ServerValue(server, "WO000001", 2));
            Assert.Equal(Record.StatusEnum.WARNING, rec.Status);
            // A yellow flag in the list marks the WARNING record.
            Assert.Contains("image=status_yellow_flag", app.Screen());
            Rows.TapFlag(app, "WO000001 - " + summary.Substring(0, 100));
            Assert.Contains("'Summary' was cut to 100 characters", app.Screen());
        }

        [Theory]
        [InlineData("aes256")]
        [InlineData("high")]
        [InlineData("low")]
        public void LogsInAndDownloadsOverAnEncryptedLink(string cipher)
        {
            using var server = new SampleServer(encryption: cipher);
            // The communication log is turned on through the shared RecordsApp.Instance before the
            // app logs in, so that the login's exchange is recorded.
            RecordsApp.Instance.Ui(() => Common.Preferences.Set("General", "CommLog", true));
            var app = RecordsApp.Open(server);
            Assert.Contains("\"WO000001 - Replace pump seal\"", app.Screen());
            string log = app.Ui(() =>
            {
                // Logging goes off again before the log is read and cleared, so the shared app
                // carries neither the setting nor the text into later tests.
                Common.Preferences.Set("General", "CommLog", false);
                using var comm = new XmlLib.XmlComm(true);
                string text = System.Text.Encoding.UTF8.GetString(comm.GetLog());
                comm.ClearLog();
                return text;
            });
            // The logged exchange must carry an ENCRYPT element naming the cipher the server was
            // started with.
            Assert.Contains("<ENCRYPT encryption=\"" + cipher + "\"", log);
        }

        [Fact]
        public void LauncherUpdateAllAndTheTimerRunTheSameSync()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Forms.Edit(app, "WO000001", "Replace both seals");
            app.Do("back");
            app.Do("tap button_update");                     // the launcher's Update All
            Assert.Equal("Replace both seals", ServerValue(server, "WO000001", 2));

            // Back on the Work Orders list, a second record is edited for the timer to send.
            app.Do("tap Work Orders");
            Forms.Edit(app, "WO000002", "Boiler and flue");
            app.Do("back");
            app.Ui(() =>
            {
                // The timer is switched on with an interval of 1 and SetupAutoUpdate rereads the
                // preferences. The alarm step below then fires it.
                Common.Preferences.Set("AutoUpdate", "AutoTimer", true);
                Common.Preferences.Set("AutoUpdate", "AutoTimerInterval", 1);
                UI.DrabelioApplication.Instance.SetupAutoUpdate();
            });
            app.Do("alarm");
            Assert.Equal("Boiler and flue", ServerValue(server, "WO000002", 2));
        }
    }
}
