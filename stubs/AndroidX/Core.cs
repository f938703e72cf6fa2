// Stand-in for AndroidX.Core: the file provider (content URIs for the app's files) and the
// fingerprint manager (this device has a fingerprint sensor).
using System;
using Android.Content;

namespace AndroidX.Core.Content
{
    public partial class FileProvider : Java.Lang.Object
    {
        // content://<authority>/Lanlavo/<path> for a file under the app's files folder (the one
        // root the app's provider has); another file has no URI.
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var root = System.IO.Path.GetFullPath(context.FilesDir.Path).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            var path = System.IO.Path.GetFullPath(file.Path);
            if (!path.StartsWith(root, StringComparison.Ordinal))
                throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + path);
            var rel = path.Substring(root.Length).Split(System.IO.Path.DirectorySeparatorChar);
            for (var i = 0; i < rel.Length; i++) rel[i] = Uri.EscapeDataString(rel[i]);
            return Android.Net.Uri.Parse("content://" + authority + "/" + ContentResolver.FileProviderRoot + "/" + string.Join("/", rel));
        }
    }
}

namespace AndroidX.Core.App
{
    // Imported by UI/UrlDispatchActivity.cs; nothing of it is called.
    public sealed partial class ActivityCompat : Java.Lang.Object
    {
        private ActivityCompat() { }
    }
}

namespace AndroidX.Core.Hardware.Fingerprint
{
    public partial class FingerprintManagerCompat : Java.Lang.Object
    {
        private FingerprintManagerCompat() { }
        public static FingerprintManagerCompat From(Context context) => new FingerprintManagerCompat();
        // The device has a fingerprint sensor (stubs/Plugins/Fingerprint.cs).
        public bool IsHardwareDetected => true;
    }
}
