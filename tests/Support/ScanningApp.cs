using System.Reflection;
using Android.App;

namespace Tests.Support
{
    /// <summary>Steps of the scanning tests: scanner preferences, and the screen in front paused and resumed.</summary>
    public static class ScanningApp
    {
        public static readonly string[] Scanners = { "SocketMobile", "EMDK", "GalteTec", "Honeywell", "Scanndy", "Cynenia" };

        /// <summary>Stores preferences as the Scanner pages save them: section/name=value pairs.</summary>
        public static void SetPrefs(RecordsApp app, params (string Key, object Value)[] prefs) => app.Ui(() =>
        {
            foreach (var (key, value) in prefs)
            {
                string[] k = key.Split('/');
                Common.Preferences.Set(k[0], k[1], value.ToString());
            }
            Common.Preferences.Instance.Save();
        });

        /// <summary>Every scanner's Enable preference.</summary>
        public static void Enable(RecordsApp app, bool on) =>
            SetPrefs(app, System.Array.ConvertAll(Scanners, s => (s + "/Enable", (object)(on ? "1" : "0"))));

        /// <summary>Runner lines one after another; the last answer.</summary>
        public static string Lines(this RecordsApp app, params string[] lines)
        {
            string answer = null;
            foreach (string line in lines)
                answer = app.Do(line);
            return answer;
        }

        /// <summary>The screen in front pauses ("Pause", as the home key leaves it) or resumes ("Resume", back to the app), as the system calls it.</summary>
        public static void Lifecycle(RecordsApp app, string step) => app.Ui(() =>
            typeof(Activity).GetMethod("Perform" + step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ActivityThread.Top, null));
    }
}
