// Stand-in for Android.Preferences: the app imports the namespace (UI/TabActivity.cs) but calls
// nothing of it; it holds one type so that the namespace exists.
namespace Android.Preferences
{
    public sealed partial class PreferenceManager : Java.Lang.Object
    {
        private PreferenceManager() { }
    }
}
