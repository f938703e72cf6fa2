/*
 * Checks that saving a descending sort together with a group field keeps the group ascending when
 * a cell definition is built again.
 */
using Tests.Support;
using Xunit;

namespace Tests.Slips
{
    /// <summary>Slips in the list model.</summary>
    [Collection(InProcessApp.Name)]
    public class ListTests
    {
        [Fact]
        public void ASavedDescendingSortLeavesTheSavedGroupAscending()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var cell = app.Ui(() =>
            {
                var table = Forms.Tab(app, "Open").TabDef.Table.Table;
                // Both CellDefs are built from this one COLUMNSET node, the second after
                // SaveGroupSort has run.
                var xml = new XmlLib.XmlNode("<TABLE><COLUMNSET><COLUMN name=\"Status\"/><COLUMN name=\"Due Date\"/></COLUMNSET></TABLE>") { Filename = "slips.xml" }.Child("COLUMNSET");
                var saved = new Listview.LScript.CellDef(xml, table, null);
                saved.SortField = table.Fields["Due Date"];
                saved.ReverseSort = true;
                saved.GroupField = table.Fields["Status"];
                saved.SaveGroupSort();
                return new Listview.LScript.CellDef(xml, table, null);
            });
            // The sort stays reversed while the group does not.
            Assert.True(cell.ReverseSort);
            Assert.False(cell.ReverseGroup);
        }
    }
}
