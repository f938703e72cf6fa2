/*
 * Works the Preferences screen from the launcher's button as a user would, each test in its own
 * `Walk`. It visits every page, tests the connection to the sample server, and checks the question
 * asked on leaving with unsaved changes. It also covers the Documents and log tools, the scanner
 * test, and clearing and resetting, then checks the saved preferences file and what the launcher
 * shows afterwards.
 */
using System.IO;
using Tests.Support;
using Xunit;

namespace Tests.Prefs
{
    /// <summary>The Preferences screen from the launcher's button, as the user works it.</summary>
    public class PreferencesTests
    {
        [Fact]
        public void EveryPageTestsTheNetworksAndSaves()
        {
            using var walk = new Walk();
            var app = walk.App;
            app.Do("tap button_preferences");
            string general = app.Screen();
            Assert.Contains("Launcher Type", general);
            // The General page shows a build date equal to the short-date form of the app
            // assembly's last write time.
            Assert.Contains(File.GetLastWriteTime(typeof(Lanlavo.Resource).Assembly.Location).ToString("d"), general);   // Build Date
            Assert.Contains("Gateway Server", app.Do("tap Network", "screen"));
            Assert.Contains("Update on a timer", app.Do("tap Update", "screen"));
            Assert.Contains("Zebra EMDK Scanner", app.Do("tap Scanner", "screen"));
            Assert.Contains("Panmobil smartSCANNDY", app.Do("tap \"Scanner 2\"", "screen"));

            Assert.Contains("Connected to Server", app.Do("tap Network", "tap Test", "screen"));
            // The app's own network gets a page of its own, tested with its server.
            app.Do("tap OK", "tap General", "tap \"Use Multiple Networks\"", "tap Store");
            app.Do("type \"Gateway Server\" " + walk.Server.Address, "type Username demo", "type Password demo123");
            Assert.Contains("Connected to Server", app.Do("tap Test", "screen"));

            Assert.Contains("Launcher.Launcher", app.Do("tap OK", "tap Save", "screen"));
            // The save writes that app's network as its own `Network-Store` section.
            Assert.Contains("<Section name=\"Network-Store\">", Steps.Prefs(app));
            // Nothing changed since the save: leaving asks nothing.
            Assert.Contains("Launcher.Launcher", app.Do("tap button_preferences", "back", "screen"));
        }

        [Fact]
        public void LeavingAsksCancelSaveOrDontSave()
        {
            using var walk = new Walk();
            var app = walk.App;
            // Toggling one option leaves an unsaved change, so going back asks what to do.
            app.Do("tap button_preferences", "tap \"Hide the Clear Cache button\"");
            Assert.Contains("Preferences Changed", app.Do("back", "screen"));
            // Cancel stays on the Preferences window.
            Assert.Contains("Preference.Window", app.Do("tap Cancel", "screen"));
            // Don't Save drops the change, so the launcher still shows its Clear Cache button.
            Assert.Contains("button_clear", app.Do("back", "tap \"Don't Save\"", "screen"));

            app.Do("tap button_preferences", "tap \"Hide the Clear Cache button\"", "back");
            string launcher = app.Do("tap Save", "screen");
            Assert.Contains("Launcher.Launcher", launcher);
            // Saving the same change hides the button.
            Assert.DoesNotContain("button_clear", launcher);
        }

        [Fact]
        public void DocumentsLogScanTestClearAndReset()
        {
            using var walk = new Walk();
            var app = walk.App;
            app.Do("tap button_preferences");
            Assert.Contains("workorders.xml", app.Do("tap Documents", "screen"));
            Assert.Contains("\"Empty\"", app.Do("tap OK", "tap \"Clear Log\"", "screen"));
            Assert.Contains("CHOOSER", app.Do("tap \"Email Log\"", "screen"));

            app.Do("back", "tap Scanner", "tap Enable");
            Assert.Contains("Barcode: 12345", app.Do("scan socketmobile 12345", "screen"));

            // Clear on the Network page removes the server address and the username.
            string cleared = app.Do("tap OK", "tap Network", "tap Clear", "screen");
            Assert.DoesNotContain(walk.Server.Address, cleared);
            Assert.DoesNotContain("\"demo\"", cleared);

            app.Do("tap General", "tap Reset");
            Assert.Contains("Preference.LoginDialog", app.Do("tap Yes", "screen"));
            // Reset goes back to the login dialog and deletes the downloaded `workorders.xml`.
            Assert.False(File.Exists(Path.Combine(app.Home, "workorders.xml")));
        }

        [Fact]
        public void CommunicationLogIsWrittenFillsAndIsCleared()
        {
            using var walk = new Walk();
            var app = walk.App;
            Assert.Contains(" KB\"", app.Do("tap button_preferences", "screen"));
            // `FileShare.ReadWrite` lets the file open even if the app holds it. Setting its
            // length to `LogLimit` makes the log count as full.
            using (var log = new FileStream(Path.Combine(app.Home, XmlLib.XmlComm.LogFilename), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                log.SetLength(XmlLib.XmlComm.LogLimit);
            Assert.Contains("\"Full\"", app.Do("tap Save", "tap button_preferences", "screen"));
            // Logging turned on again while the log is full offers to erase it.
            Assert.Contains("Erase log?", app.Do("tap \"Communication Log\"", "tap \"Communication Log\"", "screen"));
            Assert.Contains("\"Empty\"", app.Do("tap Yes", "screen"));
        }
    }
}
