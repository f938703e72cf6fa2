/*
 * Flattens the form fields of a PDF in the home directory into static, read-only content with
 * Syncfusion, replaces the file in place, then runs ONCOMPLETE. Execute resolves the path from the
 * filename attribute, IsInsideHomePath confines it to the home directory, and FlattenFile does the
 * rewrite.
 */
using System;
using XmlLib;
using Common;
using Cache;
using Global;
using Syncfusion.Pdf.Parsing;
using System.IO;
using Guid = System.Guid;

namespace Functions
{
    public class PDFFlatten: FunctionBase
    {
        private string FileName;
        public FunctionList OnComplete { get; private set; }

        public PDFFlatten(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            FileName = xml["filename"];
            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
        }

        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            string path = null;
            // other_rec takes priority as the substitution record and is also passed on as rec to
            // ONCOMPLETE.
            if (other_rec != null)
                rec = other_rec;
            if (rec == null)
            {
                path = FileName;
            }
            else
            {
                Record rec1 = rec.GetRecord();
                // With a record but no filename attribute the path stays null and the method
                // throws below.
                if (!string.IsNullOrEmpty(FileName))
                    path = rec1.InsertValues(FileName, true, false, false);
            }
            if (path != null)
            {
                // Relative names are placed under the home directory; names that already start
                // with it are left as they are.
                if (!path.StartsWith(Constants.HomePath, StringComparison.CurrentCulture))
                    path = Path.Combine(Constants.HomePath, path);
                if (!IsInsideHomePath(path))
                    throw new Exception("File '" + FileName + "' is not valid for editing");
                FlattenFile(path);
                if (OnComplete != null)
                    OnComplete.Execute(rset, rec, other_set, other_rec);
            }
            else
                throw new Exception("File '" + FileName + "' is not valid for editing");
        }

        /// <summary>
        /// Resolves the full path so ".." segments are removed, and accepts it only below the home
        /// directory plus a trailing separator. E.g. with home /h, the path /h/../x.pdf resolves to
        /// /x.pdf and is refused, and /h2/x.pdf does not count as under /h. An empty home path
        /// falls back to the current directory.
        /// </summary>
        private static bool IsInsideHomePath(string path)
        {
            string home = string.IsNullOrEmpty(Constants.HomePath) ? Directory.GetCurrentDirectory() : Path.GetFullPath(Constants.HomePath);
            home = home.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(home, StringComparison.Ordinal);
        }

        public void FlattenFile(string filename)
        {
            if (Path.GetExtension(filename).ToLower() == ".pdf")
            {
                PdfLoadedDocument loadedDocument = new PdfLoadedDocument(new FileStream(filename, FileMode.Open));
                var form = loadedDocument.Form;
                form.SetDefaultAppearance(false);
                // The flattened copy is saved under a unique temporary name next to the original;
                // the original is deleted and replaced only after the save completes.
                string temp_name = filename + "." + Guid.NewGuid().ToString();
                using (FileStream fileStream = new FileStream(temp_name, FileMode.Create))
                {
                    form.Flatten = true;
                    form.ReadOnly = true;
                    loadedDocument.Save((Stream)fileStream);
                }
                // Closing the loaded document first releases the source so the original can be
                // deleted.
                loadedDocument.Close(true);
                System.IO.File.Delete(filename);
                System.IO.File.Move(temp_name, filename);
                return;
            }

            throw new Exception("File '" + filename + "' is not supported for flattening");
        }
    }
}
