// Stand-in for Android.Content.Intent (part): reading string and boolean extras, as the activities
// that the launcher starts read their start parameters.
namespace Android.Content
{
    public partial class Intent
    {
        public string GetStringExtra(string name) => extras?.GetString(name);

        public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
    }
}
