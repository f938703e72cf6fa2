// Stand-in for Android.Content: dialog callbacks, the clipboard, and the content resolver that maps
// content:// URIs (the media store and the app's file provider) to files on the device folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.Content
{
    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public partial interface IDialogInterface : Android.Runtime.IJavaObject
    {
        void Cancel();
        void Dismiss();
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public partial class ClipData : Java.Lang.Object
    {
        private ClipData(string label, string text) { Label = label; Text = text; }
        public string Label { get; }
        public string Text { get; }
        public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
    }

    // The device's clipboard.
    public partial class ClipboardManager : Java.Lang.Object
    {
        internal ClipboardManager() { }
        public ClipData PrimaryClip { get; set; }
    }

    public sealed partial class ContentValues : Java.Lang.Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Put(string key, string value) { values[key] = value; }
    }

    // Content URIs on this device:
    // - content://media/<external|internal>/images/media/<n>: a picture in the media store,
    //   the file <shared storage>/Pictures/<n>.jpg (external) or <device>/data/media/<n>.jpg;
    // - content://<package>.fileprovider/Lanlavo/<path>: a file under the app's files folder.
    public partial class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
        private ContentResolver() { }

        public const string FileProviderRoot = "Lanlavo";

        // The file a content URI stands for, or null if no provider serves it.
        public static string FileOf(Android.Net.Uri uri)
        {
            var s = uri.ToString();
            if (!s.StartsWith("content://")) return null;
            var parts = s.Substring("content://".Length).Split('/');
            if (parts.Length >= 5 && parts[0] == "media" && parts[2] == "images" && parts[3] == "media")
                return System.IO.Path.Combine(MediaFolder(parts[1]), Uri.UnescapeDataString(parts[4]) + ".jpg");
            if (parts.Length >= 2 && parts[0] == Context.Package + ".fileprovider" && parts[1] == FileProviderRoot)
            {
                var rel = Uri.UnescapeDataString(string.Join("/", parts, 2, parts.Length - 2));
                return System.IO.Path.Combine(Android.App.Application.Context.FilesDir.Path, rel);
            }
            return null;
        }

        private static string MediaFolder(string volume)
        {
            var dir = volume == "internal"
                ? System.IO.Path.Combine(Android.OS.Environment.DataDirectory.Path, "media")
                : System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Pictures");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Serve(Android.Net.Uri uri) =>
            FileOf(uri) ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);

        // Adds an empty picture to the media store and gives its URI.
        public Android.Net.Uri Insert(Android.Net.Uri url, ContentValues values)
        {
            var s = url.ToString().TrimEnd('/');
            var parts = s.Substring("content://".Length).Split('/');
            if (!(parts.Length == 4 && parts[0] == "media" && parts[2] == "images" && parts[3] == "media"))
                throw new ArgumentException("Unknown URL " + url);
            var dir = MediaFolder(parts[1]);
            var n = 1;
            while (File.Exists(System.IO.Path.Combine(dir, n + ".jpg"))) n++;
            File.Create(System.IO.Path.Combine(dir, n + ".jpg")).Dispose();
            return Android.Net.Uri.Parse(s + "/" + n);
        }

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(Serve(uri));
        public Stream OpenOutputStream(Android.Net.Uri uri) => File.Create(Serve(uri));

        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
        {
            var f = FileOf(url);
            if (f == null || !File.Exists(f)) return 0;
            File.Delete(f);
            return 1;
        }

        // One row with the file's display name and size, and its path for the media store.
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var f = FileOf(uri);
            if (f == null || !File.Exists(f)) return null;
            var media = uri.ToString().StartsWith("content://media/");
            var columns = media ? new[] { "_display_name", "_size", "_data" } : new[] { "_display_name", "_size" };
            var row = media
                ? new object[] { System.IO.Path.GetFileName(f), new FileInfo(f).Length, f }
                : new object[] { System.IO.Path.GetFileName(f), new FileInfo(f).Length };
            return new Android.Database.MatrixCursor(columns, new List<object[]> { row });
        }
    }
}
