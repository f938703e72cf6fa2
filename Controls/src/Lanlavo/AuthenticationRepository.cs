using Preferences = Common.Preferences;

namespace Lanlavo.Common
{
    /// <summary>
    /// Whether a user is logged in to the server, kept in the preferences (SystemInternal,
    /// IsLoggedIn) so that it holds across restarts: the launcher asks for a login while it is
    /// false.
    /// </summary>
    public class AuthenticationRepository
    {
        private static readonly AuthenticationRepository _Instance = new AuthenticationRepository();
        public static AuthenticationRepository Instance { get { return _Instance; } }

        public bool IsLoggedIn
        {
            get { return Preferences.Bool(Preferences.AttrSystemInternal, Preferences.IsLoggedIn, false); }
        }

        public void SetIsLoggedIn(bool value)
        {
            Preferences.Set(Preferences.AttrSystemInternal, Preferences.IsLoggedIn, value);
            Preferences.Instance.Save(false);
        }
    }
}
