/*
 * Holds one field or variable assignment parsed from XML: a target name, a data template and an
 * optional pattern list. Variable nodes get a "%" prefix unless they already start with "%" or
 * "&", so "count" becomes "%count".
 */
using System;

using Cache;
using XmlLib;

namespace Functions
{
	public class ModifyItem
	{
		public String Name { get; private set; }
		public String Data { get; private set; }
		public Recview.RScript.PatternList Patterns { get; private set; }

		public ModifyItem(XmlNode xml, bool variable = false)
		{
			Name = xml["name"];
			if (variable && !String.IsNullOrEmpty(Name) && !Name.StartsWith("%") && !Name.StartsWith("&"))
				Name = "%" + Name;
			Data = xml["data"];
			Patterns = new Recview.RScript.PatternList(xml);
		}
	}
}
