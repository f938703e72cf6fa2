/*
 * Each test starts a fresh Walk, which is disposed at the end. Do runs its steps in order, and a
 * "screen" step makes Do return the screen dump. Assertions match text in that dump.
 */
using System.IO;
using System.Xml.Linq;
using Tests.Support;
using Xunit;

namespace Tests.Start
{
    // The App Manager installs the sample app, the launcher shows it, the app opens on its first
    // download, and a record meets the licence check.
    public class InstallTests
    {
        [Fact]
        public void AppManagerInstallsTheSampleAppIntoItsGroup()
        {
            using var walk = new Walk();
            // The installed app definition's root element must be APPLICATION. Its icon and readme
            // are placed beside it, and _Preferences.xml gets CommLog set to 1.
            Assert.Equal("APPLICATION", XDocument.Load(Path.Combine(walk.App.Home, "workorders.xml")).Root.Name.LocalName);
            Assert.True(File.Exists(Path.Combine(walk.App.Home, "workorders.png")));
            Assert.True(File.Exists(Path.Combine(walk.App.Home, "workorders-readme.txt")));
            Assert.Contains("<Item name=\"CommLog\">1</Item>", File.ReadAllText(Path.Combine(walk.App.Home, "_Preferences.xml")));
            string launcher = walk.App.Screen();
            Assert.Contains("GridListView", launcher);
            Assert.Contains("HeaderView \"Field Service\"", launcher);
            // The launcher's button_all opens the App Manager, which lists the installed
            // definition file.
            string manager = walk.Do("tap button_all", "screen");
            Assert.Contains("activity AppManager.AppManager \"App Manager\"", manager);
            Assert.Contains("TextView \"workorders.xml\"", manager);
        }

        [Fact]
        public void PushedLauncherTypeTableShowsATable()
        {
            // prepareStore writes prefs.xml into the store before the app starts. LauncherType
            // "Table" turns the launcher's GridListView into a TableListView.
            using var walk = new Walk(prepareStore: store => File.WriteAllText(Path.Combine(store, "prefs.xml"),
                "<PREFS><PREF section=\"General\" name=\"LauncherType\" value=\"Table\" locked=\"0\"/></PREFS>"));
            string launcher = walk.App.Screen();
            Assert.Contains("TableListView", launcher);
            Assert.Contains("TextView \"Work Orders\"", launcher);
        }

    }

    public class OpenAppTests
    {
        [Fact]
        public void OpeningTheAppDownloadsItsRecordsIntoTheTabs()
        {
            using var walk = new Walk();
            string open = walk.Do("tap \"Work Orders\"", "screen");
            // The title counts the records in the Open tab, which shows two; WO000003 appears only
            // under Closed.
            Assert.Contains("activity Listview.Activity \"Work orders (2)\"", open);
            Assert.Contains("tabs: [Open] Mine Closed Tasks", open);
            Assert.Contains("TextView \"WO000001 - Replace pump seal\"", open);
            Assert.Contains("TextView \"Assigned, due 01/20/2025 17:00\"", open);
            // The download creates the WorkOrders.db cache in the app's home folder.
            Assert.True(File.Exists(Path.Combine(walk.App.Home, "WorkOrders.db")));
            Assert.Contains("TextView \"WO000003 - Fix door closer\"", walk.Do("tap Closed", "screen"));
        }

        [Fact]
        public void ARecordMeetsTheRefusedLicence()
        {
            using var walk = new Walk();
            // The steps chain: open the app, then the record. The licence refusal shows as text on
            // the page, not in a dialog.
            string page = walk.Do("tap \"Work Orders\"", "tap \"WO000001 - Replace pump seal\"", "screen");
            Assert.Contains("TextView \"Your licence has expired.\"", page);
            Assert.Contains("TextView \"Logout\"", page);
            Assert.DoesNotContain("dialog", page);
            Assert.Contains("Failed to refresh the licence.", walk.Do("tap Refresh", "screen"));
            // OK dismisses the refresh error, Logout asks, and the second OK confirms it, which
            // leads back to the login dialog.
            Assert.Contains("activity Preference.LoginDialog", walk.Do("tap OK", "tap Logout", "tap OK", "screen"));
        }
    }
}
