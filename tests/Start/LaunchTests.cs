/*
 * Starts the hosted app in chosen states and checks the first screen after start and after
 * restart.
 */
using System.IO;
using Tests.Support;
using Xunit;

namespace Tests.Start
{
    // The start, the crash report, the login and its refusals.
    public class LaunchTests
    {
        [Fact]
        public void CrashLogIsReportedOnceAtNextStart()
        {
            // prepareHome writes crash.log before start. The report is shown once and the file is
            // deleted, so a restart shows no report.
            using var app = new HostedApp(prepareHome: home => File.WriteAllText(Path.Combine(home, "crash.log"), "NullReferenceException in Save"));
            Assert.Contains("dialog AlertDialog \"Previous Crash\"", app.Started);
            Assert.Contains("NullReferenceException in Save", app.Started);
            Assert.Contains("DialogButton \"Email\"", app.Started);
            Assert.False(File.Exists(Path.Combine(app.Home, "crash.log")));
            app.Do("tap Dismiss");
            Assert.DoesNotContain("Previous Crash", app.Restart());
        }

        [Fact]
        public void LoginOpensAppManagerAndTheNextStartShowsTheLauncher()
        {
            // With logIn false the walk stops at the login dialog. A successful login is kept, so
            // the restart goes straight to the launcher.
            using var walk = new Walk(logIn: false);
            Assert.Contains("activity Preference.LoginDialog \"Login\"", walk.App.Started);
            Walk.LogIn(walk.App, walk.Server.Address);
            Assert.Contains("activity Launcher.Launcher", walk.App.Screen());
            string again = walk.App.Restart();
            Assert.Contains("activity Launcher.Launcher", again);
            Assert.Contains("TextView \"Work Orders\"", again);
        }

        [Fact]
        public void WrongPasswordShowsServerErrorAndStaysLoggedOut()
        {
            using var walk = new Walk(logIn: false);
            // A refused password leaves no login behind: after OK, a restart opens the login
            // dialog again.
            Walk.LogIn(walk.App, walk.Server.Address, password: "wrong");
            Assert.Contains("Login failed: wrong user name or password", walk.App.Screen());
            walk.App.Do("tap OK");
            Assert.Contains("activity Preference.LoginDialog", walk.App.Restart());
        }

        [Fact]
        public void EmptyServerIsRefused()
        {
            using var walk = new Walk(logIn: false);
            // This server text is refused before any login, and the login dialog stays open.
            Walk.LogIn(walk.App, "\"\"");
            string screen = walk.App.Screen();
            Assert.Contains("server is not defined for this network", screen);
            Assert.Contains("activity Preference.LoginDialog", screen);
        }
    }
}
