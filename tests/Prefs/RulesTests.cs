/*
 * Checks the preference and security rules on the app running in this process, each check inside
 * `WithPrefs`. `WithPrefs` runs on the UI thread and restores `_Preferences.xml` afterwards. It
 * then reloads the preferences, resets the security manager and clears any transition, even when
 * an assertion throws. The tests cover what `Save` keeps, the password time, connection options,
 * the cache key, the lock timer and transitions.
 */
using System;
using System.IO;
using Android.OS;
using Common;
using Tests.Support;
using UI;
using Xunit;

namespace Tests.Prefs
{
    /// <summary>
    /// The rules the jobs rest on, checked on the app in this process: preference load and save,
    /// connection options, the cache key, the lock timer, transitions. Each puts the app's
    /// preferences back afterwards.
    /// </summary>
    [Collection(InProcessApp.Name)]
    public class RulesTests
    {
        /// <summary>
        /// Saves the preferences file text before the check. If no file existed, it is deleted
        /// afterwards instead of restored. The reload follows the restore, so the in-memory
        /// preferences match the file again.
        /// </summary>
        private static void WithPrefs(Action check)
        {
            RecordsApp.Instance.Ui(() =>
            {
                string file = Path.Combine(Global.Constants.HomePath, "_Preferences.xml");
                string saved = File.Exists(file) ? File.ReadAllText(file) : null;
                try
                {
                    check();
                }
                finally
                {
                    if (saved != null) File.WriteAllText(file, saved);
                    else File.Delete(file);
                    Preferences.Instance.Load();
                    Security.Manager.Instance.Reset(null);
                    DrabelioApplication.ClearTransition();
                }
            });
        }

        /// <summary>
        /// Builds a network named `name` whose CONNECTION gives defaults Schema = s1 and Port = 7.
        /// These are used when no preference section supplies those options.
        /// </summary>
        private static Script.NetworkInfo Network(string name) =>
            new Script.NetworkInfo(new XmlLib.XmlNode("<CONNECTION name=\"" + name + "\" dispatch=\"D.dll\"><OPTION name=\"Schema\" default=\"s1\"/><OPTION name=\"Port\" default=\"7\"/></CONNECTION>"));

        [Fact]
        public void SaveKeepsShownSystemAndLockedValuesAndDropsTheRest()
        {
            WithPrefs(() =>
            {
                Preferences.Set("Rules", "shown", "a");
                Preferences.Set("Rules", "unread", "b");
                Preferences.Set("Rules", "empty", "");
                Preferences.Set("System", "Switch", "c");
                Preferences.SetLocked("Rules", "shown");
                // After `ClearUsed`, reading `shown` marks it used again, while `unread` is never
                // read.
                Preferences.Instance.ClearUsed();
                Assert.Equal("a", Preferences.Str("Rules", "shown"));
                // The save keeps `shown` (read and locked) and the System value. `unread` comes
                // back "" after the load, and the empty value is not written to the file.
                Preferences.Instance.Save(true);
                Preferences.Instance.Load();

                Assert.Equal("a", Preferences.Str("Rules", "shown"));
                Assert.Equal("", Preferences.Str("Rules", "unread"));
                Assert.Equal("c", Preferences.Str("System", "Switch"));
                Assert.True(Preferences.IsLocked("Rules", "shown"));
                Assert.DoesNotContain("\"empty\"", File.ReadAllText(Path.Combine(Global.Constants.HomePath, "_Preferences.xml")));
            });
        }

        [Fact]
        public void NewPasswordLocksSecureAppsAndKeepsItsTime()
        {
            WithPrefs(() =>
            {
                // Taken before the change, so the saved `password_time` can be checked against a
                // window of 60 seconds.
                long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Preferences.Set("Network", "password", "before");
                Preferences.Set("SystemInternal", "Locked", false);
                Preferences.Instance.Save();
                Preferences.Set("Network", "password", "changed");
                Preferences.Instance.Save();
                // Changing the password sets Locked even though it was saved as false.
                Assert.True(Preferences.Bool("SystemInternal", "Locked"));
                // A later save, with no load between, keeps the time of the change.
                Preferences.Instance.Save();
                Preferences.Instance.Load();
                Assert.InRange(Preferences.Int("Network", "password_time"), before, before + 60);
            });
        }

        [Fact]
        public void ConnectionOptionsComeFromTheNetworksSection()
        {
            WithPrefs(() =>
            {
                // With one network for all apps, the `Network` section supplies the options and
                // `Network-Rules` is ignored. Keys come back in lower case, DBServer appears as
                // `server`, and Port falls back to the default 7.
                Preferences.Set("General", "UseScriptNetwork", false);
                Preferences.Set("Network", "DRABELIOServer", "main:1");
                Preferences.Set("Network", "DBServer", "db");
                Preferences.Set("Network", "Schema", "s2");
                Preferences.Set("Network-Rules", "DRABELIOServer", "own:2");
                StringMap options = Preferences.Instance.GetConnOptions(Network("Rules"));
                Assert.Equal("main:1", options["drabelioserver"]);
                Assert.Equal("db", options["server"]);
                Assert.Equal("s2", options["schema"]);
                Assert.Equal("7", options["port"]);

                // One network per app: the app's own section, as it has a server.
                Preferences.Set("General", "UseScriptNetwork", true);
                // Now `Network-Rules` supplies DRABELIOServer, and Schema falls back to the
                // connection's s1 rather than the s2 in `Network`.
                options = Preferences.Instance.GetConnOptions(Network("Rules"));
                Assert.Equal("own:2", options["drabelioserver"]);
                Assert.Equal("s1", options["schema"]);
            });
        }

        [Fact]
        public void CacheKeyFollowsTheEncryptionSetting()
        {
            WithPrefs(() =>
            {
                Preferences.Set("Network", "DRABELIOServer", "main:1");
                Preferences.Set("Network", "DBServer", "db");
                Preferences.Set("Network", "username", "u");
                Preferences.Set("Network", "password", "p");
                // Sets Encryption and then asks for the key of a network with an empty name.
                string Key(string encryption, bool forcePrivate = false)
                {
                    Preferences.Set("Network", "Encryption", encryption);
                    return Preferences.Instance.GetEncryptionKey(Network(""), forcePrivate);
                }
                // None gives no key, Shared ends with server and database, and Private also adds
                // username and password. `forcePrivate` gives the private form even when
                // Encryption is None.
                Assert.Equal("", Key("None"));
                Assert.EndsWith("/main:1/db/", Key("Shared"));
                Assert.EndsWith("/main:1/db/u/p", Key("Private"));
                Assert.EndsWith("/main:1/db/u/p", Key("None", true));
            });
        }

        [Fact]
        public void LockTimerExpiresAfterTheLockTimeWithoutActivity()
        {
            WithPrefs(() =>
            {
                Preferences.Set("General", "UseScriptNetwork", true);
                Preferences.Set("Network-Rules", "DRABELIOServer", "own:2");
                // Lock time of 10 minutes, in the app's own network section.
                Preferences.Set("Network-Rules", "LockTime", 10);
                var manager = Security.Manager.Instance;
                // Both "Rules" and "Network-Rules" name the same timer here.
                Assert.False(manager.CheckExpired("Rules", 0));
                // `SystemClock.Offset` moves the clock on in milliseconds: 9 minutes is under the
                // limit, and 11 minutes is over it.
                SystemClock.Offset += 9 * 60000;
                Assert.False(manager.CheckExpired("Network-Rules", 0));
                SystemClock.Offset += 2 * 60000;
                Assert.True(manager.CheckExpired("Rules", 0));
                // Recording activity restarts the count.
                manager.UpdateActivity("Rules");
                Assert.False(manager.CheckExpired("Rules", 0));

                // 0 minutes never lock; the lock time the server gives wins.
                Preferences.Set("Network-Rules", "LockTime", 0);
                SystemClock.Offset += 1000 * 60000;
                Assert.False(manager.CheckExpired("Rules", 0));
                manager.UpdateActivity("Rules");
                // Passing 2 sets a 2-minute lock time. A later call that passes 0 still expires
                // after 3 minutes, so the 2 stays in force over the 0 in preferences.
                Assert.False(manager.CheckExpired("Rules", 2));
                SystemClock.Offset += 3 * 60000;
                Assert.True(manager.CheckExpired("Rules", 0));
            });
        }

        [Fact]
        public void TransitionNeedsATargetOrValuesToInsert()
        {
            WithPrefs(() =>
            {
                // A target app with a key is a transition that opens a record, not an insert.
                DrabelioApplication.SetTransition("Work Orders", "WO000001", null, null);
                Assert.True(DrabelioApplication.HasTransition);
                Assert.False(DrabelioApplication.HasTransitionInsert);
                // An empty target app means no transition.
                DrabelioApplication.SetTransition("", "WO000001", "Tasks", null);
                Assert.False(DrabelioApplication.HasTransition);
                // A target with no key but a form to insert into makes an insert transition.
                DrabelioApplication.SetTransition("Work Orders", null, "Tasks", null);
                Assert.True(DrabelioApplication.HasTransitionInsert);
            });
        }
    }
}
