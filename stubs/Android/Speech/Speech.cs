// Stand-in for Android.Speech: the app names the namespace in an alias (Controls/CustomGridCell.cs,
// CustomIconCell.cs) but calls nothing of it; it holds one type so that the namespace exists.
namespace Android.Speech
{
    public sealed partial class RecognizerIntent : Java.Lang.Object
    {
        private RecognizerIntent() { }
    }
}
