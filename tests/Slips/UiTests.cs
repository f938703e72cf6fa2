/*
 * Checks that a link whose password key is repeated still logs the user in.
 */
using Tests.Support;
using Xunit;

namespace Tests.Slips
{
    /// <summary>Slips in the activities the system starts.</summary>
    public class UiTests
    {
        [Fact]
        public void ALanlavoLinkWithARepeatedKeyLogsIn()
        {
            using var walk = new Walk(logIn: false);
            // The password parameter appears twice with the same value; tapping Yes confirms, and
            // the Work Orders list then shows.
            walk.Do("intent android.intent.action.VIEW lanlavo://demo?DRABELIOServer=" + walk.Server.Address + "&username=demo&password=demo123&password=demo123");
            walk.Do("tap Yes");
            Assert.Contains("Work Orders", walk.App.Screen());
        }
    }
}
