/*
 * Opens a work order's form in the in-process app and checks two things: what the form shows, and
 * what Save leaves in the cache. The tests cover every control kind rendering from a given
 * definition, edits surviving a tab switch, pickers setting dates and the slider, a required field
 * left empty, and an insert taking its defaults. Each test starts its own SampleServer and opens
 * the app against it with RecordsApp.Open. It then drives the screen through app.Do and reads it
 * back through app.Screen. Anything that touches a record or a view runs on the UI thread through
 * app.Ui.
 */
using System.Linq;
using Record = Cache.Record;
using Tests.Support;
using Xunit;

namespace Tests.Records
{
    /// <summary>A record's form, opened behind the licence check as the list opens it.</summary>
    [Collection(InProcessApp.Name)]
    public class FormTests
    {
        // One control of each kind the form model builds, on fields of the sample's work order.
        private const string EveryKind = @"<RECVIEW label='{Request ID}'><PAGE name='All'>
  <TEXTBOX name='Summary' lines='3'/><TEXTBOX name='Request ID' password='true' label='Secret'/>
  <TEXTBOX name='Assigned To' phone='true' label='Phone'/><COMBOBOX name='Status'/>
  <MULTISELECT name='Signed Off' label='Multi'/><INTEGER name='Quantity'/><FLOAT name='Hours' decimal='1'/>
  <DATE name='Due Date'/><DATE name='Due Date' showdate='false' label='Time'/>
  <DATE name='Quantity' showduration='true' label='Duration'/><DATE name='Visit Date' showtime='false'/>
  <CHECKBOX name='Signed Off' checked='Yes' unchecked='No'/><LABEL label='Static' data='Cost {Cost}'/>
  <IMAGE filename='workorders.png'/><GROUPBOX label='Box'><BUTTON label='Press'/></GROUPBOX>
  <HTML data='&lt;b&gt;{Summary}&lt;/b&gt;'/><SIGNATURE name='Signature'/><FILE name='Photo'/>
  <MAP latlongformat='52.3702,4.8952' title='{Request ID}'/>
  <RELATEDLIST form='Task' set='All tasks'><SEARCH><FIELD name='Work Order' data='{Request ID}'/></SEARCH>
    <CELL><LINE format='{Title}'/></CELL></RELATEDLIST>
</PAGE></RECVIEW>";

        [Fact]
        public void EveryKindOfFieldShowsTheRecord()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            // The fourth argument replaces the form's definition with EveryKind, so the controls
            // come from it while the record and its values come from the sample's WO000001.
            // EveryKind is written with single quotes, and the Replace turns them into double
            // quotes before parsing, so no value in it may hold an apostrophe.
            Forms.Open(app, "Open", "WO000001", new XmlLib.XmlNode(EveryKind.Replace('\'', '"'), null, false));
            app.Layout();
            string screen = app.Screen();
            // Each string is a fragment of the screen dump: a view type with its text or state.
            // The checks therefore hold whatever order the controls lay out in. The same Quantity
            // of 2 shows twice: as the slider's value=2 and as the duration 00:00:02. The LABEL's
            // {Cost} comes out as 149.5.
            foreach (string shown in new[] { "\"WO000001\"", "EditText \"Replace pump seal\"", "EditText \"demo\"",
                "DropdownCtrl \"Assigned\"", "TextView \"No\"", "SeekBar value=2", "EditText \"3.3\"",
                "\"Monday, 20 January 2025 17:00\"", "DateTimeControl \"17:00\"", "DurationControl \"00:00:02\"",
                "\"Wednesday, 15 January 2025\"", "Switch [ ]", "\"Cost 149.5\"", "GroupboxLabel \"Box\"", "\"Press\"",
                "ImageCtrl", "Button \"WO000001\" desc=\"52.3702,4.8952\"", "\"Isolate the pump\"", "\"Fit the new seal\"" })
                Assert.Contains(shown, screen);
            // The screen dump marks an open dialog with the word dialog, as
            // AnEmptyRequiredFieldIsRefused shows, so this checks that building the form opened
            // none.
            Assert.DoesNotContain("dialog", screen);
            // The screen dump doesn't carry the HTML control's content, so it is read from the
            // single visible WebView. The escaped markup in data arrives unescaped, with {Summary}
            // filled in.
            Assert.Equal("<b>Replace pump seal</b>", app.Ui(() => Host.Screen.Visible().OfType<Android.Webkit.WebView>().Single().Data));
        }

        [Fact]
        public void SaveKeepsTheEditsInTheCacheAsModified()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Forms.Open(app, "Open", "WO000001");
            app.Do("type Summary Replace both seals");
            app.Do("tap Signed off");
            app.Do("type Quantity 5");
            // Cost is typed as 250.75 and must come back from the record unchanged as a double.
            app.Do("type Cost 250.75");             // over 100: the form's range holds it
            app.Do("tap Photo");                    // another tab, and back: the edits stay
            app.Do("tap Details");
            Assert.Contains("\"Replace both seals\"", app.Screen());
            app.Do("tap Save");
            // The record is looked up again from the Open tab by key, so the asserts check what
            // Save left in the cache rather than what the form shows.
            Record rec = app.Ui(() => Forms.Record(app, "Open", "WO000001"));
            Assert.Equal(Record.StatusEnum.MODIFIED, rec.Status);
            Assert.Equal("Replace both seals", rec.Str(rec.Table.Fields["Summary"]));
            // The tapped checkbox stores its checked text, Yes, not a boolean.
            Assert.Equal("Yes", rec.Str(rec.Table.Fields["Signed Off"]));
            Assert.Equal(5, rec.Get(rec.Table.Fields["Quantity"], false, false));
            Assert.Equal(250.75, rec.Get(rec.Table.Fields["Cost"], false, false));
        }

        /// <summary>Dates, a time and a slider set in their pickers, as the user sets them; the page's own Save (not the menu's) saves and sends.</summary>
        [Fact]
        public void PickersSetTheDatesTimeAndSlider()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Forms.Open(app, "Open", "WO000001");
            app.Do("tap CustomDateTimeControl");                        // Due Date: its date and time dialog
            app.Do("type \"Set Date and Time\" 2025-03-01 14:30");
            app.Do("tap Set");
            app.Do("tap DateTimeControl");                              // Visit Date: the date picker dialog
            app.Do("type DatePicker 2025-02-03");
            app.Do("tap OK");
            app.Do("type SeekBar 7");                                   // Quantity's slider
            // The #2 suffix picks the second control labelled Save.
            app.Do("tap Save #2");
            Record rec = app.Ui(() => Forms.Record(app, "Open", "WO000001"));
            // StrFormatted gives each date in display form, month first, while Quantity comes as
            // plain text. The tuple compares all three in one assert, so a failure shows them
            // together.
            Assert.Equal(("03/01/2025 14:30", "02/03/2025", "7"),
                (rec.StrFormatted(rec.Table.Fields["Due Date"]), rec.StrFormatted(rec.Table.Fields["Visit Date"]), rec.Str(rec.Table.Fields["Quantity"])));
            // Field index 5 of the server's WorkOrder record holds the 7 set on the slider, which
            // shows that this Save also sent the record.
            Assert.Equal("7", server.Server.Store.GetForm("WorkOrder").Records["WO000001"].Get(5));
        }

        [Fact]
        public void AnEmptyRequiredFieldIsRefused()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Forms.Open(app, "Open", "WO000001");
            // Typing the empty quoted string clears Summary, which the default form treats as
            // required.
            app.Do("type Summary \"\"");
            app.Do("tap Save");
            string screen = app.Screen();
            Assert.Contains("dialog AlertDialog \"Missing Required Values\"", screen);
            Assert.Contains("#message \"Summary\"", screen);
            // The refused save leaves the cached record as it was downloaded: SUCCESS, not
            // MODIFIED.
            Assert.Equal(Record.StatusEnum.SUCCESS, app.Ui(() => Forms.Record(app, "Open", "WO000001")).Status);
        }

        [Fact]
        public void InsertedRecordGetsItsDefaultsAndIsNew()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            // Forms.Insert hands back the form it opened, and its Rec is the new record, which has
            // no key to look it up by yet.
            var form = Forms.Insert(app, "Open");
            Assert.Contains("\"New\"", app.Screen());          // ONINSERT
            app.Do("type Summary Leaking tap");
            app.Do("tap Save");
            Record rec = form.Rec;
            Assert.Equal(Record.StatusEnum.NEW, rec.Status);
            // Assigned To was never typed, so its value comes from the insert defaults. It is the
            // same demo that the phone text box shows in EveryKindOfFieldShowsTheRecord.
            Assert.Equal("demo", rec.Str(rec.Table.Fields["Assigned To"]));
            // The saved insert is also in the Open tab's recordset. ToArray copies that recordset
            // on the UI thread so Contains can check it.
            Assert.Contains(rec, app.Ui(() => Forms.Tab(app, "Open").TabDef.Recordset.ToArray()));
        }
    }
}
