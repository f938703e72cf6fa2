using System;
using Android.Content;

namespace Common
{
	#region Date & Time Utilities

	/// <summary>
	/// Provides methods to convert between dates, times, and unix timestamps 
	/// </summary>
	public static class DateTimeUtilities {

		#region unix timestamps
		
		/// <summary>
		/// Convert utc date and time to unix timestamp
		/// </summary>
		/// 
		public static int DateTimeToUnixTime(DateTime input)
		{
			// set the start time
			var utcStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			
			// calculate the number of seconds
			var timeSpan = input.ToUniversalTime() - utcStart;
			// Truncates toward zero; dates after early 2038 exceed int range and the cast result
			// is unreliable.
			var result = (int) timeSpan.TotalSeconds;
			
			// make sure the result isn't negative
			if (result < 0)
				result = 0;
			
			return result;
		}
		
		/// <summary>
		/// Convert unix timestamp into local date and time
		/// </summary>
		/// 
		public static DateTime UnixTimeToDateTime(int timestamp) {
			return UnixTimeToDateTime(timestamp, true);
		}

		public static DateTime UnixTimeToDateTime(int timestamp, bool returnLocal) {
			
			// set the start time
			var utcStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			
			// create a utc timestamp
			var utc = utcStart.AddSeconds(timestamp);
			
			// The default overload returns local time; pass false to keep the value as UTC.
			return returnLocal ? utc.ToLocalTime() : utc;	
		} 
		#endregion

		#region julian conversions
		
		/// <summary>
		/// Convert a Julian timestamp to local date and time
		/// </summary>
		/// 
		public static DateTime ConvertFromJulian(int timestamp) {
			try
			{
				// set the start time
				var estart = new DateTime(1899, 12, 30, 0, 0, 0, 0, DateTimeKind.Local);
				
				// add the days of the timestamp
				estart += new TimeSpan(timestamp, 0, 0, 0);
				// The start is already local, so this call leaves the value unchanged.
				estart = estart.ToLocalTime();
				return estart;
			}
			// if any of that fails, something went very wrong, right?
			catch (Exception)
			{
				// Failure falls back to the current UTC time, not a local one, unlike the success
				// path.
				return DateTime.UtcNow;
			}
		}
		
		/// <summary>
		/// Convert a time to a Julian timestamp
		/// </summary>
		/// 
		public static int ConvertToJulian(DateTime input)
		{
			// our timestamp implitly needs to be local time
			input = input.ToLocalTime();
			var estart = new DateTime(1899, 12, 30, 0, 0, 0, 0, DateTimeKind.Local);

			// return the difference between timestamp and estart
			return (int) (input - estart).TotalDays;
		}
		#endregion

		#region month utilities
		
		/// <summary>
		/// Get the start of the month based on the provided DateTime
		/// </summary>
		public static DateTime StartOfMonth(this DateTime date)
		{
			// The result has Unspecified kind whatever the input kind was.
			return new DateTime(date.Year, date.Month, 1, 0, 0, 0);
		}
		
		/// <summary>
		/// Get the end of the month based on the provided DateTime
		/// </summary>
		public static DateTime EndOfMonth(this DateTime date)

		{
			var som = date.StartOfMonth();
			som = som.AddMonths(1);
			// One second before the next month starts: 31 January 23:59:59 for any January date;
			// sub-second ticks of that last second are excluded.
			return som.AddSeconds(-1);
		}		
		#endregion

	}
	#endregion
}
