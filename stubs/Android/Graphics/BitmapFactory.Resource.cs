// Stand-in for Mono.Android's BitmapFactory.DecodeResource: the image file of a resource of the app (core's Resources maps the id to its file).
using System;
using Android.Content.Res;

namespace Android.Graphics
{
    public partial class BitmapFactory
    {
        /// <summary>The resource's image at its pixel size, or null when its file can't be decoded; an unknown id throws NotFoundException.</summary>
        public static Bitmap DecodeResource(Resources res, int id)
        {
            var file = Resources.FindFile(res.GetResourceTypeName(id), res.GetResourceEntryName(id));
            return file == null ? null : DecodeFile(file);
        }
    }
}
