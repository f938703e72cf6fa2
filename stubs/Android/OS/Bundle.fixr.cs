// Stand-in for Android.OS.Bundle (part): reading a boolean value with a default.
namespace Android.OS
{
    public sealed partial class Bundle
    {
        public bool GetBoolean(string key, bool defaultValue) => Value<bool>(key, defaultValue);
    }
}
