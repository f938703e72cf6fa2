using System.Linq;

namespace Tests.Support
{
    /// <summary>Forms opened as the list opens them once the licence check has passed.</summary>
    public static class Forms
    {
        /// <summary>Selects a tab of the list, as tapping it does.</summary>
        public static Listview.Tab Tab(RecordsApp app, string tab)
        {
            app.List.SelectTab(tab);
            return app.List.Current;
        }

        public static Cache.Record Record(RecordsApp app, string tab, string key) =>
            Tab(app, tab).TabDef.Recordset.ToArray().First(r => r.Key == key);

        /// <summary>
        /// Opens a record of a list tab in its form: the form model is built as Tab.ShowRecord builds
        /// it, and the window started as ShowRecview starts it when the licence is good.
        /// </summary>
        public static Recview.RScript Open(RecordsApp app, string tab, string key, XmlLib.XmlNode recview = null) =>
            app.Ui(() => Show(app, Tab(app, tab), Record(app, tab, key), false, recview));

        /// <summary>Opens a record of the Open tab, types a new summary and saves it.</summary>
        public static void Edit(RecordsApp app, string key, string summary)
        {
            Open(app, "Open", key);
            app.Do("type Summary " + summary);
            app.Do("tap Save");
        }

        /// <summary>Adds a record to a list tab as its Insert button does, and opens it.</summary>
        public static Recview.RScript Insert(RecordsApp app, string tab) => app.Ui(() =>
        {
            Listview.Tab page = Tab(app, tab);
            return Show(app, page, app.List.Script.Insert(page.TabDef.Table, page.TabDef.Recordset), true, null);
        });

        private static Recview.RScript Show(RecordsApp app, Listview.Tab page, Cache.Record rec, bool oninsert, XmlLib.XmlNode recview) =>
            Show(app, page, recview ?? page.TabDef.Table.Recview, page.TabDef.Recordset, rec, oninsert);

        /// <summary>
        /// Opens a record in a form, as a form opened from a list (parent) passes the licence check.
        /// A QBE form (cached false) keeps its record out of the cache.
        /// </summary>
        public static Recview.RScript Show(RecordsApp app, Recview.IRecviewParent parent, XmlLib.XmlNode recview, Cache.Recordset rset, Cache.Record rec, bool oninsert, bool cached = true) => app.Ui(() =>
        {
            Listview.Window list = app.List;
            var script = Recview.RScript.MakeScript(list.Script, parent, recview, rset, rec, oninsert, cached);
            var win = new Recview.Window();
            win.Init(list, parent, script, oninsert);
            list.Activity.FragmentStack.Last().StartFragment(win);   // the screen in front starts it
            return script;
        });
    }
}
