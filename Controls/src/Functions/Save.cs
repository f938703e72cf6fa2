/*
 * Saves the recview's record through its window, can start a new record copied from it, and then
 * refreshes the listview and runs follow-up functions. Execute runs ONSAVE and saves. When insert
 * is set, it also creates the new record, copies chosen fields into it and runs ONINSERT.
 * FinishSave then either starts a background listview update for the old record's key or goes
 * straight to ONCOMPLETE. The window is closed on save only when neither insert nor noclose is
 * set, and ONCOMPLETE runs only when it is not closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Cache;
using Common;
using Recview;

namespace Functions
{
    public class Save : FunctionBase
    {
        bool update;
        bool update_single;
        bool insert;
        bool noclose;
        String[] copylist;
        String[] clearlist;

        FunctionList OnSave;
        FunctionList OnInsert;
        FunctionList OnComplete;

        public Save(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control,
            Recview.RScript recview, Listview.LScript.ListviewObj listview_obj,
            Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            update = xml.Bool("update");
            update_single = xml.Bool("updatesingle");
            insert = xml.Bool("insert");
            noclose = xml.Bool("noclose");
            // Comma-separated field names with empty entries dropped and no trimming, so "a,,b"
            // gives a and b.
            copylist = Xml["copylist"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            clearlist = Xml["clearlist"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Automatically build copy list if clear list supplied
            if (copylist.Length == 0 && clearlist.Length > 0)
            {
                List<string> list = new List<string>();
                // Example: fields A, B, C with clearlist "B" and no copylist give a copylist of A
                // and C.
                foreach (Field field in recview.Table.Fields)
                    if (!clearlist.Contains(field.Name))
                        list.Add(field.Name);
                if (list.Count > 0)
                    copylist = list.ToArray();
            }

            OnSave = new FunctionList(xml, "ONSAVE", control, recview, listview_obj, listview);
            OnInsert = new FunctionList(xml, "ONINSERT", control, recview, listview_obj, listview);
            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
        }

        public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (Recview == null)
                throw new Exception("No recview found");
            if (Listview == null)
                throw new Exception("No listview found");
            // A failed manager check stops here, before ONSAVE or any save.
            if (!Recview.Manager.Check())
                return;

            OnSave.Execute(rset, rec, other_set, other_rec);

            Record oldrec = rec.GetRecord();
            // Example: with insert set, close is false, so the window stays open for the new
            // record.
            bool close = !insert && !noclose;

            // This must happen before a field is potentially changed as it will
            // trigger account (and other) updates
            IRecviewParent parent = Recview.Window._Parent;
            Recview.Window.Save(close);

            Record newrec = null;
            if (insert)
            {
                try
                {
                    newrec = rset.NewRecord("New");
                    // The clearlist is checked again here, since an explicit copylist may also
                    // name cleared fields.
                    foreach (string name in copylist)
                    {
                        if (!clearlist.Contains(name))
                        {
                            Field field = newrec.Fields.Find(name);
                            if (field != null && field.HasValue(oldrec))
                            {
                                // Attachment fields are copied only when their data is in the
                                // cache; other fields copy the raw value.
                                if (!field.IsAttachment)
                                {
                                    newrec.Set(field, oldrec.Get(field, false, false));
                                }
                                else if (oldrec.IsAttachmentInCache(field))
                                {
                                    string filename = oldrec.Get(field, false, false) as string;
                                    byte[] data = oldrec.Attachment(field);
                                    newrec.SetAttachment(field, filename, data);
                                }
                            }
                        }
                    }

                    OnInsert.Execute(rset, newrec, rset, oldrec);
                }
                catch (Exception ex)
                {
                    // Any failure while building the new record deletes it and rethrows with the
                    // original as inner exception.
                    if (newrec != null)
                        newrec.Delete();
                    throw new Exception("Error creating new record", ex);
                }
            }

            // With insert, FinishSave waits until the recview has switched to the new record;
            // otherwise it runs at once.
            if (insert)
                Recview.ChangeRecord(newrec, () =>
                {
                    FinishSave(parent, rset, oldrec, newrec, rec, close);
                });
            else
                FinishSave(parent, rset, oldrec, newrec, rec, close);
        }


        private void FinishSave(IRecviewParent parent, Cache.Recordset rset, Record oldrec, Record newrec, Cache.IRecord rec, bool close)
        {
            // Update parent fields that may have changed.  Although only required for related lists, done
            // for every record type since record count may have also changed.
            if (update)
            {
                Recordset[] sets = new[] { rset };
                string[] keys = new[] { oldrec.Key };

                Recview.Manager.Start(new TaskFunction((TaskInstance t) =>
                {
                    // Only the old record's key is sent; with updatesingle the same keys are also
                    // passed as the third argument, otherwise null.
                    return Listview.Update(t, sets, keys, update_single ? keys : null);
                }), new TaskFinished((TaskInstance t) =>
                {
                    // The parent is told of the change whether or not the task succeeded.
                    parent.RecordChanged(oldrec);
                    if (t.Success)
                    {
                        // An error stored on the old record is shown instead of running
                        // ONCOMPLETE.
                        if (oldrec.HasError)
                        {
                            UI.MessageBox.Show("Update error", oldrec.ErrorMsg);
                        }
                        else if (!close)
                            OnComplete.Execute(rset, newrec != null ? newrec : rec, rset, oldrec);
                    }
                }), true, null);
            }
            else
            {
                if (!close)
                    OnComplete.Execute(rset, newrec != null ? newrec : rec, rset, oldrec);
            }
        }
    }
}
