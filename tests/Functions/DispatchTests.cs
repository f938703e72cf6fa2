/*
 * Tests how ONCLICK elements are bound to functions and run in order. This covers case-insensitive
 * lookup, unknown names that fail only when reached, THEN/ELSE branching, the success, failure and
 * complete lists, and brace substitution of fields and variables. Set builds the FIELD element
 * that ModifyFields uses to write one value, and results are read back through f.Var.
 */
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>How a script element finds its function, branches and takes the record's values.</summary>
    [Collection(InProcessApp.Name)]
    public class DispatchTests : IClassFixture<FunctionsApp>
    {
        private readonly FunctionsApp f;
        public DispatchTests(FunctionsApp fixture) { f = fixture; }

        /// <summary>
        /// Concatenates without escaping, so name and data must already be valid XML attribute
        /// text, as '&amp;amp;note' below shows.
        /// </summary>
        private static string Set(string name, string data) => "<FIELD name='" + name + "' data='" + data + "'/>";

        [Fact]
        public void NamesAreFoundWithoutCase()
        {
            // The same function is named once in lower case and once in upper case. Both variables
            // being set shows that each spelling resolved.
            f.Go("<ONCLICK activate='modifyfields'>" + Set("%lower", "1") + "</ONCLICK><ONCLICK activate='MODIFYFIELDS'>" + Set("%upper", "2") + "</ONCLICK>");
            Assert.Equal(new[] { "1", "2" }, new[] { f.Var("%lower"), f.Var("%upper") });
        }

        [Fact]
        public void AnUnknownNameLoadsAndFailsOnlyWhenItsTurnComes()
        {
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='ModifyFields'>" + Set("%before", "ran") + "</ONCLICK><ONCLICK activate='NoSuchThing'/>" +
                "<ONCLICK activate='ModifyFields'>" + Set("%after", "ran") + "</ONCLICK>"));
            // Before any tap, the second action is already an UnknownFunction object, so loading
            // the form does not fail on the unknown name.
            Assert.IsType<Functions.UnknownFunction>(f.App.Ui(() => form.FindObjects<Recview.RScript.Button>(false)[0].Actions[1]));
            f.App.Do("tap Go");
            // The error appears only when the run reaches that action. Actions before it have run
            // and the action after it has not.
            Assert.Contains("Unknown function 'NoSuchThing'", f.App.Screen());
            Assert.Equal("ran", f.Var("%before"));
            Assert.NotEqual("ran", f.Var("%after"));
        }

        [Fact]
        public void ThenOrElseRunsAsTheTestHolds()
        {
            const string test = "<ONCLICK activate='TestFields'><IF><FIELD name='Status' data='{0}'/></IF><THEN activate='ModifyFields'>{1}</THEN><ELSE activate='ModifyFields'>{2}</ELSE></ONCLICK>";
            // The record's Status is Assigned, so the first test holds and runs THEN, while the
            // Closed test fails and runs ELSE.
            f.Go(string.Format(test, "Assigned", Set("%first", "then"), Set("%first", "else")) + string.Format(test, "Closed", Set("%second", "then"), Set("%second", "else")));
            Assert.Equal(new[] { "then", "else" }, new[] { f.Var("%first"), f.Var("%second") });
        }

        [Fact]
        public void OnFailureRunsWhenTheServerRefusesAndOnCompleteAlways()
        {
            // {Signature} resolves to nothing on this record, so the server command is empty and
            // the call fails with "Empty command".
            string screen = f.Go("<ONCLICK activate='ServerCommand' command='{Signature}'><ONSUCCESS activate='ModifyFields'>" + Set("%result", "success") + "</ONSUCCESS>" +
                "<ONFAILURE activate='ModifyFields'>" + Set("%result", "failure") + "</ONFAILURE><ONCOMPLETE activate='ModifyFields'>" + Set("%complete", "yes") + "</ONCOMPLETE></ONCLICK>");
            Assert.Contains("Empty command", screen);
            f.App.Do("tap OK");                // the error is shown first, then the lists run
            Assert.Equal(new[] { "failure", "yes" }, new[] { f.Var("%result"), f.Var("%complete") });
        }

        [Fact]
        public void BracesTakeTheRecordsValuesAndVariables()
        {
            // '&amp;note' is the XML form of the variable name &note. Address is built from
            // {Priority} and {Request ID}, and the message below reads the value just written.
            string screen = f.Go("<ONCLICK activate='ModifyFields'>" + Set("%n", "3") + Set("&amp;note", "urgent") + Set("Address", "{Priority}/{Request ID}") + "</ONCLICK>" +
                "<ONCLICK activate='ShowMessage' title='{Request ID}' msg='{Priority} {%n} {&amp;note} {Address}'/>");
            Assert.Contains("dialog AlertDialog \"WO000001\"", screen);
            // The same {Priority} gives 'High' in the message but '2' inside Address, as the two
            // expected strings show.
            Assert.Contains("\"High 3 urgent 2/WO000001\"", screen);
        }
    }
}
