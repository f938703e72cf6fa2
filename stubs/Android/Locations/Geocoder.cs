// Stand-in for Mono.Android's Android.Locations.Geocoder and Address: no geocoding service can be reached here, so names are looked up in a table of places the host runner or a test fills (Geocoder.Places).
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Locations
{
    public partial class Address : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public partial class Geocoder : Java.Lang.Object
    {
        /// <summary>The places this device's geocoder knows: a name (matched without regard to case or surrounding spaces) and its position. Empty at start.</summary>
        public static readonly Dictionary<string, Address> Places = new Dictionary<string, Address>(StringComparer.OrdinalIgnoreCase);

        public Geocoder(Context context) { }

        public static bool IsPresent { get { return true; } }

        /// <summary>Up to maxResults addresses for the name; none for a name not in the table.</summary>
        public IList<Address> GetFromLocationName(string locationName, int maxResults)
        {
            var found = new List<Address>();
            if (locationName == null) throw new ArgumentNullException(nameof(locationName));
            lock (Places)
            {
                if (maxResults > 0 && Places.TryGetValue(locationName.Trim(), out var place))
                    found.Add(new Address { Latitude = place.Latitude, Longitude = place.Longitude });
            }
            return found;
        }
    }
}
