/*
 * Holds the value types behind data cells: a GPS coordinate, location sources that read and write
 * a coordinate through a record, and an option list for pick lists. Coordinate parses
 * "lat<sep>long" text split on Constants.NumberSeparator and converts to and from the Android maps
 * LatLng. The LocationValue subclasses differ only in where the coordinate lives: one text field,
 * two numeric fields, a fixed string, or nowhere. All of them build the same geocode text from
 * other fields of the record. OptionList keeps a deduplicated list with lookups by display and by
 * value, plus a raw list of every added entry that FilterDependent draws from.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Global;

namespace Common
{
	// BASE
	// ====
	public class CellLayoutBase
	{
		/// <summary>
		/// Only subclasses can set this, and nothing shown sets it, so it reads false on a plain
		/// CellLayoutBase.
		/// </summary>
		public bool IsVariableLayout { get; protected set; }
        public CellLayoutBase() { }
	}

    public abstract class DataTypeBase
    {
        protected DataTypeBase() { }
    }

    // LOCATION
    // ========
	public class Coordinate
	{
		public double Latitude  { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Accuracy is 0 unless the numeric constructor is given one, and both string constructors
        /// leave it at 0.
        /// </summary>
        public int Accuracy     { get; set; }

		public Coordinate(double latitude, double longitude, int accuracy = 0)
		{
			this.Latitude  = latitude;
			this.Longitude = longitude;
			this.Accuracy  = accuracy;
		}

		/// <summary>
		/// Needs exactly two non-empty parts after the split, so "1.5&lt;sep&gt;2.5" works, but
		/// "1.5" or "1.5&lt;sep&gt;" throws a plain Exception. Parse errors from double.Parse are
		/// not caught, and unlike the Location getters there is no range check here.
		/// </summary>
		public Coordinate(string location)
		{
			if (string.IsNullOrEmpty(location)) throw new Exception("Empty GPS location value");

            string[] latlong = location.QuotedSplit(Constants.NumberSeparator);
            if (latlong == null || latlong.Length != 2 || string.IsNullOrEmpty(latlong[0]) || string.IsNullOrEmpty(latlong[1])) throw new Exception("Invalid GPS location value '" + location + "'");

			this.Latitude  = double.Parse(latlong[0]);
			this.Longitude = double.Parse(latlong[1]);
		}

        /// <summary>
        /// The same rules as the single-string constructor, but the two parts come in separately,
        /// so no split is done.
        /// </summary>
        public Coordinate(string latitude, string longitude)
        {
            if (string.IsNullOrEmpty(latitude))  throw new Exception("Empty GPS latitude value");
            if (string.IsNullOrEmpty(longitude)) throw new Exception("Empty GPS longitude value");

            this.Latitude  = double.Parse(latitude);
            this.Longitude = double.Parse(longitude);
        }

        /// <summary>
        /// Going from LatLng sets Accuracy to 0, and going to LatLng drops Accuracy, so a round
        /// trip through the maps type loses it.
        /// </summary>
        public static implicit operator Coordinate(Android.Gms.Maps.Model.LatLng p)         { return new Coordinate(p.Latitude, p.Longitude, 0); }
        public static implicit operator Android.Gms.Maps.Model.LatLng(Coordinate p) { return new Android.Gms.Maps.Model.LatLng(p.Latitude, p.Longitude); }
    }

    /// <summary>
    /// Base for a coordinate bound to a record. CanSet starts false and only the subclasses that
    /// write record fields turn it on, so callers should check CanSet before assigning Location.
    /// </summary>
    public abstract class LocationValue
    {
        public abstract Coordinate Location { get; set; }

        public bool CanSet { get; protected set; }
        public Cache.IRecord Rec { get; protected set; } 
        
        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        /// <summary>
        /// May be null, in which case GetGeocode returns an empty string.
        /// </summary>
        protected List<Cache.Field> GeocodeFields;

        public LocationValue(Cache.IRecord rec, List<Cache.Field> geocode_fields, string title, string subtitle)
        {
            this.Rec = rec;
            this.GeocodeFields = geocode_fields;
            this.Title = title;
            this.Subtitle = subtitle;
            this.CanSet = false;
        }

        /// <summary>
        /// Joins the non-empty string values of the geocode fields in list order with ", ",
        /// skipping empty ones so no separator is doubled: values "A", "", "B" give "A, B". The
        /// record is read again through GetRecord on every call.
        /// </summary>
        public string GetGeocode()
        {
            string geocode = "";
            if (this.GeocodeFields != null)
            {
                foreach (Cache.Field gf in this.GeocodeFields)
                {
                    string val = Rec.GetRecord().Str(gf);
                    if (!string.IsNullOrEmpty(val)) geocode = geocode + (geocode.Length > 0 ? ", " : "") + val;
                }
            }
            return geocode;
        }
    }

    public class GpsLocationValue: LocationValue
    {
        /// <summary>
        /// Returns null when the text field is missing, does not split into two parts, fails to
        /// parse (the exception is swallowed), or falls outside latitude -90..90 or longitude
        /// -180..180. Unlike LatLongLocationValue, a stored 0,0 counts as a real position here.
        /// </summary>
        public override Coordinate Location
        {
            get
            {
                Coordinate coord = null;
                string gps_val = Rec.GetRecord().Str(this.GpsField);
                // Accuracy is read before the text is checked, and it comes from the accuracy
                // field only when one is configured, otherwise it is 0.
                int accuracy = (this.GpsAccuracy != null) ? Rec.GetRecord().Int(GpsAccuracy) : 0;
                if (gps_val != null)
                {
                    string[] latlong = gps_val.QuotedSplit(Constants.NumberSeparator);
                    if (latlong != null && latlong.Length == 2)
                    {
                        try
                        {
                            double lat = double.Parse(latlong[0]);
                            double lon = double.Parse(latlong[1]);
                            if (lat>=-90 && lat<=90 && lon>=-180 && lon<=180) coord = new Coordinate(lat, lon, accuracy);
                        }
                        catch (Exception ex) { }
                    }
                }
                return coord;
            }
            set
            {
                if (value != null)
                {
                    // Writes the same "lat<sep>long" shape the getter splits. Both double.ToString
                    // and double.Parse use the current culture, so the write and the read pair up.
                    Rec.Set(this.GpsField, value.Latitude.ToString()+Constants.NumberSeparator+value.Longitude.ToString());
                    if (this.GpsAccuracy != null) Rec.Set(GpsAccuracy, value.Accuracy);
                }
                else
                {
                    // Clearing empties the text field and resets the accuracy field to 0, so the
                    // getter then yields null.
                    Rec.Set(this.GpsField, null);
                    if (this.GpsAccuracy != null) Rec.Set(GpsAccuracy, 0);
                }
            }
        }
        private Cache.Field GpsField;
        private Cache.Field GpsAccuracy;

        public GpsLocationValue(Cache.Field gps_field, Cache.Field gps_accuracy, Cache.IRecord rec, List<Cache.Field> geocode_fields, string title, string subtitle): base(rec, geocode_fields, title, subtitle) 
        {
            this.GpsField = gps_field;
            this.GpsAccuracy = gps_accuracy;
            this.CanSet = true;
        }
    }

    /// <summary>
    /// Keeps latitude and longitude in two separate numeric fields of the record.
    /// </summary>
    public class LatLongLocationValue : LocationValue
    {
        public override Coordinate Location
        {
            get
            {
                Coordinate coord = null;
                // Real falls back to 0 for an empty or unconvertible field, so an unset pair reads
                // as 0,0.
                double lat = Rec.GetRecord().Real(this.GpsLatField);
                double lon = Rec.GetRecord().Real(this.GpsLongField);
                if (lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180)
                {
                    int accuracy = (this.GpsAccuracy != null) ? Rec.GetRecord().Int(GpsAccuracy) : 0;
                    // Either coordinate being exactly 0 counts as unset: (0, 10) returns null,
                    // just like a cleared pair.
                    if (lat != 0 && lon != 0) coord = new Coordinate(lat, lon, accuracy);
                }
                return coord;
            }
            set
            {
                if (value != null)
                {
                    Rec.Set(this.GpsLatField, value.Latitude);
                    Rec.Set(this.GpsLongField, value.Longitude);
                    if (this.GpsAccuracy != null) Rec.Set(GpsAccuracy, value.Accuracy);
                }
                else
                {
                    Rec.Set(this.GpsLatField, null);
                    Rec.Set(this.GpsLongField, null);
                    if (this.GpsAccuracy != null) Rec.Set(GpsAccuracy, 0);
                }
            }
        }
        private Cache.Field GpsLatField;
        private Cache.Field GpsLongField;
        private Cache.Field GpsAccuracy;

        public LatLongLocationValue(Cache.Field lat_field, Cache.Field long_field, Cache.Field acc_field, Cache.IRecord rec, List<Cache.Field> geocode_fields, string title, string subtitle):base(rec, geocode_fields, title, subtitle) 
        {
            this.GpsLatField = lat_field;
            this.GpsLongField = long_field;
            this.GpsAccuracy = acc_field;
            CanSet = true;
        }
    }

    /// <summary>
    /// The coordinate comes from a fixed string given at construction. CanSet stays false,
    /// assignments are ignored, and Accuracy is always 0.
    /// </summary>
    public class ReadonlyLocationValue: LocationValue
    {
        public override Coordinate Location
        {
            get
            {
                Coordinate coord = null;
                // Uses the same split, parse and range rules as GpsLocationValue, with parse
                // errors swallowed into a null result.
                if (!string.IsNullOrEmpty(this.GpsValue))
                {
                    string[] latlong = GpsValue.QuotedSplit(Constants.NumberSeparator);
                    if (latlong != null && latlong.Length == 2)
                    {
                        try
                        {
                            double lat = double.Parse(latlong[0]);
                            double lon = double.Parse(latlong[1]);
                            if (lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180) coord = new Coordinate(lat, lon, 0);
                        }
                        catch (Exception ex) { }
                    }
                }
                return coord;
            }
            set
            {
            }
        }
        private string GpsValue;

        public ReadonlyLocationValue(string gps_value, Cache.IRecord rec, List<Cache.Field> geocode_fields, string title, string subtitle): base(rec, geocode_fields, title, subtitle) 
        {
            this.GpsValue = gps_value;
        }
    }

    /// <summary>
    /// Has no coordinate at all, only the geocode text from the base class. Location always reads
    /// null and ignores assignments.
    /// </summary>
    public class GeocodeOnlyLocationValue : LocationValue
	{
        public override Coordinate Location { get { return null; } set { } }

        public GeocodeOnlyLocationValue(Cache.IRecord rec, List<Cache.Field> geocode_fields, string title, string subtitle): base(rec, geocode_fields, title, subtitle)  {}
    }

    public class LocationList: List<LocationValue> 
    {
        public LocationList() { }
        public LocationList(IEnumerable<LocationValue> e) : base(e) { }
    }

    /// <summary>
    /// The enumerator, indexer, Count and Contains all work on the deduplicated Items, not on
    /// RawItems.
    /// </summary>
    public class OptionList : IEnumerable<OptionList.OptionValue>, System.Collections.IEnumerable
{
        public OptionValue this[int index] { get { return this.Items[index]; } }
        public int Count { get { return this.Items.Count; } }
        public bool Contains(OptionValue item) { return this.Items.Contains(item); }
        public IEnumerator< OptionValue> GetEnumerator() { return this.Items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Dependent is the key FilterDependent matches against. Rec optionally carries the record
        /// the option came from.
        /// </summary>
        public class OptionValue
        {
            public string Display { get; private set; }
            public string Value { get; private set; }
            public Cache.Record Rec { get; private set; }
            public string Dependent { get; private set; }

            public OptionValue(string d, string v, Cache.Record r = null, string dep = null) { this.Display = d; this.Value = v; this.Rec = r; this.Dependent = dep; }
            public override string ToString() { return "Option "+Display+" = "+Value; }
        }

        /// <summary>
        /// Each string becomes both display and value, because Add copies display into an empty
        /// value. Repeated strings reach RawItems only, and a null array throws when the foreach
        /// starts.
        /// </summary>
        public static implicit operator OptionList(string[] list) 
        { 
            OptionList optionList = new OptionList();
            foreach (string option in list) optionList.Add(option, null, null, null);
            return optionList; 
        }

        /// <summary>
        /// Rule kept by Add: an entry goes into Items, DisplayMap and ValueMap together, and only
        /// if neither its Display nor its Value is already mapped.
        /// </summary>
        List<OptionValue> Items = new List<OptionValue>();
        Dictionary<string, OptionValue> DisplayMap = new Dictionary<string,OptionValue>();
        Dictionary<string, OptionValue> ValueMap = new Dictionary<string,OptionValue>();
        /// <summary>
        /// Takes every added entry, including ones rejected from Items as duplicates, and keeps
        /// them in insertion order.
        /// </summary>
        public List<OptionValue> RawItems = new List<OptionValue>();

        public OptionList() { }

        public OptionList(OptionList other)
        { 
			// Re-adding rebuilds Items and both maps, but it also appends to RawItems, which is
			// why RawItems is replaced by a copy of the other list right after.
			foreach (OptionValue item in other.Items) this.Add(item); 
			this.RawItems = new List<OptionValue>(other.RawItems);
		}

        public void Clear() { this.Items.Clear(); this.RawItems.Clear(); this.DisplayMap.Clear(); this.ValueMap.Clear(); }
        /// <summary>
        /// For example, after adding ("Red","r"), adding ("Rouge","r") is kept out of Items because
        /// its value is taken, but it still goes into RawItems. A null Display or Value throws from
        /// the dictionary lookup.
        /// </summary>
        public void Add(OptionValue option) 
        { 
            if (!DisplayMap.ContainsKey(option.Display) && !ValueMap.ContainsKey(option.Value))
            {
                this.Items.Add(option);
                DisplayMap.Add(option.Display, option);
                ValueMap.Add(option.Value, option);
            }
            this.RawItems.Add(option);
        }
        public void Add(string display, string val=null, Cache.Record rec=null, string dep=null)
		{
            // An empty or null value falls back to the display text, so Add("Yes") stores Display
            // "Yes" and Value "Yes".
            if (string.IsNullOrEmpty(val)) val = display;
            this.Add(new OptionValue(display, val, rec, dep)); 
        }
        public void Insert(int index, OptionValue option) 
        { 
            if (!DisplayMap.ContainsKey(option.Display) && !ValueMap.ContainsKey(option.Value))
            {
                this.Items.Add(option);
                DisplayMap.Add(option.Display, option);
                ValueMap.Add(option.Value, option);
            }
            this.RawItems.Add(option);
        }
        /// <summary>
        /// A map entry is removed only if it points to this exact option. Removing a duplicate that
        /// lives only in RawItems therefore leaves the accepted entry's lookups intact.
        /// </summary>
        public void Remove(OptionValue option) 
        { 
            this.Items.Remove(option);
            this.RawItems.Remove(option);
            if (this.DisplayMap.ContainsKey(option.Display) && this.DisplayMap[option.Display] == option) this.DisplayMap.Remove(option.Display);
            if (this.ValueMap.ContainsKey(option.Value) && this.ValueMap[option.Value] == option) this.ValueMap.Remove(option.Value);
        }
        public int IndexOf(OptionValue option) { return Items.IndexOf(option); }
        /// <summary>
        /// Matches the display first, then the value, and returns the position in Items (which
        /// reflects any Sort), or -1 if neither matches.
        /// </summary>
        public int IndexOf(string display) { var option = this.FindDisplay(display); if (option == null) option = this.FindValue(display); return (option!=null) ? this.IndexOf(option) : -1; }

        /// <summary>
        /// A null or empty key returns null instead of reaching the dictionary, which would throw
        /// on null.
        /// </summary>
        public OptionValue FindDisplay(string display) { return (!string.IsNullOrEmpty(display) && this.DisplayMap.ContainsKey(display)) ? this.DisplayMap[display] : null; }
        public OptionValue FindValue(string val) { return (!string.IsNullOrEmpty(val) && this.ValueMap.ContainsKey(val)) ? this.ValueMap[val] : null; }

        /// <summary>
        /// Builds a new list from RawItems, so entries that were deduplicated out of Items can come
        /// back. Only options whose Dependent equals the argument are kept, a null argument matches
        /// Dependent "", and options with a null Dependent never appear. The result is deduplicated
        /// again by Add.
        /// </summary>
        public OptionList FilterDependent(string dependent_value)
        {
            OptionList result = new OptionList();
            foreach (OptionValue option in this.RawItems)
            {
                if (option.Dependent != null)
                {
                    if (option.Dependent.Equals((dependent_value != null) ? dependent_value : ""))
                    {
                        result.Add(option);
					}
                }
            }
			return result;
        }

        /// <summary>
        /// Reorders Items only, by display text with Constants.IgnoreCase. RawItems and the lookup
        /// maps are left unchanged.
        /// </summary>
        public void Sort() { this.Items.Sort((x, y) => { return string.Compare(x.Display, y.Display, Constants.IgnoreCase); } ); }

        /// <summary>
        /// Two lists are equal when every value in each one maps, in the other, to an entry with
        /// the same display, in any order. Only Items is compared, and anything that is not an
        /// OptionList falls back to object equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool eq = true;
            OptionList other = obj as OptionList;

            if (other != null) // Only consider order-insensitive comparison, which is how we normally use it
            {
                foreach (OptionValue o in this)
                {
                    OptionValue o2 = other.FindValue(o.Value);
                    if (o2 == null || !o2.Display.Equals(o.Display)) { eq = false; break; }
                }
                if (eq)
                {
                    foreach (OptionValue o in other)
                    {
                        OptionValue o2 = this.FindValue(o.Value);
                        if (o2 == null || !o2.Display.Equals(o.Display)) { eq = false; break; }
                    }
                }
            }
            else eq = base.Equals(obj);
            return eq;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
}

}
