/*
 * Updates a chosen set of recordsets through the listview window and then runs the ONCOMPLETE
 * functions. With the all attribute, the window's Update receives null instead of a list.
 * Otherwise, GROUP children name tables whose persistent or orphan recordsets are included, and
 * RECORDSET children name single recordsets by form and name. The list is resolved at Execute
 * time, so every named table must be known to the connection by then, and each recordset appears
 * in it only once.
 */
using System;
using System.Collections.Generic;
using Cache;
using MessageBox = UI.MessageBox;
using XmlLib;
using static Recview.RScript;
using Preferences = Common.Preferences;

namespace Functions
{
    public class UpdateRecordsets : FunctionBase
    {
        private bool All;
        private FunctionList OnComplete;
        /// <summary>
        /// Both lists stay empty when all is set, because the children are read only otherwise.
        /// </summary>
        private List<string> GroupList = new List<string>();
        private List<RecordsetDef> RecordsetList = new List<RecordsetDef>();
        /// <summary>
        /// Keeps the form and name of one RECORDSET child until Execute resolves it.
        /// </summary>
        private class RecordsetDef
        {
            public string Form;
            public string Name;
            public RecordsetDef(XmlNode xml)
            {
                Form = xml["form"];
                Name = xml["name"];
            }
        }
        public UpdateRecordsets(XmlNode xml, RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            All = xml.Bool("all");
            if (!All)
            {
                foreach (XmlNode x in xml)
                {
                    // Child names are compared ordinally and case-sensitively, so only upper-case
                    // GROUP and RECORDSET count.
                    if (x.Name.Equals("GROUP"))
                    {
                        GroupList.Add(x["form"]);
                    }
                    else if (x.Name.Equals("RECORDSET"))
                    {
                        RecordsetList.Add(new RecordsetDef(x));
                    }
                }
            }
            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);

        }
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            if (All)
            {
                // ONCOMPLETE runs from the completion callback given to Update, not right after
                // this call.
                Listview.Window.Update(null, null, null, delegate () {
                    OnComplete.Execute(rset, rec, other_set, other_rec);
                });
            }
            else
            {
                List<Recordset> list = new List<Recordset>();
                foreach (string f in GroupList)
                {
                    if (!Listview.Conn.HasTable(f))
                    {
                        throw new Exception("Unknown table '" + f + "'");
                    }
                    foreach (Recordset s in Listview.Conn.GetTable(f, null).KnownRecordsets)
                    {
                        if (!list.Contains(s))
                        {
                            // From a GROUP table, only persistent or orphan recordsets are taken,
                            // and one already in the list is not added twice.
                            if (s.Persistent || s.IsOrphan)
                            {
                                list.Add(s);
                            }
                        }
                    }
                }
                // Named recordsets are added whatever their persistence. An unknown form or name
                // throws before any update starts, even if earlier entries resolved.
                foreach (RecordsetDef r in RecordsetList)
                {
                    if (!Listview.Conn.HasTable(r.Form))
                    {
                        throw new Exception("Unknown table '" + r.Form + "'");
                    }
                    Table t = Listview.Conn.GetTable(r.Form, null);
                    if (!t.HasRecordset(r.Name))
                    {
                        throw new Exception("Unknown recordset '" + r.Name + "' in table '" + r.Form + "'");
                    }
                    Recordset s = t.GetRecordset(r.Name);
                    if (!list.Contains(s))
                    {
                        list.Add(s);
                    }
                }
                // Order follows the XML: GROUP tables come first, then RECORDSET entries, in the
                // order each was found.
                Listview.Window.Update(list.ToArray(), null, null, delegate () {
                    OnComplete.Execute(rset, rec, other_set, other_rec);
                });
            }
        }
    }
}
