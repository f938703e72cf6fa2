// Stand-in for Mono.Android's Android.Util.TypedValue: only named as the (null) value argument of Drawable.CreateFromResourceStream.
namespace Android.Util
{
    public partial class TypedValue : Java.Lang.Object { }
}
