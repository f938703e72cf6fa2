using Tests.Support;
using Xunit;

namespace Tests.Prefs
{
    /// <summary>The sidebar navigator, swiped in from the left edge of an app's window.</summary>
    public class SidebarTests
    {
        [Fact]
        public void SidebarListsTheLauncherAndTheAppsAndGoesThere()
        {
            using var walk = new Walk();
            string sidebar = walk.Do("tap \"Work Orders\"", "swipe right", "screen");
            Assert.Contains("popup", sidebar);
            Assert.Contains("HeaderView \"Windows\"", sidebar);
            Assert.Contains("HeaderView \"Field Service\"", sidebar);
            Assert.Contains("activity Launcher.Launcher", walk.Do("tap Launcher", "screen"));
        }
    }
}
