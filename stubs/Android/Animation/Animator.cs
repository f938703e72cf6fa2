// Stand-in for Mono.Android's Android.Animation: the app names only the namespace; the base of animators keeps it in being.
namespace Android.Animation
{
    public abstract partial class Animator : Java.Lang.Object { }
}
