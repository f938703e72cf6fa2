/*
 * Hands a file from the home directory, with an optional title, to the platform share function
 * through External.FileShare. The file name and title can contain values from the current record.
 * The file name is cut to its file-name part when read from the configuration and again after
 * substitution, so a substituted value cannot add directories.
 */
using System;
using XmlLib;
using Cache;
using UI;
using Global;
using System.IO;

namespace Functions
{
    public class FileShare: FunctionBase
    {
        public string File { get; private set; }
        public string Title { get; private set; }

        public FileShare(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            File = System.IO.Path.GetFileName(xml.Str("file"));
            Title = xml.Str("title");
        }

        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            if (other_rec == null)
                other_rec = rec;

            string file = File;
            string title = Title;
            if (other_rec != null)
            {
                Record cur_rec = other_rec.GetRecord();
                // Both strings take values from the other record, or from rec when none is given,
                // and have special characters converted.
                file = cur_rec.InsertValues(file, false, false, false);
                file = cur_rec.Table.Conn.ConvertSpecial(null, file, false); // convert special characters
                file = System.IO.Path.GetFileName(file); // keep only the file name part of the result
                title = cur_rec.InsertValues(title, true, false, false);
                title = cur_rec.Table.Conn.ConvertSpecial(null, title, false); // convert special characters
            }

            // The check comes after substitution, so a template that resolves to an empty name is
            // rejected as well.
            if (string.IsNullOrEmpty(file))
                throw new Exception("Missing file name");
            file = System.IO.Path.Combine(Constants.HomePath, file);

            External.FileShare(file, title);
        }
    }
}
