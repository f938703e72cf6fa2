/*
 * Tests the script functions that reach the server, using the shared `FunctionsApp` fixture and
 * its sample server. One test sends a command from a form and then from a list, checking the reply
 * dialog, ONSUCCESS and the server's command log. Another changes a record directly in the
 * server's store and taps Sync. A third pings the gateway and checks which branch runs.
 */
using System.IO;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions that talk to the server.</summary>
    [Collection(InProcessApp.Name)]
    public class ServerTests : IClassFixture<FunctionsApp>
    {
        private readonly FunctionsApp f;
        public ServerTests(FunctionsApp fixture) { f = fixture; }

        [Fact]
        public void ServerCommandSendsTheCommandAndShowsTheReply()
        {
            // The `title` attribute becomes the dialog's title, and the reply text is checked
            // below.
            string screen = f.Go("<ONCLICK activate='ServerCommand' command='notify {Request ID}' title='Office'>" +
                "<ONSUCCESS activate='ModifyFields'><FIELD name='%sent' data='yes'/></ONSUCCESS></ONCLICK>");
            Assert.Contains("dialog AlertDialog \"Office\"", screen);
            Assert.Contains("\"Command received: notify WO000001\"", screen);
            Assert.Equal("yes", f.Var("%sent"));
            // The sample server appends each command it receives to `commands.log` in its store
            // folder.
            Assert.Contains("notify WO000001", File.ReadAllText(Path.Combine(f.Server.Store, "commands.log")));

            // From a list button, inside its background task.
            f.List("<ONCLICK activate='ServerCommand' command='notify all' title='Office'>" +
                "<ONSUCCESS activate='ModifyFields'><FIELD name='%listsent' data='yes'/></ONSUCCESS></ONCLICK>");
            // The same reply dialog appears when the command runs from a list button.
            Assert.Contains("\"Command received: notify all\"", f.App.Screen());
            Assert.Equal("yes", f.Var("%listsent"));
        }

        [Fact]
        public void UpdateRecordsetsFromTheSampleSyncButtonDownloadsChanges()
        {
            f.Ready();
            BackEnd.Form orders = f.Server.Server.Store.GetForm("WorkOrder");
            // Locking the form object keeps the edit from interleaving with the server's own
            // reads. Index 2 holds Summary here, and `Touch` gives a new Modified stamp so that
            // Sync sees the record as changed.
            lock (orders) { orders.Records["WO000002"].Values[2] = "Boiler checked"; orders.Records["WO000002"].Modified = orders.Touch(); }
            f.App.Do("tap Sync");
            Assert.Equal("Boiler checked", f.Field("Summary", "WO000002"));
        }

        [Fact]
        public void TestOnlineRunsThenWhenTheGatewayAnswers()
        {
            // The gateway answers in this setup, so THEN runs and ELSE does not.
            f.Go("<ONCLICK activate='TestOnline' pinggateway='yes'><THEN activate='ModifyFields'><FIELD name='%online' data='then'/></THEN>" +
                "<ELSE activate='ModifyFields'><FIELD name='%online' data='else'/></ELSE></ONCLICK>");
            Assert.Equal("then", f.Var("%online"));
        }
    }
}
