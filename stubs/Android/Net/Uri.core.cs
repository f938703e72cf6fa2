// Stand-in for Mono.Android's Android.Net.Uri, the part core's Intent needs: a URI is parcelable
// (an intent extra, e.g. EXTRA_STREAM).
namespace Android.Net
{
    public abstract partial class Uri : Android.OS.IParcelable { }
}
