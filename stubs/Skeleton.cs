// Stand-in for Mono.Android and AndroidX: the class tree of the platform types that several parts of
// the stand-in use. Members live in the partial files of each namespace's folder.
using System;

namespace Java.Lang
{
    public partial class Object { }
    public partial class Throwable : System.Exception { }
    public partial class Exception : Throwable { }
    public partial class RuntimeException : Exception { }
    public partial interface IRunnable { }
    public partial class Thread : Object, IRunnable { }
    public partial interface ICharSequence { }
}

namespace Android.Content
{
    public abstract partial class Context : Java.Lang.Object { }
    public partial class ContextWrapper : Context { }
    public partial class Intent : Java.Lang.Object { }
    public partial interface IDialogInterface { }
    public partial class BroadcastReceiver : Java.Lang.Object { }
}

namespace Android.Content.Res
{
    public partial class Resources : Java.Lang.Object { }
}

namespace Android.Views
{
    public partial class ContextThemeWrapper : Android.Content.ContextWrapper { }
    public partial class View : Java.Lang.Object { }
    public partial interface IViewParent { }
    public abstract partial class ViewGroup : View, IViewParent { }
    public partial class LayoutInflater : Java.Lang.Object { }
    public partial interface IMenu { }
    public partial interface IMenuItem { }
    public partial class MotionEvent : Java.Lang.Object { }
    public partial class KeyEvent : Java.Lang.Object { }
    public partial class Window : Java.Lang.Object { }
}

namespace Android.App
{
    public partial class Activity : Android.Views.ContextThemeWrapper { }
    public partial class Application : Android.Content.ContextWrapper { }
    public partial class Service : Android.Content.ContextWrapper { }
    public partial class Dialog : Java.Lang.Object, Android.Content.IDialogInterface { }
    public partial class AlertDialog : Dialog { }
    public partial class ActionBar : Java.Lang.Object { }
}

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity : Android.App.Activity { }
    public partial class Fragment : Java.Lang.Object { }
    public partial class FragmentManager : Java.Lang.Object { }
    public abstract partial class FragmentTransaction : Java.Lang.Object { }
}

namespace Android.OS
{
    public sealed partial class Bundle : Java.Lang.Object { }
    public partial class Handler : Java.Lang.Object { }
    public sealed partial class Looper : Java.Lang.Object { }
}

namespace Android.Graphics
{
    public partial struct Color { }
    public sealed partial class Rect : Java.Lang.Object { }
    public partial class RectF : Java.Lang.Object { }
    public partial class Point : Java.Lang.Object { }
    public partial class PointF : Java.Lang.Object { }
    public partial class Paint : Java.Lang.Object { }
    public partial class Canvas : Java.Lang.Object { }
    public sealed partial class Bitmap : Java.Lang.Object { }
    public partial class Typeface : Java.Lang.Object { }
    public partial class Path : Java.Lang.Object { }
    public partial class Matrix : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
    public abstract partial class Drawable : Java.Lang.Object { }
}

namespace Android.Widget
{
    public partial class TextView : Android.Views.View { }
    public partial class EditText : TextView { }
    public partial class Button : TextView { }
    public partial class ImageView : Android.Views.View { }
    public partial class FrameLayout : Android.Views.ViewGroup { }
    public partial class LinearLayout : Android.Views.ViewGroup { }
}

namespace Android.Net
{
    public abstract partial class Uri : Java.Lang.Object { }
}
