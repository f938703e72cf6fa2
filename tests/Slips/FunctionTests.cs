/*
 * Checks the AskUser and Foreach script functions as a form's button and a list's button run them,
 * each test opening the sample app against its own server.
 */
using Tests.Support;
using Xunit;

namespace Tests.Slips
{
    /// <summary>Slips in the script functions, run as a form's and a list's buttons run them.</summary>
    [Collection(InProcessApp.Name)]
    public class FunctionTests
    {
        [Fact]
        public void AskUserFillsItsAnswerTemplatesAfreshEachRun()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Forms.Open(app, "Open", "WO000001", recview: new XmlLib.XmlNode("<RECVIEW><PAGE name=\"P\"><TEXTBOX name=\"Summary\"/>"
                + "<BUTTON label=\"Ask\"><ONCLICK activate=\"AskUser\" question=\"Q\"><ANSWER answer=\"A {Summary}\"/></ONCLICK></BUTTON></PAGE></RECVIEW>"));
            app.Do("tap Ask");
            // Picks the answer filled from Summary's first value.
            app.Do("tap A Replace pump seal");
            app.Do("type Summary Other");
            app.Do("tap Ask");
            // The second run must fill the template from the new value "Other", not repeat the
            // first run's text.
            Assert.Contains("\"A Other\"", app.Screen());
        }

        [Fact]
        public void ForeachRunsFromAListButtonWithoutARecord()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var button = new XmlLib.XmlNode("<BUTTON><ONCLICK activate=\"Foreach\" list=\"7\"><ONVALUE activate=\"ShowMessage\" msg=\"Value {%value}\"/></ONCLICK></BUTTON>");
            // The function list is built directly and run on the Open tab's recordset with a null
            // record, as a list button runs it without one.
            app.Ui(() => new Functions.FunctionList(button, "ONCLICK", null, null, null, app.List.Script).Execute(Forms.Tab(app, "Open").TabDef.Recordset, null));
            Assert.Contains("Value 7", app.Screen());
        }
    }
}
