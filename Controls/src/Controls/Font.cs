/*
 * Holds a font's family name, size and line height as settable values.
 */
namespace Controls
	{
	public class Font
		{
		public string Family
			{
			get;
			set;
			}
		public int Size
			{
			get;
			set;
			}
		public int LineHeight
			{
			get;
			set;
			}
		}
	}
