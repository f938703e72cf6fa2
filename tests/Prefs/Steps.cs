using System.IO;
using Tests.Support;

namespace Tests.Prefs
{
    /// <summary>Small steps the jobs' tests share: the sample store changed, waiting for the app's timers.</summary>
    public static class Steps
    {
        /// <summary>Adds attributes to the sample app's APPLICATION element (e.g. secure="true").</summary>
        public static void App(string store, string attributes)
        {
            string path = Path.Combine(store, "scripts", "workorders.xml");
            File.WriteAllText(path, File.ReadAllText(path).Replace("<APPLICATION ", "<APPLICATION " + attributes + " "));
        }

        /// <summary>A preference the App Manager takes from the server at login.</summary>
        public static void Pref(string store, string section, string name, string value)
        {
            string path = Path.Combine(store, "prefs.xml");
            File.WriteAllText(path, File.ReadAllText(path).Replace("</PREFS>",
                "<PREF section=\"" + section + "\" name=\"" + name + "\" value=\"" + value + "\" locked=\"0\"/></PREFS>"));
        }

        /// <summary>
        /// The screen once it shows the text, waiting a second at a time (at most ten) for what the
        /// app's own timers do.
        /// </summary>
        public static string Until(HostedApp app, string text)
        {
            string screen = app.Screen();
            for (int i = 0; i < 10 && !screen.Contains(text); i++)
                screen = app.Do("wait 1", "screen");
            return screen;
        }

        public static string Prefs(HostedApp app) => File.ReadAllText(Path.Combine(app.Home, "_Preferences.xml"));
    }
}
