namespace Common
{
	public static class SetupColorExtensions {
			
		/// <summary>
		/// Determine if a given Setup color is dark or not
		/// </summary>
		/// <remarks>Used to determine if you need to change text color along with a background color</remarks>
		public static bool IsDark(this global::Common.Setup.Color color) {
			// Green counts double as a rough brightness weight; the sum is at most 1020, so the
			// average is 0 to 255 and below 127 counts as dark.
			return ((color.Red + (color.Green * 2) + color.Blue) / 4) < 127;
		}
		
		/// <summary>
		/// Determine if a given Android color is dark or not
		/// </summary>
		/// <remarks>Used to determine if you need to change text color along with a background color</remarks>
		public static bool IsDark(this global::Android.Graphics.Color color) {
			return ((color.R + (color.G * 2) + color.B) / 4) < 127;
		}
	}
}
