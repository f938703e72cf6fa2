/*
 * Changes fields and variables on every selected record of a related list found in the recview,
 * then runs the ONCOMPLETE functions and refreshes the window. The constructor gathers FIELD and
 * VARIABLE items from a MODIFY child when present, or else from the node itself. Execute then
 * hands each selected record to ModifyRecordUtilities together with the save flag.
 */
using System.Collections.Generic;
using System;
using System.Xml;

using Cache;
using Common;
using Listview;
using static Listview.LScript;
using RelatedList = Recview.RScript.RelatedList;
using static Recview.RScript;

namespace Functions
{
    public class ModifySelectedItems_RelatedList : FunctionBase
    {
        private string RelatedName;
        private bool Save = false;
        private List<ModifyItem> ModifyList = new List<ModifyItem>();
        private FunctionList OnComplete;

        public ModifySelectedItems_RelatedList(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview,
            Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            RelatedName = xml["related"];
            Save = xml.Bool("save");

            // Get list of fields and variables to modify
            XmlLib.XmlNode modify = xml.Child("MODIFY");
            if (modify == null)
                modify = xml;

            foreach (XmlLib.XmlNode child in modify.GetChildren("FIELD"))
                ModifyList.Add(new ModifyItem(child, false));

            // VARIABLE items are added after all FIELD items, so fields come first in ModifyList.
            foreach (XmlLib.XmlNode child in modify.GetChildren("VARIABLE"))
                ModifyList.Add(new ModifyItem(child, true));

            if (ModifyList.Count == 0)
                throw new Exception("No FIELD or VARIABLE children found for ModifySelectedItems_RelatedList");
            if (Recview == null)
                throw new Exception("No recview found");

            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
        }

        public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (Recview == null)
                throw new Exception("No recview found");

            Conn conn = Recview.Conn;

            // Get related list
            var objs = Recview.FindObjects<RelatedList>(false);
            RelatedList related = null;
            foreach (var o in objs)
            {
                if (Recview.SkipDisabled && o.DisableState() != DisableEnum.Enabled)
                    continue;

                // Matches by recordset name or related name, and only the first match is kept.
                // With SkipDisabled, lists not in the Enabled state are never matched.
                if (o.RecordsetName == RelatedName || o.RelatedName == RelatedName)
                {
                    if (related == null)
                        related = o;
                }
            }

            if (related == null)
                throw new Exception("Related list '" + RelatedName + "' not found");

            // The incoming recordset is replaced here, so when other_set is null it defaults to
            // the related list's active recordset, not the caller's.
            rset = related.ActiveRecordset();

            if (other_set == null)
                other_set = rset;
            if (other_rec == null)
                other_rec = rec;

            foreach (Record recObj in rset)
            {
                if (recObj.Selected)
                {
                    // other_rec, which defaults to the incoming record, is passed to each
                    // modification along with the selected record.
                    ModifyRecordUtilities.ModifyRecord(conn, Recview, ModifyList, recObj, other_rec, Save);
                }
            }

            // ONCOMPLETE receives the related recordset but the original record, not one of the
            // modified ones.
            OnComplete.Execute(rset, rec, other_set, other_rec);

            if (Recview != null && Recview.Window != null)
                Recview.Window.Refresh(false);
            else if (Listview != null && Listview.Window != null)
                Listview.Window.Refresh(false);
        }
    }
}
