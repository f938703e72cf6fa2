using System;

namespace Tests.Support
{
    /// <summary>
    /// The README's walk-through set up for a test: a fresh sample server and the app on a fresh
    /// device; with <c>logIn</c>, logged in as the sample user, so that the App Manager has
    /// installed the sample app and the launcher is in front.
    /// </summary>
    public sealed class Walk : IDisposable
    {
        public const string User = "demo";
        public const string Password = "demo123";

        public SampleServer Server { get; private set; }
        public HostedApp App { get; private set; }

        /// <summary>The answer to the login's last line (the launcher, after the App Manager ran).</summary>
        public string LoggedIn { get; private set; }

        public Walk(bool logIn = true, Action<string> prepareStore = null)
        {
            Server = new SampleServer(prepareStore);
            App = new HostedApp();
            if (logIn)
                LoggedIn = LogIn(App, Server.Address);
        }

        /// <summary>Fills the login page (server, user, password) and presses Login; returns the answer.</summary>
        public static string LogIn(HostedApp app, string server, string user = User, string password = Password)
        {
            return app.Do("type \"Gateway Server\" " + server, "type Username " + user, "type Password " + password, "tap Login");
        }

        public string Do(params string[] lines) => App.Do(lines);

        public void Dispose()
        {
            App.Dispose();
            Server.Dispose();
        }
    }
}
