// Stand-in for Android.Provider: the device's secure settings (its id, kept in the device folder)
// and the names of the media store and settings screens.
using System;
using System.IO;
using Android.Content;

namespace Android.Provider
{
    public static partial class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

        public static partial class Secure
        {
            public const string AndroidId = "android_id";

            // The device's id: 16 hex digits made once per device folder and kept there.
            public static string GetString(ContentResolver resolver, string name)
            {
                if (name != AndroidId) return null;
                var dir = Path.Combine(Android.OS.Environment.DataDirectory.Path, "system");
                var file = Path.Combine(dir, "android_id");
                if (File.Exists(file)) return File.ReadAllText(file).Trim();
                Directory.CreateDirectory(dir);
                var bytes = new byte[8];
                System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
                var id = Convert.ToHexString(bytes).ToLowerInvariant();
                File.WriteAllText(file, id);
                return id;
            }
        }
    }

    public static partial class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";

        public partial interface IMediaColumns
        {
            public const string DisplayName = "_display_name";
        }

        public static partial class MediaColumns
        {
            public const string Data = "_data";
        }

        public static partial class Images
        {
            public static partial class Media
            {
                public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/images/media");
                public static Android.Net.Uri InternalContentUri => Android.Net.Uri.Parse("content://media/internal/images/media");
            }
        }
    }

    // Imported with "using static" by Listview/Button.cs; nothing of it is called.
    public static partial class ContactsContract
    {
        public static partial class CommonDataKinds { }
    }
}
