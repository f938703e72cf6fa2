using Android.Graphics.Drawables;

namespace Global
{
    /// <summary>
    /// Images the app loads once and shares.
    /// </summary>
    public static class Images
    {
        /// <summary>The icon of an app that names none, set when the application starts.</summary>
        public static Drawable DefaultScriptIcon { get; set; }
    }
}
