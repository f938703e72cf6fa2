/*
 * Shows the related list's selected record when run; the constructor rejects any control that is
 * not a related list.
 */
using System;
using System.Xml;

using Cache;
using Common;
using static Recview.RScript;

namespace Functions
{
    public class ShowSelection : FunctionBase
    {
        RelatedList Related;

        public ShowSelection(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control,
            Recview.RScript recview, Listview.LScript.ListviewObj listview_obj,
            Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            if (!(control is RelatedList))
                throw new Exception("Parent object is not a related list");

            Related = control as RelatedList;
        }

        public override void Execute(Cache.Recordset rset, IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            // The record arguments are ignored; only the related list's own selection is shown.
            Related.ShowRecord(Related.SelectedRecord, false);
        }
    }
}
