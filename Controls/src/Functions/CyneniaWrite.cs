/*
 * Writes a message to a tag with the Cynenia scanner and runs ONSUCCESS or ONFAILURE depending on
 * the outcome. Execute substitutes record values into both the tag and the message, converts
 * special characters, and passes two callbacks to WriteTag. Success and Failure queue the
 * follow-up function lists on a window through BeginSafeInvoke instead of running them inside the
 * callback.
 */
using System;
using XmlLib;
using Common;
using Cache;
using UI;

namespace Functions
{
    public class CyneniaWrite: FunctionBase
    {
        private string Tag;
        private string Msg;
        private FunctionList OnSuccess;
        private FunctionList OnFailure;

        public CyneniaWrite(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            Tag = xml["tag"];
            Msg = xml["msg"];
            OnSuccess = new FunctionList(xml, "ONSUCCESS", control, recview, listview_obj, listview);
            OnFailure = new FunctionList(xml, "ONFAILURE", control, recview, listview_obj, listview);
        }
       
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            try
            {
                // The connection is optional here; without it the strings skip special-character
                // conversion.
                Conn conn = null;
                if (Recview != null)
                    conn = Recview.Conn;
                else if (rset != null)
                    conn = rset.Table.Conn;
                else if (other_set != null)
                    conn = other_set.Table.Conn;
                if (other_rec == null)
                    other_rec = rec;
                Record cur_rec = other_rec != null ? other_rec.GetRecord() : null;

                string tag = Tag;
                string msg = Msg;
                if (cur_rec != null)
                {
                    tag = cur_rec.InsertValues(tag, true, false, false);
                    msg = cur_rec.InsertValues(msg, true, false, false);
                }
                if (conn != null)
                {
                    tag = conn.ConvertSpecial(null, tag, false); // convert special characters
                    msg = conn.ConvertSpecial(null, msg, false); // convert special characters
                }

                if (Scanner.Cynenia.Instance == null)
                    throw new Exception("Cynenia scanner not initialized");
                // The callbacks capture the arguments of this call, with other_rec already
                // defaulted to rec, so the follow-up lists run with the same record context.
                Scanner.Cynenia.Instance.WriteTag(tag, msg,
                    () => Success(rset, rec, other_set, other_rec),
                    () => Failure(rset, rec, other_set, other_rec));
            }
            catch (Exception ex)
            {
                throw new Exception("CyneniaWrite error", ex);
            }
        }

        /// <summary>
        /// Uses the record view's window when one exists and otherwise the list view's window; the
        /// list runs later on that window, not before this method returns.
        /// </summary>
        public void Success(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            if (Recview != null && Recview.Window != null)
            {
                Recview.Window.BeginSafeInvoke(() =>
                {
                    OnSuccess.Execute(rset, rec, other_set, other_rec);
                });
            }
            else
            {
                Listview.Window.BeginSafeInvoke(() =>
                {
                    OnSuccess.Execute(rset, rec, other_set, other_rec);
                });
            }
        }

        /// <summary>
        /// Does the same as Success for the ONFAILURE list, with the same choice of window.
        /// </summary>
        public void Failure(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            if (Recview != null && Recview.Window != null)
            {
                Recview.Window.BeginSafeInvoke(() =>
                {
                    OnFailure.Execute(rset, rec, other_set, other_rec);
                });
            }
            else
            {
                Listview.Window.BeginSafeInvoke(() =>
                {
                    OnFailure.Execute(rset, rec, other_set, other_rec);
                });
            }
        }
    }
}
