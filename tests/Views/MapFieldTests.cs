using Tests.Support;
using Xunit;

namespace Tests.Views
{
    /// <summary>The map field of the Visits form.</summary>
    [Collection(InProcessApp.Name)]
    public class MapFieldTests
    {
        [Fact]
        public void AddressIsGeocodedRoutedAndThePositionSetByLongPressAndMe()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            app.Do("place \"Grote Markt 2, Haarlem\" 52.3813 4.6369");             // the runner's lines: a place the geocoder knows, the device's position
            app.Do("location 52.37 4.89 5");
            var form = ViewSteps.Form(app, "WO000003", "Site");                // no position yet, only an address
            ViewSteps.Until(app, "EditText \"17.2 km\"");
            Assert.Contains("Button \"WO000003\" desc=\"52.3813,4.6369\"", app.Screen());
            string Position() => ViewSteps.Field(app, form, "Latitude") + "," + ViewSteps.Field(app, form, "Longitude");
            Assert.Equal(("52.3813,4.6369", "17.2 km"), (Position(), ViewSteps.Field(app, form, "Distance")));
            app.Do("longtap map");                                               // where the map looks: between here and the pin
            Assert.Equal("52.37565,4.76345", Position());
            app.Do("tap me");
            Assert.Equal("52.37,4.89", Position());
        }
    }
}
