/*
 * Tests that script functions which show dialogs or toasts, ask the user, or start browser and
 * mail apps fill their texts from the record's braces before acting. Each test runs a script
 * through f.Go, which returns the screen as text. It then checks that text, the toasts shown, the
 * variables, or the single intent handed out through ActivityThread.OutsideIntents.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions that show messages, ask the user, or hand over to another app.</summary>
    [Collection(InProcessApp.Name)]
    public class DialogTests : IClassFixture<FunctionsApp>
    {
        private readonly FunctionsApp f;
        public DialogTests(FunctionsApp fixture) { f = fixture; }

        [Fact]
        public void ShowMessageShowsADialogOrAToast()
        {
            string screen = f.Go("<ONCLICK activate='ShowMessage' title='Order {Request ID}' msg='Due {Due Date}'/>");
            Assert.Contains("dialog AlertDialog \"Order WO000001\"", screen);
            Assert.Contains("\"Due 01/20/2025 17:00\"", screen);
            // dialogStyle='Short Toast' sends the message to a toast instead of a dialog, so it is
            // looked up in Toast.Shown rather than in the screen text.
            f.Go("<ONCLICK activate='ShowMessage' msg='Saved {Request ID}' dialogStyle='Short Toast'/>");
            Assert.Contains("Saved WO000001", f.App.Ui(() => string.Join("|", Android.Widget.Toast.Shown)));
        }

        [Fact]
        public void ShowMessageWithErrorStopsTheList()
        {
            // error='1' makes the message stop the action list. The second ONCLICK would set
            // %after to 'ran', so %after staying unset proves the stop.
            string screen = f.Go("<ONCLICK activate='ShowMessage' msg='Not allowed' error='1'/><ONCLICK activate='ModifyFields'><FIELD name='%after' data='ran'/></ONCLICK>");
            Assert.Contains("\"Not allowed\"", screen);
            Assert.NotEqual("ran", f.Var("%after"));
        }

        [Fact]
        public void AskUserRunsTheChosenAnswerWithTheTypedText()
        {
            // getuserinput adds a text box labelled Reason whose text lands in %reason. Only the
            // Yes answer carries an ONSELECT, and that ONSELECT sets Status to Closed.
            string screen = f.Go("<ONCLICK activate='AskUser' title='Close {Request ID}?' question='Why?' getuserinput='yes' userinputlabel='Reason' userinputvariable='%reason'>" +
                "<ANSWER answer='No'/><ANSWER answer='Yes'><ONSELECT activate='ModifyFields'><FIELD name='Status' data='Closed'/></ONSELECT></ANSWER></ONCLICK>");
            Assert.Contains("dialog AlertDialog \"Close WO000001?\"", screen);
            f.App.Do("type Reason Fixed");
            f.App.Do("tap Yes");
            Assert.Equal("Fixed", f.Var("%reason"));
            // Status is read from the fragment now showing, cast to Recview.Window, to confirm
            // that ONSELECT changed the open record.
            Assert.Equal("Closed", f.App.Ui(() => ((Recview.Window)UI.DrabelioFragment.CurrentFragment).Script.Rec.Str("Status")));
        }

        [Fact]
        public void ShowUrlOpensTheBrowserAtTheEncodedUrl()
        {
            f.Go("<ONCLICK activate='ShowUrl' url='https://example.org/?q={Summary}'/>");
            Intent sent = f.App.Ui(() => ActivityThread.OutsideIntents.Single());
            Assert.Equal(Intent.ActionView, sent.Action);
            // The Summary 'Replace pump seal' is query-encoded, with + standing for each space.
            Assert.Equal("https://example.org/?q=Replace+pump+seal", sent.Data.ToString());
        }

        [Fact]
        public void SendEmailOpensAMailWithTheRecordsValues()
        {
            f.Go("<ONCLICK activate='SendEmail' to='office@example.org' subject='{Request ID}' message='Done:\\n{Summary}'/>");
            // The mail intent is wrapped in the outgoing intent under ExtraIntent, so it is
            // unwrapped before its extras are read.
            Intent mail = f.App.Ui(() => (Intent)ActivityThread.OutsideIntents.Single().GetParcelableExtra(Intent.ExtraIntent));
            Assert.Equal("WO000001", mail.GetStringExtra(Intent.ExtraSubject));
            // The literal backslash-n in the message attribute becomes CR LF in the mail text.
            Assert.Equal("Done:\r\nReplace pump seal", mail.GetStringExtra(Intent.ExtraText));
        }
    }
}
