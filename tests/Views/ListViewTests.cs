/*
 * Drives the Visits tab of the sample against a fresh SampleServer in each test. Each test issues
 * text commands through app.Do and checks the result in one of two ways: by string matching on the
 * screen dump from app.Screen, or by reading app objects inside app.Ui. Every test that opens a
 * record stops at the licence message, so the selected record's key is the check that the right
 * record was opened.
 */
using System;
using System.Linq;
using Android.Widget;
using Tests.Support;
using Xunit;

namespace Tests.Views
{
    /// <summary>The Visits tab of the sample: a data grid, with a map and a calendar of the same work orders.</summary>
    [Collection(InProcessApp.Name)]
    public class ListViewTests
    {
        /// <summary>
        /// Gives the key of the current list's selected record, or null when there is no selection.
        /// </summary>
        private static string Selected(RecordsApp app) => app.Ui(() => app.List.Current.GetSelection()?.Key);

        /// <summary>
        /// Gives the ordinal position of the text in a screen dump, or -1 when the text is absent;
        /// the tests compare these positions to check on-screen order.
        /// </summary>
        private static int Index(string screen, string text) => screen.IndexOf(text, StringComparison.Ordinal);

        [Fact]
        public void MapPinsPositionsAndRoutesFromTheOwnPosition()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            app.Do("tap Carousel");
            app.Do("tap Map");
            app.Layout();
            string screen = app.Screen();
            Assert.Contains("Button \"WO000001\" desc=\"52.3731,4.8926\"", screen);
            Assert.Contains("Button \"WO000002\" desc=\"52.0894,5.1101\"", screen);
            Assert.DoesNotContain("WO000003", screen);                          // it has no position
            // The device position is set just beside WO000001's pin, so tapping the pin routes
            // over a short distance; the distance text is waited for with Until rather than read
            // at once.
            app.Ui(() => Android.Locations.LocationManager.SetDeviceLocation(52.37, 4.89, 5));
            app.Do("tap WO000001");
            screen = ViewSteps.Until(app, "\"387 m\"");
            Assert.Contains("TextView \"387 m\"", screen);                      // the route from here to the pin
            Assert.Contains("TextView \"WO000001\\nReplace pump seal\"", screen);
            app.Ui(() => ViewSteps.Find<TextView>(app).Single(t => t.Text.StartsWith("WO000001\n")).PerformClick());
            Assert.Equal("WO000001", Selected(app));
            Assert.Contains("Your licence has expired.", app.Screen());          // the record opens, up to the licence check
        }

        [Fact]
        public void CalendarShowsDayWeekAndMonthAndASummaryThatOpensTheRecord()
        {
            using var server = new SampleServer();
            // start is today at 10:00 local time, in Unix seconds. The records, taken in key
            // order, get start in field 6 and start + 3600 in field 19, and start then moves on by
            // 7200 s, giving slots from 10 to 11, 12 to 13 and 14 to 15.
            long start = new DateTimeOffset(DateTime.Today.AddHours(10)).ToUnixTimeSeconds();
            var app = ViewSteps.Visits(server, form =>
            {
                foreach (var rec in form.Records.Values.OrderBy(r => r.Key))         // today at 10, 12 and 14 for an hour
                {
                    rec.Values[6] = start.ToString();
                    rec.Values[19] = (start + 3600).ToString();
                    start += 7200;
                }
            });
            app.Do("tap Carousel");
            app.Do("tap Calendar");
            app.Do("tap mat_calendarviewweek");
            // The week view shows one button per work order, so three matching lines are expected.
            // Choosing that view stores 1 as the last used calendar view.
            Assert.Equal(3, app.Screen().Split('\n').Count(l => l.Contains("Button \"WO00000")));
            Assert.Equal(1, app.Ui(() => Common.Preferences.Int("Calendar", "LastUsedView", 0)));
            app.Do("tap mat_calendarviewmonth");
            // A month cell is labelled with the day and its appointment count, for example "14
            // (3)" on the 14th.
            app.Do("tap " + DateTime.Today.Day + " (3)");
            Assert.Contains("TextView #SummaryTitle \"WO000003 Fix door closer\"", app.Screen());   // the day's appointments inline
            app.Do("tap mat_calendarview");
            app.Do("tap WO000002 Annual boiler check");
            string screen = app.Screen();
            Assert.Contains("TextView #appt_location \"Stationsplein 1, Utrecht\"", screen);
            Assert.Contains("TextView #appt_notes \"New\"", screen);
            app.Do("tap Open Record");
            Assert.Equal("WO000002", Selected(app));
            Assert.Contains("Your licence has expired.", app.Screen());
        }

        [Fact]
        public void GridShowsColumnsAndGroupsAndRunsItsGestures()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            string screen = app.Screen();
            string[] order = { "\"Request ID\"", "\"Summary\"", "\"Status\"", "\"Quantity\"", "\"Assigned (1)\"", "\"WO000001\"", "\"Closed (1)\"", "\"New (1)\"" };
            // The labels are sorted by where they appear on screen and absent ones are dropped.
            // Equality with order therefore means all are present and in this sequence: the
            // headers, then the Assigned group holding WO000001, then the Closed and New groups.
            Assert.Equal(order, order.OrderBy(t => Index(screen, t)).Where(t => Index(screen, t) >= 0));
            app.Do("longtap WO000002");
            Assert.Contains("There are no changes to reset.", app.Screen());
            app.Do("tap OK");
            app.Do("tap WO000003");
            Assert.Equal("WO000003", Selected(app));
            Assert.Contains("Your licence has expired.", app.Screen());
        }

        /// <summary>
        /// A header tap sorts into the cell definition and the Group menu groups there; the grid
        /// built again on resume follows them and keeps its edit-mode selection.
        /// </summary>
        [Fact]
        public void GridStateLivesInTheCellAndOutlastsPauseAndResume()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            // The header tap sorts ascending by Summary, and choosing None in the Group menu
            // removes the grouping; both are then read back from the table's cell.
            app.Do("tap Summary");
            app.Do("tap Group");
            app.Do("tap None");
            var cell = app.Ui(() => app.List.Current.TabDef.Table.Cell);
            Assert.Equal(("Summary", false, null), app.Ui(() => (cell.SortField?.Name, cell.ReverseSort, cell.GroupField?.Name)));
            app.Do("tap Edit");
            app.Layout();
            app.Do("tap Select All");
            Assert.Equal(3, app.Ui(() => app.List.Current.TabDef.Recordset.ToArray().Count(r => r.Selected)));

            // Pause and Resume rebuild the grid. The checks that follow expect rows in Summary
            // order, no "(n)" group headers, the edit toolbar still shown, three marked rows and
            // Multiple selection mode.
            ScanningApp.Lifecycle(app, "Pause");
            ScanningApp.Lifecycle(app, "Resume");
            app.Layout();
            string screen = app.Screen();
            Assert.True(Index(screen, "Annual boiler") < Index(screen, "Fix door") && Index(screen, "Fix door") < Index(screen, "Replace pump"));
            Assert.DoesNotContain("(1)", screen);
            Assert.Contains("\"Select All\"", screen);
            // Splitting on the marker yields one more piece than there are markers, so Length - 1
            // is the number of marked rows.
            Assert.Equal(3, screen.Split("VirtualizingCellsControl [x]").Length - 1);    // the selected rows are marked
            Assert.Equal(Syncfusion.SfDataGrid.SelectionMode.Multiple, ViewSteps.Find<Syncfusion.SfDataGrid.SfDataGrid>(app).Single().SelectionMode);
            app.Ui(() =>                                                        // a double tap opens the record in edit mode
            {
                // Both clicks land on the same row inside one UI call, which counts as a double
                // tap.
                var row = Host.Screen.Visible().OfType<TextView>().First(t => t.Text == "WO000001");
                row.PerformClick();
                row.PerformClick();
            });
            Assert.Equal("WO000001", Selected(app));
        }
    }
}
