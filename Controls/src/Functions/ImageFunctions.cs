/*
 * Reads and writes GPS coordinates stored inside an image attachment of a record. ImageGetGPS
 * extracts latitude and longitude from the cached attachment bytes and writes them as text into
 * optional location, latitude and longitude fields, blanking them when the image has no position.
 * ImageSetGPS picks coordinates from a live device reading, a location field, a format string, or
 * separate latitude and longitude fields. It writes them into the image bytes and stores the
 * changed attachment back on the record. Both classes require an attachment field whose file is
 * already in the cache, and they wrap any failure in an exception naming the field and its file.
 */
using Cache;
using System;
using System.Threading.Tasks;
using System.Globalization;
using UI;
using Common;
using XmlLib;
using RecviewObj = Recview.RScript.RecviewObj;
using static Listview.LScript;
using Global;
using Lanlavo.Locale;

namespace Functions
{
	/// <summary>
	/// Copies the position embedded in an image into record fields, as text formatted with
	/// DataFormat.
	/// </summary>
	public class ImageGetGPS : FunctionBase
	{
		private string ImageName;
		private string LocationName;
		private string LatitudeName;
		private string LongitudeName;

		/// <summary>
		/// Every '#' is optional, so integer and decimal zeros are dropped: 0.5 gives ".5", -0.1278
		/// gives "-.1278", and 51.50740 gives "51.5074". ToString(format) uses the current
		/// culture's decimal separator.
		/// </summary>
		private const string DataFormat = "####.#####";

		public ImageGetGPS(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			ImageName = xml["name"];
			LocationName = xml["location"];
			LatitudeName = xml["latitude"];
			LongitudeName = xml["longitude"];
		}

		public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
		{
			try
			{
				var r = rec.GetRecord();
				var image_field = r.Fields.Find(ImageName);
				// Each of the three target fields is looked up only when its name is configured; a
				// null field is skipped when writing.
				var location_field = !string.IsNullOrEmpty(LocationName) ? r.Fields.Find(LocationName) : null;
				var latitude_field = !string.IsNullOrEmpty(LatitudeName) ? r.Fields.Find(LatitudeName) : null;
				var longitude_field = !string.IsNullOrEmpty(LongitudeName) ? r.Fields.Find(LongitudeName) : null;

				// These three checks must pass in this order before Str and Attachment can give a
				// usable file name and bytes.
				if (!image_field.IsAttachment)
				{
					throw new Exception("Field '" + ImageName + "' is not an attachment field");
				}

				if (!r.HasAttachment(image_field))
				{
					throw new Exception("Field '" + ImageName + "' does not have an attached file");
				}

				if (!r.IsAttachmentInCache(image_field))
				{
					throw new Exception("Field '" + ImageName + "' has not loaded the attached file from the server");
				}

				var filename = r.Str(image_field);
				var filedata = r.Attachment(image_field);

				double latitude = 0;
				double longitude = 0;
				// GetGPS fills the ref values only when it returns true; on false every configured
				// target is set to "" so no stale position is left behind.
				if (!Image.GetGPS(filename, filedata, ref latitude, ref longitude))
				{
					if (location_field != null)
					{
						rec.Set(location_field, "");
					}
					if (latitude_field != null)
					{
						rec.Set(latitude_field, "");
					}
					if (longitude_field != null)
					{
						rec.Set(longitude_field, "");
					}
				}
				else
				{
					if (location_field != null)
					{
						// The location value is "latitude" + Constants.NumberSeparator +
						// "longitude", each part formatted as above.
						rec.Set(location_field, latitude.ToString(DataFormat) + Constants.NumberSeparator + longitude.ToString(DataFormat));
					}
					if (latitude_field != null)
					{
						rec.Set(latitude_field, latitude.ToString(DataFormat));
					}
					if (longitude_field != null)
					{
						rec.Set(longitude_field, longitude.ToString(DataFormat));
					}
				}
			}
			catch (Exception ex)
			{
				// The file name of the attachment is added so the outer error identifies which
				// image failed.
				throw new Exception("Error getting GPS from " + ImageName + "(" + rec.GetRecord().Str(ImageName) + ")", ex);
			}
		}
	}

	/// <summary>
	/// Writes a position into an image attachment, leaving images that already hold one unchanged
	/// unless Overwrite is set.
	/// </summary>
	public class ImageSetGPS : FunctionBase
	{
		private string ImageName;
		private string LocationName;
		private string LatitudeName;
		private string LongitudeName;
		private string LocationFormat;
		private bool Current;
		private bool Overwrite;

		/// <summary>
		/// A reading is accepted only when its accuracy is between 0 and this value, inclusive.
		/// </summary>
		private const int DesiredAccuracy = 100;
		/// <summary>
		/// Both the task progress range and the wait loop are derived from this value, giving a
		/// wait of about 30 seconds.
		/// </summary>
		private const int Timeout = 30;
		private const int TimerDelta = 5;

		/// <summary>
		/// This flag is shared between the GPS callback GpsData, the wait loop in GpsStart and
		/// GpsDone, and it is reset before each live reading.
		/// </summary>
		private bool GoodData = false;
		private double CurrentLatitude;
		private double CurrentLongitude;
		/// <summary>
		/// GetGPS fills these in Execute, and SetGPS compares against them to skip rewriting an
		/// unchanged position.
		/// </summary>
		private double OldLatitude;
		private double OldLongitude;

		public ImageSetGPS(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			ImageName = xml["name"];
			LocationName = xml["location"];
			LatitudeName = xml["latitude"];
			LongitudeName = xml["longitude"];
			LocationFormat = xml["latlongformat"];
			Current = xml.Bool("current");
			Overwrite = xml.Bool("overwrite");
		}

		public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
		{
			try
			{
				var r = rec.GetRecord();
				var image_field = r.Fields.Find(ImageName);
				if (!image_field.IsAttachment)
				{
					throw new Exception("Field '" + ImageName + "' is not an attachment field");
				}

				if (!r.HasAttachment(image_field))
				{
					throw new Exception("Field '" + ImageName + "' does not have an attached file");
				}

				if (!r.IsAttachmentInCache(image_field))
				{
					throw new Exception("Field '" + ImageName + "' has not loaded the attached file from the server");
				}

				// Get GPS from image
				var filename = r.Str(image_field);
				var filedata = r.Attachment(image_field);
				// When the image already holds a position and Overwrite is false, nothing more
				// happens.
				if (Image.GetGPS(filename, filedata, ref OldLatitude, ref OldLongitude))
				{
					if (!Overwrite)
					{
						return;
					}
				}

				// The sources are tried in this order: live reading, location field, format
				// string, then the latitude and longitude fields.
				if (Current)
				{
					GoodData = false;

					// Start getting GPS reading, wait for good data
					GpsData(Double.MinValue, Double.MinValue, -1);
					// GpsStart waits for a reading; GpsDone then receives the record and
					// attachment details captured here.
					Recview.Manager.Start(GpsStart, t => GpsDone(t, rec, image_field, filename, filedata), true);
				}
				else if (!string.IsNullOrEmpty(LocationName))
				{
					var location = r.Str(LocationName);
					// Either separator is accepted and empty entries are dropped. "51.5,-0.12"
					// gives two parts, while "51.5;" gives one part and is rejected.
					var parts = location.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2)
					{
						throw new Exception("Invalid GPS location value '" + location + "'");
					}

					// The values are parsed with the invariant culture, so a dot is the decimal
					// separator whatever the device locale.
					double latitude = double.Parse(parts[0], CultureInfo.InvariantCulture);
					double longitude = double.Parse(parts[1], CultureInfo.InvariantCulture);

					SetGPS(rec, image_field, filename, filedata, latitude, longitude);
				}
				else if (!string.IsNullOrEmpty(LocationFormat))
				{
					// The format string is filled from the record's values and then split and
					// parsed the same way as a location field.
					var location = r.InsertValues(LocationFormat, false);
					var parts = location.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2)
					{
						throw new Exception("Invalid GPS location value '" + location + "'");
					}

					double latitude = double.Parse(parts[0], CultureInfo.InvariantCulture);
					double longitude = double.Parse(parts[1], CultureInfo.InvariantCulture);

					SetGPS(rec, image_field, filename, filedata, latitude, longitude);
				}
				else if ((!string.IsNullOrEmpty(LatitudeName) && !string.IsNullOrEmpty(LongitudeName)))
				{
					double latitude = r.Real(LatitudeName);
					double longitude = r.Real(LongitudeName);

					SetGPS(rec, image_field, filename, filedata, latitude, longitude);
				}
				else
				{
					throw new Exception("Missing lat/long/location/format value");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Error setting GPS for " + ImageName + "(" + rec.GetRecord().Str(ImageName) + ")", ex);
			}
		}


		private void SetGPS(IRecord rec, Field image_field, string filename, byte[] filedata, double latitude, double longitude)
		{
			// Bounds are inclusive, so 90 and -180 are valid values.
			if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
			{
				throw new Exception("Invalid lat/long (" + latitude.ToString() + "," + longitude.ToString() + ")");
			}

			// Exact equality with the position already in the image skips the rewrite, the
			// attachment update and the refresh.
			if (latitude == OldLatitude && longitude == OldLongitude)
			{
				// no change needed
				return;
			}

			// Image.SetGPS replaces filedata by ref with the modified image bytes, which are then
			// stored on the record.
			if (!Image.SetGPS(filename, ref filedata, latitude, longitude))
			{
				throw new Exception("Failed to modify image with new lat/long");
			}

			rec.GetRecord().SetAttachment(image_field, filename, filedata);
			// With no record view there is nothing to redraw; otherwise the image field is
			// refreshed and the disabled states are re-evaluated.
			if (Recview != null)
			{
				Recview.Refresh(image_field);
				Recview.CheckDisabled(true);
			}
		}



		/// <summary>
		/// Every reading updates the current coordinates. Only a reading with accuracy from 0 to
		/// DesiredAccuracy stops the GPS and marks the data good, so an accuracy of 80 is accepted
		/// and 250 keeps waiting.
		/// </summary>
		private void GpsData(double latitude, double longitude, int accuracy)
		{
			CurrentLatitude = latitude;
			CurrentLongitude = longitude;
			if (accuracy >= 0 && accuracy <= DesiredAccuracy)
			{
				GPS.Instance.Stop();
				GoodData = true;
			}
		}

		private object GpsStart(TaskInstance task)
		{
			try
			{
				task.Init(Res.MsgGetGPSLocation, Timeout);

				GPS.Instance.Start(GpsData);

				int i = 0;
				task.Subtitle = Res.MsgWaiting;
				// With integer math the bound is 1000/100*30/2 = 150 passes of 200 ms, which is 30
				// s. task.Value = i/5 then runs from 0 to 30, matching the range given to Init.
				while (i < (1000 / 100 * Timeout / 2) && !GoodData && !task.Cancelled)
				{
					i++;
					task.Value = i / TimerDelta;
					Task.Delay(200).Wait();
				}

			}
			catch (Exception ex)
			{
				throw new Exception("Error waiting for GPS data", ex);
			}

			// The GPS is stopped however the loop ends: good data, timeout or cancel.
			GPS.Instance.Stop();

			return null;
		}


		private void GpsDone(TaskInstance task, IRecord rec, Field image_field, string filename, byte[] filedata)
		{
			// GoodData is still false after a timeout or a cancel, and that case is reported as a
			// failure.
			if (GoodData)
			{
				SetGPS(rec, image_field, filename, filedata, CurrentLatitude, CurrentLongitude);
			}
			else
			{
				throw new Exception("Failed to get current location");
			}
		}
	}
}
