/*
 * Lets the user edit a tab's query-by-example filter through a record form, then rebuilds the
 * affected queries. Execute parses the tab query into a QBEString, loads its values into a fresh
 * record from a QBE recordset, and shows that record on the UI thread with this object as the
 * recview parent. When the form reports a change through RecordChanged, the edited values are
 * turned back into SQL for the tab. With shared QBE they also go to every other QBE recordset and
 * tab. Then the tabs are saved and the window updated.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Cache;
using Common;

using Android.Content;

using static Listview.LScript;
using IRecviewParent = Recview.IRecviewParent;

namespace Functions
{
    public class EditQBE : FunctionBase, IRecviewParent
    {
        bool UpdateAll;
        Button Button;
        Record Rec;
        Recordset Rset;
        /// <summary>
        /// Set in Execute and reused by RecordChanged, so RecordChanged depends on Execute having
        /// run first.
        /// </summary>
        QBEString Query;

        public EditQBE(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            UpdateAll = xml.Bool("updateall");

            // The function must be attached to a button, since the tab and table it edits come
            // from that button.
            if (ListviewObj is Button)
                Button = (Button)ListviewObj;
            if (Button == null)
                throw new Exception("No BUTTON definition found for EditQBE");
        }

        public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if(!QBEString.IsQBE(Button.Tab.Recordset.Query))
                throw new Exception("Query for tab '" + Button.Tab.Name + "' is not a QBE query");

            Query = new QBEString(Button.Tab.Recordset.Table, Button.Tab.Recordset.Query);

            Rset = Button.Table.Table.GetRecordset("QBE");
            Rec = Rset.NewRecord("QBE");
            // Copies the tab's current criteria into the new record so the form opens with them
            // filled in.
            Query.SetRecord(Rec);
            Rec.FlushChanges();

            UI.ViewExtensions.BeginSafeInvoke((UI.DrabelioFragment)Listview.Window, () =>
            {
                Listview.Window.ShowQBE(Button.Table, this, Rset, Rec);
            });
        }

        public Record GetRecord()
		{
			return Rec;
		}

        public void RemoveRecord(Record rec)
        { }

        public void RecordChanged(Record rec)
        {
            List<Recordset> rsets = new List<Recordset>();

			Query.GetRecord(Rec);
            string sql = Query.ToString();

            Button.Tab.Sql = sql;
            Button.Tab.Recordset.ChangeQuery(sql);

            rsets.Add(Button.Tab.Recordset);

            // We should update all QBE sets if so instructed
            if (Listview.SharedQbe)
            {
                FieldMap fields = Query.GetFieldMap();

                foreach (RecordsetDef msr in Listview.Recordsets)
                {
                    if (QBEString.IsQBE(msr.Sql))
                    {
                        QBEString msr_qbe_str = new QBEString(msr.Recordset.Table, msr.Recordset.Query);
                        // Applies only the fields in the edited query's field map to this
                        // recordset's own query.
                        msr_qbe_str.GetRecord(Rec, fields);

                        msr.Sql = msr_qbe_str.ToString();
                        msr.Recordset.ChangeQuery(msr.Sql);
                        rsets.Add(msr.Recordset);
                    }
                }

                foreach (TabDef td in Listview.Tabs)
                {
                    // The button's tab was already rebuilt above, so it is skipped here.
                    if (td == Button.Tab)
                        continue;
                    if (!QBEString.IsQBE(td.Sql))
                        continue;

                    QBEString td_qbe_str = new QBEString(td.Recordset.Table, td.Recordset.Query);
                    td_qbe_str.GetRecord(Rec, fields);

                    td.Sql = td_qbe_str.ToString();
                    td.Recordset.ChangeQuery(td.Sql);
                    rsets.Add(td.Recordset);
                }
            }

            // Save search
            Listview.SaveTabs();
            Listview.Window.FixScroll(false);
            // A null argument is passed when updateall is set; otherwise only the recordsets
            // changed here are listed.
            Listview.Window.Update(!UpdateAll ? rsets.ToArray() : null);
        }

        public void RefreshTable(Record rec)
        {
            Listview.Window.FixScroll(false);
        }
    }
}
