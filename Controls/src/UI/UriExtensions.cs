/*
 * Converts content and file URIs into file system paths and deletes the files they name. Content
 * URIs are resolved first through the content resolver's data column and then through the app's
 * own file provider path; file URIs have their scheme stripped, and any other scheme throws.
 */
namespace UI
{
    using Android.Database;
    using Android.Net;
    using Android.Provider;

    using Global;

    public static class UriExtensions
    {
        public static string GetPath(this Uri uri)
        {
            string res = null;
            // The unescaped string is used only for prefix checks and path building; the query
            // still uses the original URI.
            var ures = System.Uri.UnescapeDataString(uri.ToString());

            if (ures.StartsWith("content:"))
            {
                // Only the first row of the data column is read; if the column is missing, res
                // stays null and the file provider mapping is tried.
                var cursor = DrabelioActivity.CurrentActivity.ContentResolver.Query(uri, null, null, null, null);
                var ix = cursor.GetColumnIndex(MediaStore.MediaColumns.Data);
                if (ix >= 0)
                {
                    cursor.MoveToFirst();
                    res = cursor.GetString(ix);
                }
                cursor.Close();

                if (res == null)
                {
                    // Maps the app's own file provider root onto Constants.HomePath; for example,
                    // the provider path followed by /a.txt becomes HomePath + "/a.txt". A content
                    // URI matching neither lookup returns null.
                    var PATH = "content://" + DrabelioActivity.CurrentActivity.PackageName + ".fileprovider/Lanlavo";
                    if (ures.StartsWith(PATH))
                    {
                        ures = Constants.HomePath + ures.Substring(PATH.Length);
                        res = ures;
                    }
                }
            }
            else if (ures.StartsWith("file://"))
                res = ures.Substring(7);
            else
                throw new System.Exception("Unknown URI type:\r\n" + ures);
            return res;
        }

        public static void Delete(this Uri uri)
        {
            // The path here comes from ToString without unescaping, unlike in GetPath.
            var ustr = uri.ToString();

            if (ustr.StartsWith("content:"))
                DrabelioActivity.CurrentActivity.ContentResolver.Delete(uri, null, null);
            else if (ustr.StartsWith("file://"))
                System.IO.File.Delete(ustr.Substring(7));
            else
                throw new System.Exception("Unknown URI type:\r\n" + ustr);
        }
    }
}
