using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.Graphics;

namespace Global
{
    /// <summary>
    /// Paths on the device, sizes, colours and formats that the whole app shares. The sizes are
    /// given in dp and DrabelioApplication.InitDevice scales them to pixels once at start.
    /// </summary>
    public static class Constants
    {
        #region Paths

        /// <summary>
        /// The app's private files folder: apps (scripts), their caches, preferences, setup,
        /// attachments and the crash log.
        /// </summary>
        public static string HomePath
        {
            get { return Android.App.Application.Context.FilesDir.AbsolutePath; }
        }

        /// <summary>
        /// The folder "Temp" of the home folder, for camera captures, converted images and other
        /// temporary files: under the file provider's one root (the home folder), so that they can
        /// be handed to other apps, and listed as "Temp/..." among the documents.
        /// </summary>
        public static string TempPath
        {
            get { return System.IO.Directory.CreateDirectory(System.IO.Path.Combine(HomePath, "Temp")).FullName; }
        }

        /// <summary>
        /// The shared storage, searched after HomePath for image files.
        /// </summary>
        public static string ExternalStorageDirectory
        {
            get { return Android.OS.Environment.ExternalStorageDirectory.AbsolutePath; }
        }

        /// <summary>
        /// The folders searched for font files: the app's own files first, then the system fonts.
        /// Only folders that exist are given.
        /// </summary>
        public static IEnumerable<string> FontPaths
        {
            get
            {
                var paths = new string[]
                {
                    HomePath,
                    System.IO.Path.Combine(Android.OS.Environment.RootDirectory.AbsolutePath, "fonts")
                };
                return paths.Where(Directory.Exists).ToArray();
            }
        }

        #endregion

        #region Sizes (dp until InitDevice scales them)

        public static int Margin { get; set; } = 8;
        public static int IconSize { get; set; } = 48;
        public static int MediumIconSize { get; set; } = 32;
        public static int SmallIconSize { get; set; } = 24;
        public static int IconPadding { get; set; } = 4;

        /// <summary>Text size in sp of the smallest labels, e.g. on the camera scanner preview.</summary>
        public const float TinyTextSize = 10f;

        /// <summary>
        /// The screen's dots per inch, which signatures are recorded at.
        /// </summary>
        public static float DPI
        {
            get { return UI.DrabelioApplication.DeviceDpi; }
        }

        #endregion

        #region Colours

        public static readonly Color NormalFieldBackground = Color.Argb(255, 255, 255, 255);
        public static readonly Color TableBackground = Color.Argb(255, 255, 255, 255);
        public static readonly Color TableBorder = Color.Argb(255, 200, 200, 200);
        public static readonly Color TableBarColor = Color.Argb(255, 224, 224, 224);
        public static readonly Color TableSelectedRowColor = Color.Argb(255, 179, 217, 255);
        public static readonly Color SubtitleText = Color.Argb(255, 112, 112, 112);
        public static readonly Color SeparatorText = Color.Argb(255, 64, 64, 64);
        public static readonly Color GroupBoxBackground = Color.Argb(255, 244, 244, 244);
        public static readonly Color GroupBoxBorder = Color.Argb(255, 192, 192, 192);

        #endregion

        #region Formats and comparison

        /// <summary>Separates the parts of a list of numbers, e.g. latitude and longitude.</summary>
        public const string NumberSeparator = ",";

        /// <summary>The decimal point of numbers stored in records.</summary>
        public const string DecimalPoint = ".";

        /// <summary>Text values compare without regard to case.</summary>
        public const bool IgnoreCase = true;
        public const StringComparison CompareType = StringComparison.CurrentCultureIgnoreCase;

        /// <summary>Unit letters of a $ADD: date offset; a number with no letter is seconds.</summary>
        public const char YearSuffix = 'Y';
        public const char MonthSuffix = 'M';
        public const char DaySuffix = 'D';
        public const char HourSuffix = 'H';
        public const char MinuteSuffix = 'N';

        /// <summary>
        /// A distance in metres as text: metres below one kilometre, else kilometres with one
        /// decimal, e.g. 850 gives "850 m" and 12345 gives "12.3 km".
        /// </summary>
        public static string Distance(int meters)
        {
            if (Math.Abs(meters) < 1000)
                return meters.ToString() + " m";
            return (meters / 1000.0).ToString("0.0") + " km";
        }

        #endregion

        #region Device

        /// <summary>Language sent to the server at login; InitDevice defaults it to "en".</summary>
        public static string Locale { get; set; }

        /// <summary>Region sent to the server at login; InitDevice defaults it to "en-US".</summary>
        public static string Region { get; set; }

        /// <summary>The device's Android ID, set by InitDevice.</summary>
        public static string UniqueID { get; set; }

        /// <summary>The push registration id, empty until the push service reports one.</summary>
        public static string PushDeviceId { get; set; }

        #endregion
    }
}
