/*
 * Splits a substituted list string on a separator and runs the ONVALUE functions once per piece,
 * with ONSTART before and ONCOMPLETE after. Each piece is stored in the %value connection variable
 * just before ONVALUE runs, so those functions read the current value from there. After the loop
 * the variable still holds the last value.
 */
using System;
using XmlLib;
using Common;
using Cache;

namespace Functions
{
    public class Foreach: FunctionBase
    {
        private string ListFormat;
        private string Separator;
        private FunctionList OnStart;
        private FunctionList OnValue;
        private FunctionList OnComplete;

        /// <summary>
        /// The name under which the current list item is published on the connection.
        /// </summary>
        private const string ValueVariable = "%value";

        public Foreach(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            ListFormat = xml.Str("list", "");
            Separator = xml.Str("separator", ",");
            OnStart = new FunctionList(xml, "ONSTART", control, recview, listview_obj, listview);
            OnValue = new FunctionList(xml, "ONVALUE", control, recview, listview_obj, listview);
            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
        }
       
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            try
            {
                if (string.IsNullOrEmpty(ListFormat))
                    throw new Exception("Foreach: Missing list format attribute");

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
                // A connection is required even when there is a record, because the list is
                // converted through it and %value is set on it.
                if (conn == null)
                    throw new Exception("Foreach: Can't find database connection");

                // Record values are substituted when a record is available; otherwise the
                // connection's values are substituted.
                string list = cur_rec != null ? cur_rec.InsertValues(ListFormat, true, false, false) : conn.InsertValues(ListFormat, true, false, false);
                list = conn.ConvertSpecial(null, list, false); // convert special characters

                // Empty pieces are dropped, e.g. "a,,b," with separator "," yields a and b; an
                // empty result still runs ONSTART and ONCOMPLETE.
                string[] values = list.Split(new string[] { Separator }, StringSplitOptions.RemoveEmptyEntries);


                // Check ONSTART
                if (OnStart != null && OnStart.Count > 0)
                    OnStart.Execute(rset, rec, other_set, other_rec);

                // Check ONVALUE
                if (OnValue != null && OnValue.Count > 0)
                {
                    // Values are visited in list order, and ONVALUE gets the same record arguments
                    // each time.
                    foreach (string value in values)
                    {
                        conn.SetVariable(ValueVariable, value);
                        OnValue.Execute(rset, rec, other_set, other_rec);
                    }
                }

                // Check ONCOMPLETE
                if (OnComplete != null && OnComplete.Count > 0)
                    OnComplete.Execute(rset, rec, other_set, other_rec);
            }
            catch (Exception ex)
            {
                throw new Exception("Foreach error", ex);
            }
        }
    }
}
