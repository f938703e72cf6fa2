using System.Collections.Generic;

namespace Cache
{
	/// <summary>
	/// The values of a record or row by column name. A missing name reads as null, and a null
	/// that is set stays stored, so ContainsKey tells a cleared value from one never set.
	/// </summary>
	public class ValueMap : Dictionary<string, object>
	{
		public ValueMap()
		{
		}

		public ValueMap(ValueMap other) : base(other)
		{
		}

		public new object this[string key]
		{
			get
			{
				object value;
				return TryGetValue(key, out value) ? value : null;
			}
			set
			{
				base[key] = value;
			}
		}
	}
}
