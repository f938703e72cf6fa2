/*
 * Sets the enabled, disabled or hidden status of the listed fields on every recview control that
 * shows them, then refreshes the recview window. The status word is turned into a DisableEnum once
 * at construction, so an unknown word fails when the function is built rather than when it runs.
 */
using System;
using System.Xml;

using Cache;
using Common;
using Recview;

namespace Functions
{
    public class SetStatus : FunctionBase
    {
        DisableEnum new_state;
        string[] fieldlist;

        public SetStatus(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control,
            Recview.RScript recview, Listview.LScript.ListviewObj listview_obj,
            Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            string status_str = xml.Str("status");
            // Case is ignored using the current culture; enable and enabled, disable and disabled,
            // and hide and hidden are accepted.
            if (status_str.Equals("enabled", StringComparison.CurrentCultureIgnoreCase) ||
                status_str.Equals("enable", StringComparison.CurrentCultureIgnoreCase))
                new_state = DisableEnum.Enabled;
            else if (status_str.Equals("disabled", StringComparison.CurrentCultureIgnoreCase) ||
                status_str.Equals("disable", StringComparison.CurrentCultureIgnoreCase))
                new_state = DisableEnum.Disabled;
            else if (status_str.Equals("hidden", StringComparison.CurrentCultureIgnoreCase) ||
                status_str.Equals("hide", StringComparison.CurrentCultureIgnoreCase))
                new_state = DisableEnum.Hidden;
            else
                throw new Exception("Unknown field status '" + status_str + "'");

            fieldlist = Xml["fieldlist"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (Recview == null)
                throw new Exception("No recview found");
            if (Listview == null)
                throw new Exception("No listview found");

            Record record = rec.GetRecord();

            foreach (string fieldname in fieldlist)
            {
                Cache.Field field = record.Fields.Find(fieldname);

                // Every recview control bound to the field is updated, not only the first.
                var recviewFields = Recview.FindFields(field, false);

                foreach (var recviewField in recviewFields)
                {
                    try
                    {
                        recviewField.SetStatus(new_state, false);
                    }
                    catch (Exception ex)
                    {
                        // The first failure stops the loop, so later fields keep their status and
                        // the refresh is not reached.
                        throw new Exception("Error setting status for '" + fieldname + "'", ex);
                    }
                }
            }

            // A single refresh after the loop shows all the status changes at once.
            Recview.Window.Refresh(false);
        }
    }
}
