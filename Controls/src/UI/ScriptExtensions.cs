/*
 * Converts script data into drawing objects: GetIcon resolves a script's icon with caching, and
 * GetColor turns a colour definition into an opaque Android Color.
 */
using System;

using Android.Graphics;
using Android.Graphics.Drawables;

namespace UI
{
    using Common;
    using Controls;
    using Global;

    public static class ScriptExtensions
    {
        /// <summary>
        /// Lookup order: a Drawable already cached in IconSmall, then an image loaded from
        /// IconName, then the default script icon. The result is stored back in IconSmall, so later
        /// calls return it without loading again, and any non-Drawable value held there is
        /// replaced.
        /// </summary>
        public static Drawable GetIcon(this Script input)
        {
            Drawable res = null;
            if (input.IconSmall is Drawable)
                res = (Drawable)input.IconSmall;
            if (res != null)
                return res;
            if (!String.IsNullOrEmpty(input.IconName))
                res = ControlBase.LoadImageFile(input.IconName);
            if (res == null)
                res = Images.DefaultScriptIcon;
            input.IconSmall = res;
            return res;
        }

        public static Color GetColor(this Listview.LScript.ColorDef input)
        {
            // Alpha is fixed at 255, so the colour is always fully opaque.
            return Color.Argb(255, input.Red, input.Green, input.Blue);
        }
    }
}
