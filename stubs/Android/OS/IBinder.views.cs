// Stand-in for Mono.Android's Android.OS.IBinder, as far as views need it: the token of a view's window.
namespace Android.OS
{
    public partial interface IBinder { }
}
