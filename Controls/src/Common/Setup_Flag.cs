/*
 * Holds one boolean setting, taken from a constant or from the element's value attribute.
 */
using XmlLib;

namespace Common
{
	public partial class Setup
	{
		public class Flag : SetupBase
		{
			public bool Value { get; private set; } = false;

			public Flag(Setup parent, XmlNode xml, Flag old_obj)
			{
				Value = xml.Bool(Tags.AttrValue);
			}

			public Flag(bool v)
            {
				Value = v;
            }
		}
	}
}
