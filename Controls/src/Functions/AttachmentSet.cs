/*
 * Reads a file from the home directory and stores its name and bytes in an attachment field of the
 * main record. When an other record is passed, its values are substituted into the configured
 * input name. The name is then cut to its file-name part and must point to an existing, non-empty
 * file.
 */
using System;
using System.IO;
using XmlLib;
using Common;
using Cache;
using UI;
using Global;

namespace Functions
{
    public class AttachmentSet: FunctionBase
    {
        string Name;            // Field name
        string Input;           // Input file name

        public AttachmentSet(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            Name = xml["name"];
            Input = xml["input"];
        }
       
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            try
            {
                if (string.IsNullOrEmpty(Name))
                    throw new Exception("Missing field name");
                if (string.IsNullOrEmpty(Input))
                    throw new Exception("Missing input file name");

                // other_rec is not defaulted to rec here, so when it is null the input name is
                // used without substitution.
                Record cur_rec = other_rec != null ? other_rec.GetRecord() : null;
                string filename = Input;
                if (cur_rec != null)
                {
                    filename = cur_rec.InsertValues(filename, false, false, false);
                    filename = cur_rec.Table.Conn.ConvertSpecial(null, filename, false); // convert special characters
                }

                filename = Path.GetFileName(filename);
                string path = Path.Combine(Constants.HomePath, filename);
                if (!File.Exists(path))
                    throw new Exception("Can't find file '" + filename + "'");

                byte[] data = File.ReadAllBytes(path);
                if (data == null || data.Length == 0)
                    throw new Exception("File '" + filename + "' is empty");

                // The attachment goes into rec's record, not into the record used for
                // substitution, and the stored name is the bare file name.
                cur_rec = rec.GetRecord();
                if (cur_rec == null)
                    throw new Exception("Main record not found");
                Field attach_field = cur_rec.Table.Fields.Find(Name);

                cur_rec.SetAttachment(attach_field, filename, data);
                // When rec is a record view, it is notified through ChangedField that the
                // attachment field changed.
                if (rec is Recview.RScript)
                    (rec as Recview.RScript).ChangedField(attach_field);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to set attachment", ex);
            }
        }
    }
}
