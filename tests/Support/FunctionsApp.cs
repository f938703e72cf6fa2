using System;
using System.Linq;
using Android.App;
using Android.Widget;

namespace Tests.Support
{
    /// <summary>
    /// The sample app in this process (RecordsApp), opened once for a class of script-function
    /// tests on a server of its own. Each test starts from the list; a form is a RECVIEW of the test's
    /// controls opened behind the licence check as the list opens it, and its "Go" button is tapped.
    /// </summary>
    public sealed class FunctionsApp : IDisposable
    {
        public SampleServer Server { get; } = new SampleServer();
        public RecordsApp App { get; private set; }

        /// <summary>The list in front again: dialogs and forms closed, the app reopened after a licence page.</summary>
        public RecordsApp Ready()
        {
            for (int i = 0; App != null && i < 3; i++)
            {
                bool list = App.Ui(() =>
                {
                    Dialog.Open.Clear();
                    PopupWindow.Open.Clear();
                    Toast.Shown.Clear();
                    ActivityThread.OutsideIntents.Clear();
                    if (UI.DrabelioFragment.CurrentFragment is Recview.Window form)
                        form.Close(true);
                    else if (UI.DrabelioFragment.CurrentFragment is Controls.FileEditor editor)
                        editor.OnBackPressed();
                    else
                        return ActivityThread.Top is Listview.Activity && UI.DrabelioFragment.CurrentFragment is Listview.Window;
                    return false;
                });
                if (list)
                    return App;
            }
            App = RecordsApp.Open(Server);
            App.Ui(() => ActivityThread.OutsideIntents.Clear());   // other classes' apps may have left some
            return App;
        }

        /// <summary>
        /// Opens a record of the Open tab in a form of these controls, on a page Details ("&lt;/PAGE&gt;&lt;PAGE ...&gt;"
        /// starts another), with the RECVIEW's attributes and events.
        /// </summary>
        public Recview.RScript Form(string controls, string key = "WO000001", string attributes = "", string events = "") =>
            Forms.Open(Ready(), "Open", key, new XmlLib.XmlNode(("<RECVIEW " + attributes + ">" + events + "<PAGE name='Details'>" + controls + "</PAGE></RECVIEW>").Replace('\'', '"'), null, false));

        /// <summary>Opens a form with a "Go" button running these ONCLICK functions, taps it and returns the screen.</summary>
        public string Go(string onclick, string controls = "", string key = "WO000001")
        {
            Form(Button(onclick) + controls, key);
            App.Do("tap Go");
            return App.Screen();
        }

        public static string Button(string onclick) => "<BUTTON label='Go'>" + onclick + "</BUTTON>";

        /// <summary>Runs a BUTTON of a list tab with these ONCLICK functions, as the list's button bar runs it (in a background task).</summary>
        public Listview.LScript.Button List(string onclick, string tab = "Open")
        {
            var app = Ready();
            return app.Ui(() =>
            {
                Listview.Tab page = Forms.Tab(app, tab);
                var button = new Listview.LScript.Button(new XmlLib.XmlNode(Button(onclick).Replace('\'', '"'), null, false), app.List.Script, page.TabDef.Table);
                new Listview.Button(ActivityThread.Top, page, button, page.TabDef, false).Execute();
                return button;
            });
        }

        /// <summary>A DB variable (%name) of the app's connection.</summary>
        public string Var(string name) => App.Ui(() => App.List.Script.Conn.GetVariable(name));

        /// <summary>A field of a record of the Open tab, as text.</summary>
        public string Field(string field, string key = "WO000001") =>
            App.Ui(() => { Cache.Record rec = Forms.Record(App, "Open", key); return rec.Str(rec.Table.Fields[field]); });

        public string Home => Global.Constants.HomePath;

        public void Dispose() => Server.Dispose();
    }
}
