/*
 * Holds a two-colour gradient, start and end colours plus an integer direction, read from XML with
 * nothing taken from the previous gradient.
 */
using XmlLib;

namespace Common
{
	public partial class Setup
	{
		public class Gradient: SetupBase
		{
			public Color Start { get; private set; } = null;
			public Color End { get; private set; } = null;
			public int Direction { get; private set; } = 0;

			public Gradient(Setup parent, XmlNode xml, Gradient old_obj)
			{
				Start = new Color(xml.Str(Tags.AttrStart));
				End = new Color(xml.Str(Tags.AttrEnd));
				Direction = xml.Int(Tags.AttrDirection);
			}
		}
	}
}
