/*
 * Extension helpers. QuotedCombine joins strings with a separator after escaping "&" and the
 * separator, and QuotedSplit splits the result and undoes that escaping. ParseEnum reads an enum
 * name with a fallback value, and ToArray copies a whole stream into a byte array.
 */
using System;
using System.IO;
using System.Text;

namespace Common
{
	public static class StringExtensions
	{
		private const string DefaultSeparator = ",";

		public static string[] QuotedSplit( this string input, string separator )
		{
			// A null or empty input gives an empty array, so combining the one-element array [""]
			// gives "" and splitting that gives zero elements.
			if ( string.IsNullOrEmpty( input ) ) {
				return new string[0];
			}

			var output = input.Split( new string[] { separator }, StringSplitOptions.None );

			// convert to real value
			for ( int i = 0; i < output.Length; i++ ) {
				var value = output[i];
				value = value.Replace( "&sep;", separator );
				// "&sep;" is restored before "&amp;", the reverse of the order in QuotedCombine,
				// so a literal "&sep;" in a value survives the round trip.
				value = value.Replace( "&amp;", "&" );
				output[i] = value;
			}

			return output;
		}

		public static string[] QuotedSplit( this string input )
		{
			return input.QuotedSplit( DefaultSeparator );
		}

		public static string QuotedCombine( this string[] input, string separator )
		{
			var output = new StringBuilder();

			foreach ( var value in input ) {
				// With a null or empty separator, values are appended unescaped and back to back,
				// e.g. ["a","b"] gives "ab".
				if ( !string.IsNullOrEmpty( separator ) ) {
					if ( output.Length > 0 ) {
						output.Append( separator );
					}

					// "&" is escaped first so the "&" in "&sep;" is not escaped again. "x,&"
					// becomes "x&sep;&amp;".
					output.Append( value.Replace( "&", "&amp;" ).Replace( separator, "&sep;" ) );
				} else {
					output.Append( value );
				}
			}

			return output.ToString();
		}

		public static string QuotedCombine( this string[] input )
		{
			return input.QuotedCombine( DefaultSeparator );
		}

		public static T ParseEnum<T>( this string input, T def_value )
		{
			var value = def_value;

			if ( !string.IsNullOrEmpty( input ) ) {
				try {
					// Enum.Parse ignores case here, and any failure, such as an unknown name,
					// leaves def_value.
					value = (T)Enum.Parse( typeof( T ), input, true );
				} catch ( Exception ) {
				}
			}

			return value;
		}

		public static T ParseEnum<T>( this string input )
		{
			return input.ParseEnum<T>( default( T ) );
		}
	}


	public static class StreamExtensions
	{
		public static byte[] ToArray(this Stream stream)
		{
			// Rewinding first makes the result cover the whole stream, so the stream must be
			// seekable.
			stream.Position = 0;
			var length = (int)stream.Length;
			var read = 0;
			var bytes = new byte[length];

			while (read < length) {
				var bytes_read = stream.Read(bytes, read, length - read);
				// A read returning zero ends the loop early and leaves the rest of the array
				// zero-filled.
				if (bytes_read <= 0) {
					break;
				}

				read += bytes_read;
			}

			return bytes;
		}
	}
}
