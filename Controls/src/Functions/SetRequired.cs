/*
 * Marks the listed fields as required or not required on every recview control bound to them.
 */
using System;
using System.Xml;

using Cache;
using Recview;

namespace Functions
{
    public class SetRequired : FunctionBase
    {
        bool new_state;
        string[] fieldlist;

        public SetRequired(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control,
            Recview.RScript recview, Listview.LScript.ListviewObj listview_obj,
            Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            new_state = xml.Bool("required");
            // Field names are separated by commas; empty entries are dropped and names are not
            // trimmed.
            fieldlist = Xml["fieldlist"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (Recview == null)
                throw new Exception("No recview found");
            if (Listview == null)
                throw new Exception("No listview found");

            // Field names resolve against the fields of the record passed in.
            Record record = rec.GetRecord();

            foreach (string fieldname in fieldlist)
            {
                Cache.Field field = record.Fields.Find(fieldname);

                // A field may appear in several recview controls, and each of them gets the new
                // state.
                var recviewFields = Recview.FindFields(field, false);

                foreach (var recviewField in recviewFields)
                {
                    try
                    {
                        recviewField.SetRequired(new_state);
                    }
                    catch (Exception ex)
                    {
                        // Wraps the error with the field name; the first failure stops the
                        // remaining fields.
                        throw new Exception("Error setting required state for '" + fieldname + "'", ex);
                    }
                }
            }
        }
    }
}
